using System;
using System.IO;
using System.Security.Cryptography;

namespace SOLVEDEX.MiseAJour.Echange
{
    // SQUELETTE : à écrire.
    public sealed class SolvedexFichierTenu : IDisposable
    {
        public enum Issue { Ouvert, Absent, Indisponible }
        public static SolvedexFichierTenu Ouvrir(string chemin, bool deplacable, out Issue issue, out int errno) { throw new NotImplementedException(); }
        public static SolvedexFichierTenu Ouvrir(string chemin, bool deplacable, out Issue issue) { throw new NotImplementedException(); }
        public static SolvedexFichierTenu Creer(string chemin, Action<Stream> ecrivain, out bool contenu, out int errno) { throw new NotImplementedException(); }
        public bool Mesurer(out long taille, out string sha256) { throw new NotImplementedException(); }
        public bool Porte(long taille, string sha256) { throw new NotImplementedException(); }
        public long RecopierVers(Stream destination, SHA256 sha) { throw new NotImplementedException(); }
        public void Renommer(string cible, bool remplacer) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        public static bool EstUnPartagePassager(int errno) { throw new NotImplementedException(); }
    }
}
