using System;

namespace SOLVEDEX.MiseAJour.Echange
{
    // SQUELETTE : à écrire.
    public static class SolvedexProgramme
    {
        public static int Main(string[] args) { throw new NotImplementedException(); }
    }
}
