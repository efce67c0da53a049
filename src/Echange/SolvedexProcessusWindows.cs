using System;
using System.Collections.Generic;

namespace SOLVEDEX.MiseAJour.Echange
{
    // SQUELETTE : à écrire.
    public sealed class SolvedexProcessusWindows : ISolvedexProcessus
    {
        public DateTime? MomentDeCreation(int pid) { throw new NotImplementedException(); }
        public bool AttendreLaFin(int pid, TimeSpan delai) { throw new NotImplementedException(); }
        public IList<int> SousLaRacine(string racine, int saufPid) { throw new NotImplementedException(); }
        public bool Lancer(string executable, string dossierDeTravail) { throw new NotImplementedException(); }
        public bool EstVivant(int pid) { throw new NotImplementedException(); }
        public string CheminDeLImage(int pid) { throw new NotImplementedException(); }
        public string LigneDeCommande(int pid) { throw new NotImplementedException(); }
        public IList<int> RapportsDErreurs() { throw new NotImplementedException(); }
        public SolvedexIssueDeTerminaison Terminer(int pid, Func<SolvedexIdentiteDeProcessus, bool> identiteProuvee) { throw new NotImplementedException(); }
        public static bool EstSousLaRacine(string image, string racine) { throw new NotImplementedException(); }
    }

    public sealed class SolvedexIdentiteDeProcessus
    {
        public DateTime? Creation { get; set; }
        public string Image { get; set; }
        public string LigneDeCommande { get; set; }
    }

    public static class SolvedexLignesDeCommande
    {
        public static int CibleDuRapportDErreurs(string ligne) { throw new NotImplementedException(); }
        public static int CibleDuGestionnaireDePlantage(string ligne) { throw new NotImplementedException(); }
    }
}
