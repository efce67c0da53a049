/*
 * Drives SolvedexDemarrageMac.Demarrer as the game calls it on the Mac, but on Linux through
 * SolvedexSystemeLinux, against a temp folder holding Jeu.app and a work folder. The fixture
 * installs 1.3.0 and keeps 1.2.0 as the preparation of 1.3.0, so a rollback swaps the two bundles.
 * Each test writes a validation mark, starts a version with a fake relauncher, then checks the
 * returned report and the state files left behind. Relanceur stands in for the relaunch script by
 * writing the acknowledgement file the start waits for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SOLVEDEX.MiseAJour.Tests
{
    // Le démarrage sur le Mac tel que le jeu l'appelle, avec le système remplaçant de Linux.
    public sealed class DemarrageMacTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "solvedex-mac-" + Guid.NewGuid().ToString("N"));
        private readonly SolvedexAgencementMac mac;

        public DemarrageMacTests()
        {
            mac = new SolvedexAgencementMac(Path.Combine(dossier, "Jeu.app"), Path.Combine(dossier, "travail"), new SolvedexSystemeLinux());
            Coquille(mac.Installation, "1.3.0");
            // Après la remise, la préparation de 1.3.0 garde l'ancienne installation.
            Coquille(mac.Preparation("1.3.0"), "1.2.0");
        }

        public void Dispose()
        {
            Directory.Delete(dossier, true);
        }

        [Fact]
        public void DeuxDemarragesNonRetenusRendentLAncienneVersionQuiRefuseEnsuiteLaNouvelle()
        {
            // The mark starts with en_cours=non and no failures.
            Marque(mac.DansLeTravail("validation.txt"), "1.2.0", false, 0);
            Relanceur relanceur = new Relanceur();
            // The first two starts stay "en-cours" and report the count before it grows, 0 then 1,
            // without calling the relauncher.
            for (int echecs = 0; echecs < 2; echecs++)
            {
                SolvedexBilanDuDemarrageMac enCours = Demarrer("1.3.0", relanceur);
                Assert.Equal(("en-cours", echecs, (string)null), (enCours.Validation, enCours.Echecs, enCours.Retour));
            }
            Assert.False(relanceur.Lance);

            // The third start reaches 2 failures: it swaps the bundles, calls the relauncher and
            // records decision "feu".
            SolvedexBilanDuDemarrageMac tente = Demarrer("1.3.0", relanceur);
            Assert.Equal(("retour-tente", 2, (string)null), (tente.Validation, tente.Echecs, tente.MotifDuRetour));
            Assert.True(relanceur.Lance);
            Assert.Equal("1.2.0", Version(mac.Installation));
            Assert.Equal("1.3.0", Version(mac.Preparation("1.3.0")));
            Assert.Equal("feu", File.ReadAllText(mac.DansLeTravail("relance-decision.txt")));

            // L'ancienne version redémarre : le retour est fait, la nouvelle refusée durablement.
            SolvedexBilanDuDemarrageMac ancienne = Demarrer("1.2.0", relanceur);
            // Le résultat du retour, écrit puis repris dans le même démarrage.
            Assert.Equal(("fait", "lu", (string)null), (ancienne.Retour, ancienne.Journal, ancienne.Validation));
            Assert.False(File.Exists(mac.DansLeTravail("validation.txt")));
            Assert.False(File.Exists(mac.DansLeTravail("retour-en-cours.txt")));
            // Header, then installation, shell_id and motif. The final "\n" leaves an empty last
            // item.
            Assert.Equal(new[] { "solvedex-refus-durable-mac-v1", "installation=" + mac.Installation, "shell_id=1.3.0", "motif=mise-a-jour-non-demarree", "" },
                         File.ReadAllText(mac.DansLeTravail("refus.txt")).Split('\n'));
        }

        [Theory]
        [InlineData("1.2.0", "repris-du-temporaire", 1)]
        [InlineData("1.1.0", "reconstruit", 0)]
        public void UneMarquePerdueNEstRepriseQueDUnTemporaireQuiConcorde(string ancienDuTemporaire, string issue, int echecs)
        {
            string marque = mac.DansLeTravail("validation.txt");
            // This mark has a negative count and missing keys, so LireDepuis rejects it as lost.
            File.WriteAllText(marque, "solvedex-validation-mac-v1\nshell_id=1.3.0\nechecs=-1\n");
            // A temporary file beside the mark, named with a dot, 16 hex digits and ".tmp".
            string temporaire = marque + ".0123456789abcdef.tmp";
            Marque(temporaire, ancienDuTemporaire, true, 0);

            SolvedexBilanDuDemarrageMac bilan = Demarrer("1.3.0", new Relanceur());

            // A temporary file whose ancien_shell_id, 1.2.0, matches the kept version is taken
            // over, and its count grows to 1. One naming 1.1.0 is ignored and the mark is rebuilt
            // with no failures. Either way the temporary file is removed and the mark is rewritten
            // with 1.2.0.
            Assert.Equal((issue, "en-cours", echecs), (bilan.EtatPerdu, bilan.Validation, bilan.Echecs));
            Assert.False(File.Exists(temporaire));
            SolvedexValidationMac ecrite = SolvedexValidationMac.Lire(mac.Travail);
            Assert.Equal(("1.2.0", mac.Installation, true, echecs), (ecrite.AncienShellId, ecrite.Installation, ecrite.EnCours, ecrite.Echecs));
        }

        [Theory]
        [InlineData("absente", "preparation-absente", true)]
        [InlineData("liee", "preparation-liee", true)]
        [InlineData("sans-executable", "executable-absent", true)]
        [InlineData("autre-version", "sauvegarde-differente", true)]
        [InlineData("sans-installation", "echange-impossible", false)]
        public void UneSauvegardeAbimeeOuUnEchangeEchoueRefusentLeRetour(string degat, string motif, bool abandonne)
        {
            // Each case damages the kept 1.2.0 bundle, or the installation, in its own way and
            // names the expected motif.
            string sauvegarde = mac.Preparation("1.3.0");
            string ailleurs = Path.Combine(dossier, "ailleurs.app");
            // Every case except the missing installation removes the kept bundle first.
            if (degat != "sans-installation")
            {
                Directory.Delete(sauvegarde, true);
            }
            if (degat == "liee")
            {
                Coquille(ailleurs, "1.2.0");
                Directory.CreateSymbolicLink(sauvegarde, ailleurs);
            }
            else if (degat == "sans-executable" || degat == "autre-version")
            {
                Coquille(sauvegarde, degat == "autre-version" ? "1.1.0" : "1.2.0");
                if (degat == "sans-executable")
                {
                    File.Delete(Path.Combine(sauvegarde, "Contents", "MacOS", "jeu"));
                }
            }
            else if (degat == "sans-installation")
            {
                Directory.Delete(mac.Installation, true);
            }
            // One failure already counted: this start brings it to 2, enough for a rollback
            // attempt.
            Marque(mac.DansLeTravail("validation.txt"), "1.2.0", true, 1);
            Relanceur relanceur = new Relanceur();

            SolvedexBilanDuDemarrageMac bilan = Demarrer("1.3.0", relanceur);

            Assert.Equal(("retour-refuse", motif, 2), (bilan.Validation, bilan.MotifDuRetour, bilan.Echecs));
            Assert.False(relanceur.Lance);
            Assert.False(File.Exists(mac.DansLeTravail("retour-en-cours.txt")));
            // retour-abandonne.txt is written for a damaged kept bundle, but not for a failed
            // swap.
            Assert.Equal(abandonne, File.Exists(mac.DansLeTravail("retour-abandonne.txt")));
            // Un retour abandonné n'est plus tenté pour cette version.
            Assert.Equal(abandonne ? "retour-abandonne" : "retour-refuse", Demarrer("1.3.0", relanceur).Validation);
        }

        [Theory]
        [InlineData(Acquittement.AutrePid, "acquittement-refuse")]
        [InlineData(Acquittement.AutreDepart, "acquittement-refuse")]
        [InlineData(Acquittement.Aucun, "acquittement-absent")]
        public void UnAcquittementQuiNEstPasLeNotreAnnuleLaRelance(Acquittement acquittement, string motif)
        {
            Marque(mac.DansLeTravail("validation.txt"), "1.2.0", true, 1);
            // Un acquittement d'un coup précédent ne vaut pas pour celui-ci.
            Relanceur.Acquitter(Acquittement.Juste, mac.DansLeTravail("relance-acquit.txt"), Environment.ProcessId);

            // A 0.3 s delay makes the wait for the acknowledgement end quickly.
            SolvedexBilanDuDemarrageMac bilan = Demarrer("1.3.0", new Relanceur { Ecrit = acquittement }, 0.3);

            Assert.Equal(("retour-refuse", motif), (bilan.Validation, bilan.MotifDuRetour));
            // The relaunch is cancelled even though the bundles were already swapped.
            Assert.Equal("annule", File.ReadAllText(mac.DansLeTravail("relance-decision.txt")));
            // L'échange est fait : l'ancienne version s'ouvrira au prochain lancement.
            Assert.Equal("1.2.0", Version(mac.Installation));
            Assert.True(File.Exists(mac.DansLeTravail("retour-en-cours.txt")));
        }

        /// <summary>
        /// Juste writes the right pid and start time, AutrePid writes pid+1, AutreDepart writes a
        /// 1970 start time, and Aucun writes no file.
        /// </summary>
        public enum Acquittement { Juste, AutrePid, AutreDepart, Aucun }

        // Fait ce que le script ferait d'abord : l'acquittement, avant de rendre la main.
        private sealed class Relanceur : ISolvedexRelanceurMac
        {
            public Acquittement Ecrit;
            public bool Lance;

            /// <summary>
            /// Lance is true only when the script file holds exactly SolvedexRelanceMac.Script. The
            /// ack path and the pid come from the variables passed in, and the result is always
            /// true.
            /// </summary>
            public bool Lancer(string script, IDictionary<string, string> variables)
            {
                Lance = File.ReadAllText(script) == SolvedexRelanceMac.Script;
                Acquitter(Ecrit, variables["SOLVEDEX_MAJ_ACQUIT"], int.Parse(variables["SOLVEDEX_MAJ_PID"]));
                return true;
            }

            public static void Acquitter(Acquittement ecrit, string chemin, int pid)
            {
                // LC_ALL=C keeps the ps start time in a fixed English format.
                ProcessStartInfo ps = new ProcessStartInfo("ps", "-o lstart= -p " + pid) { RedirectStandardOutput = true };
                ps.Environment["LC_ALL"] = "C";
                string lstart;
                using (Process processus = Process.Start(ps))
                {
                    lstart = processus.StandardOutput.ReadToEnd().Trim();
                }
                if (ecrit != Acquittement.Aucun)
                {
                    lstart = ecrit == Acquittement.AutreDepart ? "Thu Jan  1 00:00:00 1970" : lstart;
                    // The file is the ack header, then pid and lstart lines, each ending in "\n".
                    File.WriteAllText(chemin, "solvedex-relance-acquit-v1\npid=" + (ecrit == Acquittement.AutrePid ? pid + 1 : pid) + "\nlstart=" + lstart + "\n");
                }
            }
        }

        private SolvedexBilanDuDemarrageMac Demarrer(string version, Relanceur relanceur, double delai = 5)
        {
            return SolvedexDemarrageMac.Demarrer(mac, version, relanceur, delai);
        }

        private void Marque(string chemin, string ancien, bool enCours, int echecs)
        {
            // Always a mark for 1.3.0, with retenu=non and the chosen earlier version, state and
            // count.
            File.WriteAllText(chemin, "solvedex-validation-mac-v1\nshell_id=1.3.0\nancien_shell_id=" + ancien + "\ninstallation=" + mac.Installation
                + "\nen_cours=" + (enCours ? "oui" : "non") + "\nretenu=non\nechecs=" + echecs + "\n");
        }

        private static void Coquille(string app, string version)
        {
            Directory.CreateDirectory(Path.Combine(app, "Contents", "MacOS"));
            // A minimal bundle: Info.plist names executable jeu and the version, with a shell
            // script at Contents/MacOS/jeu.
            File.WriteAllText(Path.Combine(app, "Contents", "Info.plist"), "<?xml version=\"1.0\"?>\n<plist version=\"1.0\"><dict>\n\t<key>CFBundleExecutable</key>\n\t<string>jeu</string>\n"
                + "\t<key>CFBundleShortVersionString</key>\n\t<string>" + version + "</string>\n</dict></plist>\n");
            File.WriteAllText(Path.Combine(app, "Contents", "MacOS", "jeu"), "#!/bin/sh\n");
        }

        private static string Version(string app)
        {
            // Reads the installed version from CFBundleShortVersionString, so the tests can see
            // which bundle sits where after a swap.
            return SolvedexCoquilleMac.ChaineDuPlist(File.ReadAllBytes(Path.Combine(app, "Contents", "Info.plist")), "CFBundleShortVersionString");
        }
    }
}
