using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>
    /// Un fichier tenu ouvert : personne ne l'écrit pendant qu'on le mesure et qu'on le bouge, et
    /// la tenue le suit quand on le renomme.
    /// </summary>
    public sealed class SolvedexFichierTenu : IDisposable
    {
        public enum Issue { Ouvert, Absent, Indisponible }

        private readonly FileStream flux;
        private string chemin;

        private SolvedexFichierTenu(FileStream flux, string chemin) { this.flux = flux; this.chemin = chemin; }

        /// <summary>Ouvert en lecture ; les autres ne peuvent que lire (et, s'il est
        /// <paramref name="deplacable"/>, le renommer). Null quand il est absent ou indisponible,
        /// avec le code d'erreur dans <paramref name="errno"/>.</summary>
        public static SolvedexFichierTenu Ouvrir(string chemin, bool deplacable, out Issue issue, out int errno)
        {
            errno = 0;
            FileShare partage = deplacable ? FileShare.Read | FileShare.Delete : FileShare.Read;
            try
            {
                FileStream flux;
                // Sous Windows, le renommage par la poignée demande le droit DELETE, que FileStream
                // ne demande pas.
                if (deplacable && OperatingSystem.IsWindows())
                    flux = new FileInfo(chemin).Create(FileMode.Open, FileSystemRights.Read | FileSystemRights.Delete,
                                                       partage, 65536, FileOptions.None, new FileSecurity());
                else
                    flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, partage, 65536);
                issue = Issue.Ouvert;
                return new SolvedexFichierTenu(flux, chemin);
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                issue = Issue.Absent;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                      || e is ArgumentException || e is NotSupportedException)
            {
                issue = Issue.Indisponible;
                errno = e.HResult & 0xFFFF;
            }
            return null;
        }

        public static SolvedexFichierTenu Ouvrir(string chemin, bool deplacable, out Issue issue)
        {
            return Ouvrir(chemin, deplacable, out issue, out int _);
        }

        /// <summary>
        /// Un fichier neuf (jamais par-dessus un existant), écrit par <paramref name="ecrivain"/>,
        /// mis sur le disque et gardé ouvert. Null en cas d'échec, sans rien laisser derrière ;
        /// <paramref name="contenu"/> dit que l'écrivain a refusé le contenu.
        /// </summary>
        public static SolvedexFichierTenu Creer(string chemin, Action<Stream> ecrivain, out bool contenu, out int errno)
        {
            contenu = false;
            errno = 0;
            FileStream flux = null;
            Microsoft.Win32.SafeHandles.SafeFileHandle poignee = null;
            bool garde = false;
            try
            {
                if (SolvedexEcritureSure.EstWindows)
                {
                    // GENERIC_READ | GENERIC_WRITE | DELETE, partagé en lecture, sans suivre de lien.
                    poignee = SolvedexNatifFichiers.CreerSansSuivre(chemin, 0x80000000u | 0x40000000u | 0x00010000u, 1u);
                    if (poignee == null) { errno = Marshal.GetLastPInvokeError(); return null; }
                    flux = new FileStream(poignee, FileAccess.ReadWrite, 65536);
                }
                else
                {
                    flux = new FileStream(chemin, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 65536);
                }
                ecrivain(flux);
                flux.Flush(true);
                garde = true;
                return new SolvedexFichierTenu(flux, chemin);
            }
            catch (SolvedexContenuRefuseException)
            {
                contenu = true;
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                      || e is ArgumentException || e is NotSupportedException)
            {
                errno = e.HResult & 0xFFFF;
                return null;
            }
            finally
            {
                if (!garde && (flux != null || poignee != null))
                {
                    // Ce qu'on a créé repart : par sa poignée sous Windows, par son nom ailleurs.
                    if (poignee != null) SolvedexNatifFichiers.MarquerPourSuppression(poignee);
                    flux?.Dispose();
                    poignee?.Dispose();
                    if (poignee == null)
                    {
                        try { File.Delete(chemin); }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                    }
                }
            }
        }

        /// <summary>Sa longueur et son SHA-256 (hexadécimal minuscule), lus depuis le début ; false
        /// sur une erreur de lecture.</summary>
        public bool Mesurer(out long taille, out string sha256)
        {
            taille = 0; sha256 = null;
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    taille = RecopierVers(Stream.Null, sha);
                    sha256 = SolvedexEmpreinte.Hex(sha.Hash);
                    return true;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is NotSupportedException)
            {
                taille = 0;
                return false;
            }
        }

        public bool Porte(long taille, string sha256)
        {
            return Mesurer(out long longueur, out string empreinte) && longueur == taille
                   && string.Equals(empreinte, sha256, StringComparison.Ordinal);
        }

        /// <summary>Recopie tout depuis le début, en nourrissant et en finissant
        /// <paramref name="sha"/> ; rend la longueur.</summary>
        public long RecopierVers(Stream destination, SHA256 sha)
        {
            flux.Seek(0, SeekOrigin.Begin);
            var bloc = new byte[65536];
            long total = 0;
            int lus;
            while ((lus = flux.Read(bloc, 0, bloc.Length)) > 0)
            {
                sha.TransformBlock(bloc, 0, lus, null, 0);
                destination.Write(bloc, 0, lus);
                total += lus;
            }
            sha.TransformFinalBlock(bloc, 0, 0);
            return total;
        }

        /// <summary>Renomme le fichier tenu vers <paramref name="cible"/> (chemin complet) ; la
        /// tenue le suit. Sans <paramref name="remplacer"/>, une cible présente est refusée.
        /// IOException en cas d'échec.</summary>
        public void Renommer(string cible, bool remplacer)
        {
            if (SolvedexEcritureSure.EstWindows)
            {
                int code = SolvedexNatifFichiers.RenommerParLaPoignee(flux.SafeFileHandle, cible, remplacer);
                if (code != 0) throw SolvedexNatifFichiers.Exception(code, "renommage-impossible");
            }
            else
            {
                // Le descripteur reste ouvert sur le même fichier ; File.Move refuse une cible
                // présente quand on ne remplace pas.
                File.Move(chemin, cible, remplacer);
            }
            chemin = cible;
        }

        public void Dispose()
        {
            flux.Dispose();
        }

        /// <summary>Un refus de partage qui peut passer : 32/33 sous Windows, EWOULDBLOCK ailleurs
        /// (ce que .NET rend quand un autre tient le fichier en exclusivité).</summary>
        public static bool EstUnPartagePassager(int errno)
        {
            if (SolvedexEcritureSure.EstWindows) return errno == 32 || errno == 33;
            return errno == (OperatingSystem.IsMacOS() ? 35 : 11);
        }
    }
}
