/*
 * Verifies a signed shell manifest and turns it into a read-only list of files.
 * SolvedexCleDeSignature holds an RSA public key and checks signatures.
 * SolvedexLecteurDeManifesteDeCoquille checks the key and the signature first, then parses the
 * JSON into a SolvedexManifesteDeCoquille and applies the caller's expectations, returning either
 * the manifest or a refusal reason. SolvedexManifesteInstalle runs that path on the installed
 * manifest pair to list the paths the current installation owns, and SolvedexComparaisonDeFichier
 * matches a measured file against a manifest entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>La clé publique RSA qui vérifie les manifestes signés.</summary>
    public sealed class SolvedexCleDeSignature
    {
        private readonly RSAParameters parametres;

        private SolvedexCleDeSignature(string nom, RSAParameters parametres)
        {
            Nom = nom;
            this.parametres = parametres;
        }

        public string Nom { get; }

        /// <summary>Un module d'au moins 2048 bits.</summary>
        public bool EstUtilisable
        {
            get
            {
                byte[] module = parametres.Modulus;
                // The bit count below assumes the first byte is nonzero, so a leading zero byte,
                // or no modulus at all, is refused outright.
                if (module == null || module.Length == 0 || module[0] == 0) return false;
                int bits = (module.Length - 1) * 8;
                // Every byte after the first counts 8 bits, then the first byte adds its bit
                // length. A 256-byte modulus whose first byte is 0x80 gives 2040 + 8 = 2048 and
                // passes; a first byte of 0x01 gives 2041 and is refused.
                for (int tete = module[0]; tete != 0; tete >>= 1) bits++;
                return bits >= 2048;
            }
        }

        public string EmpreinteDuModule()
        {
            // Identifies the key by the SHA-256 of its modulus alone; the exponent plays no part
            // in it.
            return SolvedexEmpreinte.Hex(SolvedexEmpreinte.Sha256(parametres.Modulus));
        }

        /// <summary>RSA PKCS#1 v1.5 SHA-256 sur les octets exacts ; false plutôt qu'une exception.</summary>
        public bool Verifier(byte[] donnees, byte[] signature)
        {
            // Null data or a null signature gives a plain false, as does any key or signature that
            // the RSA provider rejects with an exception.
            if (donnees == null || signature == null) return false;
            try
            {
                using (RSA rsa = RSA.Create(parametres))
                    return rsa.VerifyData(donnees, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception exception) when (exception is CryptographicException || exception is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>La clé publique d'un PEM ; null s'il ne se lit pas.</summary>
        public static SolvedexCleDeSignature DepuisPem(string nom, string pem)
        {
            // A null or empty PEM gives null before RSA is touched, so callers get the same null
            // for every unreadable key.
            if (string.IsNullOrEmpty(pem)) return null;
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportFromPem(pem);
                    // Only the public half is kept.
                    return new SolvedexCleDeSignature(nom, rsa.ExportParameters(false));
                }
            }
            catch (Exception exception) when (exception is CryptographicException || exception is ArgumentException)
            {
                return null;
            }
        }

        /// <summary>La clé embarquée dans le programme ; null si elle ne se lit pas.</summary>
        public static SolvedexCleDeSignature Embarquee()
        {
            try
            {
                using (Stream flux = typeof(SolvedexCleDeSignature).Assembly.GetManifestResourceStream("cle-de-mise-a-jour.pem"))
                {
                    // A missing embedded resource gives null, the same answer as a resource that
                    // is not a valid PEM.
                    if (flux == null) return null;
                    using (var lecteur = new StreamReader(flux))
                        return DepuisPem("cle-de-mise-a-jour", lecteur.ReadToEnd());
                }
            }
            catch (Exception exception) when (exception is IOException || exception is BadImageFormatException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// VerifierPuisLire skips each expectation left null. CoquilleAttendue and ExecutableAttendu
    /// require equality, CoquilleLocale requires a strictly newer shell, and BaseEmbarquee requires
    /// one at least as new.
    /// </summary>
    public sealed class SolvedexAttentesDuManifeste
    {
        public string BaseEmbarquee { get; set; }
        public string CoquilleAttendue { get; set; }
        public string CoquilleLocale { get; set; }
        public string ExecutableAttendu { get; set; }
    }

    public sealed class SolvedexLectureDeManifeste
    {
        internal SolvedexLectureDeManifeste(string motif, SolvedexManifesteDeCoquille manifeste)
        {
            Motif = motif;
            Manifeste = manifeste;
        }

        /// <summary>
        /// Success depends on the manifest alone: a refusal carries a reason and no manifest, and a
        /// success carries a manifest and a null reason.
        /// </summary>
        public bool Reussie { get { return Manifeste != null; } }
        public string Motif { get; }
        public SolvedexManifesteDeCoquille Manifeste { get; }
    }

    public sealed class SolvedexFichierDeCoquille
    {
        public SolvedexFichierDeCoquille(string chemin, long taille, string sha256)
        {
            Chemin = chemin;
            Taille = taille;
            Sha256 = sha256;
        }

        public string Chemin { get; }
        public long Taille { get; }
        public string Sha256 { get; }
    }

    public sealed class SolvedexManifesteDeCoquille
    {
        private readonly byte[] octetsSignes;

        internal SolvedexManifesteDeCoquille(string shellId, string executable, string buildCommit,
                                             List<SolvedexFichierDeCoquille> fichiers, long totalOctets, byte[] octetsSignes)
        {
            ShellId = shellId;
            Executable = executable;
            BuildCommit = buildCommit;
            Fichiers = fichiers.AsReadOnly();
            TotalOctets = totalOctets;
            // The stored bytes and the bytes handed out by OctetsSignes are both copies, so no
            // caller can alter the bytes that were verified.
            this.octetsSignes = (byte[])octetsSignes.Clone();
        }

        public string ShellId { get; }
        public string Executable { get; }
        public string BuildCommit { get; }
        public IReadOnlyList<SolvedexFichierDeCoquille> Fichiers { get; }
        public long TotalOctets { get; }

        /// <summary>Le fichier de ce chemin (sans égard à la casse), ou null.</summary>
        public SolvedexFichierDeCoquille Trouver(string chemin)
        {
            foreach (SolvedexFichierDeCoquille fichier in Fichiers)
                if (string.Equals(fichier.Chemin, chemin, StringComparison.OrdinalIgnoreCase)) return fichier;
            return null;
        }

        /// <summary>Une copie des octets exacts qui ont été vérifiés.</summary>
        public byte[] OctetsSignes() { return (byte[])octetsSignes.Clone(); }
    }

    public static class SolvedexLecteurDeManifesteDeCoquille
    {
        public static SolvedexLectureDeManifeste VerifierPuisLire(byte[] octets, byte[] signature, SolvedexCleDeSignature cle,
                                                                SolvedexAttentesDuManifeste attentes)
        {
            // The signature is checked before a single byte of JSON is read.
            if (cle == null || !cle.EstUtilisable) return Refus("cle-absente");
            // Empty bytes or an empty signature are treated like unreadable ones, before the key
            // is ever used.
            if (octets == null || octets.Length == 0 || signature == null || signature.Length == 0)
                return Refus("manifeste-illisible");
            if (!cle.Verifier(octets, signature)) return Refus("signature-invalide");
            // Parsing happens only after the signature has held over these exact bytes.
            SolvedexManifesteDeCoquille manifeste = Lire(octets);
            if (manifeste == null) return Refus("manifeste-illisible");

            attentes = attentes ?? new SolvedexAttentesDuManifeste();
            if (attentes.CoquilleAttendue != null && !string.Equals(manifeste.ShellId, attentes.CoquilleAttendue, StringComparison.Ordinal))
                return Refus("coquille-inattendue");
            // A version that cannot be compared is refused like an older one.
            if (attentes.CoquilleLocale != null && Comparer(manifeste.ShellId, attentes.CoquilleLocale) <= 0)
                return Refus("version-refusee");
            // A manifest equal to the local version gives 0 and is refused above as not newer,
            // whereas a manifest equal to the embedded base passes this check.
            if (attentes.BaseEmbarquee != null && Comparer(manifeste.ShellId, attentes.BaseEmbarquee) < 0)
                return Refus("version-refusee");
            if (attentes.ExecutableAttendu != null
                && !string.Equals(manifeste.Executable, attentes.ExecutableAttendu, StringComparison.OrdinalIgnoreCase))
                return Refus("executable-inattendu");
            return new SolvedexLectureDeManifeste(null, manifeste);
        }

        private static SolvedexLectureDeManifeste Refus(string motif) { return new SolvedexLectureDeManifeste(motif, null); }

        /// <summary>-2 when either version is not canonical.</summary>
        private static int Comparer(string a, string b)
        {
            // -2 is below zero, so a non-canonical version on either side fails both the <= 0 and
            // the < 0 tests in VerifierPuisLire.
            if (!SolvedexVersionDeCoquille.EstCanonique(a) || !SolvedexVersionDeCoquille.EstCanonique(b)) return -2;
            return SolvedexVersionDeCoquille.Comparer(a, b);
        }

        /// <summary>Le manifeste de ces octets, ou null s'il n'a pas exactement la forme attendue.</summary>
        private static SolvedexManifesteDeCoquille Lire(byte[] octets)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(octets))
                {
                    JsonElement racine = document.RootElement;
                    // Any departure from the expected shape gives null rather than an exception: a
                    // non-object root, a missing string field, or a file list that is not an
                    // array.
                    if (racine.ValueKind != JsonValueKind.Object) return null;
                    string shellId = SolvedexResultatDEchange.Chaine(racine, "shell_id");
                    string executable = SolvedexResultatDEchange.Chaine(racine, "executable");
                    string commit = SolvedexResultatDEchange.Chaine(racine, "build_commit");
                    if (shellId == null || executable == null || commit == null
                        || !racine.TryGetProperty("fichiers", out JsonElement liste) || liste.ValueKind != JsonValueKind.Array)
                        return null;

                    var fichiers = new List<SolvedexFichierDeCoquille>();
                    // Case-insensitive, so "Data/a.bin" and "data/A.bin" count as the same file,
                    // and the second one makes the whole manifest unreadable.
                    var vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    long total = 0;
                    foreach (JsonElement element in liste.EnumerateArray())
                    {
                        if (element.ValueKind != JsonValueKind.Object) return null;
                        string chemin = SolvedexResultatDEchange.Chaine(element, "chemin");
                        string sha = SolvedexResultatDEchange.Chaine(element, "sha256");
                        // Each entry needs a string path and digest, a non-negative size that fits
                        // in a long, a well-formed digest, and a path that is valid, outside
                        // Depannage and not seen before. A single bad entry rejects the whole
                        // manifest.
                        if (chemin == null || sha == null
                            || !element.TryGetProperty("taille", out JsonElement nombre) || nombre.ValueKind != JsonValueKind.Number
                            || !nombre.TryGetInt64(out long taille) || taille < 0 || !SolvedexEmpreinte.EstUneEmpreinte(sha)
                            || !SolvedexCheminDeCoquille.EstValide(chemin) || SolvedexCheminDeCoquille.EstReserve(chemin)
                            || !vus.Add(chemin))
                            return null;
                        // checked turns an overflowing total into OverflowException, which the
                        // catch below converts into null.
                        total = checked(total + taille);
                        fichiers.Add(new SolvedexFichierDeCoquille(chemin, taille, sha));
                    }
                    // The executable must be one of the listed files, matched through the same
                    // case-insensitive set.
                    if (!vus.Contains(executable)) return null;
                    return new SolvedexManifesteDeCoquille(shellId, executable, commit, fichiers, total, octets);
                }
            }
            catch (Exception exception)
                when (exception is JsonException || exception is OverflowException || exception is InvalidOperationException)
            {
                return null;
            }
        }
    }

    public static class SolvedexComparaisonDeFichier
    {
        /// <summary>Même longueur et même empreinte (ordinale).</summary>
        public static bool MemeContenu(long taille, string sha256, SolvedexFichierDeCoquille fichier)
        {
            // A null entry never matches, and digests are compared ordinally, so the case of their
            // hex letters matters.
            return fichier != null && taille == fichier.Taille && string.Equals(sha256, fichier.Sha256, StringComparison.Ordinal);
        }
    }

    public static class SolvedexManifesteInstalle
    {
        /// <summary>
        /// The installed pair lives under Depannage, which EstReserve keeps out of any manifest's
        /// own file list.
        /// </summary>
        private const string Manifeste = "Depannage/coquille-installee.json";
        private const string Signature = "Depannage/coquille-installee.json.sig";

        /// <summary>
        /// Les chemins du manifeste installé, vérifié avec la clé et la coquille
        /// <paramref name="ancienShellId"/> ; aucun quand il manque ou se refuse (rien n'est retiré).
        /// </summary>
        public static IList<string> CheminsInstalles(SolvedexEnvironnementDEchange env, string ancienShellId, SolvedexJournalTexte journal)
        {
            var chemins = new List<string>();
            // Same bounds as the prepared pair: 1048576 bytes and 4096 bytes.
            byte[] octets = SolvedexFichierBorne.Lire(SolvedexCheminDeCoquille.Joindre(env.Racine, Manifeste), 1048576);
            byte[] signature = SolvedexFichierBorne.Lire(SolvedexCheminDeCoquille.Joindre(env.Racine, Signature), 4096);
            // The manifest counts as absent only when both files are missing. If just one is
            // present, the null other half makes VerifierPuisLire refuse it (manifeste-illisible
            // once the key is usable).
            if (octets == null && signature == null)
            {
                journal.Ecrire("installe=manifeste-absent");
                return chemins;
            }
            // Only the shell id is expected, so the installed manifest is compared against no
            // version and may be older than the embedded base.
            SolvedexLectureDeManifeste lecture = SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(
                octets, signature, env.Cle, new SolvedexAttentesDuManifeste { CoquilleAttendue = ancienShellId });
            if (!lecture.Reussie)
            {
                journal.Ecrire("installe=manifeste-refuse motif=" + lecture.Motif);
                return chemins;
            }
            // Only the paths are returned; the sizes and digests of the installed files are not
            // kept.
            foreach (SolvedexFichierDeCoquille fichier in lecture.Manifeste.Fichiers) chemins.Add(fichier.Chemin);
            return chemins;
        }
    }
}
