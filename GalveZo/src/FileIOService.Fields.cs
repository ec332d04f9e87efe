using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalmeDor;
using LandaRia;
using MELRADEXComServiceBaseLib;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using ZalveDor;
using static SPIBaseSource;

namespace GalveZo
{
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.Single, UseSynchronizationContext = false, ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple)]
    public partial class FileIOService
    {
        private ComServiceSet m_ServiceSet;                                     // Reference to the ServiceSet class configuration
        private DateTime m_ServiceStartTime;                                    // Time the service was started.
        private SPIEnums.LogDetailLevels m_ServiceTraceFlags;                   // Internal trace flags for this service.
        private bool m_ServiceUsingWrapTrace;                                   // True if the service trace was started with wrap trace.
        private DateTime m_NextTracePurge = SPIBase.DBDateSafeMax;              // Next time old trace files are purged.
        private string m_ServiceBusSessionId = Guid.NewGuid().ToString();       // Session id of in-process (service bus) callers.
        private bool disposedValue;                                             // True once the service has been disposed.

        private Dictionary<Guid, JobStateItem> m_JobStates = new Dictionary<Guid, JobStateItem>();                     // Jobs known to the service, by JobId.
        private Dictionary<Guid, FileTask> m_FileTaskPool = new Dictionary<Guid, FileTask>();                          // File tasks, by TaskId (locked by LockFileTaskPool).
        private Dictionary<Guid, CopyBlockTask> m_CopyBlockTasksForRemotes = new Dictionary<Guid, CopyBlockTask>();    // Copy block tasks writing for remote sources, by origin task id.
        private SortedList<FileTaskRequest.BlockSequenceKey, FileTaskRequest> m_ReceivedRequestQueue = new SortedList<FileTaskRequest.BlockSequenceKey, FileTaskRequest>();   // Received requests waiting to be processed.
        private ManualResetEvent m_ReceviedRequestAvailable = new ManualResetEvent(false);                            // Set when m_ReceivedRequestQueue has entries.
        private Task m_ReceivedRequestThread;                                   // ReceiveRequestTask.
        private LinkedList<Guid> m_RecentRequestIds = new LinkedList<Guid>();   // Last request ids received, to drop repeats.
        private Queue<FileTaskRequest> m_DelayedFileCopies = new Queue<FileTaskRequest>();                              // Copies waiting for a free copy slot.
        private Dictionary<string, List<FileActionStatus>> m_DelayedCopyProgress = new Dictionary<string, List<FileActionStatus>>();   // Copy progress not yet returned, by request ids.
        private Dictionary<Guid, ReturnMsgsControl> m_ReturnMsgs = new Dictionary<Guid, ReturnMsgsControl>();          // Reply queues, by agent ComServerGuid.
        private Dictionary<Guid, BrowseItem> m_BrowseItems = new Dictionary<Guid, BrowseItem>();                       // Browse classes, by BrowseClassId.
        private Dictionary<string, UNCPathConnection> m_UNCPathConnections = new Dictionary<string, UNCPathConnection>(StringComparer.OrdinalIgnoreCase);  // UNC connections, by path key.
        private MELRADEXMutexTraced m_LockUNCPathConnections = new MELRADEXMutexTraced("m_LockUNCPathConnections");
        private Dictionary<string, DiskThrottleInfo> m_LogicalDriveThrottles = new Dictionary<string, DiskThrottleInfo>();   // Disk throttles, by drive.
        private System.Timers.Timer m_FileIOTimer = new System.Timers.Timer(30000);                                   // Housekeeping timer.

        private int m_NumActiveFileCopies;                                      // Copies in progress.
        internal int NumActiveFileCopies => m_NumActiveFileCopies;
        internal int MaxActiveFileCopies { get; set; } = 50;                    // Copies allowed at once; more wait in m_DelayedFileCopies.
        internal float MaxDiskBusyForMachine { get; set; } = 100;               // Disk busy percent allowed for the machine.
        internal int MaxMessageSize { get; set; }                               // Largest message the service sends.

        private long GarbageCollect_GarbageTrigger = 200 * 1024 * 1024;         // Memory use that triggers a collection.
        private MELRADEXMutexTraced GarbageCollect_LockGarbageCollect = new MELRADEXMutexTraced("GarbageCollect_LockGarbageCollect");
        private DateTime GarbageCollect_NextMemoryCheck;
        private MELRADEXMutexTraced GetSymKey_LockSavedKeys = new MELRADEXMutexTraced("GetSymKey_LockSavedKeys");
        private DateTime GetSymKey_NextRemove;
        private Dictionary<string, KeySave> GetSymKey_SavedKeys = new Dictionary<string, KeySave>();
        private MELRADEXMutexTraced ProcessValue_LockSavedEKeys = new MELRADEXMutexTraced("ProcessValue_LockSavedEKeys");
        private DateTime ProcessValue_NextRemove;
        private Dictionary<string, EKeySave> ProcessValue_SavedEKeys = new Dictionary<string, EKeySave>();
        private bool IsLockingDriverPresent_Initialized;
        private bool IsLockingDriverPresent_LockingPresent;
        private DateTime DelayDiskIO_NextMaxTransReset;

        internal ComServiceSet ServiceSet => m_ServiceSet;

        internal void NumActiveFileCopiesIncrement(int Increment)
        {
            Interlocked.Add(ref m_NumActiveFileCopies, Increment);
        }

        public FileIOService(RequestTrace.RequestTypes ServiceTrace, SPIEnums.LogDetailLevels ServiceTraceFlags, SPIComConfig clsSPIComConfig, bool TraceMemory, SPIBase CallersSPICommon, SPIBaseW clsSPIW, ComServiceSet clsServiceSet)
        {
            int EnterId = 0;
            try
            {
                ModuleName = "FileIOService";
                SPIBaseSource.cSPI = CallersSPICommon;
                FileIOGlobals.g_cFileIOService = this;
                FileIOGlobals.g_cBaseW = clsSPIW;
                FileIOGlobals.g_ServiceLogTaskId = clsSPIComConfig.ServiceName_FileIOService;
                m_ServiceSet = clsServiceSet;
                m_ServiceStartTime = DateTime.UtcNow;
                MaxMessageSize = clsSPIComConfig.DefaultIOMaxBuffSize;

                cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                cSPI.cSPILog.StartFileNameWithDate = false;
                cSPI.cSPILog.LogFileNamePrefix = FileIOGlobals.g_ServiceLogTaskId;
                m_ServiceTraceFlags = ServiceTraceFlags;
                if (TraceMemory)
                    m_ServiceTraceFlags |= SPIEnums.LogDetailLevels.TraceMemory;
                cSPI.cSPILog.DetailLevel = (int)m_ServiceTraceFlags;
                if (ServiceTrace == RequestTrace.RequestTypes.TraceStart || ServiceTrace == RequestTrace.RequestTypes.TraceStartWrap)
                {
                    m_ServiceUsingWrapTrace = ServiceTrace == RequestTrace.RequestTypes.TraceStartWrap;
                    cSPI.cSPILog.LogStart(true, true, m_ServiceUsingWrapTrace ? 1000 : 0);
                }

                EnterId = cSPI.SPIEnter(ModuleName + ".New", SPIBase.EnterExitTraceLevels.VBMethod);

                m_ServiceSet.ConnectionEstablished += m_ServiceSet_ConnectionEstablished;
                m_ServiceSet.ConnectionLost += m_ServiceSet_ConnectionLost;
                m_ServiceSet.PingCopyBlockTask += m_ServiceSet_PingCopyBlockTask;

                m_ReceivedRequestThread = cSPI.StartNewTask(ReceiveRequestTask, TaskCreationOptions.LongRunning);
                m_FileIOTimer.Elapsed += m_FileIOTimer_Elapsed;
                m_FileIOTimer.Enabled = true;

                base.StartService(typeof(IFileIOService), FileIOGlobals.g_ServiceLogTaskId, clsSPIComConfig);
            }
            catch (Exception taskEx)
            {
                SPI_AssertErrAttach(taskEx);
                throw;
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
        }
    }
}
