/*
 * Builds a throwaway game folder under the temp directory and an exchange environment pointing at
 * it. Tests use it to lay out installed files, a prepared version with a signed manifest and a
 * plan, and then run SolvedexEchangeur.Executer. Installer and Preparer both build the manifest
 * JSON from the same path and content pairs, so the sizes and SHA-256 hashes match the files
 * written. Dispose deletes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.MiseAJour.Echange;

namespace SOLVEDEX.MiseAJour.Tests
{
    /// <summary>
    /// Un dossier de jeu jetable pour les tests : fichiers installés, version préparée, plan et
    /// manifeste signé avec la moitié privée de la clé de développement.
    /// </summary>
    internal sealed class Banc : IDisposable
    {
        /// <summary>
        /// Unique for each bench through a GUID, so tests running in parallel never share a folder.
        /// </summary>
        public readonly string Racine;
        public readonly SolvedexEnvironnementDEchange Env;

        public Banc()
        {
            Racine = Path.Combine(Path.GetTempPath(), "solvedex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Racine);
            // MonPid is the test process. The waits are short and there are only two retries, so
            // timeouts and retry paths end quickly in tests.
            Env = new SolvedexEnvironnementDEchange
            {
                Racine = Racine,
                Cle = SolvedexCleDeSignature.Embarquee(),
                Processus = new SolvedexProcessusWindows(),
                MonPid = Environment.ProcessId,
                DebutDuProgramme = DateTime.UtcNow,
                BaseEmbarquee = "1.0.0",
                AttenteDuJeu = TimeSpan.FromSeconds(5),
                AttenteDuVerrou = TimeSpan.FromMilliseconds(300),
                PauseEntreReprises = TimeSpan.FromMilliseconds(10),
                ReprisesDeDeplacement = 2,
            };
        }

        public static byte[] Signer(byte[] octets)
        {
            // Signs with SHA-256 and PKCS#1 v1.5 padding, using the private key read from the
            // donnees folder next to the test binaries.
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "donnees", "cle-privee-de-test.pem")));
                return rsa.SignData(octets, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>Le JSON d'un manifeste de coquille pour ces fichiers (chemin, contenu).</summary>
        public static byte[] Manifeste(string shellId, string executable, params string[][] fichiers)
        {
            var liste = new List<string>();
            foreach (string[] f in fichiers)
            {
                // The size is the UTF-8 byte count, not the character count, so "é" counts for 2.
                byte[] contenu = Encoding.UTF8.GetBytes(f[1]);
                // The path and the shell id are inserted without JSON escaping, so test paths must
                // not contain quotes or backslashes.
                liste.Add("{\"chemin\":\"" + f[0] + "\",\"taille\":" + contenu.Length + ",\"sha256\":\""
                          + SolvedexEmpreinte.Hex(SolvedexEmpreinte.Sha256(contenu)) + "\"}");
            }
            return Encoding.UTF8.GetBytes("{\"shell_id\":\"" + shellId + "\",\"executable\":\"" + executable
                + "\",\"build_commit\":\"4f2a9c1\",\"fichiers\":[" + string.Join(",", liste) + "]}");
        }

        public string Chemin(string relatif) { return Path.Combine(Racine, relatif.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// Creates the parent folders first, so any nested relative path can be written in one
        /// call.
        /// </summary>
        public void Ecrire(string relatif, byte[] octets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Chemin(relatif)));
            File.WriteAllBytes(Chemin(relatif), octets);
        }

        public void Ecrire(string relatif, string texte) { Ecrire(relatif, Encoding.UTF8.GetBytes(texte)); }

        /// <summary>
        /// Returns null for a missing file instead of throwing, so tests can assert absence
        /// directly.
        /// </summary>
        public string Lire(string relatif) { return File.Exists(Chemin(relatif)) ? File.ReadAllText(Chemin(relatif)) : null; }

        /// <summary>Pose les fichiers à la racine et la paire du manifeste installé.</summary>
        public void Installer(string shellId, string executable, params string[][] fichiers)
        {
            // Places the files at the root, then the manifest and its signature under Depannage.
            foreach (string[] f in fichiers) Ecrire(f[0], f[1]);
            byte[] manifeste = Manifeste(shellId, executable, fichiers);
            Ecrire("Depannage/coquille-installee.json", manifeste);
            Ecrire("Depannage/coquille-installee.json.sig", Signer(manifeste));
        }

        /// <summary>Prépare la version <paramref name="shellId"/> (fichiers, manifeste signé, plan) ;
        /// rend le chemin complet du plan.</summary>
        public string Preparer(string ancien, string shellId, string executable, params string[][] fichiers)
        {
            // Layout: Depannage/maj/preparation/<shellId>/ holds fichiers/, coquille.json,
            // coquille.json.sig and plan.txt.
            string dossier = "Depannage/maj/preparation/" + shellId + "/";
            foreach (string[] f in fichiers) Ecrire(dossier + "fichiers/" + f[0], f[1]);
            byte[] manifeste = Manifeste(shellId, executable, fichiers);
            Ecrire(dossier + "coquille.json", manifeste);
            Ecrire(dossier + "coquille.json.sig", Signer(manifeste));
            // Same header and keys as the plan that BasesTests reads, with every line ending in
            // "\n".
            Ecrire(dossier + "plan.txt", "solvedex-plan-d-echange-v1\nshell_id=" + shellId + "\nancien_shell_id=" + ancien
                   + "\nexecutable_actuel=" + executable + "\n");
            return Chemin(dossier + "plan.txt");
        }

        public int Executer(params string[] args) { return SolvedexEchangeur.Executer(args, Env); }

        public void Dispose()
        {
            // Cleanup errors are ignored, so a file still held open does not fail the test.
            try { Directory.Delete(Racine, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
