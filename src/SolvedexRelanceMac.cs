/*
 * Prepares the shell script that relaunches the game after an update, and reads back the identity
 * it reports. Ecrire places the script as relance.sh in the work folder. The script records the
 * game's pid and its ps lstart text in an acknowledgement file. It then waits for the game's
 * decision before killing or reopening anything. LireLAcquittement parses that acknowledgement.
 * NormaliserLeDepart and FormaterLeDepart turn lstart texts into one spacing, so the script's
 * reading can be compared with a start time built from the game's own data.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SOLVEDEX.MiseAJour
{
    // La relance du jeu apres une mise a jour, par un script shell :
    //   1. il releve l'identite du jeu (pid et heure de depart) pendant qu'il vit
    //      et l'ecrit dans un acquittement ;
    //   2. il attend la decision du jeu, feu ou annule ; sans feu, il ne touche a rien ;
    //   3. il attend la fin du jeu et le termine apres l'attente, identite verifiee ;
    //   4. il l'ouvre par open, en trois essais au plus.
    public static class SolvedexRelanceMac
    {
        /// <summary>
        /// This must match, character for character, the first line the script prints into the
        /// acknowledgement, or LireLAcquittement rejects the file.
        /// </summary>
        public const string EnteteDAcquittement = "solvedex-relance-acquit-v1";
        /// <summary>
        /// The script compares the decision file's text through command substitution, which strips
        /// trailing newlines, so "feu" followed by a newline also releases it.
        /// </summary>
        public const string DecisionFeu = "feu";
        public const string DecisionAnnule = "annule";

        /// <summary>
        /// The game must only write "feu" to the decision file after checking the acknowledgement;
        /// any other content cancels. With no decision after SOLVEDEX_MAJ_DELAI_FEU seconds (polled 5
        /// times per second), the script cancels without killing anything.
        /// </summary>
        public const string Script = "#!/bin/sh\n# solvedex-relance-mac.sh - relance de Beep Boop Bap apres une mise a jour (lot mac-maj-auto, 27/10/2026 ; revue R1 : I1, I6).\n# Source unique : Tools/mac/solvedex-relance-mac.sh ; copie dans SolvedexRelanceMac.Script (test d'egalite EditMode).\n# 1. Releve l'identite du jeu (pid + heure de depart, LC_ALL=C ps) PENDANT qu'il vit, l'ecrit dans l'acquittement.\n# 2. Attend la decision du jeu : feu (il a verifie l'acquittement) ou annule ; sans feu, ne touche a rien.\n# 3. Attend la fin du jeu, le termine apres SOLVEDEX_MAJ_ATTENTE s (identite verifiee), puis l'ouvre par open.\nset -u\ntrap '' HUP\npid=\"${SOLVEDEX_MAJ_PID:-}\"\napp=\"${SOLVEDEX_MAJ_APP:-}\"\njournal=\"${SOLVEDEX_MAJ_JOURNAL:-/dev/null}\"\nacquit=\"${SOLVEDEX_MAJ_ACQUIT:-}\"\ndecision=\"${SOLVEDEX_MAJ_DECISION:-}\"\nattente=\"${SOLVEDEX_MAJ_ATTENTE:-30}\"\ngrace=\"${SOLVEDEX_MAJ_GRACE:-10}\"\ndelai=\"${SOLVEDEX_MAJ_DELAI_FEU:-60}\"\nouvrir=\"${SOLVEDEX_MAJ_OUVRIR:-/usr/bin/open}\"\npause=\"${SOLVEDEX_MAJ_PAUSE:-1}\"\nlog() { printf '%s relance %s\\n' \"$(date -u +%Y-%m-%dT%H:%M:%SZ)\" \"$*\" >> \"$journal\" 2>/dev/null || true; }\ncase \"$pid\" in ''|*[!0-9]*) log \"refus=pid-invalide\"; exit 2 ;; esac\ncase \"$attente\" in ''|*[!0-9]*) attente=30 ;; esac\ncase \"$grace\" in ''|*[!0-9]*) grace=10 ;; esac\ncase \"$delai\" in ''|*[!0-9]*) delai=60 ;; esac\ncase \"$pause\" in ''|*[!0-9]*) pause=1 ;; esac\nif [ -z \"$app\" ] || [ -z \"$acquit\" ] || [ -z \"$decision\" ]; then log \"refus=parametres\"; exit 2; fi\ndepart() { LC_ALL=C ps -o lstart= -p \"$1\" 2>/dev/null; }\netat() { ps -o stat= -p \"$1\" 2>/dev/null | tr -d ' '; }\n# L'identite, relevee PENDANT que le jeu vit : il attend cet acquittement avant tout geste.\ndebut=\"$(depart \"$pid\")\"\ncase \"$(etat \"$pid\")\" in ''|Z*) debut=\"\" ;; esac\nif [ -z \"$debut\" ]; then log \"refus=jeu-introuvable\"; exit 5; fi\nvivant() {\n  case \"$(etat \"$pid\")\" in ''|Z*) return 1 ;; esac\n  [ \"$(depart \"$pid\")\" = \"$debut\" ]\n}\nif ! { printf '%s\\npid=%s\\nlstart=%s\\n' 'solvedex-relance-acquit-v1' \"$pid\" \"$debut\" > \"$acquit.tmp\" && mv -f \"$acquit.tmp\" \"$acquit\"; }; then\n  log \"refus=acquittement-impossible\"; exit 5\nfi\nlog \"acquittement pid=$pid\"\n# La decision du jeu : rien n'est termine ni ouvert sans le feu.\nfin() { rm -f \"$acquit\" \"$acquit.tmp\" \"$decision\" 2>/dev/null; }\nn=0\nlimite=$(( delai * 5 ))\nwhile :; do\n  if [ -f \"$decision\" ]; then\n    if [ \"$(cat \"$decision\" 2>/dev/null)\" = feu ]; then break; fi\n    log \"relance=annulee cause=decision-du-jeu\"; fin; exit 6\n  fi\n  if ! vivant; then log \"relance=annulee cause=jeu-ferme-sans-feu\"; fin; exit 6; fi\n  if [ \"$n\" -ge \"$limite\" ]; then log \"relance=annulee cause=pas-de-feu\"; fin; exit 6; fi\n  sleep 0.2\n  n=$(( n + 1 ))\ndone\nfin\nlog \"feu attente_s=$attente\"\nattendre() {\n  limite=$(( $1 * 5 ))\n  n=0\n  while vivant; do\n    [ \"$n\" -ge \"$limite\" ] && return 1\n    sleep 0.2\n    n=$(( n + 1 ))\n  done\n  return 0\n}\nif ! attendre \"$attente\"; then\n  if vivant; then\n    kill -KILL \"$pid\" 2>/dev/null\n    log \"jeu=termine-par-la-relance apres_s=$attente\"\n  fi\n  if ! attendre \"$grace\"; then\n    log \"jeu=toujours-ouvert consequence=pas-de-relance\"\n    exit 4\n  fi\nfi\nlog \"jeu=ferme\"\nif [ ! -d \"$app\" ]; then log \"refus=app-absente\"; exit 2; fi\n# LaunchServices apprend la fin du jeu de facon asynchrone : un open trop tot n'ouvrirait rien ; trois essais.\nessai=1\nwhile :; do\n  sleep \"$pause\"\n  \"$ouvrir\" \"$app\" >/dev/null 2>&1\n  code=$?\n  log \"ouverture essai=$essai code=$code\"\n  [ \"$code\" -eq 0 ] || [ \"$essai\" -ge 3 ] && break\n  essai=$(( essai + 1 ))\ndone\nexit \"$code\"\n";

        // Ecrit le script dans son dossier ; chemin absolu, null en cas d'echec.
        public static string Ecrire(string travail)
        {
            // An empty work folder gives null rather than a path relative to the current
            // directory.
            if (string.IsNullOrEmpty(travail))
            {
                return null;
            }
            string chemin = Path.Combine(travail, "relance.sh");
            // UTF-8 without a byte-order mark keeps "#!" as the first bytes of the file; the write
            // goes through the temporary-then-rename path.
            if (!SolvedexEcritureSure.Ecrire(chemin, new UTF8Encoding(false).GetBytes(Script)))
            {
                return null;
            }
            return chemin;
        }

        // Lit l'acquittement du script : le pid du jeu et l'heure de son depart.
        public static bool LireLAcquittement(byte[] octets, out int pid, out string depart)
        {
            pid = 0;
            depart = null;
            string texte;
            try
            {
                // The decoder throws on invalid bytes; that ArgumentException becomes a plain
                // refusal.
                texte = octets == null ? null : new UTF8Encoding(false, true).GetString(octets);
            }
            catch (ArgumentException)
            {
                return false;
            }
            if (texte == null)
            {
                return false;
            }
            // The script writes three lines plus a final newline, so a valid file splits into at
            // least three pieces with the header first.
            string[] lignes = texte.Split('\n');
            if (lignes.Length < 3 || !string.Equals(lignes[0], EnteteDAcquittement, StringComparison.Ordinal))
            {
                return false;
            }
            string textePid = null;
            // If a key appears more than once, the last occurrence wins.
            foreach (string ligne in lignes)
            {
                if (ligne.StartsWith("pid=", StringComparison.Ordinal))
                {
                    textePid = ligne.Substring(4);
                }
                else if (ligne.StartsWith("lstart=", StringComparison.Ordinal))
                {
                    depart = ligne.Substring(7);
                }
            }
            int valeur;
            // NumberStyles.None rejects signs, spaces and separators, and the pid must be
            // positive. The file is accepted only when the start time also normalizes to non-empty
            // text.
            if (int.TryParse(textePid, NumberStyles.None, CultureInfo.InvariantCulture, out valeur) && valeur > 0)
            {
                pid = valeur;
                return !string.IsNullOrEmpty(NormaliserLeDepart(depart));
            }
            return false;
        }

        // 'ps -o lstart' aligne ses colonnes avec des blancs variables : on plie
        // les suites pour comparer un texte canonique.
        public static string NormaliserLeDepart(string depart)
        {
            if (depart == null)
            {
                return null;
            }
            // Each run of spaces or tabs collapses to a single space. Example: "a  b\tc" becomes
            // "a b c".
            StringBuilder sortie = new StringBuilder();
            bool entreDesMots = false;
            string brut = depart.Trim();
            for (int i = 0; i < brut.Length; i++)
            {
                char c = brut[i];
                if (c == ' ' || c == '\t')
                {
                    entreDesMots = true;
                    continue;
                }
                // The length check is why no leading space is ever emitted.
                if (entreDesMots && sortie.Length > 0)
                {
                    sortie.Append(' ');
                }
                entreDesMots = false;
                sortie.Append(c);
            }
            return sortie.ToString();
        }

        /// <summary>
        /// Both tables are indexed from zero: Sunday is 0 and January is 0.
        /// </summary>
        private static readonly string[] Jours = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        private static readonly string[] Mois = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        // Le depart au format de 'LC_ALL=C ps -o lstart'.
        public static string FormaterLeDepart(int jourDeLaSemaine, int mois, int jour, int heure, int minute, int seconde, int annee)
        {
            // Only the weekday and month are range-checked, because they index the tables; the
            // other fields are formatted as given.
            if (jourDeLaSemaine < 0 || jourDeLaSemaine > 6 || mois < 0 || mois > 11)
            {
                return null;
            }
            // The day of the month has no padding while time fields get two digits, which gives
            // the normalized lstart spacing. Example: (1, 0, 5, 9, 3, 7, y) gives "Mon Jan 5
            // 09:03:07 y".
            return Jours[jourDeLaSemaine] + " " + Mois[mois] + " "
                + jour.ToString(CultureInfo.InvariantCulture) + " "
                + heure.ToString("00", CultureInfo.InvariantCulture) + ":" + minute.ToString("00", CultureInfo.InvariantCulture) + ":" + seconde.ToString("00", CultureInfo.InvariantCulture) + " "
                + annee.ToString(CultureInfo.InvariantCulture);
        }
    }
}
