using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace SOLVEDEX.MiseAJour
{
    public sealed class SolvedexRepriseDuResultatMac
    {
        public SolvedexResultatDEchange Resultat { get; set; }
        /// <summary>absent, lu, illisible ou incoherent.</summary>
        public string Journal { get; set; }
    }

    // La remise sur le Mac : le résultat de la dernière remise, et le retour à la version d'avant.
    public static class SolvedexEchangeMac
    {
        public static SolvedexRepriseDuResultatMac ReprendreLeJournal(SolvedexAgencementMac mac, string quiTourne)
        {
            string etat;
            SolvedexResultatDEchange resultat = SolvedexDemarrageMac.LireLeResultat(mac, quiTourne, out etat);
            // Sans résultat, rien à journaliser.
            if (etat != "absent")
            {
                string ligne = "resultat=" + etat + " qui_tourne=" + quiTourne;
                if (resultat != null)
                {
                    ligne += " issue=" + resultat.Issue + " shell_id=" + resultat.ShellId + " ancien_shell_id=" + resultat.AncienShellId + " motif=" + resultat.Motif;
                }
                SolvedexCoquilleMac.Journaliser(mac.Travail, ligne);
            }
            return new SolvedexRepriseDuResultatMac { Resultat = resultat, Journal = etat };
        }

        // Remet la version d'avant, gardée dans la préparation de la version lancée, et fait relancer
        // le jeu par le script. Null quand la relance a reçu le feu, sinon le motif du refus.
        public static string RemettreLAncienne(SolvedexAgencementMac mac, SolvedexValidationMac marque,
                                               ISolvedexRelanceurMac relanceur, double delaiSecondes)
        {
            if (mac == null || mac.Systeme == null || marque == null || relanceur == null)
            {
                return "systeme-absent";
            }
            // 1. La sauvegarde doit garder exactement la version d'avant ; sinon le retour est abandonné
            //    pour cette version.
            string motif = SolvedexCoquilleMac.VerifierLaPreparation(mac, marque.ShellId, false);
            if (motif == null && !string.Equals(SolvedexDemarrageMac.AncienneVersionSauvegardee(mac, marque.ShellId), marque.AncienShellId, StringComparison.Ordinal))
            {
                motif = "sauvegarde-differente";
            }
            if (motif != null)
            {
                SolvedexCoquilleMac.EcrireUnEtat(mac.DansLeTravail("retour-abandonne.txt"), "solvedex-retour-abandonne-mac-v1",
                    mac.GesteDEcriture("retour-abandonne.txt"), "shell_id", marque.ShellId, "motif", motif);
                return motif;
            }
            // 2. Le journal du retour d'abord, puis l'échange atomique de l'installation et de la sauvegarde.
            string journal = mac.DansLeTravail("retour-en-cours.txt");
            if (SolvedexCoquilleMac.EcrireUnEtat(journal, "solvedex-shell-rollback-journal-mac-v1", mac.GesteDEcriture("retour-en-cours.txt"),
                    "shell_id", marque.ShellId, "ancien_shell_id", marque.AncienShellId) != null)
            {
                return "journal-impossible";
            }
            if (!mac.Systeme.Echanger(mac.Installation, mac.Preparation(marque.ShellId)))
            {
                SolvedexCoquilleMac.Supprimer(journal);
                return "echange-impossible";
            }
            SolvedexCoquilleMac.Journaliser(mac.Travail, "retour=echange shell_id=" + marque.ShellId + " ancien_shell_id=" + marque.AncienShellId);
            // 3. Le script de relance, sans acquittement ni décision d'un coup précédent.
            string script = SolvedexRelanceMac.Ecrire(mac.Travail);
            if (script == null)
            {
                return "relance-impossible";
            }
            string acquit = mac.DansLeTravail("relance-acquit.txt");
            string decision = mac.DansLeTravail("relance-decision.txt");
            SolvedexCoquilleMac.Supprimer(acquit);
            SolvedexCoquilleMac.Supprimer(decision);
            int pid = Environment.ProcessId;
            Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "SOLVEDEX_MAJ_PID", pid.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "SOLVEDEX_MAJ_APP", mac.Installation },
                { "SOLVEDEX_MAJ_JOURNAL", mac.DansLeTravail("journal.txt") },
                { "SOLVEDEX_MAJ_ACQUIT", acquit },
                { "SOLVEDEX_MAJ_DECISION", decision },
            };
            if (!relanceur.Lancer(script, variables))
            {
                return "relance-impossible";
            }
            // 4. Le feu seulement pour un acquittement qui nous désigne, pid et départ.
            motif = AttendreLAcquittement(mac, acquit, pid, delaiSecondes);
            bool decide = SolvedexEcritureSure.Ecrire(decision, Encoding.ASCII.GetBytes(motif == null ? SolvedexRelanceMac.DecisionFeu : SolvedexRelanceMac.DecisionAnnule));
            if (motif == null && !decide)
            {
                motif = "decision-impossible";
            }
            SolvedexCoquilleMac.Journaliser(mac.Travail, motif == null ? "relance=feu pid=" + pid.ToString(System.Globalization.CultureInfo.InvariantCulture) : "relance=annule motif=" + motif);
            return motif;
        }

        private static string AttendreLAcquittement(SolvedexAgencementMac mac, string acquit, int pid, double delaiSecondes)
        {
            DateTime? depart = mac.Systeme.Depart(pid);
            if (depart == null)
            {
                return "depart-introuvable";
            }
            DateTime d = depart.Value;
            string attendu = SolvedexRelanceMac.FormaterLeDepart((int)d.DayOfWeek, d.Month - 1, d.Day, d.Hour, d.Minute, d.Second, d.Year);
            Stopwatch chrono = Stopwatch.StartNew();
            while (true)
            {
                // Le script pose l'acquittement d'un seul renommage : présent, il est entier.
                byte[] octets = SolvedexFichierBorne.Lire(acquit, 4096);
                if (octets != null)
                {
                    int lu;
                    string lstart;
                    bool accepte = SolvedexRelanceMac.LireLAcquittement(octets, out lu, out lstart)
                        && lu == pid
                        && string.Equals(SolvedexRelanceMac.NormaliserLeDepart(lstart), attendu, StringComparison.Ordinal);
                    return accepte ? null : "acquittement-refuse";
                }
                // Written so that a NaN delay stops at once.
                if (!(chrono.Elapsed.TotalSeconds < delaiSecondes))
                {
                    return "acquittement-absent";
                }
                Thread.Sleep(100);
            }
        }
    }
}
