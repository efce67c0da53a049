/*
 * Drives the updater's exchange command end to end on a throwaway game folder held by Banc. Each
 * test installs 1.2.0 from Anciens, prepares 1.3.0 from Neufs, then runs the program with
 * command-line arguments and checks the exit code, the files on disk and the records left under
 * Depannage/maj. Failures are injected through banc.Env hooks, mainly a callback after each
 * durable step that throws at a chosen count. Interrompre leaves a journal behind for the restore
 * tests, and AssertAncienneInstallation is the shared proof that the 1.2.0 files are back.
 */
using System;
using System.Diagnostics;
using System.IO;
using SOLVEDEX.MiseAJour.Echange;
using Xunit;

namespace SOLVEDEX.MiseAJour.Tests
{
    /// <summary>L'échangeur joué comme Main le joue, sur un dossier de jeu jetable.</summary>
    public class EchangeurTests
    {
        /// <summary>
        /// Path and content pairs of the installed 1.2.0. vieux.txt exists only here, so a
        /// successful exchange must move it away, while pareil.txt has the same content in both
        /// versions.
        /// </summary>
        private static readonly string[][] Anciens =
        {
            new[] { "Jeu.exe", "jeu 1.2" }, new[] { "a.txt", "a 1.2" },
            new[] { "vieux.txt", "vieux" }, new[] { "pareil.txt", "pareil" },
        };

        /// <summary>
        /// Path and content pairs of 1.3.0. b/c.txt is new and sits in a subfolder, so it must be
        /// absent before the exchange and present after it.
        /// </summary>
        private static readonly string[][] Neufs =
        {
            new[] { "Jeu.exe", "jeu 1.3 !" }, new[] { "a.txt", "a 1.3" },
            new[] { "pareil.txt", "pareil" }, new[] { "b/c.txt", "nouveau" },
        };

        /// <summary>
        /// Only installs and prepares, returning the plan path. The exchange itself is not run
        /// here, so a test can set hooks or replace files before calling Executer.
        /// </summary>
        private static string Echanger(Banc banc)
        {
            banc.Installer("1.2.0", "Jeu.exe", Anciens);
            return banc.Preparer("1.2.0", "1.3.0", "Jeu.exe", Neufs);
        }

        private static void AssertAncienneInstallation(Banc banc)
        {
            // Every 1.2.0 file must read back with its old content. Lire gives null for a missing
            // file, so the 1.3.0-only file must not be left behind.
            foreach (string[] f in Anciens) Assert.Equal(f[1], banc.Lire(f[0]));
            Assert.Null(banc.Lire("b/c.txt"));
        }

        [Fact]
        public void UnEchangePoseLaNouvelleVersionEtGardeLAncienne()
        {
            using (var banc = new Banc())
            {
                string plan = Echanger(banc);
                // Exit code 0 means the exchange went through.
                Assert.Equal(0, banc.Executer("echanger", "--plan", plan));

                foreach (string[] f in Neufs) Assert.Equal(f[1], banc.Lire(f[0]));
                Assert.Null(banc.Lire("vieux.txt"));
                // The removed file and both replaced files are kept in the ancienne-1.2.0-1
                // folder, with their 1.2.0 contents.
                Assert.Equal("vieux", banc.Lire("Depannage/maj/ancienne-1.2.0-1/vieux.txt"));
                Assert.Equal("a 1.2", banc.Lire("Depannage/maj/ancienne-1.2.0-1/a.txt"));
                Assert.Equal("jeu 1.2", banc.Lire("Depannage/maj/ancienne-1.2.0-1/Jeu.exe"));
                // The installed-shell record must equal, as UTF-8 text, the manifest Banc built
                // for 1.3.0.
                Assert.Equal(System.Text.Encoding.UTF8.GetString(Banc.Manifeste("1.3.0", "Jeu.exe", Neufs)),
                             banc.Lire("Depannage/coquille-installee.json"));
                Assert.Contains("\"issue\":\"installee\"", banc.Lire("Depannage/maj/resultat.json"));
                // A successful exchange leaves no journal for a later session to replay.
                Assert.False(File.Exists(banc.Chemin("Depannage/maj/echange-en-cours.txt")));
                // The count of 4 matches the four entries of Neufs.
                Assert.Contains("manifeste=verifie shell_id=1.3.0 fichiers=4", banc.Lire("Depannage/maj/echangeur.log"));
            }
        }

