using JalmeDor;
using SPIComConfigLib;
using ZalveDor;
using MELRADEXComServiceBaseLib;
using SPIComServiceSetLib;
using MELRADEXServiceBusLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading.Tasks;

using static SPIBaseSource;

namespace SPIFileJrnlLib
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]

    public class SPIFileJrnl : SPIServiceBase, ISPIFileJrnl, IDisposable
    {
        private static SPIFileJrnl _cFileJrnlService;                           // Reference to self
        internal static String ServiceLogTaskId;                                // Log Task Id form this service.
        internal static Boolean OpenHandlesOnLockedReplicaFiles;                // Determines if replica file handles are opened with shared deny write access.
        internal static Boolean ServiceCreatesConnection;                       // True if service will create connection to mirror and hub service.

        private Dictionary<String, Volume> m_Volumes;                           // List of volumes being journaled.
        private MELRADEXMutexTraced m_LockJrnlVolumes;                               // Lock for accessing volume list.
        private SPIBase m_clsSPI;                                               // The caller's SPIBase, set on construction.
        private SPIComConfig m_clsSPIComConfig;                                 // Reference to Service mode Configuration.
        internal ComServiceSet m_ServiceSet;                                    // Reference to the ServiceSet class configuration
        private DateTime m_ServiceStartTime;                                    // Time the ISrvHost.StartService Method was invoked.

        private Dictionary<Guid, Job> m_Jobs;                                   // List of job currently executing.
        private SPIReaderWriterLockSlim m_LockJobs;                             // Lock for accessing jobs collection.
        private Queue<Job> m_JobsToDispose;                                     // Queue of job needing to be disposed.

        private SPIEnums.LogDetailLevels m_ServiceTraceFlags;                   // Internal trace flags for this service.
        private Boolean m_ServiceUsingWrapTrace;                                // True if initial trace was started with wrap trace.
        private Dictionary<String, OperationContext> m_JrnlOpContexts;          // Holds onto the OperationContext for the journal client till processes terminates.

        private Boolean disposedValue;                                          // True once the service has been disposed.

        internal static SPIFileJrnl cFileJrnlService => _cFileJrnlService;

        internal ComServiceSet ServiceSet => m_ServiceSet;

        // ISPIFileJrnl

        public MELRADEXExceptionData QueueRequest(RequestMonitor Request)
        {
            OperationContext Context = OperationContext.Current;

            return cSPI.RunAsTask<MELRADEXExceptionData>(() =>
            { return ProcessQueueRequest(Request, Context); });
        }

        private MELRADEXExceptionData ProcessQueueRequest(RequestMonitor Request, OperationContext Context)
        {
            Int32 EnterId = 0;

            try
            {
                // Setup log task Id based upon the type of work being done.
                String JobDisplayId = Request.JobDisplayId;
                SetLogTaskIdFromJobDisplayId(ref JobDisplayId, Request.RequesterMachine);
                Request.JobDisplayId = JobDisplayId;

                // Trace execution with timer
                EnterId = cSPI.SPIEnter(this.ModuleName + ".ProcessQueueRequest", SPIBase.EnterExitTraceLevels.VBMethod);


                // Verify mandatory fields in the request object
                if (Request.JobKey == Guid.Empty) throw new ApplicationException("Missing JobKey");


                // Validate that the request came from an authorized client
                if (Context != null)
                {
                    // Validate that the callback channel is open
                    if (Context.Channel.State != CommunicationState.Opened &&
                        Context.Channel.State != CommunicationState.Opening)
                        throw new SPIException(cSPI, null, 0, "Unable to process connect request. Callback channel is closed. ",
                            SPIBase.EventSeverity.Alert, SPIBase.EventCategory.MFTTransfer, "");

                    // First, check to see if it came from remote machine.
                    MessageProperties IncomingMsgProp = Context.IncomingMessageProperties;

                    if (IncomingMsgProp.Keys.Contains(RemoteEndpointMessageProperty.Name))
                    {
                        RemoteEndpointMessageProperty remoteIP = (RemoteEndpointMessageProperty)IncomingMsgProp[RemoteEndpointMessageProperty.Name];
                        String remoteIpAdress = remoteIP.Address;

                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(String.Format("QueueRequest from {0}:{1}", remoteIpAdress, remoteIP.Port), true, true);

                        // Get machine name from the header.
                        String remoteMachineName = (MELRADEXMsgHeader<String>.ValueFromHeaders(Context.IncomingMessageHeaders, "SourceMachine") ?? "").ToUpperInvariant();

                        // Validate remote machine identification
                        if (String.IsNullOrEmpty(remoteMachineName))
                            throw new SPIException(cSPI, null, 0, "Machine identification is missing. ",
                                SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ServicesConfiguration, "");

                        // Validate that the sender's IP Address is authorized.
                        m_clsSPIComConfig.ValidateSendersIPAddress(remoteMachineName, remoteIpAdress);
                    }
                }

                // Verify mandatory fields in the request object for specified request type.
                if (Request.RequestType != RequestMonitor.RequestTypes.PauseJournal &&
                    Request.RequestType != RequestMonitor.RequestTypes.StopMonitor)
                {
                    if ((Request.RootPath ?? string.Empty).Length < 2)
                        throw new ApplicationException("Missing Root Path specification. ");

                    // SPIE-22100: Validate root path can be handled by the journal service
                    if (Request.RootPath.Substring(1, 1) != ":" &&
                      !Request.RootPath.StartsWith(@"\\"))
                        throw new ApplicationException("Root path does not specify a drive letter or UNC path. ");
                }


                // Check for a reset of the existing job
                if (Request.RequestType == RequestMonitor.RequestTypes.StartMonitor &&
                    ((Int32)Request.Flags & (Int32)MFTEnums.JobRootPathFlags.ResetTransferJob) != 0)
                {
                    using (SPIReaderWriterWait lock1 = SPIReaderWriterWait.CreateWriteLock(m_LockJobs))
                    {
                        Job clsJob = null;
                        if (m_Jobs.TryGetValue(Request.JobKey, out clsJob))
                        {
                            // Terminate job if the JobKey is the same, but the Job Id changed.
                            if (clsJob.JobId != Request.JobId)
                            {
                                // Dispose job class if it's not in queue to be disposed.
                                m_JobsToDispose.Enqueue(clsJob);

                                // Remove job from processing list
                                m_Jobs.Remove(clsJob.JobKey);
                            }

                            // SPIE-26978: After job has been removed from list, clear the object
                            clsJob = null;
                        }
                    }
                }


                // SPIE-7190: Discard old job classes
                DiscardOldJobClasses();


                // Find or create the job and verify that it's still processing.
                Job clsJob1 = null;

                using (SPIReaderWriterWait lock1 = SPIReaderWriterWait.CreateWriteLock(m_LockJobs))
                {
                    if (!m_Jobs.TryGetValue(Request.JobKey, out clsJob1))
                    {
                        // Ignore Stop Monitoring command if job not found
                        if (Request.RequestType == RequestMonitor.RequestTypes.StopMonitor)
                        {
                            if (cSPI.cSPILog.LogIsActive)
                                cSPI.cSPILog.InsertMsg(String.Format("Ignoring request because job does not exist. JobId={0}, RequestType={1}", Request.JobId, Request.RequestType.ToString()), true, true);

                            return null;
                        }

                        clsJob1 = new Job(Request.JobId, Request.JobKey, Request.ComServiceId, Request.JobDisplayId, Request.RequesterMachine);
                        m_Jobs.Add(Request.JobKey, clsJob1);

                        // SPIE-25947: If trace explicitly started, set log options and start tracing at debug level
                        if ((m_ServiceTraceFlags & SPIEnums.LogDetailLevels.ChangeFilesUsingReplicaHandle) != 0)
                        {
                            cSPI.cSPILog.DetailLevel = (Int32)m_ServiceTraceFlags;
                            cSPI.cSPILog.StartFileNameWithDate = false;
                            if (cSPI.LogTaskId.StartsWith("J"))
                                cSPI.cSPILog.LogFileNamePrefix = cSPI.LogTaskId.Substring(1) + " Jrnl";
                            else if (cSPI.LogTaskId.StartsWith("MFT"))
                                cSPI.cSPILog.LogFileNamePrefix = cSPI.LogTaskId;
                            else
                                cSPI.cSPILog.LogFileNamePrefix = cSPI.LogTaskId + " Jrnl";
                            clsJob1.TraceWasExplicit = true;

                            // SPIE-26804: Continue to use wrap trace if the previous trace was one.
                            if (m_ServiceUsingWrapTrace)
                                cSPI.cSPILog.LogStart(true, true, 1000);
                            else
                                cSPI.cSPILog.LogStart(true, true, 0);

                            if ((m_ServiceTraceFlags & SPIEnums.LogDetailLevels.TraceMemory) != 0)
                                cSPI.cSPILog.MemoryStatsStart();

                            if (cSPI.cSPILog.LogIsActive)
                                cSPI.cSPILog.InsertMsg(String.Format("Journal Version={0}", SPIBaseSource.SPI_AssemblyFileVersion()), true, true);
                        }
                    }
                    else
                    {
                        // If service configuration doesn't explicitly have the option to start tracing by default, and previous
                        // job did not explicitly start trace, stop
                        if ((m_ServiceTraceFlags & SPIEnums.LogDetailLevels.ChangeFilesUsingReplicaHandle) == 0 && !clsJob1.TraceWasExplicit)
                            cSPI.cSPILog.LogStop();
                    }

                    // Have new job start instead of ignoring requests
                    if (clsJob1.Terminate)
                    {
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(String.Format("Ignoring request because the job is terminating. JobId={0}, RequestType={1}", clsJob1.JobId, Request.RequestType.ToString()), true, true);

                        // SPIE-26978: After cleared, return
                        clsJob1 = null;

                        return null;
                    }
                }

                // Hand off to job and return response back to calling process
                clsJob1.QueueRequest(Request, Context);

                // SPIE-26978: After cleared, return
                clsJob1 = null;
                return null;
            }
            catch (Exception taskEx)
            {
                // Trace Exception.
                SPIBaseSource.SPI_AssertErrAttach(taskEx);
                MELRADEXExceptionData response = new MELRADEXExceptionData(taskEx);
                return response;
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
        }

        private void DiscardOldJobClasses()
        {
            Boolean DisposalInProgress = true;
            while (DisposalInProgress)
            {
                Job clsJob = null;
                using (SPIReaderWriterWait lock1 = SPIReaderWriterWait.CreateWriteLock(m_LockJobs))
                {
                    if (m_JobsToDispose.Count == 0)
                    {
                        DisposalInProgress = false;
                        break;
                    }

                    clsJob = m_JobsToDispose.Dequeue();
                    if (m_Jobs.ContainsKey(clsJob.JobKey))
                        m_Jobs.Remove(clsJob.JobKey);
                }

                // Dispose outside the lock statement to prevent deadlock SPIE-14964
                clsJob.Dispose();

                // SPIE-26978: After cleared, return
                clsJob = null;
            }

        }

        internal Volume FindOrCreateVolume(String DriveLetterUpper)
        {
            Volume clsVolume = null;
            try
            {
                m_LockJrnlVolumes.WaitOne();

                if (!m_Volumes.TryGetValue(DriveLetterUpper, out clsVolume))
                {
                    StringBuilder sbVolumeName = new StringBuilder(260);
                    StringBuilder sbFileSysName = new StringBuilder(260);
                    Int32 iVolumeSerialNumber = 0;
                    Int32 iMaxNameLength = 0;
                    WinAPIs.FileSystemFeature iFileSysFlags = 0;
                    if (!ChangeJournal.UsnJournal.GetVolumeInformation(DriveLetterUpper + ":\\", sbVolumeName, 260, ref iVolumeSerialNumber, ref iMaxNameLength, ref iFileSysFlags, sbFileSysName, 260))
                    {
                        // Log Timer Disposed in error
                        Int32 NTStatus = Marshal.GetLastWin32Error();
                        throw new SPIException(cSPI, null, (NTStatus < 0 ? NTStatus : -NTStatus),
                            "GetVolumeInformation error " + "on Server=" + MachineName.LocalMachine.DisplayName + ", Volume=" + DriveLetterUpper + ":",
                            SPIBase.EventSeverity.Alert, SPIBase.EventCategory.MFTJournal, "");
                    }

                    // We only support NTFS at this time.
                    // We need to support ReFS, but first we need to test it so that we can support the right features.
                    if (sbFileSysName.ToString() != "NTFS" && sbFileSysName.ToString() != "ReFS")
                        throw new SPIException(cSPI, null, 0,
                            String.Format(
                            SPIBaseSource.SPI_Msg(5831) +     // Unsupported file system 
                            SPIBaseSource.SPI_Msg(4910),      // detected on Server=
                            sbFileSysName.ToString(),
                            MachineName.LocalMachine.DisplayName, DriveLetterUpper + ":"),
                            SPIBase.EventSeverity.Alert, SPIBase.EventCategory.MFTJournal, "");


                    // Create and initialize the volume
                    clsVolume = new Volume(DriveLetterUpper);

                    // Add it to the list of volumes
                    m_Volumes.Add(DriveLetterUpper, clsVolume);
                }
            }
            finally
            {
                m_LockJrnlVolumes.ReleaseMutex();
            }

            return clsVolume;
        }

        // Create instance variable....
        private static SPIFileJrnl m_clsSPIFileJrnl;
        public static SPIFileJrnl clsSPIFileJrnl
        {
            get { return m_clsSPIFileJrnl; }
        }

        public SPIFileJrnl(RequestTrace.RequestTypes ServiceTrace, SPIEnums.LogDetailLevels ServiceTraceFlags, SPIComConfig clsSPIComConfig, Boolean TraceMemory, SPIBase CallersSPICommon, SPIBaseW clsSPIW, ComServiceSet clsServiceSet)
        {
            m_Volumes = new Dictionary<string, Volume>(32, StringComparer.Ordinal);
            m_LockJrnlVolumes = new MELRADEXMutexTraced("m_LockJrnlVolumes");

            m_ServiceStartTime = DateTime.UtcNow;

            m_Jobs = new Dictionary<Guid, Job>();
            m_LockJobs = new SPIReaderWriterLockSlim("m_LockJobs", System.Threading.LockRecursionPolicy.SupportsRecursion);
            m_JobsToDispose = new Queue<Job>();

            m_JrnlOpContexts = new Dictionary<string, OperationContext>();


            Int32 EnterId = 0;
            try
            {
                // First
                ModuleName = "SPIFileJrnl";

                // Make CallersSPICommon active
                SPIBaseSource.cSPI = CallersSPICommon;

                JrnlGlobals.g_cSPIW = clsSPIW;

                m_clsSPI = SPIBaseSource.cSPI;


                // Second
                m_clsSPIComConfig = clsSPIComConfig;
                m_ServiceSet = clsServiceSet;

                // For WCF service prior to binding
                _cFileJrnlService = this;

                // Determine Service Log TaskId.
                String szServiceLogTaskId = clsSPIComConfig.ServiceName_JrnlService;
                if (cSPI.ProductCategory == SPIBase.ProductCategories.MFTE)
                    szServiceLogTaskId = "MFTE" + szServiceLogTaskId.Substring(3);

                // Upper case so we don't have to do this later
                ServiceLogTaskId = szServiceLogTaskId;

                // Configure how system is going to be reacting
                ComputerConfig clsComputerConfig = clsSPIComConfig.FindOrCreateComputerConfig(MachineName.LocalMachine.ComputerName);
                if (cSPI.ProductCategory == SPIBase.ProductCategories.MFT ||
                    cSPI.ProductCategory == SPIBase.ProductCategories.MFTE)
                    ServiceCreatesConnection = clsComputerConfig.ClientCreatesConnection;


                // Enable tracing at service initialization.
                cSPI.LogTaskId = ServiceLogTaskId;

                // Setup Trace log
                cSPI.cSPILog.StartFileNameWithDate = false;
                cSPI.cSPILog.LogFileNamePrefix = ServiceLogTaskId;
                if ((cSPI.cSPILog.LogFolder ?? string.Empty).Length == 0)
                    cSPI.cSPILog.LogFolder = clsComputerConfig.TracePath;


                // Set n/w service flags
                m_ServiceTraceFlags = ServiceTraceFlags;


                // SPIE-26852
                if ((clsComputerConfig.ServiceConfigsFlags & MFTEnums.ServiceConfigFlags.TraceDetailMT4) != 0)
                    m_ServiceTraceFlags |= SPIEnums.LogDetailLevels.ChangeFilesUsingReplicaHandle;


                if (clsComputerConfig.TraceDriver)
                    m_ServiceTraceFlags |= SPIEnums.LogDetailLevels.TraceDriver;


                if ((clsComputerConfig.ServiceConfigsFlags & MFTEnums.ServiceConfigFlags.OpenHandlesOnLockedReplicaFiles) != 0)
                    OpenHandlesOnLockedReplicaFiles = true;


                if ((clsComputerConfig.ServiceConfigsFlags & MFTEnums.ServiceConfigFlags.TraceDetailMDY10) != 0)
                    m_ServiceTraceFlags |= SPIEnums.LogDetailLevels.MetadataIdx | SPIEnums.LogDetailLevels.MetadataUpdateV6;


                if (cSPI.DebugMode)
                    m_ServiceTraceFlags |= SPIEnums.LogDetailLevels.Basic;  // Set Debug mode to have basic trace level


                // This will reset the service track to the proper level in an initial trace start is done
                cSPI.cSPILog.DetailLevel = (Int32)m_ServiceTraceFlags;


                // Determine if service will start trace logging
                if (ServiceTrace == RequestTrace.RequestTypes.TraceStart)
                {
                    // Service starting trace due to a command line option or service control
                    cSPI.cSPILog.LogStart(true, true, 0);
                }
                else if (clsComputerConfig.TraceJournal &&
                         (clsComputerConfig.ServiceConfigsFlags & MFTEnums.ServiceConfigFlags.WrapTrace) == 0)
                {
                    cSPI.cSPILog.LogStart(true, true, 0);
                }
                else if (ServiceTrace == RequestTrace.RequestTypes.TraceStartWrap ||
                         (clsComputerConfig.ServiceConfigsFlags & MFTEnums.ServiceConfigFlags.WrapTrace) != 0)
                {
                    cSPI.cSPILog.LogStart(true, true, 1000);
                    m_ServiceUsingWrapTrace = true;
                }
                else
                {
                    // Stop trace in case it was autostarted.
                    cSPI.cSPILog.LogStop();
                }

                // Most important line of the log.
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(String.Format("SPIFileJrnlLib SPI_AssemblyFileVersion={0}", SPIBaseSource.SPI_AssemblyFileVersion()), true, true);


                // Enable mem stats
                if (TraceMemory || ((m_ServiceTraceFlags & SPIEnums.LogDetailLevels.TraceMemory) != 0))
                {
                    m_ServiceTraceFlags |= SPIEnums.LogDetailLevels.TraceMemory;
                    cSPI.cSPILog.MemoryStatsStart();
                }


                // Wrap for tracing
                EnterId = cSPI.SPIEnter(ModuleName + ".New", SPIBase.EnterExitTraceLevels.VBMethod);


                // Log DLL version.
                cSPI.TraceDLLVersion();


                // Connect delegates: Provided because Unicode Exception was raised by WCF for C+ pointer to wchar_t

                // SPIEBUSLib.SPIJrnlBus class

                MELRADEXJrnlBus.ptrExchangeLockLists = new MELRADEXJrnlBus.ExchangeLockListsDelegate(ExchangeLockLists);
                MELRADEXJrnlBus.ptrExecuteRequest = new MELRADEXJrnlBus.ExecuteRequestDelegate(ExecuteRequest);
                MELRADEXJrnlBus.ptrGetServiceStatus = new MELRADEXJrnlBus.GetServiceStatusDelegate(GetServiceStatus);
                MELRADEXJrnlBus.ptrQueueRequest = new MELRADEXJrnlBus.QueueRequestDelegate(QueueRequest);

                MELRADEXJrnlBus.ptrGetJournalOperationContext = new MELRADEXJrnlBus.GetServiceOperationContextDelegate(GetJrnlOperationContext);
                MELRADEXJrnlBus.ptrReleaseDestinationFileLock = new MELRADEXJrnlBus.ReleaseDestinationFileLockDelegate(LockManager.LockManagerInstance.ReleaseDestinationFileLock);

                // To prevent the service status task from appearing to be stuck.
                // Not clear why status response can take so much time.
                cSPI.SPI_ErrorCountMaxCritical = Int32.MaxValue;
                cSPI.SPI_ErrorCountMaxWarnings = Int32.MaxValue;


                // Set instance for self-reference
                m_clsSPIFileJrnl = this;


                if (!LockManager.EnablePrivilege("SeBackupPrivilege"))
                {
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg("Failed to enable SeBackupPrivilege", true, true);
                }

                // Start the wcf service
                base.StartService(typeof(ISPIFileJrnl), szServiceLogTaskId, clsSPIComConfig);


                // Possibly start driver trace
                // SPIE-23151: Need to have thread pool thread start up
                if (base.ComputerConfig.TraceDriver)
                    LockManager.LockManagerInstance.StartDriverTraceForJob(null);
            }
            catch (Exception taskEx)
            {
                SPIBaseSource.SPI_AssertErrAttach(taskEx);

                // Rethrow so that the service is marked as failed to start and does not simply stop
                throw;
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }

        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (SPIBaseSource.IsSPICommonInitialized == true)
                    {
                        String SavedLogName = cSPI.LogTaskId;
                        Int32 EnterId = 0;
                        try
                        {
                            // To stop leaving threads running across tests
                            cSPI.LogTaskId = ServiceLogTaskId;
                            EnterId = cSPI.SPIEnter(this.ModuleName + ".Dispose", SPIBase.EnterExitTraceLevels.VBMethod);


                            // SPIE-22662: Have the lock manager stop the driver tracing
                            LockManager.LockManagerInstance.StopDriverTraceForJob(Guid.Empty);

                            // SPIE-7837: Stops the lock manager thread.
                            LockManager.LockManagerInstance.Dispose();

                            // Stop all journals that are currently running.
                            //   NOTE: Must calling Job.Dispose directly and not from the thread pool because if the
                            //   service is stopping, the thread pool will not be invoke until after service has stopped.
                            Boolean JobProcessing = true;
                            while (JobProcessing)
                            {
                                Job clsJob = null;
                                using (SPIReaderWriterWait lock1 = SPIReaderWriterWait.CreateWriteLock(m_LockJobs))
                                {
                                    if (m_Jobs.Count == 0)
                                    {
                                        JobProcessing = false;
                                        break;
                                    }

                                    clsJob = m_Jobs.Values.ElementAtOrDefault(0);
                                    m_Jobs.Remove(m_Jobs.Keys.ElementAtOrDefault(0));
                                }
                                clsJob.Dispose();
                            }


                            // SPIE-7190: Call DiscardOldJobClasses to remove any remaining classes from the
                            // dispose list.
                            DiscardOldJobClasses();


                            // Close everything down.
                            using (SPIMutexWait lock1 = new SPIMutexWait(m_LockJrnlVolumes))
                            {
                                foreach (Volume clsVolume in m_Volumes.Values)
                                {
                                    clsVolume.Dispose();
                                }
                                m_Volumes.Clear();
                            }


                            // Close WCF service
                            m_ServiceHost.Abort();
                        }
                        catch (Exception taskEx)
                        {
                            SPIBaseSource.SPI_AssertErrAttach(taskEx);
                        }
                        finally
                        {
                            cSPI.SPIExit(EnterId);

                            // SPIE-22686: To prevent Orphan task
                            cSPI.LogTaskIdClose();
                        }

                        // Restore log name
                        cSPI.LogTaskId = SavedLogName;
                    }
                }
            }
            disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public MELRADEXExceptionData ExecuteRequest(RequestTrace Request)
        {
            OperationContext Context = OperationContext.Current;
            
            return cSPI.RunAsTask<MELRADEXExceptionData>(() =>
            { return ProcessExecuteRequest(Request, Context); });
        }

        private MELRADEXExceptionData ProcessExecuteRequest(RequestTrace Request, OperationContext Context)
        {
            Int32 EnterId = 0;
            try
            {
                // Setup log task Id based upon the type of work being done.
                String LogFileNamePrefix = "";
                if ((Request.JobDisplayId ?? String.Empty).Length == 0)
                {
                    // Use short name in case of service trace
                    Request.JobDisplayId = ServiceLogTaskId;
                    cSPI.LogTaskId = ServiceLogTaskId;

                    LogFileNamePrefix = ServiceLogTaskId;
                }
                else
                {
                    if (Request.JobDisplayId.StartsWith("J"))
                        LogFileNamePrefix = Request.JobDisplayId.Substring(1) + " Jrnl";
                    else if (Request.JobDisplayId.StartsWith("MFT"))
                        LogFileNamePrefix = Request.JobDisplayId;
                    else
                        LogFileNamePrefix = Request.JobDisplayId + " Jrnl";

                    String JobDisplayId = Request.JobDisplayId;
                    SetLogTaskIdFromJobDisplayId(ref JobDisplayId, Request.RequesterMachine);
                    Request.JobDisplayId = JobDisplayId;
                }


                // Trace execution with timer
                EnterId = cSPI.SPIEnter(ModuleName + ".ProcessExecuteRequest", SPIBase.EnterExitTraceLevels.VBMethod);


                // Log trace request.
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);


                // Discard old job classes if they were deleted in WCF callback thread.
                DiscardOldJobClasses();


                // Route job trace request to job instance
                if (Request.JobId != Guid.Empty)
                {
                    using (SPIReaderWriterWait lock1 = SPIReaderWriterWait.CreateWriteLock(m_LockJobs))
                    {
                        Job clsJob = null;
                        if (!m_Jobs.TryGetValue(Request.JobKey, out clsJob))
                        {
                            clsJob = new Job(Request.JobId, Request.JobKey, Request.ComServiceId, Request.JobDisplayId, Request.RequesterMachine);
                            m_Jobs.Add(Request.JobKey, clsJob);

                            // SPIE-25947: If trace explicitly started, set log options and start tracing at debug level
                            if ((m_ServiceTraceFlags & SPIEnums.LogDetailLevels.ChangeFilesUsingReplicaHandle) != 0)
                            {
                                cSPI.cSPILog.Title = Request.TraceTitle;
                                cSPI.cSPILog.DetailLevel = (Int32)m_ServiceTraceFlags;
                                cSPI.cSPILog.StartFileNameWithDate = false;
                                cSPI.cSPILog.LogFileNamePrefix = LogFileNamePrefix;
                                clsJob.TraceWasExplicit = true;

                                // SPIE-26804: Continue to use wrap trace if the previous trace was one.
                                if (m_ServiceUsingWrapTrace)
                                    cSPI.cSPILog.LogStart(true, true, 1000);
                                else
                                    cSPI.cSPILog.LogStart(true, true, 0);

                                if ((m_ServiceTraceFlags & SPIEnums.LogDetailLevels.TraceMemory) != 0)
                                    cSPI.cSPILog.MemoryStatsStart();

                                if (cSPI.cSPILog.LogIsActive)
                                    cSPI.cSPILog.InsertMsg(String.Format("Journal Version={0}", SPIBaseSource.SPI_AssemblyFileVersion()), true, true);
                            }
                        }


                        // Add service wide trace level
                        Request.LogDetailLevel |= m_ServiceTraceFlags;

                        // SPIE-22972: If trace was requested for all jobs, track in job so that
                        // we can disable job specific tracing later.
                        if ((m_ServiceTraceFlags & SPIEnums.LogDetailLevels.ChangeFilesUsingReplicaHandle) != 0 &&
                            Request.RequestType == RequestTrace.RequestTypes.TraceStop)
                        {
                            // Don't set Job trace stop flag since a trace was requested at the service level.
                            if (cSPI.cSPILog.LogIsActive)
                                cSPI.cSPILog.InsertMsg("Ignoring trace stop because tracing journals for all jobs.", true, true);
                        }
                        else
                        {
                            // Pass request to the job.
                            clsJob.QueueTraceRequest(Request);
                        }
                    }
                }
                else
                {
                    // Service Traces...

                    // No Trace requests except from the MFTHub Service Task
                    if (cSPI.ProductCategory == SPIBase.ProductCategories.MFTHub && Context != null)
                    {
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg("Ignoring service trace request that is not from the hub service. ", true, true);

                        return null;
                    }


                    // Save the requested trace level for service monitoring.
                    if (Request.RequestType == RequestTrace.RequestTypes.TraceStart ||
                        Request.RequestType == RequestTrace.RequestTypes.TraceStartWrap)
                    {
                        m_ServiceUsingWrapTrace = Request.RequestType == RequestTrace.RequestTypes.TraceStartWrap;

                        if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.ChangeFilesUsingReplicaHandle) != 0)
                            m_ServiceTraceFlags |= SPIEnums.LogDetailLevels.ChangeFilesUsingReplicaHandle;
                        else
                            m_ServiceTraceFlags = m_ServiceTraceFlags & ~SPIEnums.LogDetailLevels.ChangeFilesUsingReplicaHandle;

                        if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.MetadataUpdateV6) != 0)
                            m_ServiceTraceFlags |= SPIEnums.LogDetailLevels.Metadata | SPIEnums.LogDetailLevels.MetadataUpdateV6;
                        else
                            m_ServiceTraceFlags = m_ServiceTraceFlags & ~(SPIEnums.LogDetailLevels.Metadata | SPIEnums.LogDetailLevels.MetadataUpdateV6);

                        Request.LogDetailLevel |= m_ServiceTraceFlags;
                    }
                    else if (Request.RequestType == RequestTrace.RequestTypes.TraceStop)
                    {
                        if (cSPI.cSPILog.LogIsActive)
                            m_ServiceTraceFlags = m_ServiceTraceFlags & ~SPIEnums.LogDetailLevels.ChangeFilesUsingReplicaHandle;
                    }


                    switch (Request.RequestType)
                    {
                        case RequestTrace.RequestTypes.TraceStart:

                            // Set log options based upon received parameters
                            cSPI.cSPILog.StartFileNameWithDate = false;
                            cSPI.cSPILog.LogFileNamePrefix = LogFileNamePrefix;
                            TraceSetNewTracePath(Request.TraceFolder);
                            cSPI.cSPILog.Title = Request.TraceTitle;
                            cSPI.cSPILog.DetailLevel = (Int32)Request.LogDetailLevel;

                            // Start trace
                            cSPI.cSPILog.LogStart(true, true, 0);

                            // Enable mem stats
                            if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.TraceMemory) != 0 ||
                                (m_ServiceTraceFlags & SPIEnums.LogDetailLevels.TraceMemory) != 0)
                            {
                                cSPI.cSPILog.MemoryStatsStart();
                            }

                            // Log command origin
                            if ((Request.RequestorUserId ?? string.Empty).Length > 0)
                                cSPI.cSPILog.InsertMsg(String.Format("Trace Start received from '{0}' on {1}. Journal Version={2}", Request.RequestorUserId, Request.RequestorMachine, SPIBaseSource.SPI_AssemblyFileVersion()), true, true);


                            // Possibly start the driver trace
                            if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.TraceDriver) != 0)
                                LockManager.LockManagerInstance.StartDriverTraceForJob(null);

                            break;

                        case RequestTrace.RequestTypes.TraceStartWrap:

                            // Set log options based upon received parameters
                            cSPI.cSPILog.Title = Request.TraceTitle;
                            cSPI.cSPILog.DetailLevel = (Int32)Request.LogDetailLevel;

                            // Start trace
                            cSPI.cSPILog.LogStart(true, true, 1000);

                            // Enable mem stats
                            if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.TraceMemory) != 0 ||
                                (m_ServiceTraceFlags & SPIEnums.LogDetailLevels.TraceMemory) != 0)
                            {
                                cSPI.cSPILog.MemoryStatsStart();
                            }

                            // Log command origin
                            if ((Request.RequestorUserId ?? string.Empty).Length > 0)
                                cSPI.cSPILog.InsertMsg(String.Format("Trace Start Wrap received from '{0}' on {1}. ", Request.RequestorUserId, Request.RequestorMachine), true, true);

                            break;

                        case RequestTrace.RequestTypes.TraceStop:

                            // Log command origin
                            if ((Request.RequestorUserId ?? string.Empty).Length > 0)
                                cSPI.cSPILog.InsertMsg(String.Format("Trace Stop received from '{0}' on {1}. ", Request.RequestorUserId, Request.RequestorMachine), true, true);


                            // Stop trace for all jobs (and deal with handles and closing driver trace)
                            // If it is known that driver was tracing beforehand (which is the usual case),
                            //  then always stop driver.
                            if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.TraceDriver) != 0)
                                LockManager.LockManagerInstance.StopDriverTraceForJob(Guid.Empty);


                            // Stop Trace
                            cSPI.cSPILog.LogStop();
                            cSPI.cSPILog.MemoryStatsStop();

                            // To prevent Orphan task
                            if ((cSPI.LogTaskId ?? string.Empty).Length > 0)
                                cSPI.LogTaskIdClose();

                            break;

                        case RequestTrace.RequestTypes.TraceSplit:

                            // Log command origin
                            if ((Request.RequestorUserId ?? string.Empty).Length > 0)
                                cSPI.cSPILog.InsertMsg(String.Format("Trace Split received from '{0}' on {1}. ", Request.RequestorUserId, Request.RequestorMachine), true, true);


                            // Stop the trace log
                            Boolean LogWasStarted = cSPI.cSPILog.LogIsOpen();
                            if (LogWasStarted)
                                cSPI.cSPILog.LogStop();


                            // Adjust file name
                            TraceSetNewTracePath(Request.TraceFolder);


                            if ((Request.TraceTitle ?? string.Empty).Length > 0)
                                cSPI.cSPILog.Title = Request.TraceTitle;


                            // Restart trace stuff
                            cSPI.cSPILog.DetailLevel = (Int32)Request.LogDetailLevel;


                            // Enable mem stats
                            if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.TraceMemory) != 0 ||
                                (m_ServiceTraceFlags & SPIEnums.LogDetailLevels.TraceMemory) != 0)
                            {
                                cSPI.cSPILog.MemoryStatsStart();
                            }


                            // Restart trace log
                            if (LogWasStarted)
                            {
                                cSPI.cSPILog.LogStart(true, true, 0);

                                // Log command origin
                                if ((Request.RequestorUserId ?? string.Empty).Length > 0)
                                    cSPI.cSPILog.InsertMsg(String.Format("Trace Split received from '{0}' on {1}. ", Request.RequestorUserId, Request.RequestorMachine), true, true);
                            }

                            break;

                        case RequestTrace.RequestTypes.TraceDumpWrap:
                        case RequestTrace.RequestTypes.TraceDumpWrapAndContinue:

                            // Adjust file name
                            TraceSetNewTracePath(Request.TraceFolder);


                            // The code in LogDump will open and close trace file so that
                            //  the service does not leave it open if people forget to stop trace.
                            cSPI.cSPILog.DumpWrapTrace(Request.RequestType == RequestTrace.RequestTypes.TraceDumpWrapAndContinue);
                            break;

                        // A client's request on connecting names only who sends it (logged above); it carries no trace action.
                        case RequestTrace.RequestTypes.FromHubService:
                        case RequestTrace.RequestTypes.FromAgent:
                        case RequestTrace.RequestTypes.FromProgram:
                            break;

                        default:
                            throw new ApplicationException("Unrecognized Request Type=" + ((Int32)Request.RequestType).ToString());
                    }
                }

                return null;
            }
            catch (Exception taskEx)
            {
                // Trace Exception.
                SPIBaseSource.SPI_AssertErrAttach(taskEx);
                MELRADEXExceptionData serviceException = new MELRADEXExceptionData(taskEx);
                serviceException.Message = "Trace request failed. " +
                    Environment.NewLine +
                    serviceException.ToString();

                return serviceException;
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }

        }

        private void TraceSetNewTracePath(String TraceFolder)
        {
            cSPI.cSPILog.StartFileNameWithDate = false;

            if (!String.IsNullOrEmpty(TraceFolder))
            {
                // SPIE-23814
                if (cSPI.cSPILog.LogFolder.TrimEnd(new Char[] { '\\' }).ToUpperInvariant() != TraceFolder.TrimEnd(new Char[] { '\\' }).ToUpperInvariant())
                {
                    // Stop existing trace
                    cSPI.cSPILog.LogStop();
                }
            }


            if (!cSPI.cSPILog.LogIsOpen())
            {
                if (!String.IsNullOrEmpty(TraceFolder))
                {
                    // Trace transition from hub tool where the folder can be specific per service and per session.
                    cSPI.cSPILog.LogFolder = TraceFolder;
                }
            }
        }

        internal void QueueJobDispose(Job Job)
        {
            Int32 EnterId = 0;

            try
            {
                // Trace execution with timer
                EnterId = cSPI.SPIEnter(ModuleName + ".QueueJobDispose", SPIBase.EnterExitTraceLevels.VBMethod);


                using (SPIReaderWriterWait lock1 = SPIReaderWriterWait.CreateWriteLock(m_LockJobs))
                {
                    if (m_Jobs.ContainsKey(Job.JobKey))
                    {
                        // Queue job to be disposed
                        if (!m_JobsToDispose.Contains(Job))
                            m_JobsToDispose.Enqueue(Job);
                    }
                }
            }
            catch (Exception taskEx)
            {
                // Trace Exception.
                SPIBaseSource.SPI_AssertErrAttach(taskEx);
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
        }

        public String ExchangeLockListsWithReply(LockList LockList)
        {
            ExchangeLockLists(LockList);

            return null;
        }

        public void ExchangeLockLists(LockList JobLockList)
        {
            cSPI.RunAsTask<Boolean>(() =>
            { ProcessExchangeLockLists(JobLockList); return true; });
        }

        private void ProcessExchangeLockLists(LockList JobLockList)
        {
            Int32 EnterId = 0;

            try
            {
                // Set worker thread to log to started service
                cSPI.LogTaskId = ServiceLogTaskId;

                // Trace execution with timer
                EnterId = cSPI.SPIEnter(ModuleName + ".ProcessExchangeLockLists", SPIBase.EnterExitTraceLevels.VBMethod);


                // Handle exception caused by an interrupting update to this service.
                if (JobLockList == null)
                {
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg("Missing JobLockList, request ignored.", true, true);
                    return;
                }

                // Verify mandatory fields in the request object
                if (JobLockList.JobKey == Guid.Empty)
                {
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg("Missing JobId, request ignored.", true, true);
                    return;
                }


                // Find the job and verify it's currently active
                Job clsJob = null;

                using (SPIReaderWriterWait lock1 = SPIReaderWriterWait.CreateWriteLock(m_LockJobs))
                {
                    if (!m_Jobs.TryGetValue(JobLockList.JobKey, out clsJob))
                    {
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(String.Format("Ignoring request because job was not found. JobKey={0}", JobLockList.JobKey), true, true);

                        return;
                    }
                }

                if (clsJob.Terminate)
                {
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(String.Format("Ignoring request because job is terminating. JobKey={0}", clsJob.JobKey), true, true);

                    return;
                }


                // Hand off to job and return response back to calling process
                lock (clsJob)
                {
                    ProcessLockListForJob(clsJob, JobLockList);
                }

                return;
            }
            catch (Exception taskEx)
            {
                cSPI.LogTaskId = ServiceLogTaskId;

                // Trace Exception.
                SPIBaseSource.SPI_AssertErrAttach(taskEx);
            }
            finally
            {
                cSPI.LogTaskId = ServiceLogTaskId;
                cSPI.SPIExit(EnterId);
            }
        }

        public JrnlServiceStatus GetServiceStatus(Guid JobId, Int32 ProgramType, String RequestorMachine, String ClientVersionString, Int32 ClientFlags)
        {
            OperationContext Context = OperationContext.Current;
            
            return cSPI.RunAsTask<JrnlServiceStatus>(() =>
            { return ProcessGetServiceStatus(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags, Context); });
        }

        private JrnlServiceStatus ProcessGetServiceStatus(Guid JobId, Int32 ProgramType, String RequestorMachine, String ClientVersionString, Int32 ClientFlags, OperationContext Context)
        {
            // If there are issues with getting the monitoring status object to the calling
            // process, we need a unique exception to the SCM issue.

            Int32 EnterId = 0;

            Boolean NewCallbackSaved = false;

            JrnlServiceStatus RetVal = new JrnlServiceStatus();

            try
            {
                // Set worker thread to log to service log
                cSPI.LogTaskId = ServiceLogTaskId;

                // Trace execution with timer
                EnterId = cSPI.SPIEnter(ModuleName + ".ProcessGetServiceStatus", SPIBase.EnterExitTraceLevels.VBMethod);


                // Populate members for ClassSize calculation.
                RetVal.CurrentUTCTime = DateTime.UtcNow;
                RetVal.DBDateZero = SPIBase.DBDateZero;
                RetVal.ServiceStartTime = m_ServiceStartTime;
                RetVal.ServiceVersionString = SPIBaseSource.SPI_AssemblyFileVersion();
                RetVal.ServiceVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileMajorPart;
                RetVal.ServiceRelease = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileMinorPart;
                RetVal.TimeZoneUtcOffset = Convert.ToInt32(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);


                // This will initiate the journal client to back off volume handles if
                // they are not using the latest interface.
                if (String.IsNullOrEmpty(ClientVersionString))
                {
                    String machineName = MachineName.LocalMachine.ComputerNameUpper;
                    if (Context != null)
                        machineName = (MELRADEXMsgHeader<String>.ValueFromHeaders(Context.IncomingMessageHeaders, "SourceMachine") ?? "").ToUpperInvariant();
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(String.Format("ClientVersionString is missing. ClientMustUpgrade. SourceMachine={0}", machineName), true, true);

                    RetVal.Flags |= JrnlServiceStatus.JrnlStatus_Flags.ClientMustUpgrade;
                    return RetVal;
                }


                // Validate value and check version
                if (ClientVersionString.Split('.').Length != 4)
                {
                    RetVal.Flags |= JrnlServiceStatus.JrnlStatus_Flags.ClientMustUpgrade;
                    return RetVal;
                }

                // Check minimum version
                Byte[] ServerBytes = cSPI.ParseVersionString(ClientVersionString);
                Int32 ServerVersion = cSPI.BytesToInt(ServerBytes);
                Int32 MinVersion = cSPI.BytesToInt(new Byte[] { 8, 0, 1, 1 });
                if (ServerVersion < MinVersion)
                {
                    RetVal.Flags |= JrnlServiceStatus.JrnlStatus_Flags.ClientMustUpgrade;
                    return RetVal;
                }


                // Save the operation context for the 3rd party client to complete callback connection.
                if (Context != null)
                {
                    // Verify that the callback channel is open
                    ISPIFileJrnlCallback ClientChannel = null;
                    try
                    {
                        ClientChannel = Context.GetCallbackChannel<ISPIFileJrnlCallback>();
                    }
                    catch (Exception) { }

                    if (ClientChannel != null)
                    {
                        // Add new journal client
                        lock (m_JrnlOpContexts)
                        {
                            // Retrieve existing value.
                            OperationContext existingContext = null;
                            if (m_JrnlOpContexts.TryGetValue(RequestorMachine.ToUpperInvariant(), out existingContext))
                            {
                                // If Operation Context was for another logical connection, remove it, otherwise verify channel is open
                                if (existingContext.SessionId != Context.SessionId)
                                {
                                    if (cSPI.cSPILog.LogIsActive)
                                        cSPI.cSPILog.InsertMsg("OperationContext changed and old value is being removed.", true, true);

                                    existingContext = null;
                                    m_JrnlOpContexts.Remove(RequestorMachine.ToUpperInvariant());
                                }
                                else
                                {
                                    ICommunicationObject ob = (ICommunicationObject)ClientChannel;
                                    if (ob.State != CommunicationState.Opened & ob.State != CommunicationState.Opening)
                                    {
                                        if (cSPI.cSPILog.LogIsActive)
                                            cSPI.cSPILog.InsertMsg("Callback is not open and is being removed.", true, true);

                                        existingContext = null;
                                        m_JrnlOpContexts.Remove(RequestorMachine.ToUpperInvariant());
                                    }
                                }
                            }


                            // Add the new one
                            if (existingContext == null)
                            {
                                m_JrnlOpContexts.Add(RequestorMachine.ToUpperInvariant(), Context);

                                // Set flag for service set tracking
                                NewCallbackSaved = true;
                            }
                        }


                        // Let the service know that there's a new callback channel
                        if (NewCallbackSaved)
                        {
                            ComServiceItem clsServiceListing = this.ServiceSet.FindOrCreateServiceItem(RequestorMachine, "", MFTEnums.AgentConfig_Flags.NoJrnlConnect);
                            this.ServiceSet.AgentConnectionEstablished(clsServiceListing);
                        }
                    }
                }


                // Save callback channel in case job requests are being processed.
                using (SPIReaderWriterWait lock1 = SPIReaderWriterWait.CreateReadLock(m_LockJobs))
                {
                    Job clsJob = null;
                    if (m_Jobs.TryGetValue(JobId, out clsJob))
                        clsJob.SaveCallbackConnection(RequestorMachine, Context);
                }


                // Fill in structure
                if ((ClientFlags & (Int32)JrnlServiceStatus.JrnlStatus_Flags.ReturnListOfHandles) != 0)
                {
                    // Track how much space is remaining in the return structure
                    Int32 MaxBufferSize = m_clsSPIComConfig.DefaultMaxBuffSize - 2000;

                    // Fill in collection of volumes.
                    using (SPIMutexWait lock1 = new SPIMutexWait(m_LockJrnlVolumes))
                    {
                        if (m_Volumes.Count > 0)
                        {
                            RetVal.Volumes = new List<JrnlVolumeStatistics>();
                            foreach (Volume clsVolume in m_Volumes.Values)
                            {
                                // Get stats
                                JrnlVolumeStatistics objVolStats = clsVolume.GetStatistics();

                                // Decide if stat should be returned, otherwise done
                                MaxBufferSize -= objVolStats.ClassSize;
                                if (MaxBufferSize <= 0)
                                    break;

                                RetVal.Volumes.Add(objVolStats);
                            }
                        }
                    }


                    // Fill in collection of jobs.
                    using (SPIReaderWriterWait lock1 = SPIReaderWriterWait.CreateReadLock(m_LockJobs))
                    {
                        if (m_Jobs.Count > 0)
                        {
                            RetVal.Jobs = new List<JrnlJobStatistics>();
                            foreach (Job clsJob in m_Jobs.Values)
                            {
                                // Get stats
                                JrnlJobStatistics objJobStats = clsJob.GetStatistics();

                                // Decide if stat should be returned, otherwise done
                                MaxBufferSize -= objJobStats.ClassSize;
                                if (MaxBufferSize <= 0)
                                    break;

                                RetVal.Jobs.Add(objJobStats);
                            }
                        }
                    }


                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(String.Format("BufferSizeAvailable={0:n0}, ClassSize={1:n0}, MaxBuffSize={2:n0} ", MaxBufferSize, RetVal.ClassSize, m_clsSPIComConfig.DefaultMaxBuffSize), true, true);
                }


                // Return monitoring object
                return RetVal;
            }
            catch (Exception taskEx)
            {
                // Trace Exception.
                SPIBaseSource.SPI_AssertErrAttach(taskEx);

                // Since this is the monitoring process, we want to capture the exception
                // in the monitoring object.
                return RetVal;
            }
            finally
            {
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(String.Format("Request: ProgramType={0}, RequestorMachine={1}, JobId={2}, ClientFlags={3}, NewCallbackSaved={4}",
                        ((SPIBase.SPIProgramIds)ProgramType).ToString(), RequestorMachine, JobId.ToString(), ((JrnlServiceStatus.JrnlStatus_Flags)ClientFlags).ToString(), NewCallbackSaved) +
                        Environment.NewLine + "Response: " + RetVal.ToString(), true, true);
                cSPI.SPIExit(EnterId);
            }
        }

        internal void PassLockExceptionToJobs(SPIException MELRADEXEx)
        {
            using (SPIReaderWriterWait lock1 = SPIReaderWriterWait.CreateWriteLock(m_LockJobs))
            {
                foreach (Job clsJob in m_Jobs.Values)
                {
                    clsJob.LockException = MELRADEXEx;
                }
            }
        }

        public OperationContext GetJrnlOperationContext(String MachineName)
        {
            // Only return value if callback channel is still open
            OperationContext retVal = null;
            retVal = null;

            try
            {
                lock (m_JrnlOpContexts)
                {
                    // Get value
                    m_JrnlOpContexts.TryGetValue(MachineName.ToUpperInvariant(), out retVal);

                    // If value exists, verify that the callback channel is still open
                    if (retVal != null)
                    {
                        ICommunicationObject ob = (ICommunicationObject)retVal.GetCallbackChannel<ISPIFileJrnlCallback>();

                        if (ob.State != CommunicationState.Opening && ob.State != CommunicationState.Opened)
                        {
                            if (cSPI.cSPILog.LogIsActive)
                                cSPI.cSPILog.InsertMsg("Callback is not open and is being removed.", true, true);

                            m_JrnlOpContexts.Remove(MachineName.ToUpperInvariant());
                            retVal = null;
                        }
                    }
                }
            }
            catch (Exception taskEx)
            {
                // Trace Exception.
                SPIBaseSource.SPI_AssertErrAttach(taskEx);
            }

            return retVal;
        }

        public Boolean MonitorEvents(ResponseMonitorEvents ResponseMon)
        {
            return MELRADEXJrnlBus.MonitorEvents(ResponseMon);
        }

        public void QueryJournal(ResponseQueryJournal ResponseQuery)
        {
            cSPI.StartNewTask(new Action(() => { MELRADEXJrnlBus.QueryMonitor(ResponseQuery); }), TaskCreationOptions.None);
        }

        public String QueryJournalWithReply(ResponseQueryJournal ResponseQuery)
        {
            throw new NotSupportedException();
        }

        public void Response(ResponseToRequest ResponseReq)
        {
            cSPI.StartNewTask(new Action(() => { MELRADEXJrnlBus.Response(ResponseReq); }), TaskCreationOptions.None);
        }

        public String ResponseWithReply(ResponseToRequest ResponseReq)
        {
            throw new NotSupportedException();
        }

        public void LockList(LockList LockList)
        {
            cSPI.StartNewTask(new Action(() => { MELRADEXJrnlBus.LockList(LockList); }), TaskCreationOptions.None);
        }

        public String LockListWithReply(LockList LockList)
        {
            throw new NotSupportedException();
        }

        public void SendMELRADEXSerialized(MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotSupportedException();
        }

        public MELRADEXExceptionData SendMELRADEXSerializedWithReply(MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotSupportedException();
        }

        private void SetLogTaskIdFromJobDisplayId(ref String JobDisplayId, String RequesterComputerName)
        {
            if (!JobDisplayId.StartsWith("MFT") && !JobDisplayId.StartsWith("J"))
                JobDisplayId = "J" + JobDisplayId;
            cSPI.LogTaskId = JobDisplayId;
        }

        private void ProcessLockListForJob(Job clsJob, LockList JobLockList)
        {
            // Save so that we can restore task id value in case exception is raised we call task id will no longer be valid
            String TaskId = cSPI.LogTaskId;

            Int32 EnterId = 0;
            try
            {
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(String.Format("Tracing ProcessLockListForJob in {0}", clsJob.JobDisplayId), true, true);

                cSPI.LogTaskId = clsJob.JobDisplayId;

                // Trace execution with timer
                EnterId = cSPI.SPIEnter(ModuleName + ".ProcessLockListForJob", SPIBase.EnterExitTraceLevels.VBMethod);


                // Save client version
                if (JobLockList.ClientVersion != 0)
                    clsJob.ClientVersion = JobLockList.ClientVersion;


                // Restart block number if 'zero' is received
                if (JobLockList.BlockNumber == 0)
                    clsJob.ExpectedLockListBlockNumber = 0;


                if (JobLockList.BlockNumber == clsJob.ExpectedLockListBlockNumber)
                {
                    // Process message we are waiting for
                    LockManager.LockManagerInstance.ProcessLockListFromJob(JobLockList, clsJob);


                    // Increment expected value
                    clsJob.ExpectedLockListBlockNumber = clsJob.ExpectedLockListBlockNumber + 1;
                }
                else
                {
                    // Instantiate the list first.
                    if (clsJob.LockListQueue == null)
                        clsJob.LockListQueue = new SortedList<Int64, LockList>();

                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(String.Format("LockList out of sequence. Expecting BlockNumber={0:n0}", clsJob.ExpectedLockListBlockNumber) +
                            Environment.NewLine + JobLockList.ToString(), true, true);


                    // Save for later
                    if (clsJob.LockListQueue.ContainsKey(JobLockList.BlockNumber))
                    {
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg("The block received is a duplicate and will be discarded.", true, true);

                        // Discard; duplicate blocks cause problems...
                    }
                    else
                    {
                        clsJob.LockListQueue.Add(JobLockList.BlockNumber, JobLockList);
                    }
                }


                // Process available values from the queue
                if (clsJob.LockListQueue != null)
                {
                    while (clsJob.LockListQueue.Count > 0 &&
                          ((clsJob.LockListQueue.Keys.ElementAtOrDefault(0))) == clsJob.ExpectedLockListBlockNumber)
                    {
                        LockManager.LockManagerInstance.ProcessLockListFromJob(clsJob.LockListQueue.Values.ElementAtOrDefault(0), clsJob);

                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(String.Format("LockList queued from saved 'out of sequence' BlockNumber={0:n0}", clsJob.ExpectedLockListBlockNumber) +
                               Environment.NewLine + clsJob.LockListQueue.Values.ElementAtOrDefault(0).ToString(), true, true);
                            cSPI.cSPILog.DumpWrapTrace(false);
                        }

                        clsJob.LockListQueue.Remove(clsJob.ExpectedLockListBlockNumber);
                        clsJob.ExpectedLockListBlockNumber = clsJob.ExpectedLockListBlockNumber + 1;
                    }

                    // Safety net in case we never get the expected value.
                    // This could happen if we called for blocks to be resent because
                    // the window expired, the lock manager cancelled the read request,
                    // then when it tries to read the next block, the journal generates
                    // new messages.  This time the desired message will also be sent
                    // and we will have a duplicate.
                    if (clsJob.LockListQueue.Count > 10)
                    {
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg("Too many LockList blocks out of sequence. Processing all queued LockList items. ", true, true);

                        for (Int32 i = 0; i < clsJob.LockListQueue.Count; i++)
                        {
                            LockManager.LockManagerInstance.ProcessLockListFromJob(clsJob.LockListQueue.Values.ElementAtOrDefault(i), clsJob);
                        }

                        clsJob.LockListQueue.Clear();
                        clsJob.ExpectedLockListBlockNumber = JobLockList.BlockNumber + 1;
                    }
                }

                return;
            }
            catch (Exception taskEx)
            {
                // Trace Exception.
                SPIBaseSource.SPI_AssertErrAttach(taskEx);

                // Must be put back for future exceptions to get the proper log task id.
                cSPI.LogTaskId = TaskId;
                throw;
            }
            finally
            {
                cSPI.SPIExit(EnterId);

                // Must be put back for future exceptions to get the proper log task id.
                cSPI.LogTaskId = TaskId;
            }
        }
    }
}
