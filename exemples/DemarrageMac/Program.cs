using System;
using System.Globalization;
using SOLVEDEX.MiseAJour;

// Joue le rôle du jeu à son démarrage sur le Mac, avec le système remplaçant de Linux.
// Arguments : <installation .app> <dossier de travail> <version lancée> <délai d'acquittement en secondes>.
// La relance ouvre l'application par SOLVEDEX_MAJ_OUVRIR (sous Linux : stubs/ouvrir).
public static class Program
{
    public static int Main(string[] args)
    {
        double delai;
        if (args.Length != 4 || !double.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out delai))
        {
            Console.Error.WriteLine("usage : DemarrageMac <installation.app> <travail> <version> <delai-s>");
            return 2;
        }
        string travail = args[1];
        SolvedexAgencementMac mac = new SolvedexAgencementMac(args[0], travail, new SolvedexSystemeLinux());
        SolvedexBilanDuDemarrageMac bilan = SolvedexDemarrageMac.Demarrer(mac, args[2], new SolvedexRelanceurMac(), delai);
        Console.WriteLine("Retour = " + bilan.Retour);
        Console.WriteLine("Journal = " + bilan.Journal);
        Console.WriteLine("Validation = " + bilan.Validation);
        Console.WriteLine("MotifDuRetour = " + bilan.MotifDuRetour);
        Console.WriteLine("EtatPerdu = " + bilan.EtatPerdu);
        Console.WriteLine("Echecs = " + bilan.Echecs.ToString(CultureInfo.InvariantCulture));
        SolvedexEcritureSure.RetirerLesTemporairesOrphelins(travail, TimeSpan.FromHours(1), DateTime.UtcNow);
        return 0;
    }
}
