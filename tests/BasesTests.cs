/*
 * Unit tests for the exchanger's building blocks, each run in its own temp folder: path checks and
 * joining, plan parsing, the result JSON, the text log and the safe write. Theory rows state the
 * expected outcome for each input, and the facts check exact bytes or file listings after the
 * call.
 */
using System;
using System.IO;
using System.Text;
using SOLVEDEX.MiseAJour.Echange;
using Xunit;

namespace SOLVEDEX.MiseAJour.Tests
{
    public sealed class BasesTests : IDisposable
    {
        private readonly string racine = Path.Combine(Path.GetTempPath(), "bases-" + Guid.NewGuid().ToString("N"));

        public BasesTests() { Directory.CreateDirectory(racine); }

        public void Dispose() { Directory.Delete(racine, true); }

        /// <summary>
        /// The rows show these rules. A first segment equal to Depannage, in any case, is reserved,
        /// but Depannages is not. Empty, "." and ".." segments, backslashes, colons, tabs, and a
        /// trailing dot or space in a segment make a path invalid. Joindre returns null exactly
        /// when EstValide is false.
        /// </summary>
        [Theory]
        [InlineData("Jeu.exe", true, false)]
        [InlineData("Donnees/a b.dat", true, false)]
        [InlineData("depannage/x", true, true)]
        [InlineData("Depannage", true, true)]
        [InlineData("Depannages/x", true, false)]
        [InlineData("", false, false)]
        [InlineData("a//b", false, false)]
        [InlineData("a/./b", false, false)]
        [InlineData("a/../b", false, false)]
        [InlineData("a\\b", false, false)]
        [InlineData("C:a", false, false)]
        [InlineData("a\tb", false, false)]
        [InlineData("a./b", false, false)]
        [InlineData("a/b ", false, false)]
        public void UnCheminEstValideOuReserveSelonSesSegments(string relatif, bool valide, bool reserve)
        {
            Assert.Equal(valide, SolvedexCheminDeCoquille.EstValide(relatif));
            Assert.Equal(reserve, SolvedexCheminDeCoquille.EstReserve(relatif));
            Assert.Equal(valide, SolvedexCheminDeCoquille.Joindre(racine, relatif) != null);
        }

        [Fact]
        public void JoindreRefuseLeTropLongEtLeLienEstRepere()
        {
            // The remainder fills the full path to exactly 259 characters. Example: a 40-character
            // root leaves 218, so a 218-character name is joined and 219 gives null.
            int reste = 259 - (Path.GetFullPath(racine).Length + 1);
            Assert.Equal(Path.Combine(Path.GetFullPath(racine), new string('a', reste)),
                         SolvedexCheminDeCoquille.Joindre(racine, new string('a', reste)));
            Assert.Null(SolvedexCheminDeCoquille.Joindre(racine, new string('a', reste + 1)));

            Directory.CreateDirectory(Path.Combine(racine, "vrai", "sous"));
            Directory.CreateSymbolicLink(Path.Combine(racine, "vrai", "lien"), Path.Combine(racine, "vrai", "sous"));
            // A path through real folders passes even when its tail does not exist. Once an
            // existing segment is a symbolic link, the path fails, and so does any path below it.
            Assert.True(SolvedexCheminDeCoquille.SansPointDAnalyse(racine, "vrai/sous/absent/plus-loin"));
            Assert.False(SolvedexCheminDeCoquille.SansPointDAnalyse(racine, "vrai/lien"));
            Assert.False(SolvedexCheminDeCoquille.SansPointDAnalyse(racine, "vrai/lien/absent"));
        }

        /// <summary>
        /// The text stops just before the executable value, so each row appends its own variant.
        /// </summary>
        private const string Plan = "solvedex-plan-d-echange-v1\nshell_id=1.3.0\nancien_shell_id=1.2.0\nexecutable_actuel=";

        /// <summary>
        /// Accepted: "Jeu.EXE", with its case kept. Rejected: null, header v2, missing
        /// ancien_shell_id, non-canonical 1.03.0, an executable in a folder, a non-.exe name and a
        /// trailing space. Every rejection gives motif "plan-illisible".
        /// </summary>
        [Theory]
        [InlineData(Plan + "Jeu.EXE\n", true)]
        [InlineData(null, false)]
        [InlineData("solvedex-plan-d-echange-v2\nshell_id=1.3.0\nancien_shell_id=1.2.0\nexecutable_actuel=Jeu.exe", false)]
        [InlineData("solvedex-plan-d-echange-v1\nshell_id=1.3.0\nexecutable_actuel=Jeu.exe", false)]
        [InlineData("solvedex-plan-d-echange-v1\nshell_id=1.03.0\nancien_shell_id=1.2.0\nexecutable_actuel=Jeu.exe", false)]
        [InlineData(Plan + "bin/Jeu.exe", false)]
        [InlineData(Plan + "Jeu.bat", false)]
        [InlineData(Plan + "Jeu.exe ", false)]
        public void LePlanNeSeLitQueComplet(string texte, bool lu)
        {
            bool reussi = SolvedexPlanDEchange.TryLire(texte == null ? null : Encoding.UTF8.GetBytes(texte),
                                                       out SolvedexPlanDEchange plan, out string motif);
            Assert.Equal(lu, reussi);
            Assert.Equal(lu ? null : "plan-illisible", motif);
            if (lu) Assert.Equal("1.3.0|1.2.0|Jeu.EXE", plan.ShellId + "|" + plan.AncienShellId + "|" + plan.ExecutableActuel);
        }

