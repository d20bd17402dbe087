/*
 * A mutable record pairing a sync state with its time and scope name; the constructor sets all
 * three, and each stays settable afterward.
 */
using System;

namespace SolManConnector
{
    public class SolManSyncStateInfo
    {
        public SolManSyncStateInfo(SyncState syncState, DateTime syncTime, string scopeName)
        {
            SyncState = syncState;
            SyncTime = syncTime;
            ScopeName = scopeName;
        }

        public string ScopeName { get; set; }
        public SyncState SyncState { get; set; }
        public DateTime SyncTime { get; set; }
    }
}
