using System;

namespace SOLVEDEX.MiseAJour.Echange
{
    // SQUELETTE : à écrire.
    public static class SolvedexCheminDeCoquille
    {
        public static bool EstValide(string relatif) { throw new NotImplementedException(); }
        public static bool EstReserve(string relatif) { throw new NotImplementedException(); }
        public static string Joindre(string racine, string relatif) { throw new NotImplementedException(); }
        public static bool SansPointDAnalyse(string racine, string relatif) { throw new NotImplementedException(); }
    }

    public static class SolvedexDossierDeMiseAJour
    {
        public static string Preparation(string shellId) { throw new NotImplementedException(); }
        public static string Plan(string shellId) { throw new NotImplementedException(); }
        public static string ManifestePrepare(string shellId) { throw new NotImplementedException(); }
        public static string SignaturePreparee(string shellId) { throw new NotImplementedException(); }
        public static string FichierPrepare(string shellId, string chemin) { throw new NotImplementedException(); }
        public static string Sauvegarde(string ancienShellId, int rang) { throw new NotImplementedException(); }
    }
}
