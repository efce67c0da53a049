/*
 * Builds the real exchange environment from the running process and passes the arguments to
 * SolvedexEchangeur.Executer, whose result becomes the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>L'entrée de l'échangeur : le vrai environnement, sans rien qui saute une vérification.</summary>
    public static class SolvedexProgramme
    {
        public static int Main(string[] args)
        {
            DateTime debut;
            // Taken in UTC, like MaintenantUtc, so the environment's times share one base.
            using (Process moi = Process.GetCurrentProcess()) debut = moi.StartTime.ToUniversalTime();
            var env = new SolvedexEnvironnementDEchange
            {
                Racine = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
                MaintenantUtc = () => DateTime.UtcNow,
                Processus = new SolvedexProcessusWindows(),
                MonPid = Environment.ProcessId,
                DebutDuProgramme = debut,
                Cle = SolvedexCleDeSignature.Embarquee(),
                BaseEmbarquee = VersionEmbarquee(),
            };
            return SolvedexEchangeur.Executer(args, env);
        }

        /// <summary>La version informative de l'assemblage, sans le « +commit » que le SDK ajoute.</summary>
        private static string VersionEmbarquee()
        {
            string version = typeof(SolvedexProgramme).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // For example, "1.2.3+abcd" is cut at the '+' to "1.2.3". Without a '+' the version is
            // returned as is, null included.
            int plus = version == null ? -1 : version.IndexOf('+');
            return plus < 0 ? version : version.Substring(0, plus);
        }
    }
}
