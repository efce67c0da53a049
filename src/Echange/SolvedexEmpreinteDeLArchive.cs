using System;

namespace SOLVEDEX.MiseAJour.Echange
{
    public enum SolvedexChangementDArchive { Inconnu, Non, Oui }

    public enum SolvedexVerdictDeContenu { Identique, Different, Illisible }

    // SQUELETTE : à écrire.
    public static class SolvedexEmpreinteDeLArchive
    {
        public static string Mesurer(string racine) { throw new NotImplementedException(); }
        public static bool EstUneValeur(string valeur) { throw new NotImplementedException(); }
        public static SolvedexChangementDArchive AChange(string avant, string maintenant) { throw new NotImplementedException(); }
    }

    public static class SolvedexMiseDeCote
    {
        public static string Renommer(string racine, string relatif, string prefixe, string extension, Action<string> geste) { throw new NotImplementedException(); }
    }
}
