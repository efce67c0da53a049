using System;
using System.IO;
using System.Security.Cryptography;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>La lecture bornée d'un fichier : ses octets, ou null.</summary>
    public static class SolvedexFichierBorne
    {
        /// <summary>Null quand le chemin est null, absent, illisible ou plus long que
        /// <paramref name="max"/>.</summary>
        public static byte[] Lire(string chemin, long max)
        {
            if (string.IsNullOrEmpty(chemin)) return null;
            try
            {
                using (var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (flux.Length > max) return null;
                    var tampon = new MemoryStream();
                    var bloc = new byte[65536];
                    int lus;
                    // The length is checked again while reading, in case the file grows meanwhile.
                    while ((lus = flux.Read(bloc, 0, bloc.Length)) > 0)
                    {
                        if (tampon.Length + lus > max) return null;
                        tampon.Write(bloc, 0, lus);
                    }
                    return tampon.ToArray();
                }
            }
            catch (Exception exception)
                when (exception is IOException || exception is UnauthorizedAccessException
                      || exception is ArgumentException || exception is NotSupportedException)
            {
                return null;
            }
        }
    }

    /// <summary>Les empreintes SHA-256, en hexadécimal minuscule.</summary>
    public static class SolvedexEmpreinte
    {
        public static byte[] Sha256(byte[] octets)
        {
            return SHA256.HashData(octets);
        }

        public static string Hex(byte[] octets)
        {
            return Convert.ToHexString(octets).ToLowerInvariant();
        }

        /// <summary>Une empreinte telle que Hex l'écrit : 64 chiffres hexadécimaux minuscules.</summary>
        public static bool EstUneEmpreinte(string texte)
        {
            if (texte == null || texte.Length != 64) return false;
            foreach (char c in texte)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
    }
}
