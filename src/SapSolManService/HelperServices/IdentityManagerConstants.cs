/*
 * Upper-case string keys for identifiers such as GUID, REFID, ARTIFACTGUID and ROLEGUID, and for
 * groups. All 23 values are distinct.
 */
namespace SolManConnector.SapSolManService.HelperServices
{
    public static class IdentityManagerConstants
    {
        public const string GUID = "GUID";
        public const string REFID = "REFID";
        public const string ELEMENT = "ELEMENT";
        public const string NAME = "NAME";
        public const string DESCRIPTION = "DESCRIPTION";
        /// <summary>
        /// Several values are abbreviated and differ from their names: DIAGRAM_GROUP is DIAGRAMGRP,
        /// TEST_GROUP is TEST_GRP and PROCESS_DIAGRAM is PROCDIA. Use the constants rather than
        /// retyping the strings.
        /// </summary>
        public const string DIAGRAM_GROUP = "DIAGRAMGRP";
        public const string PROCESSSTEPGROUP = "PROCSTEPGRP";
        public const string PROCESSSTEPREF = "PROCSTEPREF";
        public const string ARTIFACTGUID = "ARTIFACTGUID";
        public const string ARTIFACTREFID = "ARTIFACTREFID";
        public const string REFERENCEGUID = "REFERENCEGUID";
        public const string REFERENCEID = "REFERENCEID";
        /// <summary>
        /// DOCUMENT_GROUP and APPLICATIONSERVICE_GROUP keep an underscore in the value, while
        /// DIAGRAMGRP and PROCSTEPGRP drop it.
        /// </summary>
        public const string DOCUMENT_GROUP = "DOCUMENT_GROUP";
        public const string DOCUMENT_LINK = "DOCUMENT_LINK";
        public const string SUBPROCESSGUID = "SUBPROCESSGUID";
        public const string SUBPROCESSID = "SUBPROCESSID";
        public const string GROUP = "GROUP";
        public const string TEST_GROUP = "TEST_GRP";
        public const string ROLEGUID = "ROLEGUID";
        public const string ROLE = "ROLE";
        public const string PROCESS_DIAGRAM = "PROCDIA";
        public const string APPLICATIONSERVICE_GROUP = "APPLICATIONSERVICE_GROUP";
        public const string PROCESS_LINK_GROUP = "PROCLINKGRP";
    }
}
