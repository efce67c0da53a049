using System;
using System.Collections.Generic;

namespace SOLVEDEX.MiseAJour.Echange
{
    // SQUELETTE : à écrire.
    public sealed class SolvedexCleDeSignature
    {
        public string Nom { get; }
        public bool EstUtilisable { get { throw new NotImplementedException(); } }
        public string EmpreinteDuModule() { throw new NotImplementedException(); }
        public bool Verifier(byte[] donnees, byte[] signature) { throw new NotImplementedException(); }
        /// <summary>La clé publique d'un PEM ; null s'il ne se lit pas.</summary>
        public static SolvedexCleDeSignature DepuisPem(string nom, string pem) { throw new NotImplementedException(); }
        /// <summary>La clé embarquée dans le programme ; null si elle ne se lit pas.</summary>
        public static SolvedexCleDeSignature Embarquee() { throw new NotImplementedException(); }
    }

    public sealed class SolvedexAttentesDuManifeste
    {
        public string BaseEmbarquee { get; set; }
        public string CoquilleAttendue { get; set; }
        public string CoquilleLocale { get; set; }
        public string ExecutableAttendu { get; set; }
    }

    public sealed class SolvedexLectureDeManifeste
    {
        public bool Reussie { get; }
        public string Motif { get; }
        public SolvedexManifesteDeCoquille Manifeste { get; }
    }

    public sealed class SolvedexFichierDeCoquille
    {
        public string Chemin { get; }
        public long Taille { get; }
        public string Sha256 { get; }
    }

    public sealed class SolvedexManifesteDeCoquille
    {
        public string ShellId { get; }
        public string Executable { get; }
        public string BuildCommit { get; }
        public IReadOnlyList<SolvedexFichierDeCoquille> Fichiers { get; }
        public long TotalOctets { get; }
        public SolvedexFichierDeCoquille Trouver(string chemin) { throw new NotImplementedException(); }
        public byte[] OctetsSignes() { throw new NotImplementedException(); }
    }

    public static class SolvedexLecteurDeManifesteDeCoquille
    {
        public static SolvedexLectureDeManifeste VerifierPuisLire(byte[] octets, byte[] signature, SolvedexCleDeSignature cle,
                                                                SolvedexAttentesDuManifeste attentes) { throw new NotImplementedException(); }
    }

    public static class SolvedexComparaisonDeFichier
    {
        public static bool MemeContenu(long taille, string sha256, SolvedexFichierDeCoquille fichier) { throw new NotImplementedException(); }
    }

    public static class SolvedexManifesteInstalle
    {
        public static IList<string> CheminsInstalles(SolvedexEnvironnementDEchange env, string ancienShellId, SolvedexJournalTexte journal) { throw new NotImplementedException(); }
    }
}
