/*
 * Relation names as camel-case strings. The value, not the constant name, is the string in use,
 * and several values are worded differently from their names.
 */
namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known related element types used in SYMBIO.
    /// </summary>
    public static class SymbioRestRelatedTypes
    {
        public const string AUTHOR = "author";
        public const string EXECUTIVEROLE = "executiveRole";
        public const string GUIDELINES = "guidelines";
        public const string NONLOCALBESTPRACTICETASKS = "nonLocalBestPracticeTasks";
        public const string NONLOCALGUIDELINES = "nonLocalGuidelines";
        public const string OWNER = "owner";
        public const string RESPONSIBLEROLE = "responsibleRole";
        /// <summary>
        /// The constant name is singular but the value is plural: servesApplications.
        /// </summary>
        public const string SERVESAPPLICATION = "servesApplications";
        public const string SYSTEMS = "systems";
        public const string TRANSACTIONS = "transactions";
        /// <summary>
        /// The four ZF_ constants carry that prefix only in the C# name. Values such as
        /// mainProcessResponsibilities and releaselevel1 have no such prefix.
        /// </summary>
        public const string ZF_MAINPROCESSRESPONSIBLEROLE = "mainProcessResponsibilities";
        public const string ZF_ORGANIZATIONFILTER = "organizationFilters";
        public const string ZF_QMADMINSUBPROCESSRESPONSIBLEROLE = "subQMAdminProcessResponsibilities";
        public const string ZF_RELEASELEVEL1 = "releaselevel1";
    }
}
