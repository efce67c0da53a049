/*
 * Performs a file swap on an install root once the program that prepared a new version has exited.
 * Executer parses the arguments, opens a text log and runs one Session. The Session waits until
 * the game and every other process under the root have exited, then takes an exclusive lock file.
 * Under that lock it first finishes any interrupted swap recorded in
 * Depannage/maj/echange-en-cours.txt; otherwise, in swap mode, it verifies the prepared signed
 * manifest, writes each planned move to a transaction journal before doing it, and deletes that
 * journal to commit. Handles to measured files, with their length and SHA-256, are shared across
 * all steps and released in a finally, and each outcome goes to resultat.json as well as to the
 * returned exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>
    /// Le petit outil qui fait l'échange à la porte fermée.
    ///
    /// Il part quand la coquille a fini de télécharger et de vérifier sa nouvelle version :
    /// il attend que le jeu soit sorti, prend le verrou, et n'a plus qu'à mettre la
    /// nouvelle version à sa place. L'échangeur joue le plan, et relit le manifeste pour
    /// se persuader que ça tient la route.
    /// </summary>
    public static class SolvedexEchangeur
    {
        /// <summary>
        /// When the attempt counter for the same journal content reaches this value,
        /// RestaurerUnEchangeInterrompu moves the journal aside as abandoned. With 3, the third
        /// incomplete attempt on an unchanged journal does so; a journal whose bytes differ starts
        /// counting again at 1.
        /// </summary>
        public const int TentativesDeRestaurationMax = 3;

        /// <summary>Où l'on pose ses copies de travail, pour ne jamais écrire dans un fichier du
        /// jeu.</summary>
        public const string FichierDeCopie = "Depannage/maj/copie-en-cours.tmp";

        /// <summary>Là où l'on tient le compte des tentatives de restauration, d'un échange
        /// interrompu au suivant.</summary>
        public const string FichierDesTentatives = "Depannage/maj/restauration-tentatives.txt";

        /// <summary>Le travail de l'échangeur, avec les codes tels qu'on les rend à Main.</summary>
        public static int Executer(string[] args, SolvedexEnvironnementDEchange env)
        {
            // Checked before the log is opened, because the log file itself lives under the root,
            // so a missing environment or root can only be reported through the exit code.
            if (env == null || string.IsNullOrEmpty(env.Racine)) return SolvedexCodesDeSortie.ErreurInterne;
            SolvedexOptionsDEchange options;
            // Parsing happens before the log exists, but a parse failure is acted on only once the
            // log is open, so it is still recorded.
            bool lisibles = SolvedexOptionsDEchange.TryLire(args, out options);

            // The log gets the root and the clock function. The using block closes it on every
            // return path, including the internal-error path below.
            using (var journal = SolvedexJournalTexte.Ouvrir(env.Racine, env.MaintenantUtc))
            {
                if (!lisibles)
                {
                    journal.Ecrire("arguments=invalides code=" + SolvedexCodesDeSortie.ArgumentsInvalides);
                    return SolvedexCodesDeSortie.ArgumentsInvalides;
                }

                // The startup line records mode, pid, relaunch flag and key name. When the key is
                // usable it adds only the first 16 characters of the module fingerprint; otherwise
                // it writes cle-utilisable=non instead.
                journal.Ecrire("demarrage mode=" + options.Mode + " pid=" +
                               options.Pid.ToString(CultureInfo.InvariantCulture) + " relance=" +
                               (options.Relancer ? "oui" : "non") + " cle=" +
                               (env.Cle == null ? "(aucune)" : env.Cle.Nom) +
                               (env.Cle != null && env.Cle.EstUtilisable
                                   ? " empreinte=" + env.Cle.EmpreinteDuModule().Substring(0, 16)
                                   : " cle-utilisable=non"));
                // Any exception that escapes the session, including a Refus that no helper caught,
                // is logged in full and turned into ErreurInterne. Normal codes are logged as "fin
                // code=" before being returned.
                try
                {
                    var session = new Session(env, options, journal);
                    int code = session.Jouer();
                    journal.Ecrire("fin code=" + code.ToString(CultureInfo.InvariantCulture));
                    return code;
                }
                catch (Exception exception)
                {
                    journal.Ecrire("erreur-interne " + SolvedexJournalTexte.Decrire(exception));
                    return SolvedexCodesDeSortie.ErreurInterne;
                }
            }
        }

        /// <summary>Un échange contrarié ; le motif part tel quel dans résultat.</summary>
        private sealed class Refus : Exception
        {
            /// <summary>
            /// Thrown by planning and path helpers to abort with both a reason, which goes to the
            /// result file, and the exit code the caller should return. Echanger, PrendreLeVerrou
            /// and several cleanup helpers catch it locally.
            /// </summary>
            public Refus(string motif, int code) : base(motif) { Motif = motif; Code = code; }
            public string Motif { get; }
            public int Code { get; }
        }

        /// <summary>
        /// Holds the state of one run: the plan, the open file handles, the kept handles and the
        /// measured fingerprints. One instance is created per Executer call, and Jouer is its only
        /// entry point.
        /// </summary>
        private sealed class Session
        {
            private readonly SolvedexEnvironnementDEchange env;
            private readonly SolvedexOptionsDEchange options;
            private readonly SolvedexJournalTexte journal;
            /// <summary>
            /// Set only by LireLePlan, so it stays null outside swap mode. Echouer, ExecutableDuJeu
            /// and EcrireLeResultat test it for null before using it.
            /// </summary>
            private SolvedexPlanDEchange plan;
            /// <summary>
            /// Counts files flushed by Forcer or written fresh by EcrireNeuf. Planifier logs the
            /// total as "durcissement".
            /// </summary>
            private int forces;

            /// <summary>
            /// Files currently held open, keyed case-insensitively by relative path. When a held
            /// file is renamed, its entry moves with it to the new key, so later steps find the
            /// same handle under the file's current path.
            /// </summary>
            private readonly Dictionary<string, SolvedexFichierTenu> tenus =
                new Dictionary<string, SolvedexFichierTenu>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Handles to files that already had the right content. They are taken out of tenus so
            /// that Relacher and moves never close or rename them, and they stay open until
            /// RelacherTout.
            /// </summary>
            private readonly List<SolvedexFichierTenu> conserves = new List<SolvedexFichierTenu>();

            /// <summary>
            /// The last measured (length, hex SHA-256) for each relative path. Relancer uses it to
            /// refuse launching an executable whose content changed after it was laid down. Entries
            /// follow renames through DeplacerLEmpreinte and are dropped whenever a path's content
            /// can no longer be vouched for.
            /// </summary>
            private readonly Dictionary<string, KeyValuePair<long, string>> empreintes =
                new Dictionary<string, KeyValuePair<long, string>>(StringComparer.OrdinalIgnoreCase);

            public Session(SolvedexEnvironnementDEchange env, SolvedexOptionsDEchange options, SolvedexJournalTexte journal)
            {
                this.env = env; this.options = options; this.journal = journal;
            }

            /// <summary>
            /// The finally releases every handle whatever happens, including when an exception is
            /// about to be reported by Executer.
            /// </summary>
            public int Jouer()
            {
                try { return JouerSousTenue(); }
                finally { RelacherTout(); }
            }

            /// <summary>
            /// Both keys are removed first, so a stale fingerprint for the destination cannot
            /// survive. The source's value is then re-attached under the destination only if one
            /// was known. Example: a=(10, h) moved to b gives b=(10, h) and no entry for a.
            /// </summary>
            private void DeplacerLEmpreinte(string depuis, string vers)
            {
                KeyValuePair<long, string> empreinte;
                bool connue = empreintes.TryGetValue(depuis, out empreinte);
                empreintes.Remove(depuis);
                empreintes.Remove(vers);
                if (connue) empreintes[vers] = empreinte;
            }

            /// <summary>
            /// Called from Jouer's finally, and by Relancer before it launches the game, so that no
            /// handle from this process blocks files the game opens.
            /// </summary>
            private void RelacherTout()
            {
                foreach (SolvedexFichierTenu tenu in tenus.Values) tenu.Dispose();
                tenus.Clear();
                foreach (SolvedexFichierTenu conserve in conserves) conserve.Dispose();
                conserves.Clear();
            }

            /// <summary>
            /// Forgets the fingerprint even when the path was not held, because whoever calls this
            /// is about to replace or delete that file.
            /// </summary>
            private void Relacher(string relatif)
            {
                SolvedexFichierTenu tenu;
                if (tenus.TryGetValue(relatif, out tenu)) { tenu.Dispose(); tenus.Remove(relatif); }
                empreintes.Remove(relatif);
            }

            /// <summary>Le fichier d'une copie, pris dans son état du moment : tenu pour que
            /// personne ne s'en saisisse pendant qu'on le bouge et qu'on le compte.
            /// <paramref name="present"/> dit s'il était là.</summary>
            private SolvedexFichierTenu Tenir(string relatif, out bool present, out long taille, out string sha256)
            {
                // Reuses the handle if the path is already held. Otherwise it opens the file and
                // retries only when the failure is Indisponible with a sharing errno. When the
                // open fails, present is true unless the file was Absent, which lets callers tell
                // "missing" apart from "there but not holdable".
                present = false; taille = 0; sha256 = null;
                SolvedexFichierTenu tenu;
                if (!tenus.TryGetValue(relatif, out tenu))
                {
                    string complet = Exiger(relatif);
                    SolvedexFichierTenu.Issue issue = SolvedexFichierTenu.Issue.Indisponible;
                    int errno = 0;
                    // Math.Max makes at least one attempt even when ReprisesDeDeplacement is 0.
                    // With 3, up to three opens are tried, and every transient failure, the last
                    // one included, is followed by PauseEntreReprises.
                    for (int essai = 1; essai <= Math.Max(1, env.ReprisesDeDeplacement); essai++)
                    {
                        tenu = SolvedexFichierTenu.Ouvrir(complet, true, out issue, out errno);
                        if (tenu != null || issue != SolvedexFichierTenu.Issue.Indisponible
                            || !SolvedexFichierTenu.EstUnPartagePassager(errno)) break;
                        Thread.Sleep(env.PauseEntreReprises);
                    }
                    if (tenu == null) { present = issue != SolvedexFichierTenu.Issue.Absent; return null; }
                    tenus[relatif] = tenu;
                }
                present = true;
                // If measuring fails, present stays true and the handle is closed, so the caller
                // sees a file that exists but cannot be vouched for.
                if (!tenu.Mesurer(out taille, out sha256)) { Relacher(relatif); return null; }
                empreintes[relatif] = new KeyValuePair<long, string>(taille, sha256);
                return tenu;
            }

            /// <summary>
            /// The order matters: in swap mode the plan is read first, then the game must be gone,
            /// then the lock must be taken. Under the lock, a leftover journal takes precedence
            /// over both restore-only mode and a new swap.
            /// </summary>
            private int JouerSousTenue()
            {
                if (options.Mode == SolvedexModeDEchange.Echanger)
                {
                    string refus = LireLePlan();
                    if (refus != null)
                    {
                        journal.Ecrire("plan=refuse motif=" + refus);
                        EcrireLeResultat("non-installee", "plan-illisible");
                        return SolvedexCodesDeSortie.PlanIllisible;
                    }
                }

                // If the wait times out, nothing is moved. A relaunch is tried only in swap mode,
                // where plan is non-null, and only when the wait found no game and no swapper left
                // running.
                if (!AttendreLeJeu(out bool relancable))
                {
                    EcrireLeResultat("non-installee", "jeu-toujours-ouvert");

                    if (options.Mode == SolvedexModeDEchange.Echanger && relancable)
                        RelancerSousLeVerrou(plan.ExecutableActuel);
                    else if (options.Relancer)
                        journal.Ecrire("relance=annulee cause=" +
                            (options.Mode == SolvedexModeDEchange.Echanger
                                 ? "jeu-ou-echangeur-encore-ouvert"
                                 : "reparation-en-attente"));
                    return SolvedexCodesDeSortie.JeuToujoursOuvert;
                }

                // The lock stays held for the whole restore or swap and is released when the using
                // block ends. RelancerSousLeVerrou takes it separately, because this path is never
                // reached when the wait fails.
                using (FileStream verrou = PrendreLeVerrou())
                {
                    if (verrou == null)
                    {
                        journal.Ecrire("verrou=occupe");
                        EcrireLeResultat("non-installee", "verrou-occupe");
                        return SolvedexCodesDeSortie.VerrouOccupe;
                    }

                    // Un échange est resté mi-chemin : c'est lui, d'abord, qu'il faut mener à
                    // terme.
                    if (File.Exists(Complet("Depannage/maj/echange-en-cours.txt")))
                        return RestaurerUnEchangeInterrompu();

                    // Outside swap mode, with no interrupted journal, there is nothing to restore
                    // and nothing is touched.
                    if (options.Mode != SolvedexModeDEchange.Echanger)
                    {
                        journal.Ecrire("restauration=rien-a-restaurer");
                        return SolvedexCodesDeSortie.RienAFaire;
                    }
                    return Echanger();
                }
            }

            // ------------------------------------------------------------------
            // Le plan posé en face du manifeste.
            // ------------------------------------------------------------------

            /// <summary>Le plan posé en face du manifeste ; null s'il est utilisable.</summary>
            private string LireLePlan()
            {
                // The plan path comes from the arguments, so it is normalised first; a malformed
                // path is refused instead of throwing.
                string chemin;
                try { chemin = Path.GetFullPath(options.Plan); }
                catch (Exception exception)
                    when (exception is ArgumentException || exception is NotSupportedException || exception is PathTooLongException)
                    { return "plan-illisible"; }

                // The shell id is the name of the plan's parent folder. GetDirectoryName returns
                // null for a root path, and the empty fallback then fails the canonical check.
                string shellId = Path.GetFileName(Path.GetDirectoryName(chemin) ?? string.Empty);
                if (!SolvedexVersionDeCoquille.EstCanonique(shellId)) return "plan-illisible";
                string attendu = SolvedexCheminDeCoquille.Joindre(env.Racine, SolvedexDossierDeMiseAJour.Plan(shellId));
                // The given path must be exactly, ignoring case, the plan path that Joindre builds
                // for that shell id, which ties the plan to its own folder under the root. A null
                // join or a reparse point along that path also refuses it.
                if (attendu == null
                    || !string.Equals(attendu, chemin, StringComparison.OrdinalIgnoreCase)
                    || !SansPointDAnalyse(SolvedexDossierDeMiseAJour.Plan(shellId)))
                    return "plan-illisible";

                // The plan is read with a 65536-byte cap. The parser's own reason is passed on
                // when it gives one, otherwise the generic plan-illisible.
                if (!SolvedexPlanDEchange.TryLire(SolvedexFichierBorne.Lire(attendu, 65536), out SolvedexPlanDEchange lu,
                                             out string motif))
                    return motif ?? "plan-illisible";
                // Le manifeste attendu est celui de cette coquille : un plan qui vise autre chose n'a
                // rien à faire ici.
                if (!string.Equals(lu.ShellId, shellId, StringComparison.Ordinal))
                    return "plan-illisible";

                // Only a plan that passed every check is kept, since later steps read plan without
                // checking it again.
                plan = lu;
                journal.Ecrire("plan=lu shell_id=" + plan.ShellId + " ancien=" + plan.AncienShellId);
                return null;
            }

            // ------------------------------------------------------------------
            // Attendre que le jeu lâche les fichiers.
            // ------------------------------------------------------------------

            /// <summary>
            /// Attend que le jeu et tout processus sous la racine soient sortis ; dit, avec
            /// <paramref name="relancable"/>, si l'on peut relancer derrière quand l'attente a
            /// échoué.
            /// </summary>
            private bool AttendreLeJeu(out bool relancable)
            {
                // Returns true only when the game pid is no longer the game and no process other
                // than this one runs from under the root. relancable is set only on the timeout
                // path.
                relancable = false;
                var chrono = Stopwatch.StartNew();

                // Un PID dont le processus est né après le début du programme a été recyclé :
                // ce n'est plus le jeu qu'on attend.
                DateTime? creationDuJeu = null;
                int jeu = 0;
                // If the pid's creation time cannot be read, the pid is still awaited, but without
                // the creation-time comparison in RelieAuJeu.
                if (options.Pid > 0)
                {
                    DateTime? creation = env.Processus.MomentDeCreation(options.Pid);
                    if (creation.HasValue && creation.Value > env.DebutDuProgramme)
                    {
                        journal.Ecrire("jeu=pid-recycle consequence=non-attendu");
                    }
                    else
                    {
                        jeu = options.Pid;
                        creationDuJeu = creation;
                    }
                }

                string executable = ExecutableDuJeu();

                // The pid is still the game while it is alive and, if a creation time was
                // recorded, the current creation time is unreadable or equal to it. A different
                // time means the pid was reused.
                bool RelieAuJeu()
                {
                    if (jeu <= 0 || !env.Processus.EstVivant(jeu)) return false;
                    DateTime? creationActuelle = creationDuJeu == null ? null : env.Processus.MomentDeCreation(jeu);
                    return creationActuelle == null || creationActuelle.Value == creationDuJeu.Value;
                }

                bool jeuVivant = RelieAuJeu();
                // Null while the game is alive or when no game pid is awaited. Zero when the
                // awaited pid was already gone at the start, so the crash-handler grace period
                // counts from the start of the wait.
                TimeSpan? jeuFerme = jeuVivant || jeu <= 0 ? null : TimeSpan.Zero;
                TimeSpan? signalementRepere = null;
                TimeSpan prochainCoupDOeil = TimeSpan.Zero;
                // Guarantees at most one termination attempt on the game. The continue after it
                // re-checks the game at once, without waiting.
                bool termineParLEchangeur = false;
                // Each surviving pid is examined as a possible crash handler only once, so a
                // handler that refuses termination is not retried on every turn.
                var gestionnairesVus = new HashSet<int>();

                while (true)
                {
                    TimeSpan ecoule = chrono.Elapsed;

                    if (jeuVivant && !RelieAuJeu())
                    {
                        jeuVivant = false;
                        jeuFerme = ecoule;
                        journal.Ecrire("jeu=ferme apres_ms=" + Ms(ecoule)
                            + (termineParLEchangeur ? " par=echangeur" : string.Empty));
                    }

                    // Every process whose image is under the root, this process excluded. The list
                    // is refreshed on every turn.
                    IList<int> vivants = env.Processus.SousLaRacine(env.Racine, env.MonPid);
                    if (!jeuVivant && vivants.Count == 0) return true;

                    if (jeuVivant)
                    {
                        // The error-report scan runs at most once per second, and stops once a
                        // report targeting the game has been found.
                        if (signalementRepere == null && ecoule >= prochainCoupDOeil)
                        {
                            // Un coup d'œil par seconde suffit.
                            prochainCoupDOeil = ecoule + TimeSpan.FromSeconds(1);
                            string rapport = RapportDErreursSur(jeu);
                            if (rapport != null)
                            {
                                signalementRepere = ecoule;
                                journal.Ecrire("jeu=plante-retenu-par-le-rapport-d-erreurs rapport="
                                    + rapport + " apres_ms=" + Ms(ecoule));
                            }
                        }

                        // The game is terminated either once the total wait passes
                        // AttenteAvantDeTerminerLeJeu, or once GraceDuRapportDErreurs has passed
                        // after an error report on it was first seen.
                        bool graceEcoulee = signalementRepere != null
                            && ecoule - signalementRepere.Value >= env.GraceDuRapportDErreurs;
                        if ((ecoule >= env.AttenteAvantDeTerminerLeJeu || graceEcoulee) && !termineParLEchangeur)
                        {
                            termineParLEchangeur = true;
                            TerminerLeJeu(jeu, executable, signalementRepere != null ? "rapport-d-erreurs" : "delai", ecoule);
                            continue;
                        }
                    }
                    else if (jeu > 0 && jeuFerme != null
                             && ecoule - jeuFerme.Value >= env.GraceDuGestionnaireDePlantage)
                    {
                        // Le jeu est fermé mais son gestionnaire de plantage traîne encore.
                        foreach (int pid in vivants)
                        {
                            // A pid is tried here only if its file name is one of the two
                            // crash-handler image names. Terminer then receives the identity test,
                            // so the process is killed only if it also lies under the root, is no
                            // younger than this program and targets this game pid. Only Terminee
                            // and Refusee outcomes are logged.
                            if (!gestionnairesVus.Add(pid)) continue;
                            if (!PorteLeNomDUnGestionnaireDePlantage(env.Processus.CheminDeLImage(pid))) continue;
                            SolvedexIssueDeTerminaison issue = env.Processus.Terminer(pid,
                                identite => EstSonGestionnaireDePlantage(identite, jeu));
                            if (issue == SolvedexIssueDeTerminaison.Terminee || issue == SolvedexIssueDeTerminaison.Refusee)
                                journal.Ecrire("gestionnaire-de-plantage=termine apres_ms=" + Ms(ecoule)
                                    + " resultat=" + (issue == SolvedexIssueDeTerminaison.Terminee ? "ok" : "refuse"));
                        }
                    }

                    // On timeout the swap is abandoned. A relaunch is allowed only if the game pid
                    // is gone and none of the survivors is unreadable, the swapper or the game
                    // executable.
                    if (ecoule >= env.AttenteDuJeu)
                    {
                        relancable = !jeuVivant && AucunJeuNiEchangeur(vivants, executable);
                        journal.Ecrire("jeu=toujours-ouvert" + (jeuVivant ? " source=pid" : string.Empty) +
                                       " processus=" + vivants.Count.ToString(CultureInfo.InvariantCulture) +
                                       " images=" + Images(vivants));
                        return false;
                    }

                    // Each turn blocks for at most 250 ms, and never beyond the overall deadline.
                    // Example: with 100 ms left it waits 100 ms at most; once nothing is left, the
                    // wait returns at once and the timeout check fires on the next turn.
                    TimeSpan attente = Reste(chrono);
                    if (attente > TimeSpan.FromMilliseconds(250)) attente = TimeSpan.FromMilliseconds(250);
                    TimeSpan avant = chrono.Elapsed;
                    // Waits on the game if it is alive, else on the first survivor. That index is
                    // valid here because the earlier return handles the case with no game and no
                    // survivors.
                    env.Processus.AttendreLaFin(jeuVivant ? jeu : vivants[0], attente);
                    // Une attente qui revient à l'instant nous ferait tourner à vide.
                    if (chrono.Elapsed - avant < TimeSpan.FromMilliseconds(20)) Thread.Sleep(50);
                }
            }

            /// <summary>L'exécutable du jeu, par le plan ou, à défaut, par le journal d'un échange
            /// interrompu.</summary>
            private string ExecutableDuJeu()
            {
                // With no plan, which is the restore path, the executable name comes from
                // executable_actuel in the interrupted journal. A name that is not an executable
                // at the root gives null, and TerminerLeJeu then refuses to terminate anything.
                if (plan != null) return plan.ExecutableActuel;
                string journalEnCours = Complet("Depannage/maj/echange-en-cours.txt");
                if (journalEnCours == null || !File.Exists(journalEnCours)) return null;
                if (!SolvedexTransaction.TryLire(journalEnCours, out Dictionary<string, string> ecrites,
                                            out List<SolvedexDeplacement> _)) return null;
                if (!ecrites.TryGetValue("executable_actuel", out string exe)) return null;
                return SolvedexPlanDEchange.EstUnExecutableALaRacine(exe) ? exe : null;
            }

            /// <summary>
            /// Termine le jeu resté ouvert ou figé, si son identité est prouvée.
            /// </summary>
            private void TerminerLeJeu(int pid, string executable, string cause, TimeSpan ecoule)
            {
                // Without an executable name the identity cannot be proven, so Terminer is never
                // called. Otherwise Terminer gets EstLeJeu as the check on the process identity.
                SolvedexIssueDeTerminaison issue = executable == null
                    ? SolvedexIssueDeTerminaison.IdentiteNonProuvee
                    : env.Processus.Terminer(pid, identite => EstLeJeu(identite, executable));
                switch (issue)
                {
                    case SolvedexIssueDeTerminaison.IdentiteNonProuvee:
                        journal.Ecrire("jeu=non-termine cause=" + cause + " motif=identite-non-prouvee" +
                                       " apres_ms=" + Ms(ecoule));
                        break;
                    case SolvedexIssueDeTerminaison.DejaParti:
                        journal.Ecrire("jeu=parti-avant-la-terminaison apres_ms=" + Ms(ecoule));
                        break;
                    // Covers Terminee and every other remaining outcome; anything other than
                    // Terminee is logged as "refuse".
                    default:
                        journal.Ecrire("jeu=termine-par-l-echangeur cause=" + cause + " apres_ms=" + Ms(ecoule)
                            + " resultat=" + (issue == SolvedexIssueDeTerminaison.Terminee ? "ok" : "refuse"));
                        break;
                }
            }

            /// <summary>
            /// A process counts as the game only if its creation time is known and no later than
            /// this program's start, its file name equals the executable name ignoring case, and
            /// its image lies under the root. An unknown creation time fails the test.
            /// </summary>
            private bool EstLeJeu(SolvedexIdentiteDeProcessus identite, string executable)
            {
                // Un processus plus jeune que le programme qui porterait son nom est un autre.
                return identite != null && identite.Creation.HasValue
                    && identite.Creation.Value <= env.DebutDuProgramme
                    && identite.Image != null
                    && string.Equals(Path.GetFileName(identite.Image), executable, StringComparison.OrdinalIgnoreCase)
                    && ImageSousLaRacine(identite.Image);
            }

            /// <summary>
            /// Le nom du rapport d'erreurs qui vise le jeu, ou null s'il n'y en a pas.
            /// </summary>
            private string RapportDErreursSur(int jeu)
            {
                // Matches by command line: the report process whose target pid equals the game's.
                // The first match wins, and its image file name is returned, or "inconnu" if the
                // image path cannot be read.
                foreach (int rapport in env.Processus.RapportsDErreurs())
                {
                    if (SolvedexLignesDeCommande.CibleDuRapportDErreurs(env.Processus.LigneDeCommande(rapport)) != jeu)
                        continue;
                    string image = env.Processus.CheminDeLImage(rapport);
                    return image == null ? "inconnu" : Path.GetFileName(image);
                }
                return null;
            }

            /// <summary>
            /// Compares only the file name, ignoring case, with the two crash-handler image names;
            /// a null image never matches.
            /// </summary>
            private static bool PorteLeNomDUnGestionnaireDePlantage(string image)
            {
                string nom = image == null ? null : Path.GetFileName(image);
                return string.Equals(nom, "UnityCrashHandler64.exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(nom, "UnityCrashHandler32.exe", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// C'est le gestionnaire du plantage de <paramref name="jeu"/> : son image est sous la
            /// racine, il n'est pas plus jeune que le programme et sa ligne de commande vise le jeu.
            /// </summary>
            private bool EstSonGestionnaireDePlantage(SolvedexIdentiteDeProcessus identite, int jeu)
            {
                // Every condition must hold. The image name and root checks are made again on the
                // identity that Terminer provides, not only on the earlier image lookup.
                return identite != null
                    && PorteLeNomDUnGestionnaireDePlantage(identite.Image)
                    && ImageSousLaRacine(identite.Image)
                    && identite.Creation.HasValue && identite.Creation.Value <= env.DebutDuProgramme
                    && SolvedexLignesDeCommande.CibleDuGestionnaireDePlantage(identite.LigneDeCommande) == jeu;
            }

            private bool ImageSousLaRacine(string image)
            {
                return SolvedexProcessusWindows.EstSousLaRacine(image, env.Racine);
            }

            /// <summary>
            /// An empty list returns true. A survivor whose image cannot be read returns false,
            /// because it might be the game or the swapper.
            /// </summary>
            private bool AucunJeuNiEchangeur(IList<int> vivants, string executable)
            {
                foreach (int pid in vivants)
                {
                    string image = env.Processus.CheminDeLImage(pid);
                    string nom = image == null ? null : Path.GetFileName(image);
                    if (nom == null) return false;
                    if (string.Equals(nom, "ElvoTec.exe", StringComparison.OrdinalIgnoreCase)) return false;
                    if (executable != null && string.Equals(nom, executable, StringComparison.OrdinalIgnoreCase)) return false;
                }
                return true;
            }

            /// <summary>
            /// Builds a log token of distinct image file names. Spaces become underscores so the
            /// list stays one token on the line, unreadable images show as "illisible", and an
            /// empty list shows as "-".
            /// </summary>
            private string Images(IList<int> vivants)
            {
                var noms = new List<string>();
                foreach (int pid in vivants)
                {
                    string image = env.Processus.CheminDeLImage(pid);
                    string nom = image == null ? "illisible" : Path.GetFileName(image).Replace(' ', '_');
                    if (!noms.Contains(nom)) noms.Add(nom);
                }
                return noms.Count == 0 ? "-" : string.Join(",", noms.ToArray());
            }

            /// <summary>
            /// Truncates to whole milliseconds with invariant digits; for example 1.9 ms is written
            /// as "1".
            /// </summary>
            private static string Ms(TimeSpan duree)
            {
                return ((long)duree.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
            }

            // ------------------------------------------------------------------
            // Relancer une dernière fois, s'il le faut, là où l'échange a fini.
            // ------------------------------------------------------------------

            /// <summary>
            /// Relance le jeu sous le verrou repris pour l'occasion, sauf si un échange
            /// interrompu attend sa reprise.
            /// </summary>
            private void RelancerSousLeVerrou(string executable)
            {
                // Relaunching needs the option, the lock and the absence of an interrupted
                // journal, because a relaunch must not start the game over files that a later
                // restore would move.
                if (!options.Relancer) return;

                using (FileStream verrou = PrendreLeVerrou())
                {
                    if (verrou == null) { journal.Ecrire("relance=annulee cause=verrou-occupe"); return; }
                    // Un échange resté mi-chemin appartient à sa reprise : on ne relance pas par-dessus.
                    if (File.Exists(Complet("Depannage/maj/echange-en-cours.txt")))
                    {
                        journal.Ecrire("relance=annulee cause=echange-interrompu-en-attente" +
                                       " consequence=reparation-au-prochain-lancement");
                        return;
                    }
                    Relancer(executable);
                }
            }

            /// <summary>Ce qui reste de l'attente du jeu, jamais négatif.</summary>
            private TimeSpan Reste(Stopwatch chrono)
            {
                // Example: with AttenteDuJeu at 30 s and 31 s elapsed, it returns zero rather than
                // a negative span.
                TimeSpan reste = env.AttenteDuJeu - chrono.Elapsed;
                return reste > TimeSpan.Zero ? reste : TimeSpan.Zero;
            }

            // ------------------------------------------------------------------
            // Le verrou : la coquille et l'échangeur ne touchent pas au répertoire en même temps.
            // ------------------------------------------------------------------

            private FileStream PrendreLeVerrou()
            {
                // The lock is the file Depannage/maj/verrou opened with FileShare.None, so a
                // second opener fails until the returned stream is disposed. The caller owns the
                // stream. Null means the path does not resolve, its folder cannot be created, or
                // the file stayed busy for AttenteDuVerrou.
                string complet = Complet("Depannage/maj/verrou");
                if (complet == null) return null;
                try { CreerLeDossierParent("Depannage/maj/verrou"); } catch (Refus) { return null; }
                var chrono = Stopwatch.StartNew();
                while (true)
                {
                    // Retried every 100 ms on IOException or UnauthorizedAccessException until
                    // AttenteDuVerrou has passed; the sharing conflict from another holder
                    // surfaces as an IOException.
                    try { return new FileStream(complet, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                    catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                    {
                        if (chrono.Elapsed >= env.AttenteDuVerrou) return null;
                        Thread.Sleep(100);
                    }
                }
            }

            // ------------------------------------------------------------------
            // L'échange.
            // ------------------------------------------------------------------

            private int Echanger()
            {
                // Both prepared files must have no reparse point on their path before anything is
                // read. The manifest is read with a 1048576-byte cap and the signature with a
                // 4096-byte cap.
                string dossierPrepare = SolvedexDossierDeMiseAJour.ManifestePrepare(plan.ShellId);
                string dossierSignature = SolvedexDossierDeMiseAJour.SignaturePreparee(plan.ShellId);
                if (!SansPointDAnalyse(dossierPrepare) || !SansPointDAnalyse(dossierSignature))
                    return Echouer("point-d-analyse-refuse", SolvedexCodesDeSortie.PreparationRefusee);
                byte[] octetsManifeste = SolvedexFichierBorne.Lire(Complet(dossierPrepare), 1048576);
                byte[] signature = SolvedexFichierBorne.Lire(Complet(dossierSignature), 4096);

                // The manifest is accepted only if its signature verifies with the key and it
                // matches what the plan expects: this shell id as the target, the old shell id as
                // the local one, and the current executable.
                SolvedexLectureDeManifeste lecture = SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(
                    octetsManifeste, signature, env.Cle,
                    new SolvedexAttentesDuManifeste
                    {
                        BaseEmbarquee = env.BaseEmbarquee,
                        CoquilleAttendue = plan.ShellId,
                        CoquilleLocale = plan.AncienShellId,
                        ExecutableAttendu = plan.ExecutableActuel,
                    });
                if (!lecture.Reussie)
                {
                    journal.Ecrire("manifeste=refuse motif=" + lecture.Motif);
                    // Only the reason "cle-absente" gets its own exit code; every other
                    // verification reason maps to ManifesteRefuse. Echouer also relaunches the
                    // current game.
                    return Echouer(lecture.Motif, lecture.Motif == "cle-absente" ? SolvedexCodesDeSortie.CleAbsente : SolvedexCodesDeSortie.ManifesteRefuse);
                }
                SolvedexManifesteDeCoquille manifeste = lecture.Manifeste;
                journal.Ecrire("manifeste=verifie shell_id=" + manifeste.ShellId + " fichiers=" +
                               manifeste.Fichiers.Count.ToString(CultureInfo.InvariantCulture) + " octets=" +
                               manifeste.TotalOctets.ToString(CultureInfo.InvariantCulture) + " commit=" +
                               manifeste.BuildCommit);

                List<SolvedexDeplacement> deplacements;
                string sauvegarde;
                // Planifier checks and holds everything before any write to the journal, so a
                // Refus here leaves the install untouched.
                try { deplacements = Planifier(manifeste, signature, out sauvegarde); }
                catch (Refus refus)
                {
                    journal.Ecrire("preparation=refusee motif=" + refus.Motif);
                    return Echouer(refus.Motif, refus.Code);
                }

                string chemin = Complet("Depannage/maj/echange-en-cours.txt");
                // The archive fingerprint is taken before any move and stored in the journal
                // header. Restaurer later compares it, and refuses to move anything if the archive
                // was rewritten in the meantime.
                string empreinte = SolvedexEmpreinteDeLArchive.Mesurer(env.Racine);
                // A new journal is about to start, so any attempt count left over from an older
                // journal is cleared.
                SupprimerLeFichier(FichierDesTentatives);
                journal.Ecrire("volume=" + FormatDuVolume());

                // Etape calls the optional ApresUneEtapeDurable callback with the step name after
                // each durable step; when no callback is set, nothing happens.
                Etape("avant-journal");

                int declares = 0; // les gestes appliqués, pour le décompte
                try
                {
                    ExigerSansPointDAnalyse("Depannage/maj/echange-en-cours.txt");
                    // Each move is written to the journal as an intention before it is performed.
                    // A crash between the two therefore leaves a journal that lists a move which
                    // may or may not have happened, and Restaurer handles both states by looking
                    // at the disk.
                    using (SolvedexTransaction transaction = SolvedexTransaction.Commencer(
                                chemin, manifeste.ShellId, plan.AncienShellId, plan.ExecutableActuel,
                                sauvegarde, empreinte))
                    {
                        Etape("journal-ouvert");
                        foreach (SolvedexDeplacement deplacement in deplacements)
                        {
                            transaction.Intention(deplacement);
                            Etape("intention");
                            // For a replacement the old target is copied into the backup, not
                            // moved, and is then overwritten in one step, so the target path is
                            // never missing. CopierAtomiquement returns early if the backup
                            // already holds the expected content.
                            if (deplacement.Nature == SolvedexNatureDeDeplacement.Remplacer)
                            {
                                // On pose une copie de l'ancien dans la sauvegarde, puis l'on remplace.
                                CopierAtomiquement(deplacement.Cible, deplacement.Sauvegarde,
                                                   deplacement.TailleRemplacee, deplacement.Sha256Remplace);
                                Remplacer(deplacement.Source, deplacement.Cible);
                            }
                            else
                            {
                                Deplacer(deplacement.Source, deplacement.Cible);
                            }
                            declares++;
                            Etape("deplacement");
                        }
                    }
                }
                catch (Exception exception)
                {
                    // The log records how many moves completed out of the total before the
                    // failure.
                    journal.Ecrire("echange=panne apres=" + declares.ToString(CultureInfo.InvariantCulture) +
                                   "/" + deplacements.Count.ToString(CultureInfo.InvariantCulture) + " " +
                                   SolvedexJournalTexte.Decrire(exception));
                    // Sans journal sur le disque, rien n'a été déplacé : rien à restaurer.
                    if (!File.Exists(chemin) || !SansPointDAnalyse("Depannage/maj/echange-en-cours.txt"))
                        return Echouer(exception is Refus refus ? refus.Motif : "ecriture-impossible",
                                       exception is Refus r ? r.Code : SolvedexCodesDeSortie.PreparationRefusee);
                    // Restores from the journal just written. An install changed under the swap
                    // gives up without moving anything; a restore that cannot finish leaves the
                    // journal for the next run.
                    IssueDeRestauration restauration = Restaurer();
                    if (restauration == IssueDeRestauration.InstallationModifiee)
                        return RenoncerSurUneInstallationModifiee(plan.ShellId, plan.AncienShellId, plan.ExecutableActuel);
                    if (restauration != IssueDeRestauration.Complete)
                    {
                        EcrireLeResultat("restauration-incomplete", "deplacement-impossible");
                        return SolvedexCodesDeSortie.RestaurationIncomplete;
                    }
                    // After a full restore the backup folder is removed only if it holds no file,
                    // and the previous game is relaunched.
                    SupprimerSiVide(sauvegarde);
                    EcrireLeResultat("non-installee", "deplacement-impossible");
                    Relancer(plan.ExecutableActuel);
                    return SolvedexCodesDeSortie.EchangeRestaure;
                }

                // L'échange est fini : on l'annonce, puis on tourne la page avant de relancer.
                File.Delete(chemin);
                Etape("valide");
                journal.Ecrire("echange=installe shell_id=" + manifeste.ShellId + " deplacements=" +
                               deplacements.Count.ToString(CultureInfo.InvariantCulture) + " sauvegarde=" + sauvegarde);
                EcrireLeResultat("installee", string.Empty);
                Etape("resultat");
                // Cleanup after success: clear the attempt counter, rename any abandon marker,
                // delete every other backup folder, then the preparation folder, which still holds
                // the copies of the manifest and signature.
                SupprimerLeFichier(FichierDesTentatives);
                LeverLAbandon("echange-reussi");
                SupprimerLesAutresSauvegardes(sauvegarde);
                SupprimerLeDossier(SolvedexDossierDeMiseAJour.Preparation(manifeste.ShellId));
                Etape("menage");

                // The relaunch uses the new manifest's executable, whose content was recorded in
                // empreintes when it was moved into place.
                Relancer(manifeste.Executable);
                return SolvedexCodesDeSortie.Installee;
            }

            /// <summary>
            /// The hook is optional; with no callback set this does nothing.
            /// </summary>
            private void Etape(string quoi)
            {
                env.ApresUneEtapeDurable?.Invoke(quoi);
            }

            /// <summary>Le format du volume qui reçoit l'installation, lu sur le disque.</summary>
            private string FormatDuVolume()
            {
                // Logged for diagnosis only. A root with no drive part, or any IO, argument or
                // access error, gives "inconnu".
                try
                {
                    string lecteur = Path.GetPathRoot(env.Racine);
                    if (string.IsNullOrEmpty(lecteur)) return "inconnu";
                    var info = new DriveInfo(lecteur);
                    return info.DriveFormat;
                }
                catch (Exception exception) when (exception is IOException || exception is ArgumentException
                                                                    || exception is UnauthorizedAccessException)
                {
                    return "inconnu";
                }
            }

            // ------------------------------------------------------------------
            // Le plan, d'abord — et rien n'est touché avant qu'il tienne.
            // ------------------------------------------------------------------

            private List<SolvedexDeplacement> Planifier(SolvedexManifesteDeCoquille manifeste,
                                                   byte[] signature, out string sauvegarde)
            {
                // Builds the full move list and holds the involved files before anything on disk
                // changes, except the two fresh document copies written into the preparation
                // folder. A Refus from here means nothing in the install has moved.
                sauvegarde = ChoisirLaSauvegarde();
                var retirees = new List<SolvedexDeplacement>();
                var preparees = new List<SolvedexDeplacement>();
                var courants = new List<SolvedexDeplacement>();
                var nouvelExecutable = new List<SolvedexDeplacement>();
                var documents = new List<SolvedexDeplacement>();
                var vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int passes = 0;
                int sautes = 0;

                // For each manifest file: resolve both paths and reject reparse points, hold the
                // current file, and skip it if it already matches. Otherwise the prepared copy is
                // flushed, held and checked against the manifest again, and moves are queued.
                foreach (SolvedexFichierDeCoquille fichier in manifeste.Fichiers)
                {
                    string preparation = SolvedexDossierDeMiseAJour.FichierPrepare(manifeste.ShellId, fichier.Chemin);
                    bool nouvelExe = string.Equals(fichier.Chemin, "ElvoTec.exe",
                                                   StringComparison.OrdinalIgnoreCase);
                    string complet = Exiger(fichier.Chemin);
                    string prepareExact = Exiger(preparation);
                    ExigerSansPointDAnalyse(fichier.Chemin);
                    ExigerSansPointDAnalyse(preparation);

                    bool present;
                    long taille;
                    string sha;
                    SolvedexFichierTenu ancien = Tenir(fichier.Chemin, out present, out taille, out sha);
                    bool dejaPresent = ancien != null;
                    // A file already at the manifest length and hash is left in place. Its handle
                    // moves to conserves so nothing can change it before the end, and it counts as
                    // "gardes" in the log.
                    if (dejaPresent && SolvedexComparaisonDeFichier.MemeContenu(taille, sha, fichier))
                    {
                        // Déjà au bon contenu : le fichier reste en place.
                        tenus.Remove(fichier.Chemin);
                        conserves.Add(ancien);
                        sautes++;
                        continue;
                    }
                    // The file is there but could not be held or measured, so it could not be
                    // backed up safely.
                    if (present && !dejaPresent)
                        throw new Refus("deplacement-impossible", SolvedexCodesDeSortie.PreparationRefusee);

                    if (!File.Exists(prepareExact))
                        throw new Refus("fichier-manquant", SolvedexCodesDeSortie.FichierInvalide);

                    // Le contenu posé est celui qu'on a vérifié.
                    Forcer(preparation);
                    bool precedent;
                    long longueurLue;
                    string empreinteLue;
                    // Holding the prepared file keeps its verified content fixed until it is
                    // moved. Deplacer later renames it through this same handle.
                    if (Tenir(preparation, out precedent, out longueurLue, out empreinteLue) == null
                        || !SolvedexComparaisonDeFichier.MemeContenu(longueurLue, empreinteLue, fichier))
                    {
                        journal.Ecrire("verification=refusee fichier=" + fichier.Chemin);
                        // A prepared copy that no longer matches is released and deleted, so the
                        // next preparation fetches it again.
                        Relacher(preparation);
                        SupprimerLeFichier(preparation);
                        throw new Refus("fichier-prepare-invalide", SolvedexCodesDeSortie.FichierInvalide);
                    }
                    passes++;

                    // The new swapper is staged as ElvoTec.exe.nouveau, never over ElvoTec.exe,
                    // because the swapper being replaced is still running.
                    if (nouvelExe)
                    {
                        // Le nouvel échangeur ne vise pas le chemin d'origine : celui-ci tourne encore.
                        Sauvegarder("ElvoTec.exe.nouveau", sauvegarde, nouvelExecutable);
                        nouvelExecutable.Add(new SolvedexDeplacement(preparation, "ElvoTec.exe.nouveau",
                                             fichier.Taille, fichier.Sha256));
                    }
                    else
                    {
                        // A folder at the target path, or a file standing where a parent folder is
                        // needed, would stop the move, so it is refused at planning time.
                        if (Directory.Exists(complet))
                            throw new Refus("conflit-fichier-dossier", SolvedexCodesDeSortie.PreparationRefusee);
                        ExigerAucunParentFichier(fichier.Chemin);
                        bool courant = string.Equals(fichier.Chemin, manifeste.Executable,
                                                     StringComparison.OrdinalIgnoreCase);
                        // The current executable, when present, becomes one Remplacement whose
                        // backup copy records the old length and hash, so the executable path is
                        // never empty during the swap.
                        if (dejaPresent && courant)
                        {
                            courants.Add(SolvedexDeplacement.Remplacement(preparation, fichier.Chemin,
                                fichier.Taille, fichier.Sha256, sauvegarde + "/" + fichier.Chemin, taille, sha));
                        }
                        else
                        {
                            // Otherwise an existing file is moved to the backup and the prepared
                            // one moved in. Example: a different data/a.bin gives data/a.bin to
                            // <backup>/data/a.bin, then prepared to data/a.bin. An absent current
                            // executable still goes to courants, so it is ordered after the other
                            // files.
                            List<SolvedexDeplacement> liste = courant ? courants : preparees;
                            if (dejaPresent)
                                liste.Add(new SolvedexDeplacement(fichier.Chemin, sauvegarde + "/" + fichier.Chemin, taille, sha));
                            liste.Add(new SolvedexDeplacement(preparation, fichier.Chemin,
                                                         fichier.Taille, fichier.Sha256));
                        }
                        vus.Add(fichier.Chemin);
                    }
                }

                // Ce qui n'est plus dans le manifeste part dans la sauvegarde.
                foreach (string chemin in SolvedexManifesteInstalle.CheminsInstalles(env, plan.AncienShellId, journal))
                {
                    if (manifeste.Trouver(chemin) != null) continue;
                    if (SolvedexCheminDeCoquille.EstReserve(chemin)
                        || string.Equals(chemin, "ElvoTec.exe", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string ancienComplet = Exiger(chemin);
                    ExigerSansPointDAnalyse(chemin);
                    if (File.Exists(ancienComplet)) Sauvegarder(chemin, sauvegarde, retirees);
                }

                // Every path about to receive a file is checked again for a folder once the whole
                // list is known, still before any file moves.
                foreach (string chemin in vus)
                {
                    if (Directory.Exists(Exiger(chemin)))
                        throw new Refus("conflit-fichier-dossier", SolvedexCodesDeSortie.PreparationRefusee);
                }

                // Le manifeste signé et sa signature, posés avec l'installation.
                string dossierDePreparation = SolvedexDossierDeMiseAJour.Preparation(manifeste.ShellId);
                string cheminDuManifeste = dossierDePreparation + "/coquille-installee.json";
                string cheminDeLaSignature = dossierDePreparation + "/coquille-installee.json.sig";
                // The signed manifest bytes and the signature are written as fresh files in the
                // preparation folder. The installed copies are queued to move to the backup, and
                // the new ones queued with their length and SHA-256.
                byte[] octetsManifeste = manifeste.OctetsSignes();
                EcrireNeuf(cheminDuManifeste, octetsManifeste);
                EcrireNeuf(cheminDeLaSignature, signature);
                Sauvegarder("Depannage/coquille-installee.json", sauvegarde, documents);
                documents.Add(new SolvedexDeplacement(cheminDuManifeste, "Depannage/coquille-installee.json",
                                  octetsManifeste.Length, SolvedexEmpreinte.Hex(SolvedexEmpreinte.Sha256(octetsManifeste))));
                Sauvegarder("Depannage/coquille-installee.json.sig", sauvegarde, documents);
                documents.Add(new SolvedexDeplacement(cheminDeLaSignature, "Depannage/coquille-installee.json.sig",
                                  signature.Length, SolvedexEmpreinte.Hex(SolvedexEmpreinte.Sha256(signature))));

                // The fixed order is: retired files, ordinary files, the current executable, the
                // new swapper, then the installed manifest and signature, which therefore change
                // only after every other move.
                var deplacements = new List<SolvedexDeplacement>();
                deplacements.AddRange(retirees);
                deplacements.AddRange(preparees);
                deplacements.AddRange(courants);
                deplacements.AddRange(nouvelExecutable);
                deplacements.AddRange(documents);

                // Every source, target and backup path, and the copy file for replacements, must
                // resolve under the root. A path that does not fit therefore refuses the plan
                // before the journal is started.
                foreach (SolvedexDeplacement deplacement in deplacements)
                {
                    Exiger(deplacement.Source);
                    Exiger(deplacement.Cible);
                    if (deplacement.Nature == SolvedexNatureDeDeplacement.Remplacer)
                    {
                        Exiger(deplacement.Sauvegarde);
                        Exiger(FichierDeCopie);
                    }
                }

                journal.Ecrire("durcissement fichiers=" + forces.ToString(CultureInfo.InvariantCulture));
                journal.Ecrire("plan=calcule a-poser=" + passes.ToString(CultureInfo.InvariantCulture) +
                               " gardes=" + sautes.ToString(CultureInfo.InvariantCulture) + " a-retirer=" +
                               retirees.Count.ToString(CultureInfo.InvariantCulture) + " deplacements=" +
                               deplacements.Count.ToString(CultureInfo.InvariantCulture));
                return deplacements;
            }

            /// <summary>
            /// Le fichier tel qu'il est là est mis de côté dans la sauvegarde, avec ce qu'on lui a
            /// mesuré — sa longueur et son empreinte.
            /// </summary>
            private void Sauvegarder(string chemin, string sauvegarde, List<SolvedexDeplacement> liste)
            {
                // A file that can be held is queued to move into the backup with its measured
                // length and hash. An absent file adds nothing, and a file that is present but
                // cannot be held refuses the plan.
                Exiger(chemin);
                ExigerSansPointDAnalyse(chemin);
                bool present;
                long taille;
                string sha;
                if (Tenir(chemin, out present, out taille, out sha) != null)
                {
                    liste.Add(new SolvedexDeplacement(chemin, sauvegarde + "/" + chemin, taille, sha));
                    return;
                }
                if (present) throw new Refus("deplacement-impossible", SolvedexCodesDeSortie.PreparationRefusee);
            }

            /// <summary>
            /// Le premier emplacement de sauvegarde libre : ni dossier, ni fichier de ce nom.
            /// </summary>
            private string ChoisirLaSauvegarde()
            {
                // Tries backup slots 1 to 20 for the old shell id and takes the first where
                // neither a folder nor a file exists; if all twenty are taken, the plan is
                // refused.
                for (int n = 1; n <= 20; n++)
                {
                    string chemin = SolvedexDossierDeMiseAJour.Sauvegarde(plan.AncienShellId, n);
                    string complet = Exiger(chemin);
                    if (!Directory.Exists(complet)
                        && !File.Exists(complet))
                        return chemin;
                }
                throw new Refus("ecriture-impossible", SolvedexCodesDeSortie.PreparationRefusee);
            }

            // ------------------------------------------------------------------
            // La restauration : le journal d'un échange interrompu.
            // ------------------------------------------------------------------

            private int RestaurerUnEchangeInterrompu()
            {
                // The counter is raised and written before the attempt, so a crash during the
                // restore still counts. Example: a file holding the same key with 2 gives attempt
                // 3, which equals the maximum.
                string cle = CleDuJournal();
                int tentative = LireLesTentatives(cle) + 1;
                EcrireLesTentatives(cle, tentative);
                Etape("tentative-notee");

                journal.Ecrire("restauration=echange-interrompu tentative=" +
                               tentative.ToString(CultureInfo.InvariantCulture));
                // The result is not needed here: TryLire always hands out its collections, with the
                // keys read before a broken line, and Restaurer below judges the journal itself.
                SolvedexTransaction.TryLire(Complet("Depannage/maj/echange-en-cours.txt"),
                                       out Dictionary<string, string> ecrites, out List<SolvedexDeplacement> _);
                // Missing keys become empty or null. Shell ids that are not canonical are blanked
                // before they go into the result file.
                string shellId = ecrites.TryGetValue("shell_id", out string s) ? s : string.Empty;
                string ancien = ecrites.TryGetValue("ancien_shell_id", out string a) ? a : string.Empty;
                // Ce qu'on pose au résultat n'est pas n'importe quoi que le journal mentionne.
                if (!SolvedexVersionDeCoquille.EstCanonique(shellId)) shellId = string.Empty;
                if (!SolvedexVersionDeCoquille.EstCanonique(ancien)) ancien = string.Empty;
                string executableActuel = ecrites.TryGetValue("executable_actuel", out string exe)
                    ? exe : null;
                string sauvegarde = ecrites.TryGetValue("sauvegarde", out string sv) ? sv : null;

                // An install that was changed by hand clears the counter and gives up. A full
                // restore removes an empty backup folder, if its path is valid, and relaunches the
                // executable named in the journal.
                IssueDeRestauration issue = Restaurer();
                if (issue == IssueDeRestauration.InstallationModifiee)
                {
                    SupprimerLeFichier(FichierDesTentatives);
                    return RenoncerSurUneInstallationModifiee(shellId, ancien, executableActuel);
                }
                if (issue == IssueDeRestauration.Complete)
                {
                    SupprimerLeFichier(FichierDesTentatives);
                    if (!string.IsNullOrEmpty(sauvegarde) && SolvedexCheminDeCoquille.EstValide(sauvegarde))
                        SupprimerSiVide(sauvegarde);
                    EcrireLeResultat("restauree", "echange-interrompu", shellId, ancien);
                    if (SolvedexPlanDEchange.EstUnExecutableALaRacine(executableActuel)) Relancer(executableActuel);
                    return SolvedexCodesDeSortie.EchangePrecedentRestaure;
                }

                // Après trop de tentatives, le journal est mis à l'écart comme abandonné.
                if (tentative >= TentativesDeRestaurationMax)
                {
                    if (MettreALEcartCommeAbandon() == null)
                        journal.Ecrire("restauration=abandon-impossible");
                }
                EcrireLeResultat("restauration-incomplete", "echange-interrompu", shellId, ancien);
                return SolvedexCodesDeSortie.RestaurationIncomplete;
            }

            /// <summary>
            /// Complete: the journal was deleted after all moves were undone. Incomplete: something
            /// was unreadable or failed, and the next run retries. InstallationModifiee: some
            /// content differs from what the journal recorded, and nothing was moved.
            /// </summary>
            private enum IssueDeRestauration
            {
                Complete,
                Incomplete,
                InstallationModifiee,
            }

            /// <summary>
            /// One disk action decided by the simulation. Fichier names the path for the log: the
            /// source for a removal, the target otherwise.
            /// </summary>
            private sealed class GesteDeRestauration
            {
                public string Nature;      // deplacer | remplacer | ramener | retirer
                public string Source;
                public string Cible;
                public long Taille;
                public string Sha256;
                public string Fichier { get { return Nature == "retirer" ? Source : Cible; } }
            }

            /// <summary>
            /// Restaure à rebours : les gestes sont d'abord joués sur une ardoise, et le disque ne
            /// bouge que si toute la séquence tient.
            /// </summary>
            private IssueDeRestauration Restaurer()
            {
                // Reads the journal, checks the archive fingerprint, joins the executable's move
                // pair, replays the moves backwards on an in-memory slate, and touches the disk
                // only if every step on the slate checks out.
                string chemin = Complet("Depannage/maj/echange-en-cours.txt");
                if (!SolvedexTransaction.TryLire(chemin, out Dictionary<string, string> ecrites,
                                            out List<SolvedexDeplacement> deplacements))
                {
                    journal.Ecrire("restauration=journal-illisible");
                    return IssueDeRestauration.Incomplete;
                }

                // A journal with no moves skips the archive check and the simulation, and is
                // simply deleted as Complete.
                if (deplacements.Count > 0)
                {
                    // Une archive réécrite depuis l'échange : l'installation a changé sous nos pieds.
                    if (!ecrites.TryGetValue("archive", out string antecedent)
                        || !SolvedexEmpreinteDeLArchive.EstUneValeur(antecedent))
                    {
                        journal.Ecrire("restauration=journal-illisible cause=archive-non-notee");
                        return IssueDeRestauration.Incomplete;
                    }
                    SolvedexChangementDArchive changement = SolvedexEmpreinteDeLArchive.AChange(
                        antecedent, SolvedexEmpreinteDeLArchive.Mesurer(env.Racine));
                    // An archive that cannot be measured now is treated as a retry case, not as a
                    // changed install.
                    if (changement == SolvedexChangementDArchive.Inconnu)
                    {
                        journal.Ecrire("restauration=incomplete cause=archive-illisible consequence=nouvel-essai");
                        return IssueDeRestauration.Incomplete;
                    }
                    if (changement == SolvedexChangementDArchive.Oui)
                    {
                        journal.Ecrire("restauration=installation-modifiee cause=archive-reecrite" +
                                       " consequence=rien-n-est-deplace");
                        return IssueDeRestauration.InstallationModifiee;
                    }
                }

                ecrites.TryGetValue("executable_actuel", out string executable);
                deplacements = FusionnerLaPaireDeLExecutable(deplacements, executable);

                var simule = new Dictionary<string, EtatSimule>(StringComparer.OrdinalIgnoreCase);
                var gestes = new List<GesteDeRestauration>();
                // The moves are undone from last to first, so each backup returns only after the
                // newer file that took its place has moved back.
                for (int i = deplacements.Count - 1; i >= 0; i--)
                {
                    SolvedexDeplacement d = deplacements[i];
                    if (!CheminsRestaurables(d))
                    {
                        journal.Ecrire("restauration=chemin-refuse rang=" +
                                       i.ToString(CultureInfo.InvariantCulture));
                        return IssueDeRestauration.Incomplete;
                    }
                    // Each simulation step returns null to go on, or an outcome that stops the
                    // restore before any disk change.
                    IssueDeRestauration? issue = d.Nature == SolvedexNatureDeDeplacement.Remplacer
                        ? SimulerLeRemplacement(simule, d, gestes)
                        : SimulerLeDeplacement(simule, d, gestes);
                    if (issue != null) return issue.Value;
                }

                // L'ardoise tient : alors seulement le disque bouge.
                foreach (GesteDeRestauration geste in gestes)
                {
                    // The gestures run in the order they were collected. A failure stops with
                    // Incomplete and leaves the journal in place; the next run simulates again
                    // from whatever the disk then holds.
                    try { Jouer(geste); }
                    catch (Exception exception)
                    {
                        journal.Ecrire("restauration=deplacement-impossible fichier=" + geste.Fichier +
                                       " geste=" + geste.Nature + " " + SolvedexJournalTexte.Decrire(exception));
                        return IssueDeRestauration.Incomplete;
                    }
                    Etape("restauration-" + geste.Nature);
                }

                File.Delete(chemin);
                Etape("restauration-complete");
                journal.Ecrire("restauration=complete deplacements=" + gestes.Count.ToString(CultureInfo.InvariantCulture)
                               + "/" + deplacements.Count.ToString(CultureInfo.InvariantCulture));
                return IssueDeRestauration.Complete;
            }

            /// <summary>
            /// Deux déplacements voisins qui sortent l'exécutable courant vers le dossier de travail
            /// puis l'y remettent depuis ce dossier sont relus comme un seul remplacement.
            /// </summary>
            private List<SolvedexDeplacement> FusionnerLaPaireDeLExecutable(List<SolvedexDeplacement> deplacements,
                                                                       string executable)
            {
                // Some journals record the executable's replacement as two plain moves: out to
                // Depannage/maj/ and back in from there. Only the first such adjacent pair is
                // joined into one Remplacement with the first move's target as the backup, and a
                // new list is returned. Example: exe to Depannage/maj/b/exe, then
                // Depannage/maj/p/exe to exe.
                if (!SolvedexPlanDEchange.EstUnExecutableALaRacine(executable)) return deplacements;
                const string preparation = "Depannage/maj/";
                for (int i = 0; i + 1 < deplacements.Count; i++)
                {
                    SolvedexDeplacement premier = deplacements[i];
                    SolvedexDeplacement second = deplacements[i + 1];
                    if (premier.Nature != SolvedexNatureDeDeplacement.Deplacer
                        || second.Nature != SolvedexNatureDeDeplacement.Deplacer) continue;
                    if (!string.Equals(premier.Source, executable, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(second.Cible, executable, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!premier.Cible.StartsWith(preparation, StringComparison.Ordinal)
                        || !second.Source.StartsWith(preparation, StringComparison.Ordinal)) continue;

                    var fusionnes = new List<SolvedexDeplacement>(deplacements);
                    fusionnes[i] = SolvedexDeplacement.Remplacement(second.Source, second.Cible,
                        second.Taille, second.Sha256, premier.Cible, premier.Taille, premier.Sha256);
                    fusionnes.RemoveAt(i + 1);
                    journal.Ecrire("restauration=paire-de-l-executable-lue-comme-un-remplacement" +
                                   " rang=" + i.ToString(CultureInfo.InvariantCulture));
                    return fusionnes;
                }
                return deplacements;
            }

            private void Jouer(GesteDeRestauration geste)
            {
                switch (geste.Nature)
                {
                    case "deplacer":
                        Deplacer(geste.Source, geste.Cible);
                        return;
                    case "remplacer":
                        Remplacer(geste.Source, geste.Cible);
                        return;
                    case "ramener":
                        RamenerDansLaPreparation(geste.Source, geste.Cible, geste.Taille, geste.Sha256);
                        return;
                    // A work file that cannot be removed is logged and skipped, and the restore
                    // goes on.
                    case "retirer":
                        // Un fichier de travail qui ne part pas n'empêche pas la restauration.
                        try { RetirerUnFichierDeTravail(geste.Source); }
                        catch (Exception exception)
                            when (exception is IOException || exception is UnauthorizedAccessException
                                  || exception is Refus)
                        {
                            journal.Ecrire("restauration=retrait-differe fichier=" + geste.Source
                                           + " " + SolvedexJournalTexte.Decrire(exception));
                        }
                        return;
                    default:
                        // An unknown gesture throws, and Restaurer's catch turns that into
                        // Incomplete.
                        throw new InvalidOperationException("geste-inconnu");
                }
            }

            /// <summary>
            /// Les chemins lus dans le journal doivent rester sous la racine ; ceux d'un remplacement,
            /// dans le dossier de travail.
            /// </summary>
            private bool CheminsRestaurables(SolvedexDeplacement deplacement)
            {
                // Every path read from the journal must resolve under the root. For a replacement,
                // the backup and the source must also start with Depannage/maj/, compared
                // case-sensitively.
                if (Complet(deplacement.Source) == null || Complet(deplacement.Cible) == null) return false;
                if (deplacement.Nature != SolvedexNatureDeDeplacement.Remplacer) return true;
                const string preparation = "Depannage/maj/";
                return deplacement.Sauvegarde != null
                    && deplacement.Sauvegarde.StartsWith(preparation, StringComparison.Ordinal)
                    && deplacement.Source.StartsWith(preparation, StringComparison.Ordinal)
                    && Complet(deplacement.Sauvegarde) != null
                    && Complet(FichierDeCopie) != null;
            }

            /// <summary>
            /// Recopie l'exécutable posé vers la préparation ; en cas d'échec, la préparation sera
            /// téléchargée de nouveau.
            /// </summary>
            private void RamenerDansLaPreparation(string exeRel, string prepareRel, long taille, string sha256)
            {
                // Copies the laid-down executable back to its prepared path with the recorded
                // length and hash. If that fails, the copy file is removed quietly, and only a
                // later new download restores the prepared file.
                try
                {
                    CopierAtomiquement(exeRel, prepareRel, taille, sha256);
                }
                catch (Exception exception)
                    when (exception is IOException || exception is UnauthorizedAccessException
                          || exception is InvalidDataException || exception is Refus)
                {
                    journal.Ecrire("restauration=preparation-non-ramenee fichier=" + prepareRel + " " +
                                   SolvedexJournalTexte.Decrire(exception) + " consequence=nouveau-telechargement");
                    try { RetirerUnFichierDeTravail(FichierDeCopie); }
                    catch (Exception er)
                        when (er is IOException || er is UnauthorizedAccessException || er is Refus) { }
                }
            }

            /// <summary>
            /// Le déplacement, sur l'ardoise : on vérifie d'abord, on pose la destination, on ôte la
            /// source.
            /// </summary>
            private IssueDeRestauration? SimulerLeDeplacement(Dictionary<string, EtatSimule> simule,
                                                              SolvedexDeplacement deplacement, List<GesteDeRestauration> gestes)
            {
                // The target is there and the source is not, so the move happened: the target must
                // match the recorded length and hash before it is moved back. If the source is
                // there, the move never happened and only the source is checked. If neither is
                // there, the file is lost.
                bool source = Present(simule, deplacement.Source);
                if (Present(simule, deplacement.Cible) && !source)
                {
                    IssueDeRestauration? jugee = Juger(simule, deplacement.Cible, deplacement.Taille, deplacement.Sha256);
                    if (jugee != null) return jugee;
                    Poser(simule, deplacement.Source, deplacement.Taille, deplacement.Sha256);
                    Oter(simule, deplacement.Cible);
                    gestes.Add(new GesteDeRestauration { Nature = "deplacer", Source = deplacement.Cible, Cible = deplacement.Source });
                    return null;
                }
                if (source) return Juger(simule, deplacement.Source, deplacement.Taille, deplacement.Sha256);
                journal.Ecrire("restauration=fichier-perdu fichier=" + deplacement.Source);
                return IssueDeRestauration.Incomplete;
            }

            /// <summary>
            /// Le remplacement, rejoué à rebours sans jamais laisser la cible absente.
            /// </summary>
            private IssueDeRestauration? SimulerLeRemplacement(Dictionary<string, EtatSimule> simule,
                                                               SolvedexDeplacement deplacement, List<GesteDeRestauration> gestes)
            {
                // The target is absent, so the old file was already taken out: the backup must
                // hold the old content and is moved back, and then any leftover copy file is
                // removed.
                if (!Present(simule, deplacement.Cible))
                {
                    // La cible a déjà été mise de côté.
                    if (!Present(simule, deplacement.Sauvegarde))
                    {
                        journal.Ecrire("restauration=fichier-perdu fichier=" + deplacement.Cible);
                        return IssueDeRestauration.Incomplete;
                    }
                    IssueDeRestauration? jugee = Juger(simule, deplacement.Sauvegarde,
                                                       deplacement.TailleRemplacee, deplacement.Sha256Remplace);
                    if (jugee != null) return jugee;
                    gestes.Add(new GesteDeRestauration { Nature = "deplacer", Source = deplacement.Sauvegarde, Cible = deplacement.Cible });
                    Poser(simule, deplacement.Cible, deplacement.TailleRemplacee, deplacement.Sha256Remplace);
                    Oter(simule, deplacement.Sauvegarde);
                    RetirerSiPresents(simule, gestes, FichierDeCopie);
                    return null;
                }

                // The target is compared with the new content. An unreadable target is a retry
                // case, not proof that the install changed.
                SolvedexVerdictDeContenu cible = Verdict(simule, deplacement.Cible,
                                    deplacement.Taille, deplacement.Sha256);
                if (cible == SolvedexVerdictDeContenu.Illisible)
                {
                    journal.Ecrire("restauration=incomplete cause=fichier-illisible fichier=" +
                                   deplacement.Cible + " consequence=nouvel-essai");
                    return IssueDeRestauration.Incomplete;
                }

                // The target still has the new content, so the backup must hold the old content.
                // The source must be present with the new content, or is brought back from the
                // target first, before the backup replaces the target.
                if (cible == SolvedexVerdictDeContenu.Identique)
                {
                    // La cible est encore neuve : l'ancien vit dans la sauvegarde.
                    if (!Present(simule, deplacement.Sauvegarde))
                    {
                        journal.Ecrire("restauration=fichier-perdu fichier=" + deplacement.Sauvegarde);
                        return IssueDeRestauration.Incomplete;
                    }
                    IssueDeRestauration? sauvegarde = Juger(simule, deplacement.Sauvegarde,
                                                            deplacement.TailleRemplacee, deplacement.Sha256Remplace);
                    if (sauvegarde != null) return sauvegarde;
                    if (Present(simule, deplacement.Source))
                    {
                        IssueDeRestauration? source = Juger(simule, deplacement.Source,
                                                            deplacement.Taille, deplacement.Sha256);
                        if (source != null) return source;
                    }
                    else
                    {
                        // La préparation a été nettoyée : on la ramène depuis la cible neuve,
                        // déjà vérifiée.
                        gestes.Add(new GesteDeRestauration { Nature = "ramener", Source = deplacement.Cible,
                                             Cible = deplacement.Source,
                                             Taille = deplacement.Taille, Sha256 = deplacement.Sha256 });
                        Poser(simule, deplacement.Source, deplacement.Taille, deplacement.Sha256);
                    }
                    gestes.Add(new GesteDeRestauration { Nature = "remplacer", Source = deplacement.Sauvegarde, Cible = deplacement.Cible });
                    Poser(simule, deplacement.Cible, deplacement.TailleRemplacee, deplacement.Sha256Remplace);
                    Oter(simule, deplacement.Sauvegarde);
                    RetirerSiPresents(simule, gestes, FichierDeCopie);
                    return null;
                }

                // La cible doit alors être l'ancienne : il ne reste qu'à ranger.
                IssueDeRestauration? deja = Juger(simule, deplacement.Cible,
                                                  deplacement.TailleRemplacee, deplacement.Sha256Remplace);
                if (deja != null) return deja;
                if (Present(simule, deplacement.Sauvegarde)
                    && Verdict(simule, deplacement.Sauvegarde,
                                   deplacement.TailleRemplacee, deplacement.Sha256Remplace)
                       == SolvedexVerdictDeContenu.Identique)
                {
                    gestes.Add(new GesteDeRestauration { Nature = "retirer", Source = deplacement.Sauvegarde });
                    Oter(simule, deplacement.Sauvegarde);
                }
                RetirerSiPresents(simule, gestes, FichierDeCopie);
                return null;
            }

            /// <summary>
            /// Queues the removal of each listed work file that exists on the slate or on disk, and
            /// marks it absent so it is not removed twice.
            /// </summary>
            private void RetirerSiPresents(Dictionary<string, EtatSimule> simule, List<GesteDeRestauration> gestes,
                                           params string[] fichiersDeTravail)
            {
                foreach (string chemin in fichiersDeTravail)
                    if (Present(simule, chemin)) { gestes.Add(new GesteDeRestauration { Nature = "retirer", Source = chemin }); Oter(simule, chemin); }
            }

            /// <summary>
            /// A slate entry overrides the disk for one path: Present false means the path is
            /// planned to be emptied, and true carries the length and hash it will hold.
            /// </summary>
            private sealed class EtatSimule
            {
                public bool Present;
                public long Taille;
                public string Sha256;
            }

            private static void Poser(Dictionary<string, EtatSimule> simule, string relatif, long taille, string sha256)
            {
                simule[relatif] = new EtatSimule { Present = true, Taille = taille, Sha256 = sha256 };
            }

            private static void Oter(Dictionary<string, EtatSimule> simule, string relatif)
            {
                simule[relatif] = new EtatSimule { Present = false };
            }

            /// <summary>Son état : celui du disque, à moins qu'un geste ne l'ait avancé dans
            /// l'ardoise.</summary>
            private bool Present(Dictionary<string, EtatSimule> simule, string relatif)
            {
                // The slate answers first, so later steps see the effect of earlier gestures that
                // have not run yet.
                if (simule.TryGetValue(relatif, out EtatSimule etat)) return etat.Present;
                string complet = Complet(relatif);
                return complet != null && File.Exists(complet);
            }

            /// <summary>
            /// Slate entries are compared directly. Disk files go through Tenir, which keeps them
            /// held and therefore unchanged until the gestures run; a reparse point or a file that
            /// cannot be held counts as Illisible.
            /// </summary>
            private SolvedexVerdictDeContenu Verdict(Dictionary<string, EtatSimule> simule, string relatif,
                                            long taille, string sha256)
            {
                if (simule.TryGetValue(relatif, out EtatSimule etat))
                {
                    return !etat.Present || etat.Taille != taille
                        || !string.Equals(etat.Sha256, sha256, StringComparison.Ordinal)
                        ? SolvedexVerdictDeContenu.Different : SolvedexVerdictDeContenu.Identique;
                }
                if (!SansPointDAnalyse(relatif)) return SolvedexVerdictDeContenu.Illisible;
                bool present;
                long longueur;
                string empreinte;
                if (Tenir(relatif, out present, out longueur, out empreinte) == null)
                    return SolvedexVerdictDeContenu.Illisible;
                if (longueur != taille || !string.Equals(empreinte, sha256, StringComparison.Ordinal))
                    return SolvedexVerdictDeContenu.Different;
                return SolvedexVerdictDeContenu.Identique;
            }

            /// <summary>
            /// Identical gives null, so the caller goes on. Illisible means retry later. Different
            /// means the install was changed, and the whole restore stops without moving anything.
            /// </summary>
            private IssueDeRestauration? Juger(Dictionary<string, EtatSimule> simule, string relatif,
                                               long taille, string sha256)
            {
                SolvedexVerdictDeContenu verdict = Verdict(simule, relatif, taille, sha256);
                if (verdict == SolvedexVerdictDeContenu.Identique) return null;
                if (verdict == SolvedexVerdictDeContenu.Illisible)
                {
                    journal.Ecrire("restauration=incomplete cause=fichier-illisible fichier=" +
                                   relatif + " consequence=nouvel-essai");
                    return IssueDeRestauration.Incomplete;
                }
                journal.Ecrire("restauration=installation-modifiee cause=contenu fichier=" + relatif +
                               " consequence=rien-n-est-deplace");
                return IssueDeRestauration.InstallationModifiee;
            }

            // ------------------------------------------------------------------
            // L'installation modifiée à la main.
            // ------------------------------------------------------------------

            /// <summary>
            /// Les fichiers ont changé depuis l'échange : rien n'est touché, et le journal est mis
            /// de côté.
            /// </summary>
            private int RenoncerSurUneInstallationModifiee(string shellId, string ancien, string executableActuel)
            {
                // The journal is renamed to an echange-perime name, or failing that to the abandon
                // name, so later runs stop trying to restore it. If both renames fail, the game is
                // not relaunched.
                string cible = SolvedexMiseDeCote.Renommer(env.Racine,
                    "Depannage/maj/echange-en-cours.txt", "echange-perime", ".txt", null);
                if (cible == null) cible = MettreALEcartCommeAbandon();
                journal.Ecrire("restauration=abandonnee cause=installation-modifiee journal=" + (cible ?? "reste-en-place"));
                EcrireLeResultat("non-installee", "installation-modifiee", shellId, ancien);
                if (cible == null)
                {
                    // On ne relance pas un jeu sous un journal encore en place.
                    journal.Ecrire("relance=annulee cause=journal-reste-en-place");
                }
                else if (SolvedexPlanDEchange.EstUnExecutableALaRacine(executableActuel))
                    Relancer(executableActuel);
                return SolvedexCodesDeSortie.InstallationModifiee;
            }

            /// <summary>
            /// Met le journal de l'échange de côté sous le nom de l'abandon, après trop d'essais.
            /// </summary>
            private string MettreALEcartCommeAbandon()
            {
                // Both names must resolve under the root and have no reparse point. An existing
                // abandon file is renamed first, because File.Move fails when the destination
                // exists.
                string abandonne = Complet("Depannage/maj/echange-abandonne.txt");
                // This local holds the journal file path and hides the log field, which is why the
                // catch writes through this.journal.
                string journal = Complet("Depannage/maj/echange-en-cours.txt");
                if (abandonne == null || journal == null
                    || !SansPointDAnalyse("Depannage/maj/echange-abandonne.txt")
                    || !SansPointDAnalyse("Depannage/maj/echange-en-cours.txt"))
                    return null;
                try
                {
                    if (File.Exists(abandonne))
                    {
                        // Un abandon précédent est d'abord rangé sous un autre nom.
                        SolvedexMiseDeCote.Renommer(env.Racine, "Depannage/maj/echange-abandonne.txt",
                                               "echange-abandonne-ancien", ".txt", null);
                    }
                    File.Move(journal, abandonne);
                    return "Depannage/maj/echange-abandonne.txt";
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    this.journal.Ecrire("abandon=impossible " + SolvedexJournalTexte.Decrire(exception));
                    return null;
                }
            }

            /// <summary>Lève le marqueur d'abandon en le renommant.</summary>
            private void LeverLAbandon(string cause)
            {
                // Called after a successful swap, so a marker left from an earlier abandon no
                // longer stands; it is logged only when Renommer returns a name.
                string marqueur = SolvedexMiseDeCote.Renommer(env.Racine, "Depannage/maj/echange-abandonne.txt",
                                                     "echange-abandonne-leve", ".txt", null);
                if (marqueur != null) journal.Ecrire("abandon=leve cause=" + cause + " marqueur=" + marqueur);
            }

            /// <summary>L'empreinte du journal, pour que le compte des tentatives parle bien de
            /// lui ; « illisible » s'il ne se lit pas.</summary>
            private string CleDuJournal()
            {
                // The journal is read for hashing with the journal's own cap; a journal that
                // cannot be read is keyed as "illisible", so all unreadable journals share a
                // counter.
                byte[] octets = SolvedexFichierBorne.Lire(Complet("Depannage/maj/echange-en-cours.txt"), SolvedexTransaction.TailleMax);
                // Because the key is the hex SHA-256 of the bytes, any change to the journal
                // content makes the stored key differ and resets the count to 1.
                return octets == null ? "illisible" : SolvedexEmpreinte.Hex(SolvedexEmpreinte.Sha256(octets));
            }

            /// <summary>Le compte tel qu'il est écrit, s'il parle du même journal ; 0 sinon.</summary>
            private int LireLesTentatives(string cle)
            {
                // Expects "key=count" in at most 256 bytes. Example: "<same key>=2" gives 2. A
                // different key, no '=', an '=' in first position, or a count that is not plain
                // digits gives 0.
                byte[] octets = SolvedexFichierBorne.Lire(Complet(FichierDesTentatives), 256);
                if (octets == null) return 0;
                string texte = Encoding.ASCII.GetString(octets).Trim();
                int egal = texte.IndexOf('=');
                if (egal <= 0 || !string.Equals(texte.Substring(0, egal), cle, StringComparison.Ordinal)) return 0;
                return int.TryParse(texte.Substring(egal + 1), NumberStyles.None,
                                    CultureInfo.InvariantCulture, out int nombre) ? nombre : 0;
            }

            private void EcrireLesTentatives(string cle, int valeur)
            {
                // A failed write is only logged. This run goes on with its in-memory count, but
                // the next run may count from 1 again.
                string complet = Complet(FichierDesTentatives);
                if (complet == null || !SansPointDAnalyse(FichierDesTentatives)) { journal.Ecrire("tentatives=ecriture-refusee"); return; }
                string motif = SolvedexEcritureSure.Ecrire(complet, Encoding.ASCII.GetBytes(cle + "=" +
                    valeur.ToString(CultureInfo.InvariantCulture)), null);
                if (motif != null) journal.Ecrire("tentatives=ecriture-impossible");
            }

            /// <summary>Le refus motivé ; et relance le jeu si le plan est connu.</summary>
            private int Echouer(string motif, int code)
            {
                // Writes the refusal, then relaunches the current game when a plan is known, so a
                // failed swap still gives the player back the previous version.
                EcrireLeResultat("non-installee", motif);
                if (plan != null) Relancer(plan.ExecutableActuel);
                return code;
            }

            private void EcrireLeResultat(string issue, string motif)
            {
                EcrireLeResultat(issue, motif, plan?.ShellId, plan?.AncienShellId);
            }

            private void EcrireLeResultat(string issue, string motif, string shellId, string ancien)
            {
                // A reason that EstUnCode rejects is written as erreur-interne, so the result file
                // only carries known codes. The result file must resolve under the root with no
                // reparse point, or it is silently skipped.
                string motifEcrit = SolvedexResultatDEchange.EstUnCode(motif ?? string.Empty, true)
                    ? motif : "erreur-interne";
                try
                {
                    byte[] octets = new SolvedexResultatDEchange(issue, shellId, ancien, motifEcrit,
                                                            env.MaintenantUtc()).EnOctets();
                    string chemin = Complet("Depannage/maj/resultat.json");
                    if (chemin == null || !SansPointDAnalyse("Depannage/maj/resultat.json")) return;
                    string echec = SolvedexEcritureSure.Ecrire(chemin, octets, null);
                    if (echec != null)
                    {
                        journal.Ecrire("resultat=ecriture-impossible motif=" + echec);
                        return;
                    }
                    journal.Ecrire("resultat issue=" + issue +
                                   (string.IsNullOrEmpty(motifEcrit) ? string.Empty : " motif=" + motifEcrit));
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException
                                                                          || exception is InvalidOperationException)
                {
                    journal.Ecrire("resultat=ecriture-impossible " + SolvedexJournalTexte.Decrire(exception));
                }
            }

            private void Relancer(string executable)
            {
                // The expected fingerprint is read before RelacherTout, which only closes handles
                // and leaves empreintes as it is. Releasing the handles keeps this process from
                // blocking files the game opens.
                if (!options.Relancer || !SolvedexPlanDEchange.EstUnExecutableALaRacine(executable)) return;
                string complet = Complet(executable);
                bool empreinteConnue = empreintes.TryGetValue(executable, out KeyValuePair<long, string> attendu);
                RelacherTout();
                if (complet == null)
                {
                    journal.Ecrire("relance executable=" + executable + " lance=non");
                    return;
                }

                // L'exécutable est tenu pendant le lancement, et doit porter le contenu posé.
                env.AvantLaGardeDeRelance?.Invoke(complet);
                SolvedexFichierTenu executableTenu = SolvedexFichierTenu.Ouvrir(complet, false, out SolvedexFichierTenu.Issue raison);
                try
                {
                    if (executableTenu == null)
                    {
                        journal.Ecrire("relance executable=" + executable + " lance=non" +
                                       (raison == SolvedexFichierTenu.Issue.Absent ? string.Empty : " cause=garde-impossible"));
                        return;
                    }
                    if (empreinteConnue && !executableTenu.Porte(attendu.Key, attendu.Value))
                    {
                        journal.Ecrire("relance executable=" + executable + " lance=non" +
                                       " cause=executable-change-depuis-sa-pose");
                        return;
                    }
                    bool lance = env.Processus.Lancer(complet, env.Racine);
                    journal.Ecrire("relance executable=" + executable + " lance=" + (lance ? "oui" : "non"));
                }
                finally
                {
                    if (executableTenu != null) executableTenu.Dispose();
                }
            }

            /// <summary>Le chemin complet sous la racine, ou null s'il n'y tient pas.</summary>
            private string Complet(string relatif) { return SolvedexCheminDeCoquille.Joindre(env.Racine, relatif); }

            /// <summary>
            /// Turns a path that does not fit under the root into a Refus, so planning and moves
            /// stop before touching the disk.
            /// </summary>
            private string Exiger(string relatif)
            {
                string complet = Complet(relatif);
                if (complet == null) throw new Refus("chemin-trop-long", SolvedexCodesDeSortie.PreparationRefusee);
                return complet;
            }

            /// <summary>Refuse un chemin dont un parent est un fichier.</summary>
            private void ExigerAucunParentFichier(string relatif)
            {
                // Walks the parent prefixes from longest to shortest. Example: "a/b/c.dat" checks
                // "a/b", then "a". A slash in first position ends the walk.
                for (int slash = relatif.LastIndexOf('/'); slash > 0; slash = relatif.LastIndexOf('/', slash - 1))
                    if (File.Exists(Exiger(relatif.Substring(0, slash))))
                        throw new Refus("conflit-fichier-dossier", SolvedexCodesDeSortie.PreparationRefusee);
            }

            /// <summary>La barrière du point d'analyse en forme d'exception.</summary>
            private void ExigerSansPointDAnalyse(string relatif)
            {
                if (!SansPointDAnalyse(relatif)) throw new Refus("point-d-analyse-refuse", SolvedexCodesDeSortie.PreparationRefusee);
            }

            private bool SansPointDAnalyse(string relatif) { return SolvedexCheminDeCoquille.SansPointDAnalyse(env.Racine, relatif); }

            private void CreerLeDossierParent(string relatif)
            {
                // Does nothing when the path has no parent part. The reparse check runs again
                // after creation, so the folder that now exists is checked too.
                int slash = relatif.LastIndexOf('/');
                if (slash <= 0) return;
                string parentRelatif = relatif.Substring(0, slash);
                ExigerSansPointDAnalyse(parentRelatif);
                Directory.CreateDirectory(Exiger(parentRelatif));
                ExigerSansPointDAnalyse(parentRelatif);
            }

            /// <summary>
            /// Déplace un fichier ; s'il est tenu, c'est la handle ouverte qui le renomme.
            /// </summary>
            private void Deplacer(string sourceRel, string cibleRel)
            {
                // The target must not exist as a file or folder. A held source is renamed through
                // its own handle, and its handle entry and fingerprint move to the target. An
                // unheld source is moved by path, and its fingerprints are dropped because its
                // content was never measured under this move.
                string source = Exiger(sourceRel);
                string cible = Exiger(cibleRel);
                ExigerSansPointDAnalyse(sourceRel);
                CreerLeDossierParent(cibleRel);
                ExigerSansPointDAnalyse(cibleRel);

                if (File.Exists(cible) || Directory.Exists(cible))
                    throw new IOException("cible-deja-presente");

                if (tenus.TryGetValue(sourceRel, out SolvedexFichierTenu tenu))
                {
                    Reprendre(() => tenu.Renommer(cible, false));
                    tenus.Remove(sourceRel);
                    tenus[cibleRel] = tenu;
                    DeplacerLEmpreinte(sourceRel, cibleRel);
                }
                else
                {
                    Reprendre(() => File.Move(source, cible));
                    empreintes.Remove(sourceRel);
                    empreintes.Remove(cibleRel);
                }
            }

            /// <summary>
            /// Une copie complète, vérifiée pendant l'écriture dans un temporaire, puis renommée à
            /// sa place.
            /// </summary>
            private void CopierAtomiquement(string sourceRel, string cibleRel, long taille, string sha256)
            {
                // The copy is written to FichierDeCopie and renamed into place, so the target
                // either does not exist or holds the complete copy. If the target already has the
                // expected content, nothing happens, which lets a replayed step pass.
                Exiger(sourceRel);
                string cible = Exiger(cibleRel);
                string temporaireRel = FichierDeCopie;
                string temporaire = Exiger(temporaireRel);
                ExigerSansPointDAnalyse(sourceRel);
                CreerLeDossierParent(cibleRel);
                ExigerSansPointDAnalyse(cibleRel);
                CreerLeDossierParent(temporaireRel);
                ExigerSansPointDAnalyse(temporaireRel);

                if (Directory.Exists(cible) || Directory.Exists(temporaire))
                    throw new IOException("cible-deja-presente");

                bool present;
                long longueur;
                string empreinte;
                if (File.Exists(cible))
                {
                    if (Tenir(cibleRel, out present, out longueur, out empreinte) != null
                        && longueur == taille && string.Equals(empreinte, sha256, StringComparison.Ordinal))
                        return;             // la cible porte déjà le bon contenu
                    Relacher(cibleRel);
                    throw new IOException("cible-deja-presente");
                }

                // The source is held during the copy so it cannot change while it is read.
                SolvedexFichierTenu origine = Tenir(sourceRel, out present, out longueur, out empreinte);
                if (origine == null) throw new IOException("source-indisponible");

                SolvedexFichierTenu copie = null;
                // Inside Reprendre, any held or leftover copy file is cleared before each attempt.
                // The bytes are hashed while written, and a mismatch with the expected length or
                // hash rejects the copy. Creer reports this through contenu, which becomes
                // InvalidDataException, while other failures come from errno.
                Reprendre(() =>
                {
                    Relacher(temporaireRel);
                    if (File.Exists(temporaire)) File.Delete(temporaire);
                    copie = SolvedexFichierTenu.Creer(temporaire, ecriture =>
                    {
                        using (SHA256 sha = SHA256.Create())
                        {
                            if (origine.RecopierVers(ecriture, sha) != taille
                                || !string.Equals(SolvedexEmpreinte.Hex(sha.Hash), sha256, StringComparison.Ordinal))
                                throw new SolvedexContenuRefuseException("copie-differente-du-contenu-note");
                        }
                    }, out bool contenu, out int errno);
                    if (copie == null)
                    {
                        if (contenu) throw new InvalidDataException("copie-differente-du-contenu-note");
                        throw SolvedexNatifFichiers.Exception(errno, "copie-impossible");
                    }
                });
                // The copy stays held under its new path after the rename, and its expected length
                // and hash are recorded for later checks.
                tenus[temporaireRel] = copie;
                Etape("copie-ecrite");
                Reprendre(() => copie.Renommer(cible, false));
                tenus.Remove(temporaireRel);
                tenus[cibleRel] = copie;
                empreintes[cibleRel] = new KeyValuePair<long, string>(taille, sha256);
                Etape("copie-posee");
            }

            /// <summary>Remplace <paramref name="cibleRel"/> par-dessus, la cible vive jusqu'au
            /// bout.</summary>
            private void Remplacer(string sourceRel, string cibleRel)
            {
                // The source must exist and the target must not be a folder. An unheld source is
                // flushed to disk before the replacement, and a failed flush is only logged.
                string source = Exiger(sourceRel);
                string cible = Exiger(cibleRel);
                ExigerSansPointDAnalyse(sourceRel);
                ExigerSansPointDAnalyse(cibleRel);

                if (Directory.Exists(cible) || !File.Exists(source))
                    throw new IOException("remplacement-impossible");

                // Le nouveau contenu est mis sur le disque avant le remplacement.
                bool dejaTenu = tenus.TryGetValue(sourceRel, out SolvedexFichierTenu sourceTenue);
                if (!dejaTenu)
                {
                    try { SolvedexFichiersWindows.ForcerSurLeDisque(source); }
                    catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                    {
                        journal.Ecrire("durcissement=impossible fichier=" + sourceRel + " " + SolvedexJournalTexte.Decrire(exception));
                    }
                }

                // The target's handle is closed because the target is about to be overwritten, and
                // a read-only flag is cleared so the replacement is not refused.
                Relacher(cibleRel);
                if (File.Exists(cible))
                {
                    FileAttributes attributs = File.GetAttributes(cible);
                    if ((attributs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(cible, attributs & ~FileAttributes.ReadOnly);
                }
                // A held source is renamed over the target through its handle, and its entries
                // move to the target. Otherwise RemplacerAtomiquement works by path, and both
                // fingerprints are dropped.
                if (dejaTenu)
                {
                    Reprendre(() => sourceTenue.Renommer(cible, true));
                    tenus.Remove(sourceRel);
                    tenus[cibleRel] = sourceTenue;
                    DeplacerLEmpreinte(sourceRel, cibleRel);
                }
                else
                {
                    Reprendre(() => SolvedexFichiersWindows.RemplacerAtomiquement(source, cible));
                    empreintes.Remove(sourceRel);
                    empreintes.Remove(cibleRel);
                }
            }

            /// <summary>
            /// Retire un fichier de travail ; un chemin hors du dossier de travail est refusé.
            /// </summary>
            private void RetirerUnFichierDeTravail(string relatif)
            {
                // Only paths under Depannage/maj/ can be removed, checked after the root and
                // reparse checks. The handle is closed before the delete.
                string complet = Exiger(relatif);
                ExigerSansPointDAnalyse(relatif);
                if (!relatif.StartsWith("Depannage/maj/", StringComparison.Ordinal))
                    throw new IOException("retrait-hors-du-dossier-de-travail");
                Relacher(relatif);
                if (File.Exists(complet)) Reprendre(() => File.Delete(complet));
            }

            /// <summary>
            /// Reprend un geste interrompu par un verrou ou un refus passager.
            /// </summary>
            private void Reprendre(Action geste)
            {
                // Retries while the attempt number is below ReprisesDeDeplacement and the error is
                // transient. Example: with 3, a third transient failure is thrown to the caller;
                // with 0 or 1, the first failure is thrown.
                for (int tentative = 1; ; tentative++)
                {
                    try { geste(); return; }
                    catch (Exception exception) when (tentative < env.ReprisesDeDeplacement && Passager(exception))
                    {
                        Thread.Sleep(env.PauseEntreReprises);
                    }
                }
            }

            private static bool Passager(Exception exception)
            {
                // Access denial counts as transient. Among IO errors, missing files or folders do
                // not, and other IO errors do only when the low 16 bits of HResult are the sharing
                // or lock codes.
                if (exception is UnauthorizedAccessException) return true;
                if (!(exception is IOException) || exception is FileNotFoundException || exception is DirectoryNotFoundException)
                    return false;
                int code = exception.HResult & 0xFFFF;
                return code == 32 || code == 33;            // SHARING / LOCK_VIOLATION
            }

            private void EcrireNeuf(string relatif, byte[] octets)
            {
                // Any existing file is deleted, and the bytes are written to a new file that stays
                // held, so Planifier's later move renames it through that handle. Any failure
                // becomes ecriture-impossible.
                string complet = Exiger(relatif);
                ExigerSansPointDAnalyse(relatif);
                CreerLeDossierParent(relatif);
                Relacher(relatif);
                bool contenu;
                int errno;
                SolvedexFichierTenu ecrit;
                try
                {
                    if (File.Exists(complet)) File.Delete(complet);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                { throw new Refus("ecriture-impossible", SolvedexCodesDeSortie.PreparationRefusee); }
                ecrit = SolvedexFichierTenu.Creer(complet, flux => flux.Write(octets, 0, octets.Length),
                                             out contenu, out errno);
                if (ecrit == null) throw new Refus("ecriture-impossible", SolvedexCodesDeSortie.PreparationRefusee);
                tenus[relatif] = ecrit;
                forces++;
            }

            private void Forcer(string relatif)
            {
                // Flushes the prepared file with retries. If it cannot be flushed, the plan is
                // refused rather than laying down content that may not be on disk.
                string complet = Exiger(relatif);
                try
                {
                    Reprendre(() => SolvedexFichiersWindows.ForcerSurLeDisque(complet));
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    journal.Ecrire("durcissement=impossible fichier=" + relatif + " " + SolvedexJournalTexte.Decrire(exception));
                    throw new Refus("ecriture-impossible", SolvedexCodesDeSortie.PreparationRefusee);
                }
                forces++;
            }

            private void SupprimerLeFichier(string relatif)
            {
                // Best effort: only a file under the root with no reparse point is deleted, and
                // errors are only logged.
                try
                {
                    string complet = Complet(relatif);
                    if (complet != null && File.Exists(complet) && SansPointDAnalyse(relatif)) File.Delete(complet);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    journal.Ecrire("menage=impossible fichier=" + relatif);
                }
            }

            private void SupprimerLeDossier(string relatif)
            {
                // Recursive deletion is limited to folders under Depannage/maj/ with no reparse
                // point; other paths are ignored without a log line.
                try
                {
                    string complet = Complet(relatif);
                    if (complet != null && Directory.Exists(complet) && SansPointDAnalyse(relatif)
                        && relatif.StartsWith("Depannage/maj/", StringComparison.Ordinal))
                        Directory.Delete(complet, recursive: true);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    journal.Ecrire("menage=impossible dossier=" + relatif);
                }
            }

            private void SupprimerSiVide(string relatif)
            {
                // Only files are counted, so a backup holding nothing but empty subfolders is
                // deleted as empty.
                try
                {
                    string complet = Complet(relatif);
                    if (complet != null && Directory.Exists(complet)
                        && Directory.GetFiles(complet, "*", SearchOption.AllDirectories).Length == 0)
                        SupprimerLeDossier(relatif);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    journal.Ecrire("menage=impossible dossier=" + relatif);
                }
            }

            private void SupprimerLesAutresSauvegardes(string garder)
            {
                // Deletes every folder directly under Depannage/maj whose name starts with
                // "ancienne-", except the one to keep, compared ignoring case, and any whose path
                // is not valid.
                string racine = Complet("Depannage/maj");
                if (racine == null || !Directory.Exists(racine)) return;
                foreach (string dossier in Directory.GetDirectories(racine))
                {
                    string nom = Path.GetFileName(dossier);
                    string relatif = "Depannage/maj/" + nom;
                    if (nom.StartsWith("ancienne-", StringComparison.Ordinal)
                        && !string.Equals(relatif, garder, StringComparison.OrdinalIgnoreCase)
                        && SolvedexCheminDeCoquille.EstValide(relatif))
                        SupprimerLeDossier(relatif);
                }
            }
        }
    }
}
