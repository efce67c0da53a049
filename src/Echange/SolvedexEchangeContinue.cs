/*
 * Declares the exchange modes, the possible outcomes of ending a process, and the process
 * operations the exchange depends on: querying, waiting for, listing, launching and terminating
 * processes, with termination taking an identity check.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SOLVEDEX.MiseAJour.Echange
{
    public enum SolvedexModeDEchange : byte { Echanger, Restaurer, DoubleClic }

    public enum SolvedexIssueDeTerminaison : byte
    {
        Terminee,
        Refusee,
        IdentiteNonProuvee,
        DejaParti
    }

    public interface ISolvedexProcessus
    {
        DateTime? MomentDeCreation(int pid);
        bool AttendreLaFin(int pid, TimeSpan delai);
        IList<int> SousLaRacine(string racine, int saufPid);
        bool Lancer(string executable, string dossierDeTravail);
        bool EstVivant(int pid);
        string CheminDeLImage(int pid);
        string LigneDeCommande(int pid);
        IList<int> RapportsDErreurs();
        /// <summary>
        /// The caller supplies the identity test as a predicate; the result is one of the four
        /// values of SolvedexIssueDeTerminaison.
        /// </summary>
        SolvedexIssueDeTerminaison Terminer(int pid, Func<SolvedexIdentiteDeProcessus, bool> identiteProuvee);
    }
}
