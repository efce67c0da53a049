using System;

namespace SOLVEDEX.MiseAJour
{
    // SQUELETTE : à écrire.
    public sealed class SolvedexRepriseDuResultatMac
    {
        public SolvedexResultatDEchange Resultat { get; set; }
        /// <summary>absent, lu, illisible ou incoherent.</summary>
        public string Journal { get; set; }
    }

    public static class SolvedexEchangeMac
    {
        public static SolvedexRepriseDuResultatMac ReprendreLeJournal(SolvedexAgencementMac mac, string quiTourne) { throw new NotImplementedException(); }
        public static string RemettreLAncienne(SolvedexAgencementMac mac, SolvedexValidationMac marque,
                                               ISolvedexRelanceurMac relanceur, double delaiSecondes) { throw new NotImplementedException(); }
    }
}