        [Fact]
        public void UnDeplacementEnPanneEstDefaitDansLaMemeSession()
        {
            using (var banc = new Banc())
            {
                string plan = Echanger(banc);
                int deplacements = 0;
                // Counts durable steps named "deplacement" and throws on the third. Two moves are
                // then already done, and they must be undone before the program exits.
                banc.Env.ApresUneEtapeDurable = etape =>
                {
                    if (etape == "deplacement" && ++deplacements == 3) throw new IOException("panne");
                };
                // EchangeRestaure rather than an error code: the failure was absorbed by rolling
                // back in the same run.
                Assert.Equal(SolvedexCodesDeSortie.EchangeRestaure, banc.Executer("echanger", "--plan", plan));
                AssertAncienneInstallation(banc);
                Assert.Contains("\"motif\":\"deplacement-impossible\"", banc.Lire("Depannage/maj/resultat.json"));
            }
        }

        [Fact]
        public void UnJeuFigeEstTerminePuisEchange()
        {
            using (var banc = new Banc())
            {
                string plan = Echanger(banc);
                File.Delete(banc.Chemin("Jeu.exe"));
                // A copy of the system sleep binary is placed under the game's executable name, so
                // a live process runs from Jeu.exe in the game folder.
                File.Copy(File.Exists("/bin/sleep") ? "/bin/sleep" : "/usr/bin/sleep", banc.Chemin("Jeu.exe"));
                using (Process jeu = Process.Start(new ProcessStartInfo(banc.Chemin("Jeu.exe"), "60") { WorkingDirectory = banc.Racine }))
                {
                    try
                    {
                        // Gives the process time to start before its pid is handed over.
                        System.Threading.Thread.Sleep(100);
                        // With the program start set to now and a 300 ms allowance, the wait for
                        // the game runs out long before the 60 s sleep ends. The log must then say
                        // the exchanger ended the game because of the delay.
                        banc.Env.DebutDuProgramme = DateTime.UtcNow;
                        banc.Env.AttenteAvantDeTerminerLeJeu = TimeSpan.FromMilliseconds(300);
                        Assert.Equal(0, banc.Executer("echanger", "--plan", plan, "--pid", jeu.Id.ToString()));

                        Assert.Contains("jeu=termine-par-l-echangeur cause=delai", banc.Lire("Depannage/maj/echangeur.log"));
                        Assert.Contains("resultat=ok", banc.Lire("Depannage/maj/echangeur.log"));
                        foreach (string[] f in Neufs) Assert.Equal(f[1], banc.Lire(f[0]));
                        Assert.True(jeu.HasExited);
                    }
                    finally
                    {
                        // Kills the sleeper if an assertion failed before the exchanger ended it.
                        if (!jeu.HasExited) jeu.Kill();
                    }
                }
            }
        }

        /// <summary>Un échange coupé en plein vol, puis sa restauration coupée à son tour : le
        /// journal reste pour la session suivante.</summary>
        private static void Interrompre(Banc banc)
        {
            string plan = Echanger(banc);
            int deplacements = 0;
            banc.Env.ApresUneEtapeDurable = etape =>
            {
                // The second move throws, and so does every restoration step, so the in-session
                // rollback fails too. The run ends with ErreurInterne and the journal stays on
                // disk.
                if ((etape == "deplacement" && ++deplacements == 2) || etape.StartsWith("restauration-", StringComparison.Ordinal))
                    throw new IOException("coupure");
            };
            Assert.Equal(SolvedexCodesDeSortie.ErreurInterne, banc.Executer("echanger", "--plan", plan));
            Assert.True(File.Exists(banc.Chemin("Depannage/maj/echange-en-cours.txt")));
            // Clears the hook so that the later restore runs without injected failures.
            banc.Env.ApresUneEtapeDurable = null;
        }

        [Fact]
        public void UnEchangeInterrompuEstRestaure()
        {
            using (var banc = new Banc())
            {
                Interrompre(banc);
                // The restore command replays the leftover journal and reports
                // EchangePrecedentRestaure.
                Assert.Equal(SolvedexCodesDeSortie.EchangePrecedentRestaure, banc.Executer("restaurer"));
                AssertAncienneInstallation(banc);
                Assert.False(File.Exists(banc.Chemin("Depannage/maj/echange-en-cours.txt")));
                Assert.Contains("\"issue\":\"restauree\"", banc.Lire("Depannage/maj/resultat.json"));
            }
        }

