/*
 * Facet name strings whose casing differs: GlobalTasks, Grid, Processes and Roles are capitalized,
 * and the rest are lower case.
 */
namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    ///     Contains all known facet names used for synching SolMan data to SYMBIO.
    /// </summary>
    public static class SymbioFacetNames
    {
        public const string AUTOMATION = "automation";

        public const string BEST_PRACTICE_TASKS = "bestPracticeTasks";

        /// <summary>
        /// Same value, full, as SymbioFacetViewNames.FULL_DATA.
        /// </summary>
        public const string FULL_DATA = "full";

        public const string GLOBALTASKS = "GlobalTasks";

        public const string GRID = "Grid";

        public const string IT = "it";

        public const string KNOWLEDGE = "knowledge";

        public const string ORGANIZATION = "organization";

        public const string PROCESSES = "Processes";

        /// <summary>
        /// The constant name is singular but the value is Roles, the same string as
        /// SymbioGroupKey.ROLES.
        /// </summary>
        public const string ROLE = "Roles";

        public const string STEREOTYPES = "stereotypes";

        public const string USERS = "users";
    }
}
