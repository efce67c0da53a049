/*
 * Runs the startup decisions on the Mac for the running shell version: it settles a pending
 * rollback, picks up the last exchange journal, then judges the validation marker. Demarrer first
 * handles retour-en-cours.txt and deletes it. It does this before reading the validation because a
 * completed rollback removes that validation. When the marker is missing, InstruireUnEtatPerdu
 * rebuilds it, but only if AncienneVersionSauvegardee finds an older prepared version. The outcome
 * is recorded in the returned bilan as success, abandoned rollback, a rollback attempt after
 * failures, or a fresh in-progress start. LireLeResultat consumes resultat.json once, and
 * EcrireLeResultatDuRetour writes that file after an automatic rollback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SOLVEDEX.MiseAJour
{
    // Le démarrage de Beep Boop Bap : instruit le retour en cours, reprend le
    // résultat de la dernière remise, puis juge la validation de la version lancée.
    public static class SolvedexDemarrageMac
    {
        public static SolvedexBilanDuDemarrageMac Demarrer(SolvedexAgencementMac mac, string quiTourne, ISolvedexRelanceurMac relanceur, double delaiDAcquittementSecondes)
        {
            // The bilan is filled in step by step; any field a path does not reach keeps its
            // default value.
            SolvedexBilanDuDemarrageMac bilan = new SolvedexBilanDuDemarrageMac();
            // Without a layout, a work folder or a canonical running version, nothing on disk is
            // read or changed and an empty bilan is returned.
            if (mac == null || string.IsNullOrEmpty(mac.Travail) || !SolvedexVersionDeCoquille.EstCanonique(quiTourne))
            {
                return bilan;
            }
            string retour = mac.DansLeTravail("retour-en-cours.txt");
            if (File.Exists(retour))
            {
                Dictionary<string, string> etat = SolvedexCoquilleMac.LireUnEtat(retour, "solvedex-shell-rollback-journal-mac-v1");
                string engagee = null;
                string origine = null;
                if (etat != null)
                {
                    // If a key is missing, TryGetValue leaves the variable null, so the
                    // comparisons below fail instead of throwing.
                    etat.TryGetValue("shell_id", out engagee);
                    etat.TryGetValue("ancien_shell_id", out origine);
                }
                // A rollback counts as done only when the game now runs the journal's old id.
                // Example: shell_id=2.0 and ancien=1.9 with 1.9 running gives "fait"; with 2.0
                // running gives "a-refaire"; anything else gives "perime".
                if (etat != null
                    && string.Equals(quiTourne, origine, StringComparison.Ordinal)
                    && SolvedexVersionDeCoquille.EstCanonique(engagee))
                {
                    bilan.Retour = "fait";
                    EcrireLeResultatDuRetour(mac, engagee, origine);
                    // The version that was backed out is remembered as refused. The validation is
                    // then removed, so it is never judged against the older version now running.
                    SolvedexRefusDurableMac.Memoriser(mac.Travail, mac.Installation, engagee, "mise-a-jour-non-demarree");
                    SolvedexValidationMac.Retirer(mac.Travail);
                }
                else
                {
                    bilan.Retour = (etat != null && string.Equals(quiTourne, engagee, StringComparison.Ordinal)) ? "a-refaire" : "perime";
                }
                // The journal is deleted in every branch, so one rollback is judged at only one
                // start.
                SolvedexCoquilleMac.Supprimer(retour);
                SolvedexCoquilleMac.Journaliser(mac.Travail, "demarrage retour=" + bilan.Retour + " qui_tourne=" + quiTourne);
            }
            // Le résultat de la dernière remise.
            bilan.Journal = SolvedexEchangeMac.ReprendreLeJournal(mac, quiTourne).Journal;
            SolvedexValidationMac marque = SolvedexValidationMac.Lire(mac.Travail);
            if (marque == null)
            {
                // Un état perdu est instruit : un temporaire intègre reprend,
                // sinon la validation est reconstruite.
                marque = InstruireUnEtatPerdu(mac, quiTourne, bilan);
                if (marque == null)
                {
                    return bilan;
                }
            }
            // A marker written for another version or another installation is stale. It is
            // discarded rather than counted.
            bool mauvaiseGenerationOuInstallation = !string.Equals(marque.ShellId, quiTourne, StringComparison.Ordinal)
                || !string.Equals(marque.Installation, mac.Installation, StringComparison.Ordinal);
            if (mauvaiseGenerationOuInstallation)
            {
                bilan.Validation = "perimee";
                SolvedexValidationMac.Retirer(mac.Travail);
                return bilan;
            }
            // A success recorded for this exact version ends validation for good and removes the
            // marker.
            if (SolvedexValidationMac.SuccesEnregistre(mac.Travail, quiTourne))
            {
                // Le succès se lit à un enregistrement de cette génération :
                // aucun retour arrière n'est engagé.
                bilan.Validation = "succes";
                SolvedexValidationMac.Retirer(mac.Travail);
                SolvedexCoquilleMac.Journaliser(mac.Travail, "validation=succes-enregistre shell_id=" + quiTourne + " consequence=aucun-retour-arriere");
                return bilan;
            }
            // Un retour abandonné : la version n'est pas revalidée.
            if (SolvedexValidationMac.RetourAbandonne(mac.Travail, quiTourne))
            {
                bilan.Validation = "retour-abandonne";
                return bilan;
            }
            // Un démarrage précédent resté en cours sans être retenu compte comme un échec.
            if (marque.EnCours && !marque.Retenu)
            {
                // A previous start that never reached retention is counted here. Example:
                // Echecs=1, EnCours=true, Retenu=false becomes 2 before RetourArrierePermis sees
                // the marker.
                marque.Echecs += 1;
            }
            bilan.Echecs = marque.Echecs;
            if (SolvedexValidationMac.RetourArrierePermis(mac.Travail, marque))
            {
                // Le motif du refus reste dans le bilan.
                bilan.Validation = "retour-tente";
                SolvedexCoquilleMac.Journaliser(mac.Travail, "validation=echec shell_id=" + quiTourne + " echecs=" + marque.Echecs.ToString(CultureInfo.InvariantCulture) + " consequence=retour-arriere");
                // A null return means the old version was put back; any other value is the refusal
                // reason, which is kept.
                bilan.MotifDuRetour = SolvedexEchangeMac.RemettreLAncienne(mac, marque, relanceur, delaiDAcquittementSecondes);
                if (bilan.MotifDuRetour != null)
                {
                    bilan.Validation = "retour-refuse";
                    SolvedexCoquilleMac.Journaliser(mac.Travail, "retour=impossible motif=" + bilan.MotifDuRetour);
                }
            }
            else
            {
                // Marking the start as in progress and not retained is what makes a crash before
                // retention count as a failure at the next start.
                marque.EnCours = true;
                marque.Retenu = false;
                marque.Ecrire(mac.Travail, mac.GesteDEcriture("validation.txt"));
                bilan.Validation = "en-cours";
                SolvedexCoquilleMac.Journaliser(mac.Travail, "validation=demarrage shell_id=" + quiTourne + " echecs=" + marque.Echecs.ToString(CultureInfo.InvariantCulture));
            }
            return bilan;
        }

        // La validation est absente ou illisible. S'il reste une sauvegarde de
        // préparation d'une version plus ancienne que la lancée, la validation
        // est reprise d'un temporaire intègre de la même génération, sinon
        // reconstruite, puis écrite durablement.
        public static SolvedexValidationMac InstruireUnEtatPerdu(SolvedexAgencementMac mac, string quiTourne, SolvedexBilanDuDemarrageMac bilan)
        {
            // With no older prepared version there is nothing to recover from, and the caller
            // stops with the bilan as it stands.
            string ancienne = AncienneVersionSauvegardee(mac, quiTourne);
            if (ancienne == null)
            {
                return null;
            }
            string temporaire = SolvedexCoquilleMac.AncienTemporaire(mac.DansLeTravail("validation.txt"));
            SolvedexValidationMac repris = SolvedexValidationMac.LireDepuis(temporaire);
            SolvedexValidationMac aEcrire;
            string issue;
            // The leftover temporary is trusted only if its version, installation and old version
            // all match. Otherwise a fresh marker with zero failures is built.
            if (repris != null
                && string.Equals(repris.ShellId, quiTourne, StringComparison.Ordinal)
                && string.Equals(repris.Installation, mac.Installation, StringComparison.Ordinal)
                && string.Equals(repris.AncienShellId, ancienne, StringComparison.Ordinal))
            {
                aEcrire = repris;
                issue = "repris-du-temporaire";
            }
            else
            {
                aEcrire = new SolvedexValidationMac { ShellId = quiTourne, AncienShellId = ancienne, Installation = mac.Installation };
                issue = "reconstruit";
            }
            // If the durable write fails, nothing is deleted: the temporary and the preparation
            // backup stay for the next start.
            if (!aEcrire.EcrireDurablement(mac.Travail))
            {
                // Rien n'est engagé : la sauvegarde reste pour le coup suivant.
                bilan.EtatPerdu = "reconstruction-impossible";
                SolvedexCoquilleMac.Journaliser(mac.Travail, "validation=etat-perdu shell_id=" + quiTourne + " consequence=reconstruction-impossible_la-sauvegarde-reste");
                return null;
            }
            // The temporary is removed only after the durable write succeeds, so a failure never
            // loses both copies.
            SolvedexCoquilleMac.Supprimer(temporaire);
            bilan.EtatPerdu = issue;
            SolvedexCoquilleMac.Journaliser(mac.Travail, "validation=etat-perdu shell_id=" + quiTourne + " ancien=" + ancienne + " issue=" + issue + " echecs=" + aEcrire.Echecs.ToString(CultureInfo.InvariantCulture) + " consequence=recuperation-instruite_la-sauvegarde-reste");
            // The marker is read back from disk, so the caller judges what was actually stored
            // rather than the in-memory object.
            return SolvedexValidationMac.Lire(mac.Travail);
        }

        // La version d'avant la remise, lue dans la sauvegarde de préparation
        // du jeu lancé ; null si elle n'est pas plus ancienne que la lancée.
        public static string AncienneVersionSauvegardee(SolvedexAgencementMac mac, string quiTourne)
        {
            if (mac == null || mac.Systeme == null)
            {
                return null;
            }
            // No older version is offered if the version already succeeded, if its rollback was
            // abandoned, or if the preparation check returns a refusal.
            if (!SolvedexVersionDeCoquille.EstCanonique(quiTourne)
                || SolvedexValidationMac.SuccesEnregistre(mac.Travail, quiTourne)
                || SolvedexValidationMac.RetourAbandonne(mac.Travail, quiTourne)
                || SolvedexCoquilleMac.VerifierLaPreparation(mac, quiTourne, false) != null)
            {
                return null;
            }
            string plist = Path.Combine(Path.Combine(mac.Preparation(quiTourne), "Contents"), "Info.plist");
            // The Info.plist read is capped at 1048576 bytes, which is 1 MiB.
            string version = SolvedexCoquilleMac.ChaineDuPlist(SolvedexFichierBorne.Lire(plist, 1048576L), "CFBundleShortVersionString");
            // Only a strictly older canonical version is returned. Example: plist 1.9 with 2.0
            // running returns "1.9"; plist 2.0 returns null.
            if (!SolvedexVersionDeCoquille.EstCanonique(version) || SolvedexVersionDeCoquille.Comparer(version, quiTourne) >= 0)
            {
                return null;
            }
            return version;
        }

        // Le résultat de la dernière remise, lu puis supprimé. Un résultat
        // « installee » d'une autre version que la lancée est incohérent.
        public static SolvedexResultatDEchange LireLeResultat(SolvedexAgencementMac mac, string quiTourne, out string etat)
        {
            etat = "absent";
            string chemin = mac.DansLeTravail("resultat.json");
            if (!File.Exists(chemin))
            {
                return null;
            }
            // The result file is read with a 16 KiB cap; an oversized or unparsable file is
            // reported as "illisible".
            byte[] octets = SolvedexFichierBorne.Lire(chemin, 16 * 1024);
            SolvedexResultatDEchange resultat;
            if (octets == null || !SolvedexResultatDEchange.TryLire(octets, out resultat))
            {
                resultat = null;
                etat = "illisible";
            }
            // The file is deleted whether or not it parsed, so each result is consumed exactly
            // once.
            SolvedexCoquilleMac.Supprimer(chemin);
            // Example: Issue "installee" with ShellId 2.0 while 1.9 runs reports "incoherent" and
            // returns no result.
            if (resultat != null && resultat.Issue == "installee" && !string.Equals(resultat.ShellId, quiTourne, StringComparison.Ordinal))
            {
                etat = "incoherent";
                return null;
            }
            if (resultat != null)
            {
                etat = "lu";
            }
            return resultat;
        }

        // Le resultat d'un retour automatique : la mise a jour n'a pas demarre.
        private static void EcrireLeResultatDuRetour(SolvedexAgencementMac mac, string neuve, string ancienne)
        {
            byte[] octets;
            try
            {
                // If building or serializing the result throws InvalidOperationException, nothing
                // is written.
                SolvedexResultatDEchange resultat = new SolvedexResultatDEchange("non-installee", neuve, ancienne, "mise-a-jour-non-demarree", DateTime.UtcNow);
                octets = resultat.EnOctets();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            // The write outcome is ignored: a missing result file only leaves "absent" at the next
            // read.
            SolvedexEcritureSure.Ecrire(mac.DansLeTravail("resultat.json"), octets);
        }
    }
}
