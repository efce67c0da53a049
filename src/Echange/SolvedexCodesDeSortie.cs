namespace SOLVEDEX.MiseAJour.Echange
{
    /// <summary>
    /// Les codes de sortie du programme d'installation : un script peut en
    /// dépendre, ils ne changent donc jamais.
    /// </summary>
    public static class SolvedexCodesDeSortie
    {
        /// <summary>
        /// Only a finished install exits with zero. Scripts that treat any nonzero code as failure
        /// will also count the "nothing to do" case as a failure.
        /// </summary>
        public const int Installee = 0;
        public const int RienAFaire = 1;
        public const int ArgumentsInvalides = 2;
        public const int PlanIllisible = 3;
        public const int JeuToujoursOuvert = 4;
        public const int VerrouOccupe = 5;
        public const int CleAbsente = 6;
        public const int ManifesteRefuse = 7;
        public const int FichierInvalide = 8;
        public const int PreparationRefusee = 9;
        /// <summary>
        /// These three codes separate a swap that was rolled back cleanly, one whose restore
        /// stopped partway, and one that fell back to the previous swap.
        /// </summary>
        public const int EchangeRestaure = 10;
        public const int RestaurationIncomplete = 11;
        public const int EchangePrecedentRestaure = 12;
        /// <summary>
        /// Values are fixed and consecutive, so a new outcome takes a new number rather than
        /// shifting these.
        /// </summary>
        public const int ErreurInterne = 13;

        /// <summary>
        /// L'installation a été modifiée. Codé à part, pour qu'un script ne s'y
        /// méprenne pas pour une erreur de plan.
        /// </summary>
        public const int InstallationModifiee = 14;
    }
}
