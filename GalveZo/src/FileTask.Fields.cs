using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalmeDor;
using LandaRia;
using SPICryptoLib;
using SPIComServiceSetLib;

namespace GalveZo
{
    /// <summary>
    /// A file task: carries out one file task request (and the inter-task requests that follow
    /// it) for a job on its own worker.
    /// </summary>
    internal partial class FileTask : IDisposable
    {
        private const string ModuleName = "FileTask";
        internal static int s_MaxOutOfSequence = 64;                            // Copy blocks allowed out of sequence before a resend.

        private readonly Guid m_TaskId = Guid.NewGuid();                        // Id of this task in the service's task pool.
        private FileTaskRequest m_TaskRequest;                                  // Request being processed.
        private ActionPath m_CurActionPath;                                     // Action path being processed.
        private int m_ThreadIdForRequest;                                       // Managed thread working on the request; 0 when idle.
        private bool disposedValue;                                             // True once the task has been disposed.
        private bool m_CancelThreads;                                           // Stops the task's helper threads.
        private bool m_ProcessingArchive;                                       // Request works on an archive copy.

        // Copy destinations
        private MELRADEXMutexTraced m_LockCopyDests = new MELRADEXMutexTraced("m_LockCopyDests");
        private FileTaskRequest m_CopyLocalDest;                                // Local destinations of the copy.
        private Dictionary<string, FileTaskRequest> m_CopyRemoteDests = new Dictionary<string, FileTaskRequest>();   // Remote destinations, by server name.
        private int m_NumberOfDestinations;                                     // Destinations still being written.
        private bool m_RemoteRequestIsBusy;                                     // A request to the remote destinations is outstanding.
        private List<Task<FileTaskRequest>> m_RemoteWriteTaskList = new List<Task<FileTaskRequest>>();
        private List<FileTaskRequest> m_RemoteWriteRequests = new List<FileTaskRequest>();
        private Dictionary<int, FileBuffer> m_UdpCopyBlocks = new Dictionary<int, FileBuffer>();   // Blocks sent over UDP, kept for resends.
        private int m_BlocksBeforeAck;                                          // Blocks sent before a reply is needed.
        private CopyBlockTask m_LocalCopyBlockTask;                             // Writes the local destinations.
        private CopyBlockTask m_OpensCopyBlockTask;                             // Copy block task opened for the destinations.
        private ManualResetEvent m_WaitForLocalEOFWrite = new ManualResetEvent(true);
        private SPIReaderWriterLockSlim m_LockCopyLocalFileIOItems = new SPIReaderWriterLockSlim("m_LockCopyLocalFileIOItems", LockRecursionPolicy.SupportsRecursion);
        private Dictionary<Guid, FileIOItem> m_CopyLocalFileIOItems = new Dictionary<Guid, FileIOItem>();   // Local destination files, by FileIOGuid.
        private ComServiceItem m_ParentSourceAgent;                             // Agent that sent the request.
        private Guid m_ParentSourceId;                                          // Source id of that agent.
        private string m_ParentServerName;
        private string m_ParentAccessName;
        private SPICrypto.Hash.Provider m_HashProvider = SPICrypto.Hash.Provider.NetFramework;
        private MELRADEXSqlLib.SPISql m_MELRADEXSql;                            // SQL task being run, cancelled with the task.

        // Copy progress
        private readonly object m_LockFileCopyStatus = new object();
        private FileActionStatus m_FileCopyStatus;                              // Progress of the current copy.

        // Inter-task requests
        private Queue<FileTaskRequest> m_InterTaskRequestQueue = new Queue<FileTaskRequest>();
        private ManualResetEvent m_InterTaskRequestQueueAvailable = new ManualResetEvent(false);
        private Task m_InterTaskQueueTask;

        // Delta copies
        private FileIOItem m_CopyDeltaSource;
        private FileIOItem m_CopyDeltaSeed;
        private readonly object m_DeltaProgressLock = new object();
        private FileTaskRequest m_DeltaProgress;
        private System.Timers.Timer m_ProgressTimer;
        private System.Timers.Timer m_CopyBlockPingTimer;
        private Dictionary<string, CopyBlockServiceToPing> m_CopyBlockServicesToPing = new Dictionary<string, CopyBlockServiceToPing>();
        private ManualResetEvent m_DeltaNeedsAvailable = new ManualResetEvent(false);
        private Task m_DeltaNeedsTask;
        private bool m_GeneratingNeeds;
        private bool m_SplitForStreams;
        private Queue<FileBuffer> m_SeedBufferQueue;
        private ManualResetEvent m_SeedBufferAvailable;
        private ManualResetEvent m_SeedBufferCanAdd;

        internal FileTask(JobStateItem JobState)
        {
            this.JobState = JobState;
            ThreadPoolClass = new ThreadPoolItem(JobState);
            DataBlockSize = JobState.MaxDataBlocksize > 0 ? JobState.MaxDataBlocksize : 64 * 1024;
        }

        internal Guid TaskId => m_TaskId;
        internal JobStateItem JobState { get; }
        internal ThreadPoolItem ThreadPoolClass { get; }
        internal int DataBlockSize { get; private set; }
        internal FileTaskRequest CurrentFileTaskRequest => m_TaskRequest;
        internal FileActionStatus FileCopyStatus => m_FileCopyStatus;
        internal int NumberOfCopyDestinations => m_NumberOfDestinations;
        internal bool CancelAction { get; private set; }                        // Set once the task's actions are cancelled.

        public void Dispose()
        {
            disposedValue = true;
        }
    }
}
