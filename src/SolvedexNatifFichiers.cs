using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Les appels au système que fait l'écriture sûre : sous Windows, créer sans suivre de lien,
    /// renommer et marquer pour suppression par la poignée ; sous Unix, rename.
    /// </summary>
    public static class SolvedexNatifFichiers
    {
        private const uint CreateNew = 1;
        private const uint AttributNormal = 0x80;
        private const uint OuvrirLePointDAnalyse = 0x00200000;    // FILE_FLAG_OPEN_REPARSE_POINT
        private const int ClasseRenommage = 3;                    // FileRenameInfo
        private const int ClasseDisposition = 4;                  // FileDispositionInfo

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle hFile, int FileInformationClass,
            IntPtr lpFileInformation, uint dwBufferSize);

        [DllImport("libc", EntryPoint = "rename", SetLastError = true)]
        private static extern int rename([MarshalAs(UnmanagedType.LPUTF8Str)] string oldpath,
                                         [MarshalAs(UnmanagedType.LPUTF8Str)] string newpath);

        /// <summary>Un fichier neuf (jamais un existant, jamais à travers un lien) ; null en cas d'échec.</summary>
        public static SafeFileHandle CreerSansSuivre(string chemin, uint acces, uint partage)
        {
            SafeFileHandle poignee = CreateFileW(chemin, acces, partage, IntPtr.Zero, CreateNew,
                                                 AttributNormal | OuvrirLePointDAnalyse, IntPtr.Zero);
            if (!poignee.IsInvalid) return poignee;
            poignee.Dispose();
            return null;
        }

        /// <summary>Renomme le fichier ouvert vers <paramref name="cible"/> (chemin complet) : 0, ou l'erreur Win32.</summary>
        public static int RenommerParLaPoignee(SafeFileHandle poignee, string cible, bool remplacer)
        {
            // FILE_RENAME_INFO: ReplaceIfExists (padded to a pointer), RootDirectory, FileNameLength
            // (bytes), then FileName; sizeof(FILE_RENAME_INFO) + the name leaves a terminating zero.
            int decalageLongueur = 2 * IntPtr.Size;
            int decalageNom = decalageLongueur + 4;
            int octetsDuNom = cible.Length * 2;
            int taille = decalageNom + 4 + octetsDuNom;
            IntPtr tampon = Marshal.AllocHGlobal(taille);
            try
            {
                Marshal.Copy(new byte[taille], 0, tampon, taille);
                Marshal.WriteByte(tampon, 0, remplacer ? (byte)1 : (byte)0);
                Marshal.WriteInt32(tampon, decalageLongueur, octetsDuNom);
                Marshal.Copy(cible.ToCharArray(), 0, tampon + decalageNom, cible.Length);
                return SetFileInformationByHandle(poignee, ClasseRenommage, tampon, (uint)taille)
                    ? 0 : Marshal.GetLastPInvokeError();
            }
            finally
            {
                Marshal.FreeHGlobal(tampon);
            }
        }

        /// <summary>Le fichier ouvert disparaîtra à la fermeture de sa dernière poignée.</summary>
        public static bool MarquerPourSuppression(SafeFileHandle poignee)
        {
            // FILE_DISPOSITION_INFO: one BOOLEAN, DeleteFile.
            IntPtr tampon = Marshal.AllocHGlobal(1);
            try
            {
                Marshal.WriteByte(tampon, 0, 1);
                return SetFileInformationByHandle(poignee, ClasseDisposition, tampon, 1);
            }
            finally
            {
                Marshal.FreeHGlobal(tampon);
            }
        }

        /// <summary>ERROR_SHARING_VIOLATION (32) et ERROR_LOCK_VIOLATION (33) passent : on peut reprendre.</summary>
        public static bool EstPassager(int code)
        {
            return code == 32 || code == 33;
        }

        /// <summary>rename(2) : 0, ou errno.</summary>
        public static int RenommerPosix(string source, string cible)
        {
            return rename(source, cible) == 0 ? 0 : Marshal.GetLastPInvokeError();
        }

        /// <summary>Une IOException dont HResult porte le code : <c>HResult &amp; 0xFFFF</c> le rend.</summary>
        public static IOException Exception(int errno, string message)
        {
            // Windows errors take the HRESULT_FROM_WIN32 form, as .NET gives them.
            int hresult = SolvedexEcritureSure.EstWindows && errno > 0 && errno <= 0xFFFF
                ? unchecked((int)0x80070000) | errno : errno;
            return new IOException(message, hresult);
        }
    }
}
