using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Le fichier résultat d'une remise : {"issue":..,"shell_id":..,"ancien_shell_id":..,"motif":..,"moment":..}.
    /// Il ne porte que des issues et des codes connus.
    /// </summary>
    public sealed class SolvedexResultatDEchange
    {
        private const string FormatDuMoment = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        private static readonly HashSet<string> Issues = new HashSet<string>(StringComparer.Ordinal)
        {
            "installee", "non-installee", "restauree", "restauration-incomplete",
        };

        // Every reason the swapper and the Mac start-up write, then the manifest refusals.
        private static readonly HashSet<string> Codes = new HashSet<string>(StringComparer.Ordinal)
        {
            "plan-illisible", "jeu-toujours-ouvert", "verrou-occupe", "point-d-analyse-refuse",
            "deplacement-impossible", "fichier-manquant", "fichier-prepare-invalide", "conflit-fichier-dossier",
            "chemin-trop-long", "ecriture-impossible", "echange-interrompu", "installation-modifiee",
            "mise-a-jour-non-demarree", "erreur-interne",
            "cle-absente", "manifeste-illisible", "signature-invalide", "coquille-inattendue",
            "version-refusee", "executable-inattendu",
        };

        public SolvedexResultatDEchange(string issue, string shellId, string ancienShellId, string motif, DateTime moment)
        {
            Issue = issue;
            ShellId = shellId;
            AncienShellId = ancienShellId;
            Motif = motif;
            Moment = moment;
        }

        public string Issue { get; }
        public string ShellId { get; }
        public string AncienShellId { get; }
        public string Motif { get; }
        public DateTime Moment { get; }

        public byte[] EnOctets()
        {
            if (Issue == null || !Issues.Contains(Issue)) throw new InvalidOperationException("issue-inconnue");
            if (!EstUnCode(Motif ?? string.Empty, true)) throw new InvalidOperationException("motif-inconnu");
            // A local time is brought back to UTC; an unspecified one is taken as UTC already.
            DateTime utc = Moment.Kind == DateTimeKind.Local ? Moment.ToUniversalTime() : Moment;
            var tampon = new MemoryStream();
            using (var ecrivain = new Utf8JsonWriter(tampon))
            {
                ecrivain.WriteStartObject();
                ecrivain.WriteString("issue", Issue);
                ecrivain.WriteString("shell_id", ShellId ?? string.Empty);
                ecrivain.WriteString("ancien_shell_id", AncienShellId ?? string.Empty);
                ecrivain.WriteString("motif", Motif ?? string.Empty);
                ecrivain.WriteString("moment", utc.ToString(FormatDuMoment, CultureInfo.InvariantCulture));
                ecrivain.WriteEndObject();
            }
            return tampon.ToArray();
        }

        /// <summary>Faux quand ce n'est pas ce JSON, ou que l'issue ou le motif n'est pas connu.</summary>
        public static bool TryLire(byte[] octets, out SolvedexResultatDEchange resultat)
        {
            resultat = null;
            if (octets == null) return false;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(octets))
                {
                    JsonElement racine = document.RootElement;
                    if (racine.ValueKind != JsonValueKind.Object) return false;
                    string issue = Chaine(racine, "issue");
                    string shellId = Chaine(racine, "shell_id");
                    string ancien = Chaine(racine, "ancien_shell_id");
                    string motif = Chaine(racine, "motif");
                    string moment = Chaine(racine, "moment");
                    if (issue == null || !Issues.Contains(issue) || shellId == null || ancien == null
                        || !EstUnCode(motif, true) || moment == null)
                        return false;
                    if (!DateTime.TryParseExact(moment, FormatDuMoment, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime quand))
                        return false;
                    resultat = new SolvedexResultatDEchange(issue, shellId, ancien, motif, quand);
                    return true;
                }
            }
            // Invalid UTF-8 inside a string only shows when it is read, as an InvalidOperationException.
            catch (Exception exception) when (exception is JsonException || exception is InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Un motif connu ; la chaîne vide seulement quand <paramref name="videAccepte"/>.</summary>
        public static bool EstUnCode(string motif, bool videAccepte)
        {
            if (motif == null) return false;
            return motif.Length == 0 ? videAccepte : Codes.Contains(motif);
        }

        /// <summary>La chaîne de cette propriété, ou null si elle manque ou n'est pas une chaîne.</summary>
        internal static string Chaine(JsonElement objet, string nom)
        {
            return objet.TryGetProperty(nom, out JsonElement valeur) && valeur.ValueKind == JsonValueKind.String
                ? valeur.GetString() : null;
        }
    }
}
