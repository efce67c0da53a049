/*
 * Mac implementations of the two system interfaces used by the rollback. SolvedexSystemeMac swaps
 * two paths in one libc renamex_np call, and gives a process start time cut to the second in local
 * time so it can be compared with the acknowledgement from the relaunch script.
 * SolvedexRelanceurMac starts /bin/sh on a script with extra environment variables and returns
 * once the process exists. Failures come back as false or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SOLVEDEX.MiseAJour
{
    // Le système du Mac : renamex_np pour l'échange, l'heure de départ d'un processus.
    public sealed class SolvedexSystemeMac : ISolvedexSystemeMac
    {
        /// <summary>
        /// This value is passed as the flags of renamex_np.
        /// </summary>
        private const uint RenameSwap = 2;

        /// <summary>
        /// The native error is not read; only a zero return counts as success.
        /// </summary>
        [DllImport("libc", EntryPoint = "renamex_np", SetLastError = true)]
        private static extern int RenamexNp([MarshalAs(UnmanagedType.LPUTF8Str)] string de, [MarshalAs(UnmanagedType.LPUTF8Str)] string vers, uint drapeaux);

        public bool Echanger(string a, string b)
        {
            // Empty paths are refused before any native call.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            try
            {
                // A zero return means the installed app and the preparation have traded places.
                return RenamexNp(a, b, RenameSwap) == 0;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // A missing libc or entry point counts as a failed swap.
                return false;
            }
        }

        // En heure locale, tronqué à la seconde comme « ps -o lstart ».
        public DateTime? Depart(int pid)
        {
            try
            {
                using (Process processus = Process.GetProcessById(pid))
                {
                    DateTime debut = processus.StartTime;
                    // The time is cut to whole seconds, so 12:00:05.73 becomes 12:00:05, because
                    // the acknowledgement check compares the formatted time exactly.
                    return new DateTime(debut.Ticks - debut.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Local);
                }
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is Win32Exception || e is NotSupportedException)
            {
                // A process that has exited, or information that cannot be read, gives null, which
                // the rollback reports as depart-introuvable.
                return null;
            }
        }
    }

    // Lance « /bin/sh script » avec les variables en plus de l'environnement, sans l'attendre.
    public sealed class SolvedexRelanceurMac : ISolvedexRelanceurMac
    {
        public bool Lancer(string script, IDictionary<string, string> variables)
        {
            if (string.IsNullOrEmpty(script))
            {
                return false;
            }
            try
            {
                // UseShellExecute must be false for the Environment entries to apply. The script
                // path goes in as a single argument, with no quoting.
                ProcessStartInfo info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
                info.ArgumentList.Add(script);
                if (variables != null)
                {
                    foreach (KeyValuePair<string, string> variable in variables)
                    {
                        // The indexer replaces any inherited variable of the same name.
                        info.Environment[variable.Key] = variable.Value;
                    }
                }
                using (Process processus = Process.Start(info))
                {
                    // Disposing the Process object does not stop the child, so the script keeps
                    // running without being waited on.
                    return processus != null;
                }
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is IOException || e is ArgumentException || e is PlatformNotSupportedException)
            {
                return false;
            }
        }
    }
}
