using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace SOLVEDEX.MiseAJour
{
    // SQUELETTE : à écrire.
    public static class SolvedexNatifFichiers
    {
        public static SafeFileHandle CreerSansSuivre(string chemin, uint acces, uint partage) { throw new NotImplementedException(); }
        public static int RenommerParLaPoignee(SafeFileHandle poignee, string cible, bool remplacer) { throw new NotImplementedException(); }
        public static bool MarquerPourSuppression(SafeFileHandle poignee) { throw new NotImplementedException(); }
        public static bool EstPassager(int code) { throw new NotImplementedException(); }
        public static int RenommerPosix(string source, string cible) { throw new NotImplementedException(); }
        public static IOException Exception(int errno, string message) { throw new NotImplementedException(); }
    }
}
