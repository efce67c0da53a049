using System;

namespace SOLVEDEX.MiseAJour.Echange
{
    // SQUELETTE : à écrire.
    public sealed class SolvedexJournalTexte : IDisposable
    {
        public static SolvedexJournalTexte Ouvrir(string racine, Func<DateTime> maintenantUtc) { throw new NotImplementedException(); }
        public void Ecrire(string ligne) { throw new NotImplementedException(); }
        public static string Decrire(Exception exception) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
