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

    // L'agencement du jeu sur le Mac : l'application installée, le dossier de travail et le système.
    public sealed class SolvedexAgencementMac
    {
        public SolvedexAgencementMac(string installation, string travail, ISolvedexSystemeMac systeme)
        {
            Installation = installation;
            Travail = travail;
            Systeme = systeme;
        }

        public string Installation { get; }
        public string Travail { get; }
        public ISolvedexSystemeMac Systeme { get; }
        /// <summary>Crochet facultatif, appelé après chaque étape d'une écriture (fichier, étape).</summary>
        public Action<string, string> ApresUneEcriture { get; set; }

        public string DansLeTravail(string nom)
        {
            return Path.Combine(Travail, nom);
        }

        // La préparation d'une version ; après la remise, elle garde la version d'avant.
        public string Preparation(string shellId)
        {
            return Path.Combine(Path.Combine(Travail, "preparation"), shellId);
        }

        public Action<string> GesteDEcriture(string nom)
        {
            Action<string, string> crochet = ApresUneEcriture;
            if (crochet == null)
            {
                return null;
            }
            return delegate(string etape) { crochet(nom, etape); };
        }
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
