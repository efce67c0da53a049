using System;

namespace SOLVEDEX.MiseAJour.Echange
{
    // SQUELETTE : à écrire.
    public sealed class SolvedexPlanDEchange
    {
        public string ShellId { get; private set; }
        public string AncienShellId { get; private set; }
        public string ExecutableActuel { get; private set; }
        public static bool TryLire(byte[] octets, out SolvedexPlanDEchange plan, out string motif) { throw new NotImplementedException(); }
        public static bool EstUnExecutableALaRacine(string nom) { throw new NotImplementedException(); }
    }
}
