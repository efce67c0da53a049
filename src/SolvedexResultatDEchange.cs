using System;

namespace SOLVEDEX.MiseAJour
{
    // SQUELETTE : à écrire.
    public sealed class SolvedexResultatDEchange
    {
        public SolvedexResultatDEchange(string issue, string shellId, string ancienShellId, string motif, DateTime moment) { throw new NotImplementedException(); }
        public string Issue { get; }
        public string ShellId { get; }
        public string AncienShellId { get; }
        public string Motif { get; }
        public DateTime Moment { get; }
        public byte[] EnOctets() { throw new NotImplementedException(); }
        public static bool TryLire(byte[] octets, out SolvedexResultatDEchange resultat) { throw new NotImplementedException(); }
        public static bool EstUnCode(string motif, bool videAccepte) { throw new NotImplementedException(); }
    }
}
