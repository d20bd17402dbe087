/*
 * Sync states; the controller tests only InProcess, so any other value counts as not running.
 */
namespace SolManConnector
{
    public enum SyncState
    {
        /// <summary>
        /// As the first member, this is the enum's default value.
        /// </summary>
        InProcess,
        NotDefined
    }
}
