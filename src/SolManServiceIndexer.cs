/*
 * Holds two thread-safe string-keyed maps, one of sync state records and one of string values;
 * both are get-only, so neither map is ever replaced.
 */
using System.Collections.Concurrent;

namespace SolManConnector
{
    public class SolManServiceIndexer
    {
        public ConcurrentDictionary<string, SolManSyncStateInfo> SolManSyncStateInfo { get; }
            = new ConcurrentDictionary<string, SolManSyncStateInfo>();

        public ConcurrentDictionary<string, string> SubProcessesSynchronized { get; } =
            new ConcurrentDictionary<string, string>();
    }
}
