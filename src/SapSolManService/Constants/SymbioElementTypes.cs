namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known element types that are part of the object/proxy structure for customer processes.These are the
    ///     types that will be created or updated during create or update process.  This class extends the kernel
    ///     element type information.
    /// </summary>
    public static class SymbioElementTypes
    {
        /// <summary>
        /// The application type is stored as "system", the same value as
        /// SymbioStereotypeTypes.ITSYSTEMTYPE.
        /// </summary>
        public const string APPLICATION = "system";
        public const string APPLICATIONSERVICE = "applicationService";
        public const string BESTPRACTICETASK = "bestPracticeTask";
        public const string BESTPRACTICETASKARCHITECTURE = "bestPracticeTaskArchitecture";
        public const string BESTPRACTICETASKCATEGORY = "bestPracticeTaskCategory";
        public const string BUILDINGBLOCK = "buildingBlock";
        public const string KNOWLEDGECATEGORY = "knowledgeStructureCategory";
        public const string KNOWLEDGEDOCUMENT = "knowledgeStructureDocument";
        public const string MAINPROCESS = "mainProcess";
        public const string ORGANIZATION = "orgUnit";
        public const string PROCESSHOUSE = "processHouse";
        public const string ROLE = "role";
        /// <summary>
        /// Capitalized, unlike the other values here. It matches SymbioProxyTypes.ROLECONTAINER.
        /// </summary>
        public const string ROLECONTAINER = "RoleContainer";
        public const string SUBCATEGORY = "subCategory";
        public const string SUBPROCESS = "subProcess";
        public const string TASK = "task";
        public const string USER = "user";
    }
}
