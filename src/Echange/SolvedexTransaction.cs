using System;
using System.Collections.Generic;

namespace SOLVEDEX.MiseAJour.Echange
{
    // SQUELETTE : à écrire.
    public sealed class SolvedexTransaction : IDisposable
    {
        public static SolvedexTransaction Commencer(string chemin, string shellId, string ancienShellId, string executableActuel,
                                                   string sauvegarde, string archive) { throw new NotImplementedException(); }
        public void Intention(SolvedexDeplacement deplacement) { throw new NotImplementedException(); }
        public static bool TryLire(string chemin, out Dictionary<string, string> ecrites, out List<SolvedexDeplacement> deplacements) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
