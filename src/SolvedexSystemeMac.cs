using System;
using System.Collections.Generic;

namespace SOLVEDEX.MiseAJour
{
    // SQUELETTE : à écrire.
    public sealed class SolvedexSystemeMac : ISolvedexSystemeMac
    {
        public bool Echanger(string a, string b) { throw new NotImplementedException(); }
        public DateTime? Depart(int pid) { throw new NotImplementedException(); }
    }

    public sealed class SolvedexRelanceurMac : ISolvedexRelanceurMac
    {
        public bool Lancer(string script, IDictionary<string, string> variables) { throw new NotImplementedException(); }
    }
}
