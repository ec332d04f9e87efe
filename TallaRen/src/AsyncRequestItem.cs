/*
 * Keeps a process-wide registry of outstanding asynchronous requests, keyed by Guid, and the
 * static scans that watch and fail them. The constructor adds each new item to the shared
 * dictionary under s_LockLists, and Dispose removes it again. Every static method takes the same
 * lock while it reads or changes entries. The abort paths and FindRequest mark a request failed by
 * assigning Ex, and the abort paths also set CompletionEvent. UpdateProgress and
 * DeltaProgressUpdated record activity from incoming status messages. CheckCopyProgress compares
 * that activity with a saved snapshot on each call and assigns Ex once a request has gone quiet
 * for longer than its timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LandaRia;
using SPIStdBaseWLib;
using BraleLix;
using JalmeDor;
using System.Threading;
using System.Xml.Linq;

namespace TallaRen
{
    /// <summary>
    /// One pending request to a remote service, registered in s_Requests from construction until
    /// Dispose, which also decides whether the completion event is disposed or handed to the
    /// connector set.
    /// </summary>
    class AsyncRequestItem : IDisposable
    {

        /// <summary>
        /// Registry key, the same Guid as the RequestId passed to the constructor.
        /// </summary>
        private Guid _Key;
        public enum ServiceTypes
        {
            FileIOService = 1,
            SPIFileJrnl = 2,
            SPIStatus = 3,
            SPIHub = 4,
            TestConnection = 5
        }
        private BraleLix.SPIConnector _Connector;
        private AsyncRequestItem.ServiceTypes _ServiceType;
        /// <summary>
        /// Compared by reference in AbortActiveRequests and FindRequest to pick out the requests
        /// that belong to one communicator.
        /// </summary>
        private readonly SPICommunicatorWCF m_Communicator;
        /// <summary>
        /// Receives the completion event in Dispose when CanDisposeEvent is false.
        /// </summary>
        private readonly MELRADEXConnectorSet m_ConnectorSet;

        /// <summary>
        /// Shared by all instances; every read or write of it in this class happens inside lock
        /// (s_LockLists).
        /// </summary>
        private static Dictionary<Guid, AsyncRequestItem> s_Requests = new Dictionary<Guid, AsyncRequestItem>();
        /// <summary>
        /// Internal, so code outside this class can also lock it to coordinate with the registry.
        /// </summary>
        internal static object s_LockLists = new object();
        /// <summary>
        /// Request either completed, failed or timed out
        /// </summary>
        internal System.Threading.ManualResetEvent CompletionEvent { get; set; } = new ManualResetEvent(false);
        /// <summary>
        /// Set false if the request has been abnormally terminated 
        /// </summary>
        internal bool CanDisposeEvent { get; set; }

        /// <summary>
        /// Removes the entry and returns it, or returns null when the key is not registered.
        /// Logging happens inside the lock, so req is known to be non-null there.
        /// </summary>
        private static AsyncRequestItem DequeueRequest(Guid Key)
        {
            AsyncRequestItem req = null;

            lock (s_LockLists)
            {
                req = null;
                if (s_Requests.TryGetValue(Key, out req))
                {
                    s_Requests.Remove(Key);

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                            "AsyncRequestItem.DequeueRequest ServiceType={0}, Key={1}, ComServiceItem={2}",
                            req.ServiceType.ToString(), Key, req.Connector.DisplayTraceName), true);
                    }
                }
            }
            return req;
        }
        /// <summary>
        /// Looks up an entry without removing it; returns null for an unknown key.
        /// </summary>
        internal static AsyncRequestItem FindByKey(Guid Key)
        {
            AsyncRequestItem req = null;

            lock (s_LockLists)
            {
                req = null;

                s_Requests.TryGetValue(Key, out req);
            }
            return req;
        }
        /// <summary>
        /// Fails every live request on the given communicator. A live request has no Ex yet and its
        /// event is not signalled. Each one gets a connection error in Ex and its event is set.
        /// </summary>
        internal static void AbortActiveRequests(SPICommunicatorWCF Communicator)
        {
            int iCtr = 0;

            try
            {
                iCtr = SPIBaseSource.cSPI.SPIEnter("AsyncRequestItem.AbortActiveRequests",
                    SPIBase.EnterExitTraceLevels.Enter);

                lock (s_LockLists)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                            "{0:n0} requests waiting for a response from all agents", s_Requests.Count), true);
                    }

                    //
                    // Look for any WCF requests to the specified Hub...
                    // 
                    foreach (var pair in s_Requests)
                    {
                        AsyncRequestItem reqItem = pair.Value;

                        // WaitOne(0) tests the signalled state without blocking, so requests that
                        // already completed or already failed keep their original outcome.
                        if ((reqItem.m_Communicator == Communicator &&
                            reqItem.Ex == null &&
                            !reqItem.CompletionEvent.WaitOne(0)))
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                                                "Terminating active request on {0}, Service={1}, Key={2}",
                                                Communicator.ComputerName, reqItem.ServiceType, pair.Key), true);
                            }
                            
                            //
                            // Notify the main thread that the request has been cancelled...
                            //
                            reqItem.Ex = new SPIException(SPIBaseSource.cSPI,
                                SPIBase.EventSeverity.Err,
                                SPIBase.EventCategory.ConnectCallback,
                                string.Format("{0} is not connected to the Communications Agent on '{1}'. ",
                                    MachineName.LocalMachine.ComputerName, Communicator.ComputerName));

                            //
                            // Look for a file task request that hasn't been answered yet...If we
                            // don't swag this now, the thread-level try/catch can't do it...
                            //
                            if (reqItem.FileTaskRequest != null)
                            {
                                // The file task keeps any error it already holds; only an empty ex
                                // is filled with the abort error.
                                if (reqItem.FileTaskRequest.ex == null)
                                {
                                    reqItem.FileTaskRequest.ex = reqItem.Ex;
                                }

                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(
                                        "Terminating: " + reqItem.FileTaskRequest.ToString(), true);
                            }

                            // Ex is assigned before the event is set, so anything that observes
                            // the signalled event finds the error already in place.
                            reqItem.CompletionEvent.Set();
                        }
                    }
                }
            }
            catch (Exception xcp)
            {
                // Errors raised during the scan are attached and rethrown. The finally block pairs
                // SPIExit with the SPIEnter above even when the call fails.
                SPIBaseSource.SPI_AssertErrAttach(xcp);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iCtr);
            }
        }
        /// <summary>
        /// Same pattern as AbortActiveRequests, but it matches on FileTaskRequest.JobId and uses
        /// Warning severity. Requests without a FileTaskRequest are never touched.
        /// </summary>
        internal static void AbortJobRequests(Guid JobId)
        {
            int iCtr = 0;

            try
            {
                iCtr = SPIBaseSource.cSPI.SPIEnter("ASyncRequestItem.AbortJobRequests",
                    SPIBase.EnterExitTraceLevels.Enter);

                lock (s_LockLists)
                {
                    foreach (AsyncRequestItem reqItem in s_Requests.Values)
                    {
                        if (reqItem.FileTaskRequest != null)
                        {
                            FileTaskRequest req = reqItem.FileTaskRequest;

                            if ((req.JobId == JobId &&
                                reqItem.Ex == null &&
                                !reqItem.CompletionEvent.WaitOne(0) && reqItem.Ex == null))
                            {
                                // This message is written without checking LogIsActive, unlike the
                                // other log calls in this class.
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(
                                    string.Format("AbortJobRequests terminating active RequestId={0} on {1}",
                                        req.RequestId, req.ComServerName), true);

                                reqItem.Ex = new SPIException(SPIBaseSource.cSPI,
                                    SPIBase.EventSeverity.Warning,
                                    SPIBase.EventCategory.JobManagement,
                                    string.Format("Request to {0} terminated due to job cancel. ",
                                        req.ComServerName));
                                reqItem.CompletionEvent.Set();
                            }
                        }
                    }
                }
            }
            catch (Exception xcp)
            {
                SPIBaseSource.SPI_AssertErrAttach(xcp);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iCtr);
            }
        }

        /// <summary>
        /// Can be useful to check if file copy is in progress if the connection is getting severed
        /// </summary>
        /// <param name="Connector"></param>
        /// <returns>true is a file copy request is outstanding</returns>
        internal static bool AnyCopyRequests(BraleLix.SPIConnector Connector)
        {
            // Returns true at the first live file request that copies and is not GetVersion, whose
            // source path's server name (uppercased) equals the connector's uppercased computer
            // name. Returns false when nothing matches or the registry is empty.
            lock (s_LockLists)
            {
                foreach (AsyncRequestItem item in s_Requests.Values)
                {
                    if (item.FileTaskRequest != null && item.Ex == null)
                    {
                        FileTaskRequest req = item.FileTaskRequest;

                        if (req.FileAction != FileTaskRequest.ActionRequests.GetVersion &&
                            req.IsCopyAction)
                        {
                            // The source index must be non-negative and both the array and its
                            // entry non-null before the server name is read.
                            if (req.ActionPaths != null && req.SourcePathIdx >= 0 &&
                                req.ActionPaths[req.SourcePathIdx] != null &&
                                req.ActionPaths[req.SourcePathIdx].ComServerNameUpper == Connector.ComputerNameUpper)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// DBDateZero marks "not yet recorded"; CheckCopyProgress stamps LastFileCopyTestTime on
        /// the first stalled check and ignores LastSQLActionActivityCheck while it still holds this
        /// value.
        /// </summary>
        internal DateTime LastSQLActionActivityCheck = SPIBase.DBDateZero;
        internal DateTime PriorSQLActionActivityCheck = SPIBase.DBDateZero;
        internal DateTime LastFileCopyTestTime = SPIBase.DBDateZero;

        /// <summary>
        /// Counts live file requests on this connector, compared by reference, that are neither
        /// copy actions nor ListPathAndSQLText.
        /// </summary>
        internal static int NumQueuedNonCopyRequests(BraleLix.SPIConnector Connector)
        {
            int count = 0;

            lock (s_LockLists)
            {
                foreach (AsyncRequestItem item in s_Requests.Values)
                {
                    if (item.Connector == Connector && item.FileTaskRequest != null && item.Ex == null
                        && !item.FileTaskRequest.IsCopyAction &&
                        item.FileTaskRequest.FileAction != FileTaskRequest.ActionRequests.ListPathAndSQLText)
                    {
                        count++;
                    }
                }
            }
            return count;
        }
        /// <summary>
        /// Stall watchdog meant to be called repeatedly. Each call compares the latest progress
        /// with the snapshot saved by the previous call that saw progress.
        /// </summary>
        internal static void CheckCopyProgress(BraleLix.SPIConnector Connector)
        {
            lock (s_LockLists)
            {
                foreach (AsyncRequestItem item in s_Requests.Values)
                {
                    // A negative byte count (UpdateProgress stores -1 on SubFileErr) and a
                    // non-null Ex both exclude the item, so a request that has timed out is not
                    // checked again.
                    if (item.LastFileCopyBytesTransmitted >= 0 &&
                        item.Connector == Connector && item.FileTaskRequest != null && item.Ex == null)
                    {
                        FileTaskRequest req = item.FileTaskRequest;

                        if (req.FileAction != FileTaskRequest.ActionRequests.GetVersion)
                        {
                            // Only copy actions and ListPathAndSQLText reach the stall test; other
                            // non-GetVersion actions are not timed here.
                            if (req.IsCopyAction || req.FileAction == FileTaskRequest.ActionRequests.ListPathAndSQLText)
                            {
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                                        "CheckCopyProgress RequestId={0}, LastFileCopyBytesTransmitted={1:n0}, " +
                                        "PriorFileCopyBytesTransmitted={2:n0}\r\n" +
                                        "LastFileCopyTestTime.ToLocalTime={3:yyyy-MM-dd HH:mm:ss}, " +
                                        "LastSQLActionActivityCheck.ToLocalTime={4:yyyy-MM-dd HH:mm:ss}, " +
                                        "PriorSQLActionActivityCheck.ToLocalTime={5:yyyy-MM-dd HH:mm:ss}",
                                        req.RequestId.ToString(), item.LastFileCopyBytesTransmitted,
                                        item.PriorFileCopyBytesTransmitted,
                                        item.LastFileCopyTestTime.ToLocalTime(),
                                        item.LastSQLActionActivityCheck.ToLocalTime(),
                                        item.PriorSQLActionActivityCheck.ToLocalTime()), true);
                                }

                                //
                                // If no status messages have been returned since the last check, 
                                // fail the copy request...unless the "SMBConfig.px4._Copy" familiy
                                // of SPs have recorded activity since the last check, which
                                // indicates that SQL Server is still working on the request...
                                //
                                if ((item.LastFileCopyBytesTransmitted <= item.PriorFileCopyBytesTransmitted) &&
                                    (!(((req.FileAction == FileTaskRequest.ActionRequests.ExecSQLText) ||
                                        (req.FileAction == FileTaskRequest.ActionRequests.ListPathAndSQLText)) &&
                                        (item.LastSQLActionActivityCheck != SPIBase.DBDateZero) &&
                                        (item.LastSQLActionActivityCheck > item.PriorSQLActionActivityCheck))))
                                {
                                    // Reached when the byte count has not grown since the snapshot
                                    // and no newer SQL activity excuses it. For example,
                                    // Prior=1,000 and Last=1,000 counts as stalled, while
                                    // Last=1,500 goes to the else branch instead.
                                    if (item.LastFileCopyTestTime == SPIBase.DBDateZero)
                                        item.LastFileCopyTestTime = DateTime.UtcNow;

                                    // The window is 15 minutes whether or not any bytes have been
                                    // recorded.
                                    int IOProgressTimeoutMinutes = 15;
                                    if (item.LastFileCopyBytesTransmitted == 0)
                                    {
                                        IOProgressTimeoutMinutes = 15;
                                    }

                                    // Example: LastFileCopyTestTime 10:00 UTC and now 10:16 gives
                                    // a message reporting 16 minutes. Only Ex is set here;
                                    // CompletionEvent is not signalled by this method.
                                    if (item.LastFileCopyTestTime.AddMinutes(IOProgressTimeoutMinutes) < DateTime.UtcNow)
                                    {
                                        item.Ex = new SPIException(SPIBaseSource.cSPI,
                                            true, null, 0,
                                            string.Format("{0} failed to report progress on a file copy operation after {1:n0} minutes. ",
                                                Connector.DisplayTraceName,
                                                (DateTime.UtcNow.Subtract(item.LastFileCopyTestTime)).TotalMinutes),
                                            SPIBase.EventSeverity.Err,
                                            SPIBase.EventCategory.FileIO);
                                        item.Ex.AppValue1 = 8;
                                    }
                                }
                                else
                                {
                                    // Progress was seen: roll the latest values into the snapshot
                                    // and restart the stall timer from now.
                                    item.PriorFileCopyBytesTransmitted = item.LastFileCopyBytesTransmitted;
                                    item.LastFileCopyTestTime = System.DateTime.UtcNow;
                                    item.PriorSQLActionActivityCheck = item.LastSQLActionActivityCheck;
                                }
                            }
                        }

                        // GetVersion (delta) requests are timed separately. Their timer is
                        // restarted by DeltaProgressUpdated, and the limit is 2 minutes, or 5 when
                        // the byte count is 0. Example: timer 10:00, bytes 0, now 10:06 means the
                        // request is failed.
                        if (req.FileAction == FileTaskRequest.ActionRequests.GetVersion)
                        {
                            if (item.LastFileCopyTestTime == SPIBase.DBDateZero)
                                item.LastFileCopyTestTime = DateTime.UtcNow;

                            int DeltaProgressTimeoutMinutes = 2;
                            if (item.LastFileCopyBytesTransmitted == 0)
                            {
                                DeltaProgressTimeoutMinutes = 5;
                            }

                            if (item.LastFileCopyTestTime.AddMinutes(DeltaProgressTimeoutMinutes) < DateTime.UtcNow)
                            {
                                item.Ex = new SPIException(SPIBaseSource.cSPI,
                                    true, null, 0,
                                    string.Format("{0} failed to report progress on a delta file copy operation after {1:n0} minutes. ",
                                        Connector.DisplayTraceName,
                                        (DateTime.UtcNow.Subtract(item.LastFileCopyTestTime)).TotalMinutes),
                                    SPIBase.EventSeverity.Err,
                                    SPIBase.EventCategory.FileIO);
                                item.Ex.AppValue1 = 8;

                                //
                                // Set LastFileCopyTestTime so this error doesn't get logged over and over
                                //
                                item.LastFileCopyTestTime = System.DateTime.UtcNow;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first live request on the communicator in dictionary enumeration order, and
        /// marks it failed with a connection error before returning. It does not set
        /// CompletionEvent. Returns null when there is no match.
        /// </summary>
        internal static AsyncRequestItem FindRequest(SPICommunicatorWCF Communicator)
        {
            AsyncRequestItem reqFound = null;

            reqFound = null;
            lock (s_LockLists)
            {
                foreach (AsyncRequestItem reqItem in s_Requests.Values)
                {
                    if (reqItem.m_Communicator == Communicator && reqItem.Ex == null)
                    {
                        reqItem.Ex = new SPIException(SPIBaseSource.cSPI,
                                SPIBase.EventSeverity.Err, SPIBase.EventCategory.ConnectCallback,
                                string.Format("{0} is not connected to the Communications Agent on '{1}'. ",
                                    MachineName.LocalMachine.ComputerName, Communicator.ComputerName));
                        return reqItem;
                    }
                }
            }
            return reqFound;
        }

        /// <summary>
        /// Null means the request is still live; most scans in this class skip any item whose Ex is
        /// already set.
        /// </summary>
        internal SPIException Ex { get; set; }

        internal MFTHubResponse HubResponse { get; set; }

        /// <summary>
        /// A non-null value is what makes a request eligible for the job-abort, copy-detection and
        /// progress scans.
        /// </summary>
        public FileTaskRequest FileTaskRequest { get; set; }

        public BrowseRequest BrowseRequest { get; set; }

        internal Guid Key
        {
            get
            {
                return _Key;
            }
        }

        internal SPIConnector Connector
        {
            get
            {
                return _Connector;
            }
        }

        internal ServiceTypes ServiceType
        {
            get
            {
                return _ServiceType;
            }
        }

        internal JalmeDor.JrnlServiceStatus JrnlServiceStatus;
        internal JalmeDor.IOServiceStatus IOServiceStatus;
        internal JalmeDor.StatusServiceStatus StatusServiceStatus;
        internal JalmeDor.FileActionStatus[] CopyProgress;

        /// <summary>
        /// Sum of bytes transmitted and copied from the latest status, or -1 after a SubFileErr.
        /// The Prior value is the snapshot taken at the last check that saw progress.
        /// </summary>
        private long LastFileCopyBytesTransmitted = 0;
        private long PriorFileCopyBytesTransmitted = 0;
        internal long LastDeltaActivityCounter = 0;
        internal long PriorDeltaActivityCounter = 0;
        internal string ConfigXML = null;

        /// <summary>
        /// Registers the item immediately, so it becomes visible to every scan before the caller
        /// finishes setting it up. Dictionary.Add throws if the RequestId is already registered.
        /// </summary>
        public AsyncRequestItem(BraleLix.SPIConnector Connector, SPICommunicatorWCF Communicator ,
            MELRADEXConnectorSet ConnectorSet ,ServiceTypes ServiceType, Guid RequestId)
        {
            _Connector = Connector;
            m_Communicator = Communicator;
            m_ConnectorSet = ConnectorSet;
            _ServiceType = ServiceType;
            _Key = RequestId;

            lock (s_LockLists)
            {
                s_Requests.Add(RequestId, this);
            }
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                    "AsyncRequestItem.New ServiceType={0}, Key={1}, Machine={2}",
                    ServiceType.ToString(), Key, Connector.DisplayTraceName), true);
            }
        }

        /// <summary>
        /// One header line, then each non-null part on its own line; for ConfigXML only the length
        /// is shown.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);

            sb.AppendFormat("AsyncRequestItem ServiceType={0}, Key={1}, CanDisposeEvent={2}, Machine={3}",
                ServiceType.ToString(), Key, CanDisposeEvent, Connector.DisplayTraceName);
            if (BrowseRequest != null)
            {
                sb.Append("\r\n");
                sb.Append(BrowseRequest.ToString());
            }
            if (CopyProgress != null)
            {
                sb.Append("\r\n");
                sb.Append(CopyProgress.ToString());
            }
            if ((this.ConfigXML ?? string.Empty).Length > 0)
            {
                sb.Append("\r\n");
                sb.AppendFormat("ConfigXML.Length={0:n0}", this.ConfigXML.Length);
            }
            if (FileTaskRequest != null)
            {
                sb.Append("\r\n");
                sb.Append(FileTaskRequest.ToString());
            }
            if (IOServiceStatus != null)
            {
                sb.Append("\r\n");
                sb.Append(IOServiceStatus.ToString());
            }
            if (JrnlServiceStatus != null)
            {
                sb.Append("\r\n");
                sb.Append(JrnlServiceStatus.ToString());
            }
            if (StatusServiceStatus != null)
            {
                sb.Append("\r\n");
                sb.Append(StatusServiceStatus.ToString());
            }
            if (Ex != null)
            {
                sb.Append("\r\n");
                sb.Append(Ex.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Matches a status message to its request by RequestId. Unknown ids, requests without a
        /// file task, GetVersion, and non-copy actions other than ListPathAndSQLText are ignored.
        /// </summary>
        internal static void UpdateProgress(FileActionStatus FileStatus)
        {
            lock (s_LockLists)
            {
                AsyncRequestItem reqItem = null;

                //
                // Match this status with its originating request...
                //
                if (!s_Requests.TryGetValue(FileStatus.RequestId, out reqItem))
                {
                    return;
                }
                if (reqItem.FileTaskRequest == null)
                {
                    return;
                }

                FileTaskRequest req = reqItem.FileTaskRequest;

                //
                // Only accumulate progress for copying action...
                //
                if ((!(req.IsCopyAction) && (req.FileAction != FileTaskRequest.ActionRequests.ListPathAndSQLText)) ||
                    req.FileAction == FileTaskRequest.ActionRequests.GetVersion)
                    return;

                //
                // Remember progress...
                // 
                reqItem.LastFileCopyBytesTransmitted = FileStatus.BytesTransmitted + FileStatus.BytesCopied;

                // Stamped on every accepted status. This lets CheckCopyProgress keep ExecSQLText
                // and ListPathAndSQLText requests alive while the byte count stays flat. Example:
                // 5,000 transmitted plus 3,000 copied stores 8,000.
                reqItem.LastSQLActionActivityCheck = System.DateTime.UtcNow;

                //
                // SubFileErr means the error came from the IOSvc's interface and 
                // not from within SQL...
                //
                if ((FileStatus.Flags & FileActionStatus.FileActionFlags.SubFileErr) != 0)
                    reqItem.LastFileCopyBytesTransmitted = -1;

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Updated copy progress for RequestId={0} to Bytes copied plus transmitted={1:n0}", reqItem.FileTaskRequest.RequestId, reqItem.LastFileCopyBytesTransmitted), true);

            }
        }

        /// <summary>
        /// Finds the live request with this RequestId on the connector. For GetVersion it restarts
        /// the delta stall timer; for any other action it stops searching without changing
        /// anything.
        /// </summary>
        internal static void DeltaProgressUpdated(BraleLix.SPIConnector Connector, Guid RequestId)
        {
            lock (s_LockLists)
            {
                foreach (AsyncRequestItem asyncRequest in s_Requests.Values)
                {
                    if (asyncRequest.Connector == Connector && asyncRequest.FileTaskRequest != null && asyncRequest.Ex == null)
                    {
                        //
                        // Find the delta request and update the progress time...
                        //
                        if (asyncRequest.FileTaskRequest.RequestId == RequestId)
                        {
                            if (asyncRequest.FileTaskRequest.FileAction != FileTaskRequest.ActionRequests.GetVersion)
                                break;

                            asyncRequest.LastFileCopyTestTime = System.DateTime.UtcNow;
                            return;
                        }
                    }
                }
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Makes later Dispose calls no-ops.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Removes the item from the registry first, so no scan can reach it afterwards. The event
        /// is disposed only when CanDisposeEvent is true (it defaults to false); otherwise it is
        /// passed to the connector set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DequeueRequest(Key);

                    if (CompletionEvent != null)
                    {
                        if (CanDisposeEvent)
                        {
                            CompletionEvent.Dispose();
                        }
                        else
                        {
                            //
                            // The request object was undisposable, so have the connectorset go out there
                            // and periodically deal with it...
                            //
                            m_ConnectorSet.OrphanManualResetEvent(CompletionEvent);
                        }
                        CompletionEvent = null;
                    }
                }

                // Cleared on every first call, whether or not disposing is true.
                HubResponse = null;
                Ex = null;
            }
            disposedValue = true;
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
