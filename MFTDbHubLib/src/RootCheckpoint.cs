using System;

namespace MFTDbHubLib
{
    /// <summary>
    /// The change journal checkpoint of a root path within its root group.
    /// </summary>
    public class RootCheckpoint
    {
        public int RootGroupId { get; set; }
        public Guid RootPathId { get; set; }
        public long JournalId { get; set; }
        public long USNCheckpoint { get; set; }
        public long FileStateInstanceId { get; set; }
        public DateTime LastJournalEventTime { get; set; }
        public int Flags { get; set; }
    }
}
