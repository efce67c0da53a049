using System;
using System.IO;
using System.Security.Cryptography;

namespace SOLVEDEX.MiseAJour
{
    // L'ecriture sure : le contenu est ecrit en entier dans un temporaire a cote de la cible, vide sur le disque,
    // et SEULEMENT A LA FIN renomme sous le nom de la cible.
    //
    // Le temporaire a des OCTETS DE HASARD au bout de son nom, pas un numero qui se suit : deux processus lances
    // ensemble creent chacun le leur et ne se marchent pas dessus.
    public static class SolvedexEcritureSure
    {
        public const string GesteTemporaireEcrit = "temporaire-ecrit";
        public const string GestePose = "pose";
        public const string RefusDossier = "dossier-refuse";
        public const string RefusCible = "cible-refusee";
        public const string RefusTemporaire = "temporaire-refuse";
        public const string RefusContenu = "contenu-refuse";
        public const string RefusEcriture = "ecriture-impossible";
        public const string RefusPose = "pose-impossible";

        public const string SuffixeDuTemporaire = ".tmp";

        public const int ReprisesDeLaPose = 20;

        // Windows si le separateur de chemins est la contre-oblique.
        public static bool EstWindows
        {
            get { return Path.DirectorySeparatorChar == '\\'; }
        }

        public static string NomDeTemporaire(string cible)
        {
            // Eight random bytes give sixteen hex characters, the form EstUnTemporaire recognizes.
            byte[] octets = new byte[8];
            using (RandomNumberGenerator generateur = RandomNumberGenerator.Create())
            {
                generateur.GetBytes(octets);
            }
            return cible + "." + SolvedexEmpreinte.Hex(octets) + SuffixeDuTemporaire;
        }

