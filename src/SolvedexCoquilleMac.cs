using System;
using System.Collections.Generic;

namespace SOLVEDEX.MiseAJour
{
    // SQUELETTE : à écrire.
    public static class SolvedexCoquilleMac
    {
        public static Dictionary<string, string> LireUnEtat(string chemin, string premiereLigne) { throw new NotImplementedException(); }
        public static void Supprimer(string chemin) { throw new NotImplementedException(); }
        public static void Journaliser(string travail, string ligne) { throw new NotImplementedException(); }
        public static string AncienTemporaire(string chemin) { throw new NotImplementedException(); }
        public static string ChaineDuPlist(byte[] octets, string cle) { throw new NotImplementedException(); }
        public static string VerifierLaPreparation(SolvedexAgencementMac mac, string shellId, bool memeVersion) { throw new NotImplementedException(); }
    }
}
