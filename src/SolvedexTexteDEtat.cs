using System;
using System.Collections.Generic;
using System.Text;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Le seul lecteur des petits textes « clé=valeur » : le plan d'échange, les fichiers d'état
    /// du Mac et l'en-tête du journal d'échange. UTF-8, lignes en "\n", une première ligne fixe.
    /// </summary>
    public static class SolvedexTexteDEtat
    {
        /// <summary>
        /// Les clés et valeurs, ou null quand les octets manquent, ne sont pas de l'UTF-8, que la
        /// première ligne n'est pas <paramref name="entete"/>, qu'une ligne n'a pas de '=' ou
        /// qu'une clé revient. Les lignes qui portent une tabulation vont dans
        /// <paramref name="lignesATabulation"/> quand il est donné.
        /// </summary>
        public static Dictionary<string, string> Lire(byte[] octets, string entete, List<string> lignesATabulation = null)
        {
            if (octets == null) return null;
            string texte;
            try { texte = new UTF8Encoding(false, true).GetString(octets); }
            catch (ArgumentException) { return null; }
            string[] lignes = texte.Split('\n');
            if (!string.Equals(lignes[0].TrimEnd('\r'), entete, StringComparison.Ordinal)) return null;
            var valeurs = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < lignes.Length; i++)
            {
                string ligne = lignes[i].TrimEnd('\r');
                if (ligne.Length == 0) continue;
                if (lignesATabulation != null && ligne.IndexOf('\t') >= 0)
                {
                    lignesATabulation.Add(ligne);
                    continue;
                }
                int egal = ligne.IndexOf('=');
                if (egal <= 0) return null;
                string cle = ligne.Substring(0, egal);
                if (valeurs.ContainsKey(cle)) return null;
                valeurs[cle] = ligne.Substring(egal + 1);
            }
            return valeurs;
        }
    }
}
