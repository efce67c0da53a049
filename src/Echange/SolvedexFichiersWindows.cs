using System;

namespace SOLVEDEX.MiseAJour.Echange
{
    // SQUELETTE : à écrire.
    public static class SolvedexFichiersWindows
    {
        public static void ForcerSurLeDisque(string chemin) { throw new NotImplementedException(); }
        public static void RemplacerAtomiquement(string source, string cible) { throw new NotImplementedException(); }
    }
}
