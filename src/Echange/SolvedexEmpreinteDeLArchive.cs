/*
 * Tells whether the installer's Depannage/archive file changed by comparing two fingerprint
 * strings, and moves a file aside under a timestamped name. Mesurer produces a fingerprint,
 * EstUneValeur separates real measurements from the unreadable marker, and AChange compares two
 * fingerprints, answering Inconnu whenever either side is not a real measurement.
 */
using System;
using System.Globalization;
using System.IO;

namespace SOLVEDEX.MiseAJour.Echange
{
    public enum SolvedexChangementDArchive { Inconnu, Non, Oui }

    public enum SolvedexVerdictDeContenu { Identique, Different, Illisible }

    /// <summary>
    /// L'empreinte de Depannage/archive, la trace que l'installateur laisse de l'installation et
    /// qu'aucun échange n'écrit : si elle a bougé, l'installation a changé sous nos pieds.
    /// </summary>
    public static class SolvedexEmpreinteDeLArchive
    {
        private const string Absente = "absente";

        /// <summary>« absente », « longueur-ticks UTC de la dernière écriture », ou « illisible ».</summary>
        public static string Mesurer(string racine)
        {
            try
            {
                string chemin = Path.Combine(racine, "Depannage", "archive");
                var info = new FileInfo(chemin);
                // A directory at the archive path is not a file, so it reads as unreadable rather
                // than absent.
                if (!info.Exists) return Directory.Exists(chemin) ? "illisible" : Absente;
                // Size and write time are joined by a dash, so a 1024-byte file with ticks 5000
                // gives "1024-5000"; a change to either one gives a different string.
                return info.Length.ToString(CultureInfo.InvariantCulture) + "-" +
                       info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                      || e is ArgumentException || e is NotSupportedException)
            {
                return "illisible";
            }
        }

        public static bool EstUneValeur(string valeur)
        {
            if (valeur == Absente) return true;
            if (valeur == null) return false;
            int tiret = valeur.IndexOf('-');
            // The first dash splits the value, and both halves must be plain digits.
            // NumberStyles.None refuses signs, so "12-34" passes while "-5", "12-" and "12-3-4"
            // fail; "illisible" has no dash and fails too.
            return tiret > 0
                && long.TryParse(valeur.Substring(0, tiret), NumberStyles.None, CultureInfo.InvariantCulture, out long _)
                && long.TryParse(valeur.Substring(tiret + 1), NumberStyles.None, CultureInfo.InvariantCulture, out long _);
        }

        public static SolvedexChangementDArchive AChange(string avant, string maintenant)
        {
            if (!EstUneValeur(avant) || !EstUneValeur(maintenant)) return SolvedexChangementDArchive.Inconnu;
            // Equality is ordinal over the whole string, so "absente" followed by "1024-5000"
            // gives Oui, and two identical measurements give Non.
            return string.Equals(avant, maintenant, StringComparison.Ordinal)
                ? SolvedexChangementDArchive.Non : SolvedexChangementDArchive.Oui;
        }
    }

    public static class SolvedexMiseDeCote
    {
        /// <summary>
        /// Renomme <paramref name="relatif"/> dans son dossier en
        /// « prefixe-aaaaMMjjTHHmmssZ[-n]extension », le premier nom libre ; rend le nouveau
        /// chemin relatif, ou null quand le fichier manque ou ne se renomme pas.
        /// </summary>
        public static string Renommer(string racine, string relatif, string prefixe, string extension, Action<string> geste)
        {
            int slash = relatif.LastIndexOf('/');
            string dossier = slash < 0 ? string.Empty : relatif.Substring(0, slash + 1);
            // The UTC second is read once, so every candidate shares it and differs only by its -n
            // suffix.
            string moment = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            string nouveau = null;
            try
            {
                string source = Path.Combine(racine, relatif);
                if (!File.Exists(source)) return null;
                // Tries the bare name, then -2 up to -100; if all are taken, nouveau stays null
                // and null is returned. A move that fails because the name appeared in the
                // meantime throws IOException and also ends in null.
                for (int n = 1; n <= 100 && nouveau == null; n++)
                {
                    string candidat = dossier + prefixe + "-" + moment +
                                      (n == 1 ? string.Empty : "-" + n.ToString(CultureInfo.InvariantCulture)) + extension;
                    string complet = Path.Combine(racine, candidat);
                    if (File.Exists(complet) || Directory.Exists(complet)) continue;
                    File.Move(source, complet, false);
                    nouveau = candidat;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                      || e is ArgumentException || e is NotSupportedException)
            {
                return null;
            }
            // The callback hears only of a rename that actually happened.
            if (nouveau != null) geste?.Invoke(nouveau);
            return nouveau;
        }
    }
}
