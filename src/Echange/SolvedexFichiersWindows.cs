using System;
using System.IO;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>Deux gestes de fichier sûrs, sous Windows comme sous Unix.</summary>
    public static class SolvedexFichiersWindows
    {
        /// <summary>Vide le fichier sur le disque ; lève IOException ou UnauthorizedAccessException en cas d'échec.</summary>
        public static void ForcerSurLeDisque(string chemin)
        {
            // Write access: FlushFileBuffers demands it on Windows, and .NET only flushes a writable stream.
            using (var flux = new FileStream(chemin, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
            {
                flux.Flush(true);
            }
        }

        /// <summary>Un seul renommage par-dessus la cible (MoveFileEx sous Windows, rename sous Unix).</summary>
        public static void RemplacerAtomiquement(string source, string cible)
        {
            File.Move(source, cible, true);
        }
    }
}
