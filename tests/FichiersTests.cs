/*
 * Unit tests for the file-level pieces of the exchange, each working in its own fresh temporary
 * folder that is deleted on dispose. They cover writing and rereading the journal, creating,
 * opening and renaming held files, the archive fingerprint, and the first-free-name rename used to
 * set a file aside. The journal tests pin which damage is tolerated (a cut-off last line) and
 * which makes the whole journal unreadable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SOLVEDEX.MiseAJour.Echange;
using Xunit;

namespace SOLVEDEX.MiseAJour.Tests
{
    public sealed class FichiersTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own uniquely named
        /// folder.
        /// </summary>
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "solvedex-f-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Two distinct 64-character lowercase hex strings, the shape of a SHA-256 hex digest.
        /// </summary>
        private static readonly string H1 = new string('a', 64), H2 = new string('b', 64);

        public FichiersTests() { Directory.CreateDirectory(dossier); }
        public void Dispose() { Directory.Delete(dossier, true); }
        private string P(string nom) { return Path.Combine(dossier, nom); }

        [Fact]
        public void LeJournalSeRelitEtIgnoreSaDerniereLigneCoupee()
        {
            string j = P("echange-en-cours.txt");
            // Begins a journal with the new and old versions, the executable, the backup folder
            // and the archive fingerprint. It then records one plain move and one replacement.
            using (var t = SolvedexTransaction.Commencer(j, "1.3.0", "1.2.0", "Jeu.exe", "Depannage/maj/ancienne-1.2.0-1", "12-34"))
            {
                t.Intention(new SolvedexDeplacement("a/b.dat", "Depannage/maj/ancienne-1.2.0-1/a/b.dat", 7, H1));
                t.Intention(SolvedexDeplacement.Remplacement("Depannage/maj/p/Jeu.exe", "Jeu.exe", 5, H1, "Depannage/maj/s/Jeu.exe", 9, H2));
            }
            // Beginning again on an existing journal throws, so a journal is never overwritten.
            Assert.Throws<IOException>(() => SolvedexTransaction.Commencer(j, "1.3.0", "1.2.0", "Jeu.exe", "s", "absente"));
            // Appends a line with no newline. A last line cut off like this is ignored, so the
            // reread still gives exactly two moves.
            File.AppendAllText(j, "deplacer\tx\ty\t3");
            Assert.True(SolvedexTransaction.TryLire(j, out Dictionary<string, string> e, out List<SolvedexDeplacement> d));
            // Header values come back as a key map, for example executable_actuel and archive.
            Assert.Equal("Jeu.exe", e["executable_actuel"]);
            Assert.Equal("12-34", e["archive"]);
            Assert.Equal(2, d.Count);
            Assert.Equal(SolvedexNatureDeDeplacement.Deplacer, d[0].Nature);
            Assert.Equal("Depannage/maj/ancienne-1.2.0-1/a/b.dat", d[0].Cible);
            Assert.Equal(7, d[0].Taille);
            SolvedexDeplacement r = d[1];
            Assert.Equal(SolvedexNatureDeDeplacement.Remplacer, r.Nature);
            // A replacement carries seven fields: source, target, size and hash of the new file,
            // then the backup path and the size and hash of the file it replaced.
            Assert.Equal(new object[] { "Depannage/maj/p/Jeu.exe", "Jeu.exe", 5L, H1, "Depannage/maj/s/Jeu.exe", 9L, H2 },
                         new object[] { r.Source, r.Cible, r.Taille, r.Sha256, r.Sauvegarde, r.TailleRemplacee, r.Sha256Remplace });
        }

        [Theory]
        [InlineData("deplacer\tx\ty\t3\n")]                       // a field missing
        [InlineData("deplacer\tx\ty\t-3\t{0}\n")]                 // a negative size
        [InlineData("deplacer\tx\ty\t3\tABC\n")]                  // not a hash
        [InlineData("bouger\tx\ty\t3\t{0}\n")]                    // unknown move
        [InlineData("remplacer\tx\ty\t3\t{0}\ts\tn\t{0}\n")]      // replaced size not a number
        public void UneLigneCompleteAbimeeRendLeJournalIllisible(string ligne)
        {
            string j = P("j.txt");
            // A valid header and one valid move come first, then the damaged line. That line ends
            // with a newline, so it is complete and cannot be excused as cut off.
            File.WriteAllText(j, "solvedex-echange-journal-v1\nshell_id=1.3.0\ndeplacer\ta\tb\t1\t" + H1 + "\n"
                                 + string.Format(CultureInfo.InvariantCulture, ligne, H1));
            // Reading fails. Header values read before the bad line stay available, but the move
            // list is emptied rather than left partial.
            Assert.False(SolvedexTransaction.TryLire(j, out Dictionary<string, string> e, out List<SolvedexDeplacement> d));
            Assert.Equal("1.3.0", e["shell_id"]);
            Assert.Empty(d);
            // A missing journal also returns false, yet both outputs are still non-null.
            Assert.False(SolvedexTransaction.TryLire(P("absent.txt"), out e, out d));
            Assert.NotNull(e); Assert.NotNull(d);
        }

        [Fact]
        public void CreerNeLaisseRienQuandLEcrivainRefuse()
        {
            string f = P("copie.tmp");
            // The writer puts 100 bytes and then refuses its content. Creer returns null with
            // contenu true, and the partial file is removed.
            Assert.Null(SolvedexFichierTenu.Creer(f, s => { s.Write(new byte[100], 0, 100); throw new SolvedexContenuRefuseException("non"); },
                                                  out bool contenu, out int _));
            Assert.True(contenu);
            Assert.False(File.Exists(f));
            File.WriteAllText(f, "deja");
            // An existing target is not replaced. Creer returns null with contenu false and a
            // nonzero errno, and the old content stays.
            Assert.Null(SolvedexFichierTenu.Creer(f, s => s.WriteByte(1), out contenu, out int errno));
            Assert.False(contenu);
            Assert.NotEqual(0, errno);
            Assert.Equal("deja", File.ReadAllText(f));
        }

        [Fact]
        public void RenommerGardeLaTenueEtRefuseUneCibleExistante()
        {
            byte[] octets = Encoding.ASCII.GetBytes("contenu");
            string sha = SolvedexEmpreinte.Hex(SolvedexEmpreinte.Sha256(octets));
            File.WriteAllBytes(P("a"), octets);
            File.WriteAllText(P("c"), "autre");
            using (SolvedexFichierTenu t = SolvedexFichierTenu.Ouvrir(P("a"), true, out SolvedexFichierTenu.Issue issue))
            {
                Assert.Equal(SolvedexFichierTenu.Issue.Ouvert, issue);
                // The file is renamed while it is held. The old name disappears, and Porte
                // confirms that the held file still has its size and SHA-256.
                t.Renommer(P("b"), false);
                Assert.False(File.Exists(P("a")));
                Assert.True(t.Porte(octets.Length, sha));
                // Still held at its new name: an exclusive open is refused, and may pass.
                IOException refus = Assert.Throws<IOException>(() => new FileStream(P("b"), FileMode.Open, FileAccess.Read, FileShare.None).Dispose());
                // The low 16 bits of HResult are the error code that EstUnPartagePassager
                // classifies.
                Assert.True(SolvedexFichierTenu.EstUnPartagePassager(refus.HResult & 0xFFFF));
                using (new FileStream(P("c"), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // While the test holds c with no sharing, Ouvrir gives null with the
                    // Indisponible issue. Its errno is classified the same way as the refusal
                    // above.
                    Assert.Null(SolvedexFichierTenu.Ouvrir(P("c"), true, out issue, out int errno));
                    Assert.Equal(SolvedexFichierTenu.Issue.Indisponible, issue);
                    Assert.True(SolvedexFichierTenu.EstUnPartagePassager(errno));
                }
                // Renaming onto an existing name with false throws and leaves the target intact;
                // with true it replaces it.
                Assert.Throws<IOException>(() => t.Renommer(P("c"), false));
                Assert.Equal("autre", File.ReadAllText(P("c")));
                t.Renommer(P("c"), true);
                Assert.Equal("contenu", File.ReadAllText(P("c")));
            }
            // Once disposed after the rename, nothing is left at the first name, and Ouvrir
            // reports Absent.
            Assert.Null(SolvedexFichierTenu.Ouvrir(P("a"), true, out SolvedexFichierTenu.Issue absent));
            Assert.Equal(SolvedexFichierTenu.Issue.Absent, absent);
        }

        [Fact]
        public void LEmpreinteDeLArchive()
        {
            // With no Depannage/archive the fingerprint is "absente". Otherwise it is the byte
            // size, a dash, then the UTC last-write ticks: 3 bytes give "3-" followed by the
            // ticks.
            Assert.Equal("absente", SolvedexEmpreinteDeLArchive.Mesurer(dossier));
            Directory.CreateDirectory(P("Depannage"));
            File.WriteAllText(P("Depannage/archive"), "123");
            string v = SolvedexEmpreinteDeLArchive.Mesurer(dossier);
            Assert.Equal("3-" + File.GetLastWriteTimeUtc(P("Depannage/archive")).Ticks.ToString(CultureInfo.InvariantCulture), v);
            // The same fingerprint gives Non, and going from absent to present gives Oui. Each
            // malformed old value gives Inconnu: null, empty, no dash, a negative or signed size,
            // or non-numeric ticks.
            Assert.Equal(SolvedexChangementDArchive.Non, SolvedexEmpreinteDeLArchive.AChange(v, v));
            Assert.Equal(SolvedexChangementDArchive.Oui, SolvedexEmpreinteDeLArchive.AChange("absente", v));
            foreach (string pas in new[] { "illisible", null, "", "3", "-5", "3-", "3-x", "+3-4" })
                Assert.Equal(SolvedexChangementDArchive.Inconnu, SolvedexEmpreinteDeLArchive.AChange(pas, v));
        }

        [Fact]
        public void LaMiseDeCotePrendLePremierNomLibre()
        {
            Directory.CreateDirectory(P("d"));
            File.WriteAllText(P("d/j.txt"), "j");
            DateTime t = DateTime.UtcNow;
            // Takes three timestamped x-*.txt names, for this second and the next two. The rename
            // must then land on a name with a -2 suffix and report it to the callback.
            for (int s = 0; s < 3; s++)
                File.WriteAllText(P("d/x-" + t.AddSeconds(s).ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) + ".txt"), "");
            string vu = null;
            string r = SolvedexMiseDeCote.Renommer(dossier, "d/j.txt", "x", ".txt", n => vu = n);
            Assert.Matches(@"^d/x-\d{8}T\d{6}Z-2\.txt$", r);
            Assert.Equal(r, vu);
            Assert.Equal("j", File.ReadAllText(Path.Combine(dossier, r)));
            // j.txt has already been moved, so a second call returns null.
            Assert.Null(SolvedexMiseDeCote.Renommer(dossier, "d/j.txt", "x", ".txt", null));
        }
    }
}
