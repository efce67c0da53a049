/*
 * Keeps the Mac validation mark for a delivered version as a key=value state file, validation.txt,
 * in the work folder, and records a refused version in refus.txt. Reading goes through
 * SolvedexCoquilleMac.LireUnEtat with a fixed header and rejects the whole mark when any of the
 * six keys is missing or malformed. Writing goes through SolvedexCoquilleMac.EcrireUnEtat, and
 * EcrireDurablement reads the file back to confirm it. RetourArrierePermis combines the mark with
 * the separate retour-abandonne.txt file to decide whether a rollback to the older version may be
 * attempted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SOLVEDEX.MiseAJour
{
    // La marque de validation d'une version remise : validation.txt dans le dossier de travail.
    public sealed class SolvedexValidationMac
    {
        /// <summary>
        /// Each of the three state files has its own header line, passed to LireUnEtat on reading
        /// and to EcrireUnEtat on writing.
        /// </summary>
        private const string Entete = "solvedex-validation-mac-v1";
        private const string EnteteDuSucces = "solvedex-succes-mac-v1";
        private const string EnteteDuRetourAbandonne = "solvedex-retour-abandonne-mac-v1";

        public string ShellId { get; set; }
        public string AncienShellId { get; set; }
        public string Installation { get; set; }
        public bool EnCours { get; set; }
        public bool Retenu { get; set; }
        /// <summary>
        /// Count of failed starts. Ecrire refuses a negative count, and RetourArrierePermis needs
        /// at least 2.
        /// </summary>
        public int Echecs { get; set; }

        public static SolvedexValidationMac Lire(string travail)
        {
            // A null or empty work folder gives null, the same result as a missing mark.
            return string.IsNullOrEmpty(travail) ? null : LireDepuis(Path.Combine(travail, "validation.txt"));
        }

        // Null quand le fichier manque, ou qu'une clé manque ou est invalide.
        public static SolvedexValidationMac LireDepuis(string chemin)
        {
            Dictionary<string, string> etat = SolvedexCoquilleMac.LireUnEtat(chemin, Entete);
            string shellId, ancien, installation, enCours, retenu, echecs;
            // Only shell_id must be canonical, so ancien_shell_id and installation may hold any
            // text, including an empty string. en_cours and retenu must be exactly "oui" or "non",
            // and the match is case-sensitive.
            if (etat == null
                || !etat.TryGetValue("shell_id", out shellId)
                || !etat.TryGetValue("ancien_shell_id", out ancien)
                || !etat.TryGetValue("installation", out installation)
                || !etat.TryGetValue("en_cours", out enCours)
                || !etat.TryGetValue("retenu", out retenu)
                || !etat.TryGetValue("echecs", out echecs)
                || !SolvedexVersionDeCoquille.EstCanonique(shellId)
                || !EstOuiNon(enCours)
                || !EstOuiNon(retenu))
            {
                return null;
            }
            // An empty value, or one too large for an int such as "99999999999", also fails the
            // parse and rejects the mark.
            int nombre;
            // NumberStyles.None refuse le signe et les blancs : jamais d'échecs négatifs.
            if (!int.TryParse(echecs, NumberStyles.None, CultureInfo.InvariantCulture, out nombre))
            {
                return null;
            }
            return new SolvedexValidationMac
            {
                ShellId = shellId,
                AncienShellId = ancien,
                Installation = installation,
                EnCours = enCours == "oui",
                Retenu = retenu == "oui",
                Echecs = nombre,
            };
        }

        public static void Retirer(string travail)
        {
            if (!string.IsNullOrEmpty(travail))
            {
                SolvedexCoquilleMac.Supprimer(Path.Combine(travail, "validation.txt"));
            }
        }

        /// <summary>
        /// EcrireUnEtat returns null on success, so the result is true only then. A negative count
        /// is refused because it would be written as "-1", which LireDepuis rejects.
        /// </summary>
        public bool Ecrire(string travail, Action<string> geste)
        {
            if (string.IsNullOrEmpty(travail) || Echecs < 0)
            {
                return false;
            }
            return SolvedexCoquilleMac.EcrireUnEtat(Path.Combine(travail, "validation.txt"), Entete, geste,
                "shell_id", ShellId,
                "ancien_shell_id", AncienShellId,
                "installation", Installation,
                "en_cours", OuiNon(EnCours),
                "retenu", OuiNon(Retenu),
                "echecs", Echecs.ToString(CultureInfo.InvariantCulture)) == null;
        }

        // Écrit, puis relit : la marque n'est durable que si le disque rend la même.
        public bool EcrireDurablement(string travail)
        {
            if (!Ecrire(travail, null))
            {
                return false;
            }
            SolvedexValidationMac relue = Lire(travail);
            // A null AncienShellId or Installation is expected back as an empty string, so either
            // null or "" passes. A null ShellId never passes, because LireDepuis requires a
            // canonical shell_id.
            return relue != null
                && relue.ShellId == ShellId
                && relue.AncienShellId == (AncienShellId ?? "")
                && relue.Installation == (Installation ?? "")
                && relue.EnCours == EnCours
                && relue.Retenu == Retenu
                && relue.Echecs == Echecs;
        }

        public static bool SuccesEnregistre(string travail, string shellId)
        {
            return PorteLaVersion(travail, "succes.txt", EnteteDuSucces, shellId);
        }

        public static bool RetourAbandonne(string travail, string shellId)
        {
            return PorteLaVersion(travail, "retour-abandonne.txt", EnteteDuRetourAbandonne, shellId);
        }

        // Au moins deux démarrages manqués, une version d'avant canonique et plus ancienne, et aucun
        // retour abandonné pour cette version.
        public static bool RetourArrierePermis(string travail, SolvedexValidationMac marque)
        {
            // Example: Echecs=2, ShellId 1.3.0 and AncienShellId 1.2.0 give Comparer < 0, so the
            // rollback is allowed unless retour-abandonne.txt names 1.3.0. An AncienShellId of
            // 1.3.0 or 1.4.0 refuses it.
            return marque != null
                && marque.Echecs >= 2
                && SolvedexVersionDeCoquille.EstCanonique(marque.ShellId)
                && SolvedexVersionDeCoquille.EstCanonique(marque.AncienShellId)
                && SolvedexVersionDeCoquille.Comparer(marque.AncienShellId, marque.ShellId) < 0
                && !RetourAbandonne(travail, marque.ShellId);
        }

        private static bool PorteLaVersion(string travail, string nom, string entete, string shellId)
        {
            // An empty shellId gives false, so a file with an empty shell_id never matches.
            if (string.IsNullOrEmpty(travail) || string.IsNullOrEmpty(shellId))
            {
                return false;
            }
            Dictionary<string, string> etat = SolvedexCoquilleMac.LireUnEtat(Path.Combine(travail, nom), entete);
            string porte;
            // The match is exact and ordinal, so "1.3.0" does not match "1.3.0 " or "01.3.0".
            return etat != null && etat.TryGetValue("shell_id", out porte) && string.Equals(porte, shellId, StringComparison.Ordinal);
        }

        private static bool EstOuiNon(string valeur)
        {
            return valeur == "oui" || valeur == "non";
        }

        private static string OuiNon(bool valeur)
        {
            return valeur ? "oui" : "non";
        }
    }

    // La version refusée, retenue avec l'installation : refus.txt.
    public static class SolvedexRefusDurableMac
    {
        private const string Entete = "solvedex-refus-durable-mac-v1";

        /// <summary>
        /// Writes installation, shell_id and motif in that order under the refusal header. The
        /// result is true only when the write reports no error.
        /// </summary>
        public static bool Memoriser(string travail, string installation, string shellId, string motif)
        {
            if (string.IsNullOrEmpty(travail))
            {
                return false;
            }
            return SolvedexCoquilleMac.EcrireUnEtat(Path.Combine(travail, "refus.txt"), Entete, null,
                "installation", installation,
                "shell_id", shellId,
                "motif", motif) == null;
        }
    }
}
