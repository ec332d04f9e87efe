using System;

namespace MFTDbHubLib
{
    /// <summary>
    /// A folder waiting to be scanned on a volume, within a root group.
    /// </summary>
    public class QueuedFolderScan
    {
        public int VolumeId { get; set; }
        public string VolScanPathKey { get; set; }
        public string VolScanPath { get; set; }
        public int? RootGroupId { get; set; }
    }
}
