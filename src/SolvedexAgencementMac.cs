using System;
using System.Collections.Generic;
using System.IO;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>Ce que le système du Mac fait pour la remise : échanger deux chemins d'un coup,
    /// dire quand un processus est parti.</summary>
    public interface ISolvedexSystemeMac
    {
        /// <summary>Échange atomiquement les deux chemins ; false en cas d'échec.</summary>
        bool Echanger(string a, string b);
        /// <summary>Le départ du processus, en heure locale, tel que « ps -o lstart » le donne ;
        /// null s'il est introuvable.</summary>
        DateTime? Depart(int pid);
    }

    /// <summary>Lance le script de relance, sans l'attendre.</summary>
    public interface ISolvedexRelanceurMac
    {
        bool Lancer(string script, IDictionary<string, string> variables);
    }

    // SQUELETTE : à écrire.
    public sealed class SolvedexAgencementMac
    {
        public SolvedexAgencementMac(string installation, string travail, ISolvedexSystemeMac systeme) { throw new NotImplementedException(); }
        public string Installation { get; }
        public string Travail { get; }
        public ISolvedexSystemeMac Systeme { get; }
        /// <summary>Crochet facultatif, appelé après chaque étape d'une écriture (fichier, étape).</summary>
        public Action<string, string> ApresUneEcriture { get; set; }
        public string DansLeTravail(string nom) { throw new NotImplementedException(); }
        public string Preparation(string shellId) { throw new NotImplementedException(); }
        public Action<string> GesteDEcriture(string nom) { throw new NotImplementedException(); }
    }

    public sealed class SolvedexBilanDuDemarrageMac
    {
        public string Retour { get; set; }
        public string Journal { get; set; }
        public string Validation { get; set; }
        public string MotifDuRetour { get; set; }
        public string EtatPerdu { get; set; }
        public int Echecs { get; set; }
    }
}
