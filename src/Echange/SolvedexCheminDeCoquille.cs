using System;
using System.Globalization;
using System.IO;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>
    /// Les chemins relatifs de la coquille, toujours avec '/', et leur passage en chemins complets
    /// sous la racine.
    /// </summary>
    public static class SolvedexCheminDeCoquille
    {
        /// <summary>Le plafond historique des chemins Windows : un chemin complet l'atteint, il est refusé.</summary>
        public const int LongueurMaximale = 260;

        // The Windows rules apply on every system, so a manifest reads the same everywhere.
        private static readonly char[] Interdits = { '<', '>', ':', '"', '\\', '|', '?', '*' };

        public static bool EstValide(string relatif)
        {
            if (string.IsNullOrEmpty(relatif)) return false;
            foreach (string segment in relatif.Split('/'))
            {
                // An empty segment also catches a leading '/' (rooted) and a trailing one.
                if (segment.Length == 0 || segment == "." || segment == "..") return false;
                if (segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal))
                    return false;
                foreach (char c in segment)
                    if (c < ' ' || Array.IndexOf(Interdits, c) >= 0) return false;
            }
            return true;
        }

        /// <summary>Depannage et tout ce qui est dessous : le manifeste ne le liste pas, l'échange ne le retire pas.</summary>
        public static bool EstReserve(string relatif)
        {
            return relatif != null
                && (string.Equals(relatif, "Depannage", StringComparison.OrdinalIgnoreCase)
                    || relatif.StartsWith("Depannage/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Le chemin complet normalisé, ou null quand le relatif n'est pas valide ou que le
        /// chemin complet atteint 260 caractères.</summary>
        public static string Joindre(string racine, string relatif)
        {
            if (string.IsNullOrEmpty(racine) || !EstValide(relatif)) return null;
            try
            {
                string complet = Path.GetFullPath(Path.Combine(racine, relatif.Replace('/', Path.DirectorySeparatorChar)));
                return complet.Length >= LongueurMaximale ? null : complet;
            }
            catch (Exception exception)
                when (exception is ArgumentException || exception is NotSupportedException || exception is PathTooLongException)
            {
                return null;
            }
        }

        /// <summary>
        /// Vrai quand aucun composant existant sous la racine, jusqu'à <paramref name="relatif"/>, n'est
        /// un point d'analyse (lien symbolique, jonction) ; une fin qui n'existe pas encore est permise.
        /// La racine elle-même, choisie par l'installation, n'est pas jugée.
        /// </summary>
        public static bool SansPointDAnalyse(string racine, string relatif)
        {
            if (Joindre(racine, relatif) == null) return false;
            try
            {
                string courant = Path.GetFullPath(racine);
                foreach (string segment in relatif.Split('/'))
                {
                    courant = Path.Combine(courant, segment);
                    FileAttributes attributs;
                    try { attributs = File.GetAttributes(courant); }
                    catch (Exception exception) when (exception is FileNotFoundException || exception is DirectoryNotFoundException)
                    {
                        // Nothing beyond (a file in the middle reads the same way): nothing to follow.
                        return true;
                    }
                    if ((attributs & FileAttributes.ReparsePoint) != 0) return false;
                }
                return true;
            }
            catch (Exception exception)
                when (exception is IOException || exception is UnauthorizedAccessException
                      || exception is ArgumentException || exception is NotSupportedException)
            {
                // Un composant qu'on ne peut pas juger n'est pas prouvé sans lien.
                return false;
            }
        }
    }

    /// <summary>Les chemins relatifs du dossier de mise à jour, <c>Depannage/maj/</c>.</summary>
    public static class SolvedexDossierDeMiseAJour
    {
        public static string Preparation(string shellId) { return "Depannage/maj/preparation/" + shellId; }

        // The plan's parent folder is named after the shell id: LireLePlan relies on it.
        public static string Plan(string shellId) { return Preparation(shellId) + "/plan.txt"; }

        public static string ManifestePrepare(string shellId) { return Preparation(shellId) + "/coquille.json"; }

        public static string SignaturePreparee(string shellId) { return Preparation(shellId) + "/coquille.json.sig"; }

        public static string FichierPrepare(string shellId, string chemin) { return Preparation(shellId) + "/fichiers/" + chemin; }

        public static string Sauvegarde(string ancienShellId, int rang)
        {
            return "Depannage/maj/ancienne-" + ancienShellId + "-" + rang.ToString(CultureInfo.InvariantCulture);
        }
    }
}
