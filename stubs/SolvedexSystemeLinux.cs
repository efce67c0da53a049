// Le remplaçant Linux des appels système de macOS (SolvedexSystemeMac), pour les essais et les tests :
// renameat2(RENAME_EXCHANGE) pour renamex_np(RENAME_SWAP), et le départ d'un processus lu dans /proc
// comme « ps -o lstart » le calcule.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace SOLVEDEX.MiseAJour
{
    public sealed class SolvedexSystemeLinux : ISolvedexSystemeMac
    {
        private const int AtFdcwd = -100;
        private const uint RenameExchange = 2;
        // CLK_TCK, 100 sur Linux.
        private const long TopsParSeconde = 100;

        [DllImport("libc", EntryPoint = "renameat2", SetLastError = true)]
        private static extern int Renameat2(int dossierDe, [MarshalAs(UnmanagedType.LPUTF8Str)] string de, int dossierVers, [MarshalAs(UnmanagedType.LPUTF8Str)] string vers, uint drapeaux);

        public bool Echanger(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            try
            {
                return Renameat2(AtFdcwd, a, AtFdcwd, b, RenameExchange) == 0;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }

        // Démarrage du système (btime) + champ 22 de /proc/<pid>/stat en tops, division entière, heure locale.
        public DateTime? Depart(int pid)
        {
            if (pid <= 0)
            {
                return null;
            }
            try
            {
                long demarrage = -1;
                foreach (string ligne in File.ReadAllLines("/proc/stat"))
                {
                    if (ligne.StartsWith("btime ", StringComparison.Ordinal))
                    {
                        demarrage = long.Parse(ligne.Substring(6).Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
                    }
                }
                string stat = File.ReadAllText("/proc/" + pid.ToString(CultureInfo.InvariantCulture) + "/stat");
                // Le nom du programme, entre parenthèses, peut contenir des blancs : on compte après la dernière.
                string[] champs = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                long tops = long.Parse(champs[22 - 3], NumberStyles.None, CultureInfo.InvariantCulture);
                return demarrage < 0 ? null : DateTimeOffset.FromUnixTimeSeconds(demarrage + tops / TopsParSeconde).LocalDateTime;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException
                                      || e is OverflowException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                return null;
            }
        }
    }
}
