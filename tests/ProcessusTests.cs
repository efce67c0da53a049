/*
 * Tests the process helpers. They cover reading target pids from crash-reporter command lines and
 * the strict check that a path lies under the game root. They also run SolvedexProcessusWindows
 * against real processes started from a copy of sleep in a temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using SOLVEDEX.MiseAJour.Echange;
using Xunit;

namespace SOLVEDEX.MiseAJour.Tests
{
    public class ProcessusTests
    {
        [Theory]
        [InlineData("WerFault.exe -u -p 4242 -s 120", 4242, 0)]
        [InlineData("\"C:/Program Files/Jeu/UnityCrashHandler64.exe\" --attach 4242 -p 7", 7, 4242)]
        [InlineData("x \"-p 5\" \"--attach 6\"", 0, 0)]
        [InlineData("x -p \"12\" --attach", 12, 0)]
        [InlineData("x -p abc --attach -3", 0, 0)]
        [InlineData("x -p", 0, 0)]
        [InlineData(null, 0, 0)]
        public void LesCiblesSeLisentApresLeurOption(string ligne, int rapport, int gestionnaire)
        {
            // The report target follows -p and the crash-handler target follows --attach, as a
            // separate token. A quoted number is accepted, but a whole quoted "option value" token
            // is not. A non-numeric, negative or missing value, or a null line, gives 0.
            Assert.Equal(rapport, SolvedexLignesDeCommande.CibleDuRapportDErreurs(ligne));
            Assert.Equal(gestionnaire, SolvedexLignesDeCommande.CibleDuGestionnaireDePlantage(ligne));
        }

        [Theory]
        [InlineData("C:/Jeu/a.exe", "C:/Jeu", true)]
        [InlineData("C:/Jeu/Data/b.exe", "C:/Jeu/", true)]
        [InlineData("c:/jeu/A.EXE", "C:/JEU", true)]
        [InlineData("C:/Jeu", "C:/Jeu", false)]
        [InlineData("C:/Jeu/", "C:/Jeu", false)]
        [InlineData("C:/JeuX/a.exe", "C:/Jeu", false)]
        [InlineData("C:/Jeu/../Autre/a.exe", "C:/Jeu", false)]
        [InlineData(null, "C:/Jeu", false)]
        public void SousLaRacineStrictement(string image, string racine, bool attendu)
        {
            // The comparison ignores case and allows a trailing slash on the root. The root
            // itself, a sibling with the same prefix, and a path escaping through ".." are all
            // refused.
            Assert.Equal(attendu, SolvedexProcessusWindows.EstSousLaRacine(image, racine));
        }

        [Fact]
        public void UnVraiProcessusSousLaRacine()
        {
            string racine = Path.Combine(Path.GetTempPath(), "solvedex-" + Guid.NewGuid().ToString("N"));
            string dossier = Path.Combine(racine, "Mon Jeu");
            Directory.CreateDirectory(dossier);
            string exe = Path.Combine(dossier, "Jeu.exe");
            // The folder name has a space, so the image path must be quoted in the command line.
            File.Copy(File.Exists("/bin/sleep") ? "/bin/sleep" : "/usr/bin/sleep", exe);
            var processus = new SolvedexProcessusWindows();
            Process jeu = Process.Start(new ProcessStartInfo(exe, "30") { UseShellExecute = false });
            Process rapport = null;
            try
            {
                int pid = jeu.Id;
                // The second argument excludes that pid from the result.
                Assert.Equal(new[] { pid }, processus.SousLaRacine(racine, 0));
                Assert.Empty(processus.SousLaRacine(racine, pid));
                Assert.Equal(exe, processus.CheminDeLImage(pid));
                Assert.Equal("\"" + exe + "\" 30", processus.LigneDeCommande(pid));
                Assert.NotNull(processus.MomentDeCreation(pid));
                // The sleep runs for 30 s, so a 50 ms wait returns false.
                Assert.False(processus.AttendreLaFin(pid, TimeSpan.FromMilliseconds(50)));

                SolvedexIdentiteDeProcessus vue = null;
                // Terminer shows the process identity to the predicate. A false answer gives
                // IdentiteNonProuvee and the process keeps running.
                Assert.Equal(SolvedexIssueDeTerminaison.IdentiteNonProuvee,
                    processus.Terminer(pid, i => { vue = i; return false; }));
                Assert.Equal(exe, vue.Image);
                Assert.Equal(processus.MomentDeCreation(pid), vue.Creation);
                Assert.EndsWith("Jeu.exe\" 30", vue.LigneDeCommande);
                Assert.True(processus.EstVivant(pid));

                Assert.Equal(SolvedexIssueDeTerminaison.Terminee, processus.Terminer(pid, i => true));
                Assert.False(processus.EstVivant(pid));
                Assert.True(processus.AttendreLaFin(pid, TimeSpan.Zero));
                // Once the process has ended, the queries return null and a second Terminer
                // reports DejaParti.
                Assert.Null(processus.MomentDeCreation(pid));
                Assert.Null(processus.CheminDeLImage(pid));
                Assert.Null(processus.LigneDeCommande(pid));
                Assert.Equal(SolvedexIssueDeTerminaison.DejaParti, processus.Terminer(pid, i => true));
                // A sleeper named WerFault, started from the root, must be listed among the
                // error-report processes.
                File.Copy(exe, Path.Combine(racine, "WerFault"));
                rapport = Process.Start(new ProcessStartInfo(Path.Combine(racine, "WerFault"), "30") { WorkingDirectory = racine });
                Assert.Contains(rapport.Id, processus.RapportsDErreurs());
                // Lancer returns false for a missing executable or a missing working folder.
                Assert.False(processus.Lancer(Path.Combine(racine, "absent.exe"), racine));
                Assert.False(processus.Lancer(exe, Path.Combine(racine, "absent")));
                Assert.True(processus.Lancer(exe, dossier));
            }
            finally
            {
                // Each started process is killed if needed and waited for, so that the folder can
                // then be deleted.
                foreach (Process p in new[] { jeu, rapport })
                {
                    if (p == null) continue;
                    if (!p.HasExited) p.Kill();
                    p.WaitForExit();
                    p.Dispose();
                }
                Directory.Delete(racine, true);
            }
        }
    }
}