        // Un nom de temporaire : exactement seize chiffres hexadecimaux minuscules apres un point, puis le suffixe.
        public static bool EstUnTemporaire(string nom)
        {
            if (string.IsNullOrEmpty(nom) || !nom.EndsWith(SuffixeDuTemporaire, StringComparison.Ordinal))
            {
                return false;
            }
            int finCorps = nom.Length - SuffixeDuTemporaire.Length;
            int debutCorps = finCorps - 16;
            // At least one character of target name before the dot is required, so a bare
            // ".<hex>.tmp" is not accepted.
            if (debutCorps < 2 || nom[debutCorps - 1] != '.')
            {
                return false;
            }
            for (int i = debutCorps; i < finCorps; i++)
            {
                char c = nom[i];
                bool chiffre = c >= '0' && c <= '9';
                bool minuscule = c >= 'a' && c <= 'f';
                if (!chiffre && !minuscule)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool Ecrire(string cible, byte[] octets)
        {
            // The boolean form discards the refusal reason; only success or failure remains.
            return Ecrire(cible, octets, null) == null;
        }

        public static string Ecrire(string cible, byte[] octets, Action<string> geste)
        {
            if (octets == null)
            {
                return RefusEcriture;
            }
            return Ecrire(cible, delegate(Stream flux)
            {
                // The whole array is written in one call; an empty array still produces an empty
                // target.
                flux.Write(octets, 0, octets.Length);
            }, geste);
        }

        // Le geste est appele apres chaque etape : temporaire ecrit, puis pose. Null en cas de succes, sinon le refus.
        public static string Ecrire(string cible, Action<Stream> ecrivain, Action<string> geste)
        {
            if (string.IsNullOrEmpty(cible) || ecrivain == null)
            {
                return RefusEcriture;
            }
            // Checked before the temporary is created, so a refused destination leaves no file
            // behind.
            string refus = JugerLaDestination(cible);
            if (refus != null)
            {
                return refus;
            }
            string temporaire = NomDeTemporaire(cible);
            if (!EstWindows)
            {
                return EcrireSousUnix(cible, temporaire, ecrivain, geste);
            }
            return EcrireSousWindows(cible, temporaire, ecrivain, geste);
        }

        // Le dossier est cree s'il manque et n'est ni lien ni jonction ; la cible est absente ou fichier, jamais un
        // dossier ni un point d'analyse.
        public static string JugerLaDestination(string cible)
        {
            try
            {
                string dossier = Path.GetDirectoryName(cible);
                if (string.IsNullOrEmpty(dossier))
                {
                    return RefusDossier;
                }
                Directory.CreateDirectory(dossier);
                // The folder is checked after creation, so an existing link in its place is
                // refused instead of followed.
                FileAttributes attributsDuDossier = File.GetAttributes(dossier);
                if ((attributsDuDossier & FileAttributes.Directory) == 0 || (attributsDuDossier & FileAttributes.ReparsePoint) != 0)
                {
                    return RefusDossier;
                }
                FileAttributes attributs;
                try
                {
                    attributs = File.GetAttributes(cible);
                }
                catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                {
                    return null;
                }
                // An existing target that is a directory or reparse point would be replaced
                // through the rename, so it is refused.
                bool dossierOuLien = (attributs & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0;
                return dossierOuLien ? RefusCible : null;
            }
            catch (Exception ex) when (
                ex is IOException
                || ex is UnauthorizedAccessException
                || ex is ArgumentException
                || ex is NotSupportedException
                || ex is System.Security.SecurityException)
            {
                return RefusDossier;
            }
        }

        // Sous Windows, le temporaire est cree sans suivre de lien, puis renomme sur la cible par sa poignee ; un
        // echec passager de la pose est repris. Un temporaire non pose est marque pour suppression.
        private static string EcrireSousWindows(string cible, string temporaire, Action<Stream> ecrivain, Action<string> geste)
        {
            Microsoft.Win32.SafeHandles.SafeFileHandle poignee =
                SolvedexNatifFichiers.CreerSansSuivre(temporaire, 0x80000000u | 0x40000000u | 0x00010000u, 0u);
            if (poignee == null)
            {
                return RefusTemporaire;
            }
            FileStream flux = null;
            bool entier = false;
            try
            {
                flux = new FileStream(poignee, FileAccess.ReadWrite, 65536);
                ecrivain(flux);
                // Le temporaire est vide sur le disque avant d'etre renomme.
                flux.Flush(true);
                Geste(geste, GesteTemporaireEcrit);

                int erreur = 0;
                // At most 20 attempts 25 ms apart, about half a second of waiting; a non-transient
                // error stops at once.
                for (int essai = 1; essai <= ReprisesDeLaPose; essai++)
                {
                    erreur = SolvedexNatifFichiers.RenommerParLaPoignee(poignee, cible, true);
                    bool passager = erreur != 0 && SolvedexNatifFichiers.EstPassager(erreur);
                    if (!passager || essai == ReprisesDeLaPose)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(25);
                }
                if (erreur != 0)
                {
                    return RefusPose;
                }
                entier = true;
                Geste(geste, GestePose);
                return null;
            }
            catch (SolvedexContenuRefuseException)
            {
                return RefusContenu;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException)
            {
                return RefusEcriture;
            }
            finally
            {
                // Any failure path, including an exception thrown by the writer or by the
                // callback, marks the temporary for deletion through its own handle.
                if (!entier)
                {
                    SolvedexNatifFichiers.MarquerPourSuppression(poignee);
                }
                if (flux != null)
                {
                    flux.Dispose();
                }
                poignee.Dispose();
            }
        }

        private static string EcrireSousUnix(string cible, string temporaire, Action<Stream> ecrivain, Action<string> geste)
        {
            FileStream flux;
            try
            {
                // CreateNew fails if the name already exists, so an existing file is never reused
                // or overwritten.
                flux = new FileStream(temporaire, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException)
            {
                // Echec rendu, sans boucle de reprise.
                return RefusTemporaire;
            }
            bool pose = false;
            try
            {
                ecrivain(flux);
                flux.Flush(true);
                Geste(geste, GesteTemporaireEcrit);
                if (SolvedexNatifFichiers.RenommerPosix(temporaire, cible) != 0)
                {
                    return RefusPose;
                }
                pose = true;
                Geste(geste, GestePose);
                return null;
            }
            catch (SolvedexContenuRefuseException)
            {
                return RefusContenu;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException)
            {
                return RefusEcriture;
            }
            finally
            {
                // Closed before the delete so the removal is not blocked by the open handle.
                flux.Dispose();
                if (!pose)
                {
                    // Seul son propre temporaire est supprime ; un echec de suppression est avale.
                    try
                    {
                        File.Delete(temporaire);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                }
            }
        }

        private static void Geste(Action<string> geste, string nom)
        {
            if (geste != null)
            {
                geste(nom);
            }
        }

        // Retire les temporaires laisses par une ecriture interrompue, s'ils sont assez anciens.
        public static int RetirerLesTemporairesOrphelins(string dossier, TimeSpan ageMinimal, DateTime maintenantUtc)
        {
            int retires = 0;
            string[] candidats;
            try
            {
                // The pattern is only a first filter; EstUnTemporaire decides.
                candidats = Directory.Exists(dossier) ? Directory.GetFiles(dossier, "*.tmp") : new string[0];
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return 0;
            }
            foreach (string chemin in candidats)
            {
                string nom = Path.GetFileName(chemin);
                // Seuls les noms de ce nommage sont retires : un autre fichier .tmp est epargne.
                if (!EstUnTemporaire(nom))
                {
                    continue;
                }
                try
                {
                    // The age threshold spares a temporary that a concurrent write is still
                    // filling.
                    if (maintenantUtc - File.GetLastWriteTimeUtc(chemin) < ageMinimal)
                    {
                        continue;
                    }
                    File.Delete(chemin);
                    retires += 1;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Un refus de suppression n'est pas une panne : le candidat reste.
                }
            }
            return retires;
        }
    }

    public sealed class SolvedexContenuRefuseException : Exception
    {
        public SolvedexContenuRefuseException(string motif) : base(motif) { }
    }

    // L'identite d'un fichier : son volume et son index.
    public struct SolvedexIdentiteDeFichier : IEquatable<SolvedexIdentiteDeFichier>
    {
        public uint Volume;
        public ulong Index;

        public bool Equals(SolvedexIdentiteDeFichier autre)
        {
            return Volume == autre.Volume && Index == autre.Index;
        }

        public override bool Equals(object obj)
        {
            return obj is SolvedexIdentiteDeFichier && Equals((SolvedexIdentiteDeFichier)obj);
        }

        public override int GetHashCode()
        {
            // XOR of the two hashes; distinct identities may collide, which Equals resolves.
            return Volume.GetHashCode() ^ Index.GetHashCode();
        }
    }
}
