namespace SolManConnector.SapSolManService.Constants
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Static class declaring Symbio connection types constants.
    /// </summary>
    public static class SymbioConnectionTypes
    {
        /// <summary>
        /// Represents a Container Interface arc type.
        /// </summary>
        public const string CTX_HAS_INTERFACE = "CTX_HAS_INTERFACE";

        /// <summary>
        /// Represents a Container Invalid arc type.
        /// </summary>
        public const string CTX_INVALID = "CTX_INVALID";

        /// <summary>
        /// Represents an Activated by arc type.
        /// </summary>
        public const string CT_ACTIV_1 = "CT_ACTIV_1";

        /// <summary>
        /// Represents an Created by arc type.
        /// </summary>
        public const string CT_CRT_1 = "CT_CRT_1";

        /// <summary>
        /// Represents an Executed by arc type.
        /// </summary>
        public const string CT_EXEC_2 = "CT_EXEC_2";

        /// <summary>
        /// Represents an Is Evaluated by arc type.
        /// </summary>
        public const string CT_IS_EVAL_BY_1 = "CT_IS_EVAL_BY_1";

        /// <summary>
        /// Represents an Is Predecessor of arc type.
        /// </summary>
        public const string CT_IS_PREDEC_OF_1 = "CT_IS_PREDEC_OF_1";

        /// <summary>
        /// Represents an Leads to arc type.
        /// </summary>
        public const string CT_LEADS_TO_1 = "CT_LEADS_TO_1";

        /// <summary>
        /// Represents an Leads to arc type.
        /// </summary>
        public const string CT_LEADS_TO_2 = "CT_LEADS_TO_2";

        /// <summary>
        /// Represents an Leads to arc type.
        /// </summary>
        public const string CT_LEADS_TO_3 = "CT_LEADS_TO_3";

        /// <summary>
        /// Represents an Linked to arc type.
        /// </summary>
        public const string CT_LNK_2 = "CT_LNK_2";

        /// <summary>
        /// Represents a Leads to arc type.
        /// </summary>
        public const string ETX_LEADS_TO_2 = "ETX_LEADS_TO_2";

        /// <summary>
        /// Gets a read-only collection containing the supported Symbio links.
        /// </summary>
        public static ReadOnlyCollection<string> AvailableLinks { get; } = new ReadOnlyCollection<string>(new[]
        {
            CT_IS_PREDEC_OF_1,
            CT_ACTIV_1,
            CT_LEADS_TO_1,
            CT_CRT_1,
            CT_LEADS_TO_3,
            CT_LEADS_TO_2,
            CT_IS_EVAL_BY_1,
            CTX_INVALID,
            CT_LNK_2,
            CTX_HAS_INTERFACE
        });
    }
}
