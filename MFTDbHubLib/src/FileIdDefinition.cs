using System;

namespace MFTDbHubLib
{
    /// <summary>
    /// The FileId of a file or folder path on a volume, within a root group.
    /// </summary>
    public class FileIdDefinition
    {
        public long FileId { get; set; }
        public long? ParentFolderId { get; set; }
        public int VolumeId { get; set; }
        public bool IsFolder { get; set; }
        public string FullPathKey { get; set; }
        public string FullPath { get; set; }
        public string FullPathUpper { get; set; }
        public int Flags { get; set; }
        public int? RootGroupId { get; set; }
    }
}
