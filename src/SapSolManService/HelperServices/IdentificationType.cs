/*
 * Gives each identity type key of IdentityManagerConstants a second name here, so a key taken from
 * either class picks the same kind of id.
 */
namespace SolManConnector.SapSolManService.HelperServices
{
    /// <summary>
    /// The type keys passed to IdentityManager; the values are those of IdentityManagerConstants.
    /// </summary>
    public static class IdentificationType
    {
        public const string APPLICATIONSERVICE_GROUP = IdentityManagerConstants.APPLICATIONSERVICE_GROUP;
        public const string ARTIFACTGUID = IdentityManagerConstants.ARTIFACTGUID;
        public const string ARTIFACTREFID = IdentityManagerConstants.ARTIFACTREFID;
        public const string ELEMENT = IdentityManagerConstants.ELEMENT;
        /// <summary>
        /// Diagram passes GUID, through IdentityManagerConstants, to IdentityManager.GetSolManIds
        /// with a length of 32 for shape and link ids, and NAME for text keys.
        /// </summary>
        public const string GUID = IdentityManagerConstants.GUID;
        public const string NAME = IdentityManagerConstants.NAME;
        public const string REFERENCEID = IdentityManagerConstants.REFERENCEID;
        public const string SUBPROCESSID = IdentityManagerConstants.SUBPROCESSID;
    }
}
