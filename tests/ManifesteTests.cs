/*
 * Checks the reading of signed shell manifests: the embedded public key matches the test private
 * key, and a signed manifest parses with case-insensitive path lookups. Each rule violation yields
 * its own motif, in a fixed order of checks.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.MiseAJour.Echange;
using Xunit;

namespace SOLVEDEX.MiseAJour.Tests
{
    public class ManifesteTests
    {
        /// <summary>
        /// Two path and content pairs of 3 bytes each, hence a total of 6 bytes.
        /// </summary>
        private static readonly string[] Jeu = { "Jeu.exe", "jeu" }, Donnees = { "Donnees/a.bin", "abc" };

        [Fact]
        public void UnManifesteSigneSeLitAvecLaCleEmbarquee()
        {
            SolvedexCleDeSignature cle = SolvedexCleDeSignature.Embarquee();
            using (RSA privee = RSA.Create())
            {
                privee.ImportFromPem(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "donnees", "cle-privee-de-test.pem")));
                // The embedded key is identified by the lowercase hex SHA-256 of its RSA modulus.
                Assert.Equal(SolvedexEmpreinte.Hex(SolvedexEmpreinte.Sha256(privee.ExportParameters(false).Modulus)), cle.EmpreinteDuModule());
            }
            byte[] octets = Banc.Manifeste("1.3.0", "Jeu.exe", Jeu, Donnees);
            SolvedexManifesteDeCoquille m = SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(octets, Banc.Signer(octets), cle,
                new SolvedexAttentesDuManifeste { CoquilleAttendue = "1.3.0", CoquilleLocale = "1.2.0", BaseEmbarquee = "1.3.0", ExecutableAttendu = "JEU.exe" }).Manifeste;
            Assert.Equal(6, m.TotalOctets);
            // Trouver ignores case but returns the stored spelling. A folder name matches no file.
            SolvedexFichierDeCoquille a = m.Trouver("donnees/A.BIN");
            Assert.Equal("Donnees/a.bin", a.Chemin);
            Assert.Null(m.Trouver("Donnees"));
            string sha = SolvedexEmpreinte.Hex(SolvedexEmpreinte.Sha256(Encoding.UTF8.GetBytes("abc")));
            // Both the size and the hash must match, and an uppercase hash does not count as a
            // match.
            Assert.True(SolvedexComparaisonDeFichier.MemeContenu(3, sha, a));
            Assert.False(SolvedexComparaisonDeFichier.MemeContenu(3, sha.ToUpperInvariant(), a));
            Assert.False(SolvedexComparaisonDeFichier.MemeContenu(4, sha, a));
            // OctetsSignes returns a fresh copy, so writing into it leaves the signed bytes
            // unchanged.
            m.OctetsSignes()[0] = 0;
            Assert.Equal(octets, m.OctetsSignes());
            // Une clé trop courte n'est pas utilisable ; un PEM illisible ne donne pas de clé.
            using (RSA courte = RSA.Create(1024))
                Assert.False(SolvedexCleDeSignature.DepuisPem("c", courte.ExportSubjectPublicKeyInfoPem()).EstUtilisable);
            Assert.Null(SolvedexCleDeSignature.DepuisPem("c", "-----BEGIN PUBLIC KEY-----\nxx\n-----END PUBLIC KEY-----"));
        }

        // Each case also breaks the rules checked after its own, to pin the order.
        [Theory]
        [InlineData("!cle", "", null, "cle-absente")]
        [InlineData("!sig", "", null, "manifeste-illisible")]
        [InlineData("!1.3.0\"", "1.2.0\"", "1.3.0", "signature-invalide")]
        [InlineData("}]}", "}]", "1.2.0", "manifeste-illisible")]
        [InlineData("\"fichiers\"", "\"fichiers\":1,\"x\"", "1.2.0", "manifeste-illisible")]
        [InlineData("\"taille\":3", "\"taille\":\"3\"", "1.2.0", "manifeste-illisible")]
        [InlineData("\"taille\":3", "\"taille\":-3", "1.2.0", "manifeste-illisible")]
        [InlineData("\"sha256\":\"ba", "\"sha256\":\"BA", "1.2.0", "manifeste-illisible")]
        [InlineData("Donnees/a.bin", "JEU.exe", "1.2.0", "manifeste-illisible")]
        [InlineData("Donnees/a.bin", "Depannage/a.bin", "1.2.0", "manifeste-illisible")]
        [InlineData("Donnees/a.bin", "Donnees/../a.bin", "1.2.0", "manifeste-illisible")]
        [InlineData("\"executable\":\"Jeu.exe\"", "\"executable\":\"Absent.exe\"", "1.2.0", "manifeste-illisible")]
        [InlineData("1.3.0\"", "1.2.0\"", "1.3.0", "coquille-inattendue")]
        [InlineData("1.3.0\"", "1.2.0\"", null, "version-refusee")]
        [InlineData("1.3.0\"", "1.2.3\"", null, "version-refusee")]
        [InlineData("1.3.0\"", "1.3\"", null, "version-refusee")]
        [InlineData("\"executable\":\"Jeu.exe\"", "\"executable\":\"Donnees/a.bin\"", null, "executable-inattendu")]
        [InlineData("1.3.0\"", "1.2.5\"", null, null)]
        public void LesRefusSuiventLeurOrdre(string remplacer, string par, string attendue, string motif)
        {
            string texte = Encoding.UTF8.GetString(Banc.Manifeste("1.3.0", "Jeu.exe", Jeu, Donnees));
            // A "!" prefix means the original text is signed and altered afterwards, so only the
            // signature can fail. Without it the text is altered first and then signed, which lets
            // later checks fire. "!sig" also passes an empty signature, and "!cle" passes no key
            // at all.
            bool apres = remplacer.StartsWith("!");
            byte[] octets = Encoding.UTF8.GetBytes(apres ? texte : texte.Replace(remplacer, par));
            byte[] signature = Banc.Signer(octets);
            if (apres) octets = Encoding.UTF8.GetBytes(texte.Replace(remplacer.Substring(1), par));
            SolvedexLectureDeManifeste lecture = SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(
                octets, remplacer == "!sig" || remplacer == "!cle" ? new byte[0] : signature, remplacer == "!cle" ? null : SolvedexCleDeSignature.Embarquee(),
                new SolvedexAttentesDuManifeste { CoquilleAttendue = attendue, CoquilleLocale = "1.2.0", BaseEmbarquee = "1.2.5", ExecutableAttendu = "Jeu.exe" });
            // The motif is null exactly when the reading succeeds. The last case, at 1.2.5 with a
            // 1.2.5 embedded base, is the only one that passes.
            Assert.Equal(motif, lecture.Motif);
            Assert.Equal(motif == null, lecture.Reussie);
        }
    }
}
