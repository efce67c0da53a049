using System;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>
    /// Ce que l'échangeur reçoit du monde : la racine du jeu, l'horloge, la clé, les processus et
    /// les délais. Main le construit ; les crochets de test restent nuls.
    /// </summary>
    public sealed class SolvedexEnvironnementDEchange
    {
        public string Racine { get; set; }
        public Func<DateTime> MaintenantUtc { get; set; } = () => DateTime.UtcNow;
        public SolvedexCleDeSignature Cle { get; set; }
        public ISolvedexProcessus Processus { get; set; }
        public int MonPid { get; set; }
        public DateTime DebutDuProgramme { get; set; }
        /// <summary>La version de coquille livrée avec cet échangeur.</summary>
        public string BaseEmbarquee { get; set; }

        public TimeSpan AttenteDuJeu { get; set; } = TimeSpan.FromSeconds(60);
        public TimeSpan AttenteAvantDeTerminerLeJeu { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan GraceDuRapportDErreurs { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan GraceDuGestionnaireDePlantage { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan AttenteDuVerrou { get; set; } = TimeSpan.FromSeconds(10);
        public int ReprisesDeDeplacement { get; set; } = 10;
        public TimeSpan PauseEntreReprises { get; set; } = TimeSpan.FromMilliseconds(200);

        /// <summary>Crochet de test, appelé après chaque étape durable.</summary>
        public Action<string> ApresUneEtapeDurable { get; set; }
        /// <summary>Crochet de test, appelé avant de tenir l'exécutable à relancer.</summary>
        public Action<string> AvantLaGardeDeRelance { get; set; }
    }
}
