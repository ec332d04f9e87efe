using System;

namespace MFTDbHubLib
{
    /// <summary>
    /// The change journal checkpoint of a root path (the 7.3 schema); the 7.4 upgrade copies it to RootCheckpoints.
    /// </summary>
    public class VolumeCheckpoint
    {
        public Guid RootPathId { get; set; }
        public long JournalId { get; set; }
        public long USNCheckpoint { get; set; }
        public long FileStateInstanceId { get; set; }
        public long LastFileInstanceId { get; set; }
        public DateTime LastJournalEventTime { get; set; }
    }
}
