/*
 * Parses the exchanger's command line into a mode, an optional process id, a relaunch flag and a
 * plan path. An empty argument list means the double-click mode, with relaunch switched on.
 * Otherwise the first argument picks echanger or restaurer, and each later option may appear at
 * most once. TryLire returns false, leaving options null, on any unknown token, duplicate, missing
 * value or bad number.
 */
using System;
using System.Globalization;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>
    /// La ligne de commande de l'échangeur :
    ///   (rien)                                       double-clic : réparer puis rendre le jeu ;
    ///   echanger --plan &lt;chemin&gt; [--pid &lt;n&gt;] [--relancer] ;
    ///   restaurer [--pid &lt;n&gt;] [--relancer].
    /// </summary>
    public sealed class SolvedexOptionsDEchange
    {
        public SolvedexModeDEchange Mode { get; private set; }
        public int Pid { get; private set; }
        public bool Relancer { get; private set; }
        public string Plan { get; private set; }

        public static bool TryLire(string[] args, out SolvedexOptionsDEchange options)
        {
            options = null;
            if (args == null || args.Length == 0)
            {
                options = new SolvedexOptionsDEchange { Mode = SolvedexModeDEchange.DoubleClic, Relancer = true };
                return true;
            }
            var lues = new SolvedexOptionsDEchange();
            if (args[0] == "echanger") lues.Mode = SolvedexModeDEchange.Echanger;
            else if (args[0] == "restaurer") lues.Mode = SolvedexModeDEchange.Restaurer;
            else return false;

            bool pidVu = false;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--relancer":
                        // A second --relancer is refused: Relancer starts false and only this case
                        // sets it.
                        if (lues.Relancer) return false;
                        lues.Relancer = true;
                        break;
                    case "--pid":
                        if (pidVu || i + 1 >= args.Length) return false;
                        // NumberStyles.None refuses signs and blanks, so "-5" fails. Zero is
                        // refused too, which keeps Pid 0 meaning "not given". For example, "--pid
                        // 4242" sets 4242, and ++i skips the value.
                        if (!int.TryParse(args[++i], NumberStyles.None, CultureInfo.InvariantCulture, out int pid) || pid <= 0)
                            return false;
                        lues.Pid = pid;
                        pidVu = true;
                        break;
                    case "--plan":
                        // --plan is accepted only in echanger mode, only once and only with a
                        // non-empty value, so "restaurer --plan x" returns false.
                        if (lues.Mode != SolvedexModeDEchange.Echanger || lues.Plan != null || i + 1 >= args.Length
                            || string.IsNullOrEmpty(args[i + 1]))
                            return false;
                        lues.Plan = args[++i];
                        break;
                    default:
                        return false;
                }
            }
            // echanger without a plan is refused.
            if (lues.Mode == SolvedexModeDEchange.Echanger && lues.Plan == null) return false;
            options = lues;
            return true;
        }
    }
}
