using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>
    /// Le journal texte de l'échangeur, <c>Depannage/maj/echangeur.log</c> : une entrée par ligne,
    /// l'heure UTC devant. Il n'échoue jamais ; un journal qui ne s'ouvre pas n'écrit rien.
    /// </summary>
    public sealed class SolvedexJournalTexte : IDisposable
    {
        private readonly Func<DateTime> maintenantUtc;
        private FileStream flux;

        private SolvedexJournalTexte(FileStream flux, Func<DateTime> maintenantUtc)
        {
            this.flux = flux;
            this.maintenantUtc = maintenantUtc ?? (() => DateTime.UtcNow);
        }

        public static SolvedexJournalTexte Ouvrir(string racine, Func<DateTime> maintenantUtc)
        {
            FileStream flux = null;
            try
            {
                string dossier = Path.Combine(racine, "Depannage", "maj");
                Directory.CreateDirectory(dossier);
                // Shared, so that a second swapper refused by the lock can still say so.
                flux = new FileStream(Path.Combine(dossier, "echangeur.log"), FileMode.Append, FileAccess.Write,
                                      FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception exception)
                when (exception is IOException || exception is UnauthorizedAccessException
                      || exception is ArgumentException || exception is NotSupportedException)
            {
                flux = null;
            }
            return new SolvedexJournalTexte(flux, maintenantUtc);
        }

        public void Ecrire(string ligne)
        {
            if (flux == null) return;
            try
            {
                // A line break inside the entry would split it: it becomes a space.
                string propre = (ligne ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
                // A local time is brought back to UTC; an unspecified one is taken as UTC already.
                DateTime maintenant = maintenantUtc();
                if (maintenant.Kind == DateTimeKind.Local) maintenant = maintenant.ToUniversalTime();
                string heure = maintenant.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
                byte[] octets = Encoding.UTF8.GetBytes(heure + " " + propre + "\n");
                flux.Write(octets, 0, octets.Length);
                flux.Flush();
            }
            catch (Exception exception)
                when (exception is IOException || exception is UnauthorizedAccessException
                      || exception is ObjectDisposedException || exception is NotSupportedException)
            {
                // Un journal qui ne s'écrit plus ne doit pas arrêter l'échange.
            }
        }

        /// <summary>Une ligne : le type de l'exception et son message.</summary>
        public static string Decrire(Exception exception)
        {
            if (exception == null) return "exception=aucune";
            string message = (exception.Message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
            return "exception=" + exception.GetType().Name + " message=" + message;
        }

        public void Dispose()
        {
            if (flux == null) return;
            try { flux.Dispose(); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { }
            flux = null;
        }
    }
}
