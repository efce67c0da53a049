/*
 * Small file and text helpers for the Mac start-up path. State files are written as a header line
 * followed by key=value lines through SolvedexEcritureSure, and read back through a size-bounded
 * read. The log appends one timestamped UTC line per call to journal.txt in the work folder.
 * AncienTemporaire finds temporaries left by that safe write, and VerifierLaPreparation checks a
 * prepared app bundle by reading its Info.plist through ChaineDuPlist. Filesystem failures of the
 * caught kinds become null or a reason string instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SOLVEDEX.MiseAJour
{
    // Les petits gestes du démarrage sur le Mac : fichiers d'état, journal, temporaires et bundles.
    public static class SolvedexCoquilleMac
    {
        // Un fichier d'état tient en quelques lignes ; au-delà, il est illisible.
        private const long TailleDUnEtat = 64 * 1024;

        /// <summary>
        /// A file over 64 KiB, or one that cannot be read, gives null bytes, and those are handed
        /// on to SolvedexTexteDEtat.Lire with the expected first line.
        /// </summary>
        public static Dictionary<string, string> LireUnEtat(string chemin, string premiereLigne)
        {
            return SolvedexTexteDEtat.Lire(SolvedexFichierBorne.Lire(chemin, TailleDUnEtat), premiereLigne);
        }

        // Écrit un fichier d'état (en-tête, puis clé=valeur) par l'écriture sûre ; null ou le refus.
        internal static string EcrireUnEtat(string chemin, string entete, Action<string> geste, params string[] clesEtValeurs)
        {
            // The header "h" with the pair ("shell_id", "1.2") gives the text "h\nshell_id=1.2\n".
            StringBuilder texte = new StringBuilder(entete).Append('\n');
            // Entries are taken two by two, so a trailing key that has no value is skipped.
            for (int i = 0; i + 1 < clesEtValeurs.Length; i += 2)
            {
                // A null value is written as empty, for example "motif=".
                string valeur = clesEtValeurs[i + 1] ?? "";
                // Un saut de ligne dans une valeur changerait le fichier relu.
                if (valeur.IndexOf('\n') >= 0 || valeur.IndexOf('\r') >= 0)
                {
                    // The refusal comes before Ecrire is called, so the file already on disk stays
                    // untouched.
                    return SolvedexEcritureSure.RefusContenu;
                }
                texte.Append(clesEtValeurs[i]).Append('=').Append(valeur).Append('\n');
            }
            // UTF-8 is written without a byte-order mark, so the header is the first bytes of the
            // file. The geste callback is passed to the safe write as its step hook.
            return SolvedexEcritureSure.Ecrire(chemin, new UTF8Encoding(false).GetBytes(texte.ToString()), geste);
        }

        public static void Supprimer(string chemin)
        {
            // A null or empty path does nothing.
            if (string.IsNullOrEmpty(chemin))
            {
                return;
            }
            try
            {
                // A missing file or folder, or an access failure, is ignored, so deleting a file
                // twice is harmless.
                File.Delete(chemin);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
            }
        }

        public static void Journaliser(string travail, string ligne)
        {
            // Without a work folder there is nowhere to log, so the line is dropped.
            if (string.IsNullOrEmpty(travail))
            {
                return;
            }
            try
            {
                // The timestamp is in UTC and uses the invariant culture, so every line has the
                // same shape.
                string horodatage = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                File.AppendAllText(Path.Combine(travail, "journal.txt"), horodatage + " " + ligne + "\n", new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                // Un journal qui ne s'écrit pas n'arrête rien.
            }
        }

        // Le plus récent « chemin.<16 hex>.tmp » laissé par SolvedexEcritureSure, ou null.
        public static string AncienTemporaire(string chemin)
        {
            // Any caught I/O failure gives null, the same result as finding no candidate.
            try
            {
                string dossier = Path.GetDirectoryName(chemin);
                // For the target "etat.txt", the search pattern is "etat.txt.*" followed by the
                // temporary suffix.
                string prefixe = Path.GetFileName(chemin) + ".";
                if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier))
                {
                    return null;
                }
                string retenu = null;
                DateTime plusRecent = DateTime.MinValue;
                // The wildcard can match names that are too long or not hexadecimal, so each name
                // is checked again below.
                foreach (string candidat in Directory.GetFiles(dossier, prefixe + "*" + SolvedexEcritureSure.SuffixeDuTemporaire))
                {
                    string nom = Path.GetFileName(candidat);
                    // Exactement le nom de la cible, un point, seize chiffres hexadécimaux et le suffixe.
                    if (nom.Length != prefixe.Length + 16 + SolvedexEcritureSure.SuffixeDuTemporaire.Length
                        || !nom.StartsWith(prefixe, StringComparison.Ordinal)
                        || !SolvedexEcritureSure.EstUnTemporaire(nom))
                    {
                        continue;
                    }
                    // The newest file wins by last write time in UTC. On a tie, the file found
                    // first is kept.
                    DateTime moment = File.GetLastWriteTimeUtc(candidat);
                    if (retenu == null || moment > plusRecent)
                    {
                        retenu = candidat;
                        plusRecent = moment;
                    }
                }
                return retenu;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return null;
            }
        }

        // La chaîne qui suit <key>cle</key> dans un plist XML, ou null.
        public static string ChaineDuPlist(byte[] octets, string cle)
        {
            if (octets == null || string.IsNullOrEmpty(cle))
            {
                return null;
            }
            string texte;
            try
            {
                // The decoder throws on invalid UTF-8 and gives null, instead of a text with
                // replacement characters.
                texte = new UTF8Encoding(false, true).GetString(octets);
            }
            catch (ArgumentException)
            {
                return null;
            }
            string balise = "<key>" + cle + "</key>";
            // Only the first occurrence of the key is used, wherever it is in the text. The XML is
            // not parsed.
            int position = texte.IndexOf(balise, StringComparison.Ordinal);
            if (position < 0)
            {
                return null;
            }
            position += balise.Length;
            while (position < texte.Length && char.IsWhiteSpace(texte[position]))
            {
                position++;
            }
            // La valeur de la clé doit être une <string>, pas un autre type.
            if (string.CompareOrdinal(texte, position, "<string>", 0, 8) != 0)
            {
                return null;
            }
            position += 8;
            // The value ends at the first closing tag, so <string></string> gives "".
            int fin = texte.IndexOf("</string>", position, StringComparison.Ordinal);
            if (fin < 0)
            {
                return null;
            }
            // "&amp;" is decoded last, so "&amp;lt;" becomes "&lt;" and not "<".
            return texte.Substring(position, fin - position)
                .Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        // Null quand la préparation est un vrai dossier dont l'Info.plist nomme un exécutable présent
        // (et, si memeVersion, porte la version shellId) ; sinon le motif.
        public static string VerifierLaPreparation(SolvedexAgencementMac mac, string shellId, bool memeVersion)
        {
            // A missing layout, a missing work folder or a non-canonical shellId is reported
            // before the disk is touched.
            if (mac == null || string.IsNullOrEmpty(mac.Travail) || !SolvedexVersionDeCoquille.EstCanonique(shellId))
            {
                return "preparation-absente";
            }
            try
            {
                DirectoryInfo dossier = new DirectoryInfo(mac.Preparation(shellId));
                if (!dossier.Exists)
                {
                    return "preparation-absente";
                }
                // A link in place of the folder is refused, so the checks below only look at a
                // real directory.
                if (dossier.LinkTarget != null || (dossier.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return "preparation-liee";
                }
                string contenu = Path.Combine(dossier.FullName, "Contents");
                // The Info.plist is read up to 1 MiB. A larger file counts as unreadable.
                byte[] plist = SolvedexFichierBorne.Lire(Path.Combine(contenu, "Info.plist"), 1048576L);
                if (plist == null)
                {
                    return "plist-illisible";
                }
                string executable = ChaineDuPlist(plist, "CFBundleExecutable");
                // Un simple nom de fichier dans Contents/MacOS, jamais un chemin.
                if (string.IsNullOrEmpty(executable) || executable == "." || executable == ".."
                    || executable.IndexOf('/') >= 0 || executable.IndexOf('\0') >= 0
                    || !File.Exists(Path.Combine(Path.Combine(contenu, "MacOS"), executable)))
                {
                    return "executable-absent";
                }
                // The rollback path passes false, because the preparation then holds the previous
                // version, not shellId.
                if (memeVersion && !string.Equals(ChaineDuPlist(plist, "CFBundleShortVersionString"), shellId, StringComparison.Ordinal))
                {
                    return "version-differente";
                }
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                // Read failures get their own reason, distinct from a folder that is absent.
                return "preparation-illisible";
            }
        }
    }
}
