/*
 * Records one step of the exchange as a value: either a plain move from Source to Cible, or a
 * replacement that also carries where the displaced content goes and that content's size and
 * SHA-256. The public constructor always yields a plain move, and Remplacement builds on it and
 * switches the kind.
 */
namespace SOLVEDEX.MiseAJour.Echange
{
    public enum SolvedexNatureDeDeplacement { Deplacer, Remplacer }

    /// <summary>
    /// Un geste de l'échange, tel que le journal d'intention le note : un déplacement simple, ou
    /// un remplacement dont l'ancien contenu part dans la sauvegarde.
    /// </summary>
    public sealed class SolvedexDeplacement
    {
        public SolvedexDeplacement(string source, string cible, long taille, string sha256)
        {
            Nature = SolvedexNatureDeDeplacement.Deplacer;
            Source = source;
            Cible = cible;
            Taille = taille;
            Sha256 = sha256;
        }

        /// <summary>
        /// Reuses the constructor for the shared fields, then the object initializer sets the
        /// private setters. A plain move leaves Sauvegarde null, TailleRemplacee 0 and
        /// Sha256Remplace null.
        /// </summary>
        public static SolvedexDeplacement Remplacement(string source, string cible, long taille, string sha256,
                                                      string sauvegarde, long tailleRemplacee, string sha256Remplace)
        {
            return new SolvedexDeplacement(source, cible, taille, sha256)
            {
                Nature = SolvedexNatureDeDeplacement.Remplacer,
                Sauvegarde = sauvegarde,
                TailleRemplacee = tailleRemplacee,
                Sha256Remplace = sha256Remplace,
            };
        }

        public SolvedexNatureDeDeplacement Nature { get; private set; }
        public string Source { get; }
        public string Cible { get; }
        public long Taille { get; }
        public string Sha256 { get; }
        public string Sauvegarde { get; private set; }
        public long TailleRemplacee { get; private set; }
        public string Sha256Remplace { get; private set; }
    }
}
