using System;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>
    /// Le plan que le jeu pose avant de lancer l'échangeur :
    /// <c>solvedex-plan-d-echange-v1</c>, puis shell_id, ancien_shell_id et executable_actuel.
    /// </summary>
    public sealed class SolvedexPlanDEchange
    {
        public const string Entete = "solvedex-plan-d-echange-v1";
        public const string Illisible = "plan-illisible";

        public string ShellId { get; private set; }
        public string AncienShellId { get; private set; }
        public string ExecutableActuel { get; private set; }

        /// <summary>Faux, avec le motif <c>plan-illisible</c>, dès qu'une pièce manque ou cloche.</summary>
        public static bool TryLire(byte[] octets, out SolvedexPlanDEchange plan, out string motif)
        {
            plan = null;
            motif = Illisible;
            var valeurs = SolvedexTexteDEtat.Lire(octets, Entete);
            if (valeurs == null
                || !valeurs.TryGetValue("shell_id", out string shellId)
                || !valeurs.TryGetValue("ancien_shell_id", out string ancien)
                || !valeurs.TryGetValue("executable_actuel", out string executable))
                return false;
            if (!SolvedexVersionDeCoquille.EstCanonique(shellId) || !SolvedexVersionDeCoquille.EstCanonique(ancien)
                || !EstUnExecutableALaRacine(executable))
                return false;
            plan = new SolvedexPlanDEchange { ShellId = shellId, AncienShellId = ancien, ExecutableActuel = executable };
            motif = null;
            return true;
        }

        /// <summary>Un seul segment valide, sans '/', qui finit en ".exe" (casse indifférente).</summary>
        public static bool EstUnExecutableALaRacine(string nom)
        {
            return nom != null && nom.IndexOf('/') < 0 && SolvedexCheminDeCoquille.EstValide(nom)
                && nom.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }
    }
}