        [Fact]
        public void UneInstallationModifieeALaMainNEstPasTouchee()
        {
            using (var banc = new Banc())
            {
                Interrompre(banc);
                // The installation is changed by hand after the interruption. Restore must then
                // refuse with InstallationModifiee, keep the edit and rename the journal to a
                // single echange-perime-* file.
                banc.Ecrire("a.txt", "retouche");
                Assert.Equal(SolvedexCodesDeSortie.InstallationModifiee, banc.Executer("restaurer"));
                Assert.Equal("retouche", banc.Lire("a.txt"));
                Assert.Single(Directory.GetFiles(banc.Chemin("Depannage/maj"), "echange-perime-*.txt"));
                Assert.False(File.Exists(banc.Chemin("Depannage/maj/echange-en-cours.txt")));
            }
        }

        [Fact]
        public void UnJournalIllisibleEstAbandonneALaTroisiemeTentative()
        {
            using (var banc = new Banc())
            {
                // A journal that does not parse. The first two runs, one with "restaurer" and one
                // with no arguments, report RestaurationIncomplete and keep it. The third run
                // renames it, unchanged, to echange-abandonne.txt, and the fourth finds nothing to
                // do.
                banc.Ecrire("Depannage/maj/echange-en-cours.txt", "pas un journal\n");
                Assert.Equal(SolvedexCodesDeSortie.RestaurationIncomplete, banc.Executer("restaurer"));
                Assert.Equal(SolvedexCodesDeSortie.RestaurationIncomplete, banc.Executer());
                Assert.False(File.Exists(banc.Chemin("Depannage/maj/echange-abandonne.txt")));
                Assert.Equal(SolvedexCodesDeSortie.RestaurationIncomplete, banc.Executer("restaurer"));
                Assert.Equal("pas un journal\n", banc.Lire("Depannage/maj/echange-abandonne.txt"));
                Assert.Equal(SolvedexCodesDeSortie.RienAFaire, banc.Executer("restaurer"));
            }
        }

        [Fact]
        public void LesRefusAvantToutGeste()
        {
            using (var banc = new Banc())
            {
                // An unknown command, and --plan given to restaurer, are both refused as invalid
                // arguments.
                Assert.Equal(SolvedexCodesDeSortie.ArgumentsInvalides, banc.Executer("nimportequoi"));
                Assert.Equal(SolvedexCodesDeSortie.ArgumentsInvalides, banc.Executer("restaurer", "--plan", "x"));

                string plan = Echanger(banc);
                // Un plan hors de son dossier de préparation n'est pas lu.
                File.Copy(plan, banc.Chemin("plan.txt"));
                Assert.Equal(SolvedexCodesDeSortie.PlanIllisible, banc.Executer("echanger", "--plan", banc.Chemin("plan.txt")));
                Assert.Contains("\"motif\":\"plan-illisible\"", banc.Lire("Depannage/maj/resultat.json"));

                // Flips the low bit of the byte before last in the prepared manifest, so its
                // signature no longer matches.
                byte[] manifeste = File.ReadAllBytes(banc.Chemin("Depannage/maj/preparation/1.3.0/coquille.json"));
                manifeste[manifeste.Length - 2] ^= 1;
                banc.Ecrire("Depannage/maj/preparation/1.3.0/coquille.json", manifeste);
                Assert.Equal(SolvedexCodesDeSortie.ManifesteRefuse, banc.Executer("echanger", "--plan", plan));
                Assert.Contains("\"motif\":\"signature-invalide\"", banc.Lire("Depannage/maj/resultat.json"));

                // While the test holds the lock file with no sharing, an exchange exits with
                // VerrouOccupe.
                using (new FileStream(banc.Chemin("Depannage/maj/verrou"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    Assert.Equal(SolvedexCodesDeSortie.VerrouOccupe, banc.Executer("echanger", "--plan", plan));
                // None of the refusals above changed the installed 1.2.0.
                AssertAncienneInstallation(banc);
            }
        }
    }
}
