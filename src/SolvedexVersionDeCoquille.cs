/*
 * Parses and orders three-part shell version strings. Parties is the one parser: it returns the
 * three numbers or null. EstCanonique only tests for null, while Comparer throws when either side
 * fails.
 */
using System;
using System.Globalization;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Une version de coquille canonique : MAJEUR.MINEUR.CORRECTIF, chiffres décimaux, sans zéro
    /// de tête (sauf 0 lui-même), chaque partie tenant dans un int.
    /// </summary>
    public static class SolvedexVersionDeCoquille
    {
        public static bool EstCanonique(string version)
        {
            return Parties(version) != null;
        }

        /// <summary>-1, 0 ou 1, partie par partie ; deux versions canoniques attendues.</summary>
        public static int Comparer(string a, string b)
        {
            int[] gauche = Parties(a);
            int[] droite = Parties(b);
            if (gauche == null || droite == null) throw new ArgumentException("version-non-canonique");
            for (int i = 0; i < 3; i++)
            {
                // Numbers compare as integers, not text: for 1.10.0 against 1.9.0 the loop stops
                // at i=1 with 10 > 9 and returns 1.
                if (gauche[i] != droite[i]) return gauche[i] < droite[i] ? -1 : 1;
            }
            return 0;
        }

        private static int[] Parties(string version)
        {
            if (string.IsNullOrEmpty(version)) return null;
            string[] parties = version.Split('.');
            if (parties.Length != 3) return null;
            var valeurs = new int[3];
            for (int i = 0; i < 3; i++)
            {
                string partie = parties[i];
                // Rejects empty parts ("1..2") and leading zeros ("1.02.3"), while a lone "0"
                // passes.
                if (partie.Length == 0 || (partie.Length > 1 && partie[0] == '0')) return null;
                foreach (char c in partie)
                    if (c < '0' || c > '9') return null;
                // TryParse fails past int.MaxValue, so a part like "2147483648" makes the whole
                // version non-canonical.
                if (!int.TryParse(partie, NumberStyles.None, CultureInfo.InvariantCulture, out valeurs[i])) return null;
            }
            return valeurs;
        }
    }
}
