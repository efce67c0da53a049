using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>
    /// Les processus vus par System.Diagnostics.Process : marche sous Windows et sous Linux. Rien
    /// ne remonte à l'appelant ; ce qui ne se lit pas répond null, false ou une liste vide.
    /// </summary>
    public sealed class SolvedexProcessusWindows : ISolvedexProcessus
    {
        /// <summary>Le temps laissé à un processus tué pour disparaître.</summary>
        private static readonly TimeSpan AttenteApresKill = TimeSpan.FromSeconds(5);

        public DateTime? MomentDeCreation(int pid)
        {
            using (Process p = Obtenir(pid))
            {
                return p == null ? null : Creation(p);
            }
        }

        /// <summary>Vrai si le processus a fini dans le délai ; un processus parti a fini.</summary>
        public bool AttendreLaFin(int pid, TimeSpan delai)
        {
            using (Process p = Obtenir(pid))
            {
                if (p == null) return true;
                try { return p.WaitForExit(Millisecondes(delai)); }
                catch (Exception e) when (EstAttendue(e)) { return false; }
            }
        }

        public IList<int> SousLaRacine(string racine, int saufPid)
        {
            // Un processus dont l'image ne se lit pas est sauté.
            return Parmi(p => p.Id != saufPid && EstSousLaRacine(Image(p), racine));
        }

        /// <summary>Les pids des processus que <paramref name="garde"/> retient ; un processus
        /// qui ne se laisse pas lire est sauté.</summary>
        private static IList<int> Parmi(Func<Process, bool> garde)
        {
            var pids = new List<int>();
            Process[] tous;
            try { tous = Process.GetProcesses(); }
            catch (Exception e) when (EstAttendue(e)) { return pids; }
            foreach (Process p in tous)
            {
                using (p)
                {
                    try { if (garde(p)) pids.Add(p.Id); }
                    catch (Exception e) when (EstAttendue(e)) { }
                }
            }
            return pids;
        }

        /// <summary>Lance sans attendre ; false si le lancement échoue.</summary>
        public bool Lancer(string executable, string dossierDeTravail)
        {
            var info = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                WorkingDirectory = dossierDeTravail,
            };
            try
            {
                using (Process p = Process.Start(info)) return p != null;
            }
            catch (Exception e) when (EstAttendue(e) || e is IOException || e is ObjectDisposedException)
            {
                return false;
            }
        }

        public bool EstVivant(int pid)
        {
            using (Process p = Obtenir(pid))
            {
                if (p == null) return false;
                try { return !p.HasExited; }
                // Il est dans la liste des processus mais on ne peut pas l'ouvrir : il vit.
                catch (Exception e) when (e is Win32Exception || e is NotSupportedException) { return true; }
                catch (InvalidOperationException) { return false; }
            }
        }

        public string CheminDeLImage(int pid)
        {
            using (Process p = Obtenir(pid))
            {
                return p == null ? null : Image(p);
            }
        }

        public string LigneDeCommande(int pid)
        {
            try
            {
                return OperatingSystem.IsWindows() ? LigneDeCommandeWindows(pid) : LigneDeCommandeProc(pid);
            }
            catch (Exception e) when (EstAttendue(e) || e is IOException || e is DllNotFoundException
                                      || e is EntryPointNotFoundException || e is OutOfMemoryException)
            {
                return null;
            }
        }

        /// <summary>Les processus WerFault (rapports d'erreurs de Windows), la casse ignorée.</summary>
        public IList<int> RapportsDErreurs()
        {
            return Parmi(p => string.Equals(p.ProcessName, "WerFault", StringComparison.OrdinalIgnoreCase));
        }

        public SolvedexIssueDeTerminaison Terminer(int pid, Func<SolvedexIdentiteDeProcessus, bool> identiteProuvee)
        {
            using (Process p = Obtenir(pid))
            {
                if (p == null || AFini(p)) return SolvedexIssueDeTerminaison.DejaParti;
                var identite = new SolvedexIdentiteDeProcessus
                {
                    Creation = Creation(p),
                    Image = Image(p),
                    LigneDeCommande = LigneDeCommande(pid),
                };
                if (identiteProuvee == null || !identiteProuvee(identite)) return SolvedexIssueDeTerminaison.IdentiteNonProuvee;
                try
                {
                    p.Kill();
                    return p.WaitForExit(Millisecondes(AttenteApresKill))
                        ? SolvedexIssueDeTerminaison.Terminee
                        : SolvedexIssueDeTerminaison.Refusee;
                }
                catch (Exception e) when (EstAttendue(e))
                {
                    return SolvedexIssueDeTerminaison.Refusee;
                }
            }
        }

        /// <summary>
        /// Le chemin complet de l'image est strictement sous la racine, la casse ignorée :
        /// "C:/Jeu/a.exe" l'est, "C:/Jeu" et "C:/JeuX/a.exe" ne le sont pas.
        /// </summary>
        public static bool EstSousLaRacine(string image, string racine)
        {
            if (string.IsNullOrEmpty(image) || string.IsNullOrEmpty(racine)) return false;
            try
            {
                string complet = Path.GetFullPath(image);
                string prefixe = Path.GetFullPath(racine)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return complet.Length > prefixe.Length && complet.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is IOException
                                      || e is System.Security.SecurityException)
            {
                return false;
            }
        }

        // ------------------------------------------------------------------

        private static bool EstAttendue(Exception e)
        {
            return e is ArgumentException || e is InvalidOperationException || e is Win32Exception
                || e is NotSupportedException || e is UnauthorizedAccessException;
        }

        /// <summary>Le processus, ou null s'il n'existe pas (ou plus).</summary>
        private static Process Obtenir(int pid)
        {
            if (pid <= 0) return null;
            try { return Process.GetProcessById(pid); }
            catch (Exception e) when (EstAttendue(e)) { return null; }
        }

        private static bool AFini(Process p)
        {
            try { return p.HasExited; }
            catch (Exception e) when (EstAttendue(e)) { return false; }
        }

        private static DateTime? Creation(Process p)
        {
            try { return p.StartTime.ToUniversalTime(); }
            catch (Exception e) when (EstAttendue(e)) { return null; }
        }

        private static string Image(Process p)
        {
            try { return p.MainModule?.FileName; }
            catch (Exception e) when (EstAttendue(e)) { return null; }
        }

        private static int Millisecondes(TimeSpan delai)
        {
            if (delai <= TimeSpan.Zero) return 0;
            return delai.TotalMilliseconds >= int.MaxValue ? int.MaxValue : (int)delai.TotalMilliseconds;
        }

        /// <summary>Linux : les arguments de /proc/&lt;pid&gt;/cmdline, séparés par des NUL.</summary>
        private static string LigneDeCommandeProc(int pid)
        {
            if (pid <= 0) return null;
            byte[] octets = File.ReadAllBytes("/proc/" + pid.ToString(CultureInfo.InvariantCulture) + "/cmdline");
            string[] arguments = Encoding.UTF8.GetString(octets).TrimEnd('\0').Split('\0');
            if (arguments.Length == 1 && arguments[0].Length == 0) return null;
            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i].IndexOf(' ') >= 0) arguments[i] = "\"" + arguments[i] + "\"";
            }
            return string.Join(" ", arguments);
        }

        private const uint AccesRestreint = 0x1000; // PROCESS_QUERY_LIMITED_INFORMATION
        private const int ClasseLigneDeCommande = 60; // ProcessCommandLineInformation

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeProcessHandle OpenProcess(uint acces, bool heritable, int pid);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(SafeProcessHandle processus, int classe,
                                                            IntPtr tampon, int taille, out int tailleRendue);

        /// <summary>Windows : NtQueryInformationProcess rend un UNICODE_STRING suivi du texte.</summary>
        private static string LigneDeCommandeWindows(int pid)
        {
            if (pid <= 0) return null;
            using (SafeProcessHandle processus = OpenProcess(AccesRestreint, false, pid))
            {
                if (processus.IsInvalid) return null;
                // Le premier appel, sans tampon, rend seulement la taille à prévoir.
                NtQueryInformationProcess(processus, ClasseLigneDeCommande, IntPtr.Zero, 0, out int taille);
                if (taille <= 0) return null;
                IntPtr tampon = Marshal.AllocHGlobal(taille);
                try
                {
                    if (NtQueryInformationProcess(processus, ClasseLigneDeCommande, tampon, taille, out taille) < 0) return null;
                    // UNICODE_STRING : Length (octets), MaximumLength, puis Buffer aligné sur un pointeur.
                    int longueur = (ushort)Marshal.ReadInt16(tampon, 0);
                    IntPtr texte = Marshal.ReadIntPtr(tampon, IntPtr.Size);
                    return texte == IntPtr.Zero ? null : Marshal.PtrToStringUni(texte, longueur / 2);
                }
                finally
                {
                    Marshal.FreeHGlobal(tampon);
                }
            }
        }
    }

    public sealed class SolvedexIdentiteDeProcessus
    {
        public DateTime? Creation { get; set; }
        public string Image { get; set; }
        public string LigneDeCommande { get; set; }
    }

    /// <summary>Les PID visés par la ligne de commande d'un rapport d'erreurs ou d'un gestionnaire
    /// de plantage ; 0 quand il n'y en a pas.</summary>
    public static class SolvedexLignesDeCommande
    {
        /// <summary><c>WerFault.exe -u -p 4242 -s 120</c> vise 4242.</summary>
        public static int CibleDuRapportDErreurs(string ligne) { return NombreApres(ligne, "-p"); }

        /// <summary><c>UnityCrashHandler64.exe --attach 4242 …</c> vise 4242.</summary>
        public static int CibleDuGestionnaireDePlantage(string ligne) { return NombreApres(ligne, "--attach"); }

        private static int NombreApres(string ligne, string option)
        {
            List<string> arguments = Arguments(ligne);
            int i = arguments.IndexOf(option);
            if (i < 0 || i + 1 >= arguments.Count) return 0;
            // Sans signe : "-3" et "+5" ne sont pas des PID.
            return int.TryParse(arguments[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int pid) ? pid : 0;
        }

        /// <summary>Les arguments, séparés par des blancs ; ce qui est entre guillemets en fait un seul.</summary>
        private static List<string> Arguments(string ligne)
        {
            var arguments = new List<string>();
            if (ligne == null) return arguments;
            var courant = new StringBuilder();
            bool enCours = false, entreGuillemets = false;
            foreach (char c in ligne)
            {
                if (c == '"')
                {
                    entreGuillemets = !entreGuillemets;
                    enCours = true;
                }
                else if (char.IsWhiteSpace(c) && !entreGuillemets)
                {
                    if (enCours) arguments.Add(courant.ToString());
                    courant.Clear();
                    enCours = false;
                }
                else
                {
                    courant.Append(c);
                    enCours = true;
                }
            }
            if (enCours) arguments.Add(courant.ToString());
            return arguments;
        }
    }
}
