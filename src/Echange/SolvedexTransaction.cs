using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>
    /// Le journal d'intention de l'échange : un en-tête clé=valeur, puis une ligne par geste,
    /// notée et mise sur le disque avant que le geste ne se fasse.
    /// </summary>
    public sealed class SolvedexTransaction : IDisposable
    {
        private const string Entete = "solvedex-echange-journal-v1";
        internal const long TailleMax = 8388608;

        private readonly FileStream flux;

        private SolvedexTransaction(FileStream flux) { this.flux = flux; }

        /// <summary>Crée le journal (jamais par-dessus un autre) et le met sur le disque ; s'il ne
        /// s'écrit pas en entier, il ne reste pas.</summary>
        public static SolvedexTransaction Commencer(string chemin, string shellId, string ancienShellId, string executableActuel,
                                                   string sauvegarde, string archive)
        {
            string texte = Entete + "\nshell_id=" + Champ(shellId) + "\nancien_shell_id=" + Champ(ancienShellId) +
                           "\nexecutable_actuel=" + Champ(executableActuel) + "\nsauvegarde=" + Champ(sauvegarde) +
                           "\narchive=" + Champ(archive) + "\n";
            var flux = new FileStream(chemin, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            var transaction = new SolvedexTransaction(flux);
            bool ecrit = false;
            try
            {
                transaction.Ajouter(texte);
                ecrit = true;
                return transaction;
            }
            finally
            {
                if (!ecrit)
                {
                    flux.Dispose();
                    try { File.Delete(chemin); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>Note un geste ; il est sur le disque au retour.</summary>
        public void Intention(SolvedexDeplacement d)
        {
            string ligne = d.Nature == SolvedexNatureDeDeplacement.Remplacer
                ? "remplacer\t" + Champ(d.Source) + "\t" + Champ(d.Cible) + "\t" + Nombre(d.Taille) + "\t" + Champ(d.Sha256) +
                  "\t" + Champ(d.Sauvegarde) + "\t" + Nombre(d.TailleRemplacee) + "\t" + Champ(d.Sha256Remplace)
                : "deplacer\t" + Champ(d.Source) + "\t" + Champ(d.Cible) + "\t" + Nombre(d.Taille) + "\t" + Champ(d.Sha256);
            Ajouter(ligne + "\n");
        }

        /// <summary>
        /// Relit un journal. Les collections sont toujours données (les clés lues restent même
        /// après un false). False quand le fichier, son en-tête ou une ligne complète ne se lit
        /// pas ; une dernière ligne sans son '\n' est ignorée : la panne est venue avant ce geste.
        /// </summary>
        public static bool TryLire(string chemin, out Dictionary<string, string> ecrites, out List<SolvedexDeplacement> deplacements)
        {
            ecrites = new Dictionary<string, string>(StringComparer.Ordinal);
            deplacements = new List<SolvedexDeplacement>();
            byte[] octets = SolvedexFichierBorne.Lire(chemin, TailleMax);
            if (octets == null) return false;
            int fin = Array.LastIndexOf(octets, (byte)'\n');
            var lignes = new List<string>();
            Dictionary<string, string> valeurs = SolvedexTexteDEtat.Lire(octets.AsSpan(0, fin + 1).ToArray(), Entete, lignes);
            if (valeurs == null) return false;
            ecrites = valeurs;
            var lus = new List<SolvedexDeplacement>();
            foreach (string ligne in lignes)
            {
                string[] c = ligne.Split('\t');
                long taille, tailleRemplacee = 0;
                bool deplacer = c.Length == 5 && c[0] == "deplacer";
                bool remplacer = c.Length == 8 && c[0] == "remplacer";
                if (!(deplacer || remplacer) || c[1].Length == 0 || c[2].Length == 0
                    || !LireNombre(c[3], out taille) || !SolvedexEmpreinte.EstUneEmpreinte(c[4])
                    || (remplacer && (c[5].Length == 0 || !LireNombre(c[6], out tailleRemplacee) || !SolvedexEmpreinte.EstUneEmpreinte(c[7]))))
                    return false;
                lus.Add(remplacer
                    ? SolvedexDeplacement.Remplacement(c[1], c[2], taille, c[4], c[5], tailleRemplacee, c[7])
                    : new SolvedexDeplacement(c[1], c[2], taille, c[4]));
            }
            deplacements = lus;
            return true;
        }

        public void Dispose()
        {
            flux.Dispose();
        }

        private void Ajouter(string texte)
        {
            byte[] octets = Encoding.UTF8.GetBytes(texte);
            flux.Write(octets, 0, octets.Length);
            flux.Flush(true);
        }

        /// <summary>Une valeur qui casserait une ligne du journal est refusée avant d'être écrite.</summary>
        private static string Champ(string valeur)
        {
            if (valeur == null || valeur.IndexOfAny(new[] { '\t', '\n', '\r' }) >= 0)
                throw new InvalidDataException("valeur-non-inscriptible-au-journal");
            return valeur;
        }

        private static string Nombre(long valeur) { return valeur.ToString(CultureInfo.InvariantCulture); }

        private static bool LireNombre(string texte, out long valeur)
        {
            return long.TryParse(texte, NumberStyles.None, CultureInfo.InvariantCulture, out valeur);
        }
    }
}