        [Fact]
        public void LeResultatFaitLAllerRetourEtNePorteQueDesCodesConnus()
        {
            var moment = new DateTime(2026, 12, 14, 18, 0, 0, DateTimeKind.Utc);
            // A null shell_id comes back as "" in the JSON, and the UTC moment is written to the
            // second with a Z suffix.
            byte[] octets = new SolvedexResultatDEchange("non-installee", null, "1.2.0", "signature-invalide", moment).EnOctets();
            Assert.Equal("{\"issue\":\"non-installee\",\"shell_id\":\"\",\"ancien_shell_id\":\"1.2.0\",\"motif\":\"signature-invalide\",\"moment\":\"2026-12-14T18:00:00Z\"}",
                         Encoding.UTF8.GetString(octets));
            Assert.True(SolvedexResultatDEchange.TryLire(octets, out SolvedexResultatDEchange lu));
            Assert.Equal("non-installee||1.2.0|signature-invalide", lu.Issue + "|" + lu.ShellId + "|" + lu.AncienShellId + "|" + lu.Motif);
            Assert.Equal(moment, lu.Moment);

            // EnOctets throws rather than write an unknown motif, or issue "reussie" with empty
            // ancien_shell_id and motif.
            Assert.Throws<InvalidOperationException>(() => new SolvedexResultatDEchange("installee", "1.3.0", "", "inconnu", moment).EnOctets());
            Assert.Throws<InvalidOperationException>(() => new SolvedexResultatDEchange("reussie", "1.3.0", "", "", moment).EnOctets());
            string texte = Encoding.UTF8.GetString(octets);
            // TryLire rejects the same unknown motif, issue "reussie" with these fields, a non-ISO
            // time, a JSON array and truncated JSON.
            foreach (string faux in new[] { texte.Replace("signature-invalide", "inconnu"), texte.Replace("non-installee", "reussie"),
                                            texte.Replace("18:00:00Z", "18h"), "[]", "{" })
                Assert.False(SolvedexResultatDEchange.TryLire(Encoding.UTF8.GetBytes(faux), out _));
        }

        [Fact]
        public void LeJournalEcritUneLigneParEntree()
        {
            // A fixed clock at 5 ms makes the timestamp prefix predictable.
            using (var journal = SolvedexJournalTexte.Ouvrir(racine, () => new DateTime(2026, 12, 14, 18, 0, 0, 5, DateTimeKind.Utc)))
            {
                journal.Ecrire("un\r\ndeux");
                journal.Ecrire(SolvedexJournalTexte.Decrire(new IOException("a\nb")));
            }
            // Each of \r and \n in a message becomes a space, so "un\r\ndeux" gives "un  deux".
            // Each entry ends with "\n", which leaves an empty last item after the split.
            Assert.Equal(new[] { "2026-12-14T18:00:00.005Z un  deux", "2026-12-14T18:00:00.005Z exception=IOException message=a b", "" },
                         File.ReadAllText(Path.Combine(racine, "Depannage", "maj", "echangeur.log")).Split('\n'));

            // Une racine qui est un fichier : le journal ne s'ouvre pas et n'échoue pas.
            File.WriteAllText(Path.Combine(racine, "fichier"), "");
            // Ouvrir does not throw here, even with a null clock, and Ecrire then writes nothing.
            using (var muet = SolvedexJournalTexte.Ouvrir(Path.Combine(racine, "fichier"), null)) muet.Ecrire("rien");
        }

        [Fact]
        public void LEcritureSurePoseLaCibleSansLaisserDeTemporaire()
        {
            // Folder "d" does not exist yet, and the first write still succeeds.
            string cible = Path.Combine(racine, "d", "etat.txt");
            Assert.True(SolvedexEcritureSure.Ecrire(cible, Encoding.ASCII.GetBytes("premier")));
            Assert.True(SolvedexEcritureSure.Ecrire(cible, Encoding.ASCII.GetBytes("second")));
            Assert.Equal("second", File.ReadAllText(cible));
            // Only the target remains after two writes: no temporary file is left beside it.
            Assert.Equal(new[] { cible }, Directory.GetFiles(Path.Combine(racine, "d")));
        }
    }
}
