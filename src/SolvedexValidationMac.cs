using System;

namespace SOLVEDEX.MiseAJour
{
    // SQUELETTE : à écrire.
    public sealed class SolvedexValidationMac
    {
        public string ShellId { get; set; }
        public string AncienShellId { get; set; }
        public string Installation { get; set; }
        public bool EnCours { get; set; }
        public bool Retenu { get; set; }
        public int Echecs { get; set; }

        public static SolvedexValidationMac Lire(string travail) { throw new NotImplementedException(); }
        public static SolvedexValidationMac LireDepuis(string chemin) { throw new NotImplementedException(); }
        public static void Retirer(string travail) { throw new NotImplementedException(); }
        public bool Ecrire(string travail, Action<string> geste) { throw new NotImplementedException(); }
        public bool EcrireDurablement(string travail) { throw new NotImplementedException(); }
        public static bool SuccesEnregistre(string travail, string shellId) { throw new NotImplementedException(); }
        public static bool RetourAbandonne(string travail, string shellId) { throw new NotImplementedException(); }
        public static bool RetourArrierePermis(string travail, SolvedexValidationMac marque) { throw new NotImplementedException(); }
    }

    public static class SolvedexRefusDurableMac
    {
        public static bool Memoriser(string travail, string installation, string shellId, string motif) { throw new NotImplementedException(); }
    }
}
