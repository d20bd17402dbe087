namespace SolManConnector.SapSolManService.Constants
{
    using System.Collections.Generic;

    /// <summary>
    /// Static class declaring SolMan object type constants.
    /// </summary>
    public static class SolManObjectTypes
    {
        /// <summary>
        /// Represents Object Type Best practice documentation.
        /// </summary>

        public const string BESTPRACTICEDOCU = "BESTPRACTICEDOCU";

        /// <summary>
        /// Represents Object Type Collaboration diagram.
        /// </summary>

        public const string COLLABDIA = "COLLABDIA";

        /// <summary>
        /// Represents Object Type Component logging component for Frame logging with URL.
        /// </summary>
        public const string CRM_BSP_FRAMELOGCOMP = "CRM_BSP_FRAMELOGCOMP";

        /// <summary>
        /// Represents Object Type logging component for Web client with URL.
        /// </summary>
        public const string CRM_WEBCLIENTLOGCOMP = "CRM_WEBCLIENTLOGCOMP";

        /// <summary>
        /// Represents Object Type Default non-SAP process step (original).
        /// </summary>

        public const string DEFAULT_NON_SAP_PROCESS_STEP_ORIGINAL = "DEFAULT_NON_SAP_PROCESS_STEP_ORIGINAL";

        /// <summary>
        /// Represents Object Type Default process step (original).
        /// </summary>
        public const string DEFAULT_SAP_PROCESS_STEP_ORIGINAL = "DEFAULT_PROCESS_STEP_ORIGINAL";

        /// <summary>
        /// Represents Object Type Diagrams.
        /// </summary>
        public const string DIAGRAMGRP = "DIAGRAMGRP";

        /// <summary>
        /// Represents Object Type Group for documentation.
        /// </summary>
        public const string DOCUGRP = "DOCUGRP";

        /// <summary>
        /// Represents Object Type E2E root for the Data Exchange node.
        /// </summary>
        public const string E2EROOT = "E2EROOT";

        /// <summary>
        /// Represents Object Type Logging component for Backend systen type BSP application with URL.
        /// </summary>
        public const string EXECBSPAPPLOGCOMP = "EXECBSPAPPLOGCOMP";

        /// <summary>
        /// Represents Object Type Logging component for Customer-Defined Components.
        /// </summary>
        public const string EXECCUSTLOGCOMP = "EXECCUSTLOGCOMP";

        /// <summary>
        /// Represents Object Type Logging component for Fiori app with URL.
        /// </summary>
        public const string EXECFIORILOGCOMP = "EXECFIORILOGCOMP";

        /// <summary>
        /// Represents Object Type Executables group.
        /// </summary>
        public const string EXECGRP = "EXECGRP";

        /// <summary>
        /// Represents Object Type Logging comp. for executables type program
        /// </summary>
        public const string EXECPROGLOGCOMP = "EXECPROGLOGCOMP";

        /// <summary>
        /// Represents Object Type logging component for Backend systen type Script Flow Id.
        /// </summary>
        public const string EXECSFLOGCOMP = "EXECSFLOGCOMP";

        /// <summary>
        /// Represents Object Type Script Flow Id.
        /// </summary>
        public const string EXECSFLOGCOMPID = "EXECSFLOGCOMPID";

        /// <summary>
        /// Represents Object Type Logging component for executables type transaction.
        /// </summary>
        public const string EXECTRANLOGCOMP = "EXECTRANLOGCOMP";

        /// <summary>
        /// Represents Object Type Logging component for WebDynpro app.
        /// </summary>
        public const string EXECWDYAPPCONFLOGCOMP = "EXECWDYAPPCONFLOGCOMP";

        /// <summary>
        /// Represents Object Type Logging component for WebDynpro config.
        /// </summary>
        public const string EXECWDYAPPLOGCOMP = "EXECWDYAPPLOGCOMP";

        /// <summary>
        /// Represents Object Type folder for grouping process steps.
        /// </summary>
        public const string FOLDER = "FOLDER";

        /// <summary>
        /// Represents Object Type group for grouping processor folders.
        /// </summary>
        public const string FOLDERGRP = "FOLDERGRP";

        /// <summary>
        /// Represents Object Type label for Job documentation.
        /// </summary>
        public const string JOBDOCUMENTATION = "SAP_ST_JOB_DOCU";

        /// <summary>
        /// Represents Object Type Key word for key words available in documentation tab.
        /// </summary>
        public const string KWOBJ = "KWOBJ";

        /// <summary>
        /// Represents Object Type URL for documentation.
        /// </summary>
        public const string KWWEBLINK = "KWWEBLINK";

        /// <summary>
        /// Represents Object Type "ACTIVITY_GRP" - Executable folder for activities which were copied over from SAP Solution for further adjustments.
        /// </summary>
        public const string LIBEXECACH = "LIBEXECACH";

        /// <summary>
        /// Represents Object Type "ACTIVITY_GRP" - Task folder for folders containing activities that were copied from SAP solution and that can be modified.
        /// </summary>
        public const string LIBEXECACHGRP = "LIBEXECACHGRP";

        /// <summary>
        /// Represents Object Type Group for all executables describing SAP and customer's system landscape.
        /// </summary>
        public const string LIBEXECGRP = "LIBEXECGRP";

        /// <summary>
        /// Represents Object Type E2E root for Executables library.
        /// </summary>
        public const string LIBEXECROOT = "LIBEXECROOT";

        /// <summary>
        /// Represents Object Type "PROCESS_STEP_GRP" - Process Step folder for Activity folders to be copied from SAP Solution.
        /// </summary>
        public const string LIBPROCSTEPACHFOLDER = "LIBPROCSTEPACHFOLDER";

        /// <summary>
        /// Represents Object Type "PROCESS_STEP_GRP" - Process Step folder for Activity folders to be copied from SAP Solution.
        /// </summary>
        public const string LIBPROCSTEPACHFOLDERGRP = "LIBPROCSTEPACHFOLDERGRP";

        /// <summary>
        /// Represents Object Type Task list for other folders used at SAP Solution level.
        /// </summary>
        public const string LIBPROCSTEPROOT = "LIBPROCSTEPROOT";

        /// <summary>
        /// Represents Object Type Task list for other folders used at SAP Solution level.
        /// </summary>
        public const string LIBROOT = "LIBROOT";

        /// <summary>
        /// Represents Object Type SAP Solution: Task list for SAP Solution used for copying process steps to the solution.
        /// </summary>
        public const string LIBROOTGRP = "LIBROOTGRP";

        /// <summary>
        /// Represents Object Type Group for logical components.
        /// </summary>
        public const string LOGICAL_COMPONENT_GROUP = "LOGICAL_COMPONENT_GROUP";

        /// <summary>
        /// Represents Object Type Process's diagram.
        /// </summary>
        public const string PROCDIA = "PROCDIA";

        /// <summary>
        /// Represents Object Type Process's diagram.
        /// </summary>
        public const string PROCESS = "PROC";

        /// <summary>
        /// Represents Object Type Processes.
        /// </summary>
        public const string PROCGRP = "PROCGRP";

        /// <summary>
        /// Represents Object Type Transactions list for Process steps - executables.
        /// </summary>
        public const string PROCLINKGRP = "PROCLINKGRP";

        /// <summary>
        /// Represents Object Type Process step.
        /// </summary>
        public const string PROCSTEP = "PROCSTEP";

        /// <summary>
        /// Represents Object Type Group for all process steps.
        /// </summary>
        public const string PROCSTEPGRP = "PROCSTEPGRP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a logging component for Frame logging with URL.
        /// </summary>
        public const string REF_CRM_BSP_FRAMELOGCOMP = "REF_CRM_BSP_FRAMELOGCOMP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a logging component for Web client with URL.
        /// </summary>
        public const string REF_CRM_WEBCLIENTLOGCOMP = "REF_CRM_WEBCLIENTLOGCOMP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a logging component for Backend systen type BSP application with URL.
        /// </summary>
        public const string REF_EXECBSPAPPLOGCOMP = "REF_EXECBSPAPPLOGCOMP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a logging component for Customer-Defined Components.
        /// </summary>
        public const string REF_EXECCUSTLOGCOMP = "REF_EXECCUSTLOGCOMP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a logging component for Fiori app with URL.
        /// </summary>
        public const string REF_EXECFIORILOGCOMP = "REF_EXECFIORILOGCOMP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a Executables group.
        /// </summary>
        public const string REF_EXECGRP = "REF_EXECGRP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a Logging comp. for executables type program
        /// </summary>
        public const string REF_EXECPROGLOGCOMP = "REF_EXECPROGLOGCOMP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a Script Flow Id.
        /// </summary>
        public const string REF_EXECSFLOGCOMPID = "REF_EXECSFLOGCOMPID";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a Logging component for executables type transaction.
        /// </summary>
        public const string REF_EXECTRANLOGCOMP = "REF_EXECTRANLOGCOMP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a logging component for WebDynpro app.
        /// </summary>
        public const string REF_EXECWDYAPPCONFLOGCOMP = "REF_EXECWDYAPPCONFLOGCOMP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a logging component for WebDynpro config.
        /// </summary>
        public const string REF_EXECWDYAPPLOGCOMP = "REF_EXECWDYAPPLOGCOMP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a Process.
        /// </summary>
        public const string REF_PROC = "REF_PROC";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a Process step.
        /// </summary>
        public const string REF_PROCSTEP = "REF_PROCSTEP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to a logging component for WebDynpro Java.
        /// </summary>
        public const string REF_WDY_JAVA_SOLMANLOGCOMP = "REF_WDY_JAVA_SOLMANLOGCOMP";

        /// <summary>
        /// Represents Object Type Logical component is assigned to process logging component with URL.
        /// </summary>
        public const string REF_WEBLINKLOGCOMP = "REF_WEBLINKLOGCOMP";

        /// <summary>
        /// Represents Object Type E2E root for the Solution Document structure.
        /// </summary>
        public const string ROOT = "ROOT";

        /// <summary>
        /// Represents Object Type Group for ROOT.
        /// </summary>
        public const string ROOTGROUP = "ROOTGRP";

        /// <summary>
        /// Represents Object Type Scenario.
        /// </summary>
        public const string SCENARIO = "SCN";

        /// <summary>
        /// Represents Object Type test script document.
        /// </summary>
        public const string TESTDOCUMENT = "TESTDOCUMENT";

        /// <summary>
        /// Represents Object Type Group for test documentation.
        /// </summary>
        public const string TESTGRP = "TESTGRP";

        /// <summary>
        /// Represents Object type URL for documentation.
        /// </summary>
        public const string TESTWEBLINK = "TESTWEBLINK";

        /// <summary>
        /// Represents Object Type logging component for WebDynpro Java.
        /// </summary>
        public const string WDY_JAVA_SOLMANLOGCOMP = "WDY_JAVA_SOLMANLOGCOMP";

        /// <summary>
        /// Represents Object Type Logging component for process step with URL.
        /// </summary>
        public const string WEBLINKLOGCOMP = "WEBLINKLOGCOMP";

        /// <summary>
        /// Gets the HashSet of SolMan object types which represent folders
        /// </summary>
        public static HashSet<string> ListOfElementsForDeletion { get; } = new HashSet<string> { FOLDERGRP, FOLDER, SCENARIO, PROCGRP, PROCESS };

        /// <summary>
        /// Returns a list of SolMan objects.
        /// </summary>
        /// <returns>List of SolMan objects.</returns>
        public static IEnumerable<string> BasicElements()
        {
            // The first four types listed here, folder group, folder, scenario and process group,
            // also sit in the deletion set above, but the process type is absent from this
            // sequence even though that set contains it. Keep the two collections in step by hand
            // when a type is added or removed, since neither one is built from the other.
            yield return FOLDERGRP;
            yield return FOLDER;
            yield return SCENARIO;
            yield return PROCGRP;
            yield return DIAGRAMGRP;
            // The library executable and library process step folder types and their groups are
            // counted as basic elements here, while the library roots they hang under appear only
            // in the non-changeable list below.
            yield return LIBEXECACHGRP;
            yield return LIBEXECACH;
            yield return LIBEXECGRP;
            yield return LIBPROCSTEPACHFOLDER;
            yield return LIBPROCSTEPACHFOLDERGRP;
            yield return EXECGRP;
            // This is the only reference type yielded as a basic element; none of the other
            // logical component reference types declared above appear in this sequence.
            yield return REF_EXECTRANLOGCOMP;
            yield return PROCSTEPGRP;
            yield return DOCUGRP;
        }

        /// <summary>
        /// Returns a list of non-changeble SolMan objects.
        /// </summary>
        /// <returns>List of non-changeble SolMan objects.</returns>
        public static IEnumerable<string> NotChangeableElements()
        {
            // These root and root group types are the fixed anchors of the solution structure and
            // the library trees. None of them appears in the basic or deletion sets, so a change
            // to either set should not add them.
            yield return ROOT;
            yield return ROOTGROUP;
            // The removal logic stops walking upward at a node of this type by comparing against
            // the literal string rather than this constant, so renaming the constant value alone
            // would not change that behaviour.
            yield return E2EROOT;
            yield return LIBROOT;
            yield return LIBROOTGRP;
            yield return LIBPROCSTEPROOT;
            yield return LIBEXECROOT;
        }
    }
}
