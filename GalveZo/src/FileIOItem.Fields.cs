/*
 * Keeps a process-wide registry of FileIOItem objects keyed by a FileIOGuid that each item
 * generates for itself, so callers can hold the Guid and look the item up later. CreateFileIOItem
 * registers an item and increments its job's NumActiveFileIOClasses counter. DisposeFileIOClass
 * and the two Release methods remove items, decrement that counter and dispose them. Every access
 * to the dictionary is done under a lock on the dictionary itself. The instance fields hold the
 * per-file state that the other parts of this partial class read and write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using Microsoft.Win32.SafeHandles;
using JalmeDor;
using SPIStdEnumLib;
using VelvaTec;

namespace GalveZo
{
    /// <summary>
    /// One open file (or folder) of a file task or copy block task, by FileIOGuid.
    /// </summary>
    internal partial class FileIOItem : IDisposable
    {
        private const string ModuleName = "FileIOItem";
        /// <summary>
        /// This dictionary is also the lock object for every registry operation in this class.
        /// </summary>
        private static readonly Dictionary<Guid, FileIOItem> s_FileIOItems = new Dictionary<Guid, FileIOItem>();   // Open items, by FileIOGuid.
        private static int m_NumActiveFileOpens;                                // Files open now.
        private static int m_NumActiveFileCloses;                               // Files being closed now.

        private bool disposedValue;                                             // True once the item has been disposed.
        private Guid m_FileTaskId;                                              // Task that created the item.
        private ThreadPoolItem m_ThreadPool;                                    // Thread pool the item belongs to, if any.
        private int m_DataBlockSize;                                            // Block size of reads and writes.

        // The open file
        private SafeFileHandle m_FileHandle;
        /// <summary>
        /// Set together with m_FileHandle when a file is opened; Dispose closes the file if either
        /// of them is non-null.
        /// </summary>
        private Stream m_FileStream;
        private SafeFileHandle m_DestLock;                                      // Lock held on the destination.
        private MELRADEXPathInfo m_FilePathInfo;
        private MELRADEXPathInfo m_FilePathInfo_PreVSS;                         // Path before it was mapped to a shadow copy.
        private MELRADEXPathInfo m_DestinationPathInfo;
        private SPIFileRequest2 m_FileRequest2;                                 // Open request of the file.
        private SPIEnums.AccessFlags m_OpenDesiredAccess;
        private double m_TimeOfOpen;                                            // SPIBaseW.HighResTimer at open.
        private WinAPIs.APIErrors m_LastError;                                  // Last Win32 error.
        private bool m_UseVSS;
        private bool m_UseBackupWrite;
        private bool m_IsEFSFileFormat;
        private bool m_IsFtp;
        private bool m_IsArchiveSource;
        private bool m_PreserveOutputFile;
        private MELRADEXFtp m_FtpClass;
        private MELRADEXCloudServices.AmazonS3 m_AmazonS3Services;
        private MELRADEXDelta m_MELRADEXDelta;

        // Security
        private bool m_CopySecurity;
        private bool m_BackupSecurity;
        private byte[] m_SecurityStream;                                        // Security stream read with the file.
        private int m_SecurityStreamHeaderLength;
        private bool m_SecurityStreamWritten;
        private CommonSecurityDescriptor m_RestoreSecurityDescriptor;

        // Statistics
        private long m_DataStreamBytesWritten;
        private long m_AllStreamsBytesWritten;
        private long m_TotalReads;
        private long m_TotalReadBytes;
        private long m_TotalWrites;
        private long m_TotalRepositions;
        private double m_TotalIOMilliSeconds;

        /// <summary>
        /// Because the constructor is private, code outside this class can get items only from
        /// CreateFileIOItem, which also registers them.
        /// </summary>
        private FileIOItem(JobStateItem JobState, Guid FileTaskId, int DataBlockSize, ThreadPoolItem ThreadPool)
        {
            this.JobState = JobState;
            m_FileTaskId = FileTaskId;
            m_DataBlockSize = DataBlockSize;
            m_ThreadPool = ThreadPool;
        }

        /// <summary>
        /// Generated once per instance and used as the registry key. A duplicate key would make
        /// Dictionary.Add throw.
        /// </summary>
        internal Guid FileIOGuid { get; } = Guid.NewGuid();
        internal JobStateItem JobState { get; }
        internal string TraceLogId { get; set; }
        internal string PathServerName { get; set; }
        internal string FilePath => m_FilePathInfo == null ? "" : m_FilePathInfo.FullPath;
        internal MELRADEXPathInfo DeltaPath => m_FilePathInfo;
        internal MELRADEXDelta DeltaClass => m_MELRADEXDelta;
        internal int LastError => (int)m_LastError;
        internal LandaRia.SPIException LastMELRADEXException { get; set; }
        internal bool IsFtp => m_IsFtp;
        internal bool IsEFS => m_IsEFSFileFormat;
        internal bool CalculateCRC { get; set; } = true;
        internal byte[] HashValue { get; set; }
        /// <summary>
        /// BitConverter gives text like "0A-1B", and removing the dashes gives "0A1B". A 20-byte
        /// SHA1 hash becomes 40 uppercase hex characters.
        /// </summary>
        internal string HashValueString => HashValue == null ? "" : BitConverter.ToString(HashValue).Replace("-", "");
        internal long DataStreamSum => m_DataStreamBytesWritten;
        internal long AllStreamsSum => m_AllStreamsBytesWritten;
        internal int LastWriteBlockSeqNumber { get; set; }
        internal WinAPIs.StreamIds CurrentStreamId { get; set; }
        internal string CurrentStreamName { get; set; }

        /// <summary>
        /// Returns at once after the first call. It closes the file through CloseFile(null), so no
        /// copy statistics are passed, and then disposes the delta state. It doesn't remove the
        /// item from the registry; DisposeFileIOClass does that.
        /// </summary>
        public void Dispose()
        {
            if (disposedValue) return;
            if (m_FileHandle != null || m_FileStream != null)
                CloseFile(null);
            if (m_MELRADEXDelta != null)
            {
                m_MELRADEXDelta.Dispose();
                m_MELRADEXDelta = null;
            }
            disposedValue = true;
        }

        /// <summary>
        /// Creates a file I/O item for a task and keeps it by its FileIOGuid.
        /// </summary>
        internal static FileIOItem CreateFileIOItem(JobStateItem JobState, Guid FileTaskId, int DataBlockSize, ThreadPoolItem ThreadPool = null)
        {
            // The item is registered before the job counter goes up. Interlocked is used because a
            // job's counter can be changed from several threads.
            FileIOItem Item = new FileIOItem(JobState, FileTaskId, DataBlockSize, ThreadPool);
            lock (s_FileIOItems)
                s_FileIOItems.Add(Item.FileIOGuid, Item);
            System.Threading.Interlocked.Increment(ref JobState.NumActiveFileIOClasses);
            return Item;
        }

        /// <summary>
        /// The item with this FileIOGuid, null if there is none.
        /// </summary>
        internal static FileIOItem GetFileIOClass(Guid FileIOGuid, ThreadPoolItem ThreadPool)
        {
            lock (s_FileIOItems)
                return s_FileIOItems.TryGetValue(FileIOGuid, out FileIOItem Item) ? Item : null;
        }

        /// <summary>
        /// The caller's Guid is set to Empty even when no item was found, so repeated calls do
        /// nothing.
        /// </summary>
        internal static void DisposeFileIOClass(ref Guid FileIOGuid)
        {
            FileIOItem Item = GetFileIOClass(FileIOGuid, null);
            DisposeFileIOClass(ref Item);
            FileIOGuid = Guid.Empty;
        }

        /// <summary>
        /// Remove returns false when another caller has already taken the item out. Item is then
        /// nulled, so only the caller that removed it decrements the job counter and disposes the
        /// item.
        /// </summary>
        internal static void DisposeFileIOClass(ref FileIOItem Item)
        {
            if (Item == null) return;
            lock (s_FileIOItems)
            {
                if (!s_FileIOItems.Remove(Item.FileIOGuid))
                    Item = null;
            }
            if (Item != null)
            {
                System.Threading.Interlocked.Decrement(ref Item.JobState.NumActiveFileIOClasses);
                Item.Dispose();
            }
            Item = null;
        }

        internal static void ReleaseFileIOForFileTaskId(Guid FileTaskId)
        {
            List<FileIOItem> Items;
            lock (s_FileIOItems)
                Items = s_FileIOItems.Values.Where(i => i.m_FileTaskId == FileTaskId).ToList();
            for (int i = 0; i < Items.Count; i++)
            {
                FileIOItem Item = Items[i];
                DisposeFileIOClass(ref Item);
            }
        }

        internal static void ReleaseFileIOForJob(JobStateItem JobState)
        {
            List<FileIOItem> Items;
            lock (s_FileIOItems)
                Items = s_FileIOItems.Values.Where(i => i.JobState == JobState).ToList();
            for (int i = 0; i < Items.Count; i++)
            {
                FileIOItem Item = Items[i];
                DisposeFileIOClass(ref Item);
            }
        }

        /// <summary>
        /// The open items, one a line, for the service's trace.
        /// </summary>
        internal static string TraceClassList()
        {
            StringBuilder sb = new StringBuilder();
            lock (s_FileIOItems)
            {
                // The n0 format adds group separators, so 1234 is written as "1,234" under an
                // English culture. Each item then follows on its own indented line.
                sb.AppendFormat("FileIOItems.Count={0:n0}", s_FileIOItems.Count);
                foreach (FileIOItem Item in s_FileIOItems.Values)
                    sb.AppendFormat("{0}    FileIOGuid={1}, JobDisplayId={2}, FileTaskId={3}, FilePath={4}", Environment.NewLine, Item.FileIOGuid, Item.JobState.JobDisplayId, Item.m_FileTaskId, Item.FilePath);
            }
            return sb.ToString();
        }
    }
}
