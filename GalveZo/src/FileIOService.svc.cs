using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using static SPIBaseSource;
using MELRADEXBrowseLib;
using SPIComConfigLib;
using ZalveDor;
using JalmeDor;
using MELRADEXComServiceBaseLib;
using SPIComServiceSetLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SPICryptoLib;
using TestConnection_Options = SPIStdEnumLib.MFTEnums.TestConnection_Options;
using static LandaRia.SPIBase;
using static SPIStdEnumLib.MFTEnums;
using WaitHandle = System.Threading.WaitHandle;
using MELRADEXSqlLib;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.IO.Compression;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;

namespace GalveZo
{
    public partial class FileIOService : SPIServiceBase, IFileIOService, IUdpFileIOService, IDisposable
    {
        #region Class level variables
        internal static object LockFileTaskPool = new object();
        #endregion

        #region Service control methods
        #region Test Connection
        /// <summary>
        /// Checks the local agent configuration for the destination, then starts the actual Status,
        /// Journal and File I/O tests on a long-running task and returns at once. A null return
        /// only means the tests were started. The test results reach the caller later through the
        /// CallbackConnectionStatus callback.
        /// </summary>
        private MELRADEXExceptionData ProcessTestOutboundConnection(Guid RequestId, string JobDisplayId, string DestComputerName, Guid DestConfigId, int Options, OperationContext Context)
        {
            // Test to see if we can connect to the source computer using the service configurations.
            MELRADEXExceptionData ExceptionData = null;
            int LocalLogTaskCount = 0;

            try
            {
                // Set the log task to the shared service task to be sure it separated from the normal service and query log activity
                SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                // A job display id, when one is given, replaces the shared service log task id, so
                // the test's trace lines are grouped with that job.
                if ((JobDisplayId??string.Empty).Length>0)
                    SPIBaseSource.cSPI.LogTaskId = JobDisplayId;

                // Trace all entries into major routines or threads
                LocalLogTaskCount = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessTestOutboundConnection");

                // What test we going to do?
                TestConnection_Options TypedOptions = (TestConnection_Options)Options;

                // Get the data from the MELRADEX header
                string SessionId = "";
                Guid SourceConfigId = new Guid();
                string SourceComputerName = "";
                var SourceAgent = ExtractHeaderValues(ref SourceConfigId, ref SessionId, ref SourceComputerName, Context);

                // Trace
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(
                        string.Format("SourceMachine={0}, SourceId={1}, SessionId={2}", SourceComputerName, SourceConfigId, SessionId) + Environment.NewLine +
                        string.Format("RequestId={0}, DestComputerName={1}, DestConfigId={2}, Options={3}", RequestId, DestComputerName, DestConfigId, TypedOptions));

                // Only do the configuration test if we are not testing all configs or a specific config was requested
                if ((TypedOptions & TestConnection_Options.AllConfigs) == 0 || DestConfigId != Guid.Empty)
                {
                    // Get a copy of the current agent configuration values from the database
                    var AgentConfigDS = m_ServiceSet.clsSPIComConfig.CloneConfigDataset();

                    // Look for a configuration for the requested machine
                    var DestComputerNameUpper = DestComputerName.ToUpperInvariant();
                    // The computer names are compared without regard to case. If no service
                    // configuration matches, FirstOrDefault yields Guid.Empty, which is treated as
                    // "no configuration for this machine".
                    var ThisMachineConfigIds = from s in AgentConfigDS.ServiceConfigs where s.ComputerName.ToUpperInvariant() == DestComputerNameUpper select s.ServiceConfigId;
                    var ThisMachineConfigId = ThisMachineConfigIds.FirstOrDefault();
                    if (ThisMachineConfigId == Guid.Empty)
                    {
                        ExceptionData = new MELRADEXExceptionData
                                        {
                                            ErrNumber = 1010,
                                            EventSeverity = EventSeverity.ErrorImmediate,
                                            EventCategory = EventCategory.Config,
                                            Message =
                                                string.Format("'{0}' does not have any agent configuration values for the machine '{1}'. ", MachineName.LocalMachine.ComputerName, DestComputerName)
                                        };
                        return ExceptionData;
                    }

                    // Is the configuration we need present, if it was explicitly specified?
                    if (DestConfigId != Guid.Empty)
                    {
                        // A specific DestConfigId must exist in AgentConfigs, but it is not
                        // checked against the destination machine found above.
                        var DestKey = (from c in AgentConfigDS.AgentConfigs where c.AgentConfigId == DestConfigId select c).FirstOrDefault();
                        if (DestKey == null)
                        {
                            ExceptionData = new MELRADEXExceptionData
                                            {
                                                ErrNumber = 1010,
                                                EventSeverity = EventSeverity.ErrorImmediate,
                                                EventCategory = EventCategory.Config,
                                                Message = string.Format("'{0}' does not have the specific agent configuration requested for connecting to '{1}'. ", MachineName.LocalMachine.ComputerName, DestComputerName)
                                            };
                            return ExceptionData;
                        }
                    }
                }

                // Run the status tests in a separate thread in case it takes a lot of time to connect
                SPIBaseSource.cSPI.StartNewTask(
                                () => {
                                        Guid MyRequestId = RequestId;
                                        var MyDestComputerName = DestComputerName;
                                        var MyDestConfigId = DestConfigId;
                                        TestOutboundConnection2(MyRequestId, JobDisplayId, MyDestComputerName, MyDestConfigId, TypedOptions, Context, SourceAgent);
                                      },
                                TaskCreationOptions.LongRunning);
                // Return null to indicate success
                return ExceptionData;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");

                // Build the complete exeception data structure and return it to the caller in the reply message
                ExceptionData = new MELRADEXExceptionData(ex)
                                {
                                    ErrNumber = 1010,
                                    EventSeverity = EventSeverity.ErrorImmediate,
                                    EventCategory = EventCategory.Config | EventCategory.DataAccess,
                                    Message = string.Format("Exception caught testing connection from '{0}' to '{1}'. ", MachineName.LocalMachine.ComputerName, DestComputerName) + Environment.NewLine + SPIException.SPI_ExceptionMessage(ex)
                                };
                return ExceptionData;
            }
            finally
            {
                // Restore the log task id to the task that called this routine.
                SPIBaseSource.cSPI.SPIExit(LocalLogTaskCount);
            }
        }

        /// <summary>
        /// Runs the Status, Journal and File I/O tests in that order and stops at the first
        /// failure, so a later service is never tested once an earlier one fails. Each test adds
        /// one paragraph to the message. Whatever happened, the finally block always sends one
        /// ConnectionStatus back through the callback.
        /// </summary>
        private void TestOutboundConnection2(Guid RequestId, string JobDisplayId, string DestComputerName, Guid DestConfigId, TestConnection_Options Options, OperationContext Context, ComServiceItem SourceAgent)
        {
            int LocalLogTaskCount = 0;

            // Create a reply message that we will send back to the caller
            var Status = new ConnectionStatus();
            // This generated id is always replaced by RequestId in the try block, so the reply
            // carries the caller's id. It stays only if the try block fails before that
            // assignment.
            if (Status.RequestId == Guid.Empty)
                Status.RequestId = Guid.NewGuid();

            // Create an exception object that will hold the results of this process
            var ExceptionData = new SPIException(SPIBaseSource.cSPI, null, 0, "", EventSeverity.Information, EventCategory.Communications, "");
            var ExceptionMessage = new StringBuilder(2048);

            try
            {
                // define a log task id for this operation
                SPIBaseSource.cSPI.LogTaskId = JobDisplayId;

                // Trace all entries into major routines or threads
                LocalLogTaskCount = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".TestOutboundConnection2");

                // Setup the basic connection variables
                Status.ClientMachineName = MachineName.LocalMachine.ComputerName;
                Status.ConnStatus = ConnectionStatus.ConnectionStatuses.InProcess;
                Status.DestMachineName = DestComputerName;
                Status.RequestId = RequestId;
                Status.ViaMachineName = "";

                //============================ CONFIG =============================
                // Check out the default binding - does not create a self-test binding, so the "real" self-test bindings in the full list will not be impacted by this call
                OutboundConnection RemoteEndPoint = null;
                // The destination is looked up or created with NoCallbackserver, so this test does
                // not create the self-test bindings used by the real connections.
                ComServiceItem DestService = m_ServiceSet.FindOrCreateServiceItem(DestComputerName, "", AgentConfig_Flags.NoCallbackserver);
                SPIException ResultException = null;
                // RemoteEndPoint is passed by reference and can come back null even on success. A
                // null endpoint on success is reported as a Named Pipes connection.
                DestService.StatusTestConnection(DestConfigId, ref ResultException, ref RemoteEndPoint);

                if (ResultException != null)
                {
                    // Set the base exception data
                    ExceptionData.EventSeverity = EventSeverity.ErrorImmediate;
                    
                    // Append the annotative text to the base exception (if any)
                    if (ExceptionMessage.Length > 0)
                        ExceptionMessage.Append(Environment.NewLine + Environment.NewLine);

                    // Create the exception for this test
                    if (RemoteEndPoint == null)
                        ExceptionMessage.AppendFormat("{0} failed to connect to the Status Service on {1}. ", MachineName.LocalMachine.ComputerName, DestComputerName);
                    else
                        if (RemoteEndPoint.BindingType == BindingTypes.InterProcess)
                            ExceptionMessage.AppendFormat("{0} failed to connect to the Status Service on {1} via local Named Pipes. ", MachineName.LocalMachine.ComputerName, DestComputerName);
                        else
                            ExceptionMessage.AppendFormat("{0} failed to connect to the Status Service on {1} via {2} Port {3}, {4}. ",
                                                            MachineName.LocalMachine.ComputerName, 
                                                            DestComputerName.ToUpperInvariant() == RemoteEndPoint.AccessName.ToUpperInvariant() ? DestComputerName : DestComputerName + "(" + RemoteEndPoint.AccessName + ")", 
                                                            RemoteEndPoint.BindingTypeShortName, RemoteEndPoint.PortResolved, RemoteEndPoint.EncryptionTypeResolved);
                    ExceptionMessage.Append("The Communications Service may not be running, communications may be blocked, or you may have specified the DNS name or IP address incorrectly. ");
                    ExceptionMessage.Append(Environment.NewLine + SPIException.SPI_ExceptionMessage(ResultException));
                    // This return still runs the finally block, so the failure text is sent back
                    // to the caller.
                    return;
                }
                else
                {
                    // Append the annotative text to the base exception (if any)
                    if (ExceptionMessage.Length > 0)
                        ExceptionMessage.Append(Environment.NewLine + Environment.NewLine);

                    // Create the exception for this test
                    if (RemoteEndPoint == null || RemoteEndPoint.BindingType == BindingTypes.InterProcess)
                        ExceptionMessage.AppendFormat("{0} successfully connected to the Status Service on {1} via local Named Pipes. ", MachineName.LocalMachine.ComputerName, DestComputerName);
                    else
                        ExceptionMessage.AppendFormat("{0} successfully connected to the Status Service on {1} via {2} Port {3}, {4}. ",
                                                        MachineName.LocalMachine.ComputerName, 
                                                        DestComputerName.ToUpperInvariant() == RemoteEndPoint.AccessName.ToUpperInvariant() ? DestComputerName : DestComputerName + "(" + RemoteEndPoint.AccessName + ")", 
                                                        RemoteEndPoint.BindingTypeShortName, RemoteEndPoint.PortResolved, RemoteEndPoint.EncryptionTypeResolved);
                }

                //============================ JOURNAL =============================
                DestService.JrnlTestConnection(DestConfigId, ref ResultException, ref RemoteEndPoint);

                if (ResultException != null)
                {
                    // Set the base exception data
                    ExceptionData.EventSeverity = EventSeverity.ErrorImmediate;
                    
                    // Append the annotative text to the base exception (if any)
                    if (ExceptionMessage.Length > 0)
                        ExceptionMessage.Append(Environment.NewLine + Environment.NewLine);

                    // Create the exception for this test
                    if (RemoteEndPoint == null)
                        ExceptionMessage.AppendFormat("{0} failed to connect to the Journal Service on {1}. ", MachineName.LocalMachine.ComputerName, DestComputerName);
                    else
                        if (RemoteEndPoint.BindingType == BindingTypes.InterProcess)
                            ExceptionMessage.AppendFormat("{0} failed to connect to the Journal Service on {1} via local Named Pipes. ", MachineName.LocalMachine.ComputerName, DestComputerName);
                        else
                            ExceptionMessage.AppendFormat("{0} failed to connect to the Journal Service on {1} via {2} Port {3}, {4}. ",
                                                            MachineName.LocalMachine.ComputerName, 
                                                            DestComputerName.ToUpperInvariant() == RemoteEndPoint.AccessName.ToUpperInvariant() ? DestComputerName : DestComputerName + "(" + RemoteEndPoint.AccessName + ")", 
                                                            RemoteEndPoint.BindingTypeShortName, RemoteEndPoint.PortResolved, RemoteEndPoint.EncryptionTypeResolved);
                    ExceptionMessage.Append("The Communications Service may not be running, communications may be blocked, or you may have specified the DNS name or IP address incorrectly. ");
                    ExceptionMessage.Append(Environment.NewLine + SPIException.SPI_ExceptionMessage(ResultException));
                    return;
                }
                else
                {
                    // Append the annotative text to the base exception (if any)
                    if (ExceptionMessage.Length > 0)
                        ExceptionMessage.Append(Environment.NewLine + Environment.NewLine);

                    // Create the exception for this test
                    if (RemoteEndPoint == null || RemoteEndPoint.BindingType == BindingTypes.InterProcess)
                        ExceptionMessage.AppendFormat("{0} successfully connected to the Journal Service on {1} via local Named Pipes. ", MachineName.LocalMachine.ComputerName, DestComputerName);
                    else
                        ExceptionMessage.AppendFormat("{0} successfully connected to the Journal Service on {1} via {2} Port {3}, {4}. ",
                                                         MachineName.LocalMachine.ComputerName, 
                                                         DestComputerName.ToUpperInvariant() == RemoteEndPoint.AccessName.ToUpperInvariant() ? DestComputerName : DestComputerName + "(" + RemoteEndPoint.AccessName + ")", 
                                                         RemoteEndPoint.BindingTypeShortName, RemoteEndPoint.PortResolved, RemoteEndPoint.EncryptionTypeResolved);
                }

                //============================ FILEIO =============================
                DestService.FileIOTestConnection(DestConfigId, ref ResultException, ref RemoteEndPoint, Guid.Empty, JobDisplayId);

                if (ResultException != null)
                {
                    // Set the base exception data
                    ExceptionData.EventSeverity = EventSeverity.ErrorImmediate;
                    
                    // Append the annotative text to the base exception (if any)
                    if (ExceptionMessage.Length > 0)
                        ExceptionMessage.Append(Environment.NewLine + Environment.NewLine);

                    // Create the exception for this test
                    if (RemoteEndPoint == null)
                        ExceptionMessage.AppendFormat("{0} failed to connect to the File I/O Service on {1}. ", MachineName.LocalMachine.ComputerName, DestComputerName);
                    else
                        if (RemoteEndPoint.BindingType == BindingTypes.InterProcess)
                            ExceptionMessage.AppendFormat("{0} failed to connect to the File I/O Service on {1} via local Named Pipes. ", MachineName.LocalMachine.ComputerName, DestComputerName);
                        else
                            ExceptionMessage.AppendFormat("{0} failed to connect to the File I/O Service on {1} via {2} Port {3}, {4}. ",
                                                            MachineName.LocalMachine.ComputerName, 
                                                            DestComputerName.ToUpperInvariant() == RemoteEndPoint.AccessName.ToUpperInvariant() ? DestComputerName : DestComputerName + "(" + RemoteEndPoint.AccessName + ")", 
                                                            RemoteEndPoint.BindingTypeShortName, RemoteEndPoint.PortResolved, RemoteEndPoint.EncryptionTypeResolved);
                    ExceptionMessage.Append("The Communications Service may not be running, communications may be blocked, or you may have specified the DNS name or IP address incorrectly. ");
                    ExceptionMessage.Append(Environment.NewLine + SPIException.SPI_ExceptionMessage(ResultException));
                    return;
                }
                else
                {
                    // Append the annotative text to the base exception (if any)
                    if (ExceptionMessage.Length > 0)
                        ExceptionMessage.Append(Environment.NewLine + Environment.NewLine);

                    // Create the exception for this test
                    if (RemoteEndPoint == null || RemoteEndPoint.BindingType == BindingTypes.InterProcess)
                        ExceptionMessage.AppendFormat("{0} successfully connected to the File I/O Service on {1} via local Named Pipes. ", MachineName.LocalMachine.ComputerName, DestComputerName);
                    else
                        ExceptionMessage.AppendFormat("{0} successfully connected to the File I/O Service on {1} via {2} Port {3}, {4}. ",
                                                        MachineName.LocalMachine.ComputerName, 
                                                        DestComputerName.ToUpperInvariant() == RemoteEndPoint.AccessName.ToUpperInvariant() ? DestComputerName : DestComputerName + "(" + RemoteEndPoint.AccessName + ")", 
                                                        RemoteEndPoint.BindingTypeShortName, RemoteEndPoint.PortResolved, RemoteEndPoint.EncryptionTypeResolved);
                }

                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");

                // Set the base exception data
                ExceptionData.EventSeverity = EventSeverity.ErrorImmediate;

                // Append the annotative and specific error test (if any)
                if (ExceptionMessage.Length > 0)
                    ExceptionMessage.Append(Environment.NewLine);
                ExceptionMessage.Append(SPIException.SPI_ExceptionMessage(ex));
                return;
            }
            finally
            {
                // The reply is built and sent inside its own try block, so a failure in the
                // callback cannot escape the finally block and skip MELRADEXExit below.
                try
                {
                    // Update the thrown exception object with the incremental message text if its present, otherwise use the exception message
                    ExceptionData.AddMessage(ExceptionMessage.ToString());

                    // Update our return values
                    Status.exData = new MELRADEXExceptionData(ExceptionData);

                    // Build the callback channel for this upload task
                    var Callback = Context.GetCallbackChannel<IFileIOCallback>();
                    // A new OperationContextScope on the caller's channel is needed so the
                    // outgoing message headers set below are attached to the callback message.
                    using (new OperationContextScope(Context.Channel))
                    {
                        // Set the status back to incoming
                        MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Status.RequestId);
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "CallbackConnectionStatus");
                        // Source and destination are swapped for the reply: this machine becomes
                        // the source, and the agent that asked for the test becomes the
                        // destination.
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", m_ServiceSet.LocalServiceItem.ComServerNameUpper);
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", SourceAgent.ComServerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ServiceSet.SourceId);

                        // Set the timeout to the time remaining
                        Context.Channel.OperationTimeout = TimeSpan.FromSeconds(ServiceSet.LocalServiceItem.ResolvedTimeoutSeconds);

                        // Trace
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(
                                string.Format("Response test to {0}, RequestId={1}", DestComputerName, RequestId) + Environment.NewLine + Status);

                        // Send the status message back
                        Callback.CallbackConnectionStatus(Status);
                    }
                }
                catch (Exception ex)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                }

                // Restore the log task id to the task that called this routine
                SPIBaseSource.cSPI.SPIExit(LocalLogTaskCount);
            }
        }
        #endregion

        #region File IO Service routines
        /// <summary>
        /// The UDP entry point has no handling of its own and goes through the same path as the TCP
        /// request.
        /// </summary>
        public void UdpFileIORequest(FileTaskRequest Request)
        {
            // Call the TCP version of this routine.
            FileIORequest(Request);
        }

        private class UNCPathConnection
        {
            public HashSet<Guid> JobIds { get; set; } = new HashSet<Guid>();
            public string PathKey { get; set; }
            public HashSet<int> ThreadIds { get; set; } = new HashSet<int>();
            public string Reg1e { get; set; }
            public string Reg2e { get; set; }
            public SPIException ConnectionResult { get; set; }
        }

        private class BrowseItem
        {
            public Browse BrowseCls { get; set; }
            public SPISql SQLCls { get; set; }
        }
        #endregion

        #region WMI Monitor
        private class DiskThrottleInfo
        {
            public string CounterName { get; set; }
            /// <summary>
            /// The default of 100 means no limit until SetVolumeThrottle stores a value between 10
            /// and 100.
            /// </summary>
            public float MaxDiskBusyForVolume { get; set; } = 100;
            public bool Initializing { get; set; } = true;
            public PerformanceCounter WMITransPerSec { get; set; }
            public PerformanceCounter WMISecsPerTransfer { get; set; }
            public PerformanceCounter WMIDiskBytesPerSecond { get; set; }
            public PerformanceCounter WMIDiskQueueLength { get; set; }
            public double IntervalStart { get; set; }
            public double DesiredMsPerIO { get; set; }
            public double MaxTransfersPerSec { get; set; }
            public float AvgDiskSecsPerTransfer { get; set; }
            public float DiskQueueLength { get; set; }
            public int TransfersInInterval { get; set; }
            public long DataBytesInInterval { get; set; }

            /// <summary>
            /// Each volume has its own lock, so throttling one drive does not block work on
            /// another.
            /// </summary>
            public MELRADEXMutexTraced LockDrive = new MELRADEXMutexTraced("LockDrive_");
        }

        internal void SetVolumeThrottle(string Drive, float MaxDiskBusy)
        {
            // Only a bare drive letter with a colon, such as "C:", is accepted. Null, empty, "C:\"
            // or "CC" return without doing anything.
            if ((Drive??string.Empty).Length != 2 || !Drive.EndsWith(":"))
                return;
                
            DiskThrottleInfo Info = null;
            bool Initializing = false;

            // The dictionary lock covers the lookup, the insert and the busy-percentage update, so
            // two callers for the same new drive cannot both see it as missing and both start
            // initialization.
            lock (m_LogicalDriveThrottles)
            {
                // See if this volume is already on the list
                if (!m_LogicalDriveThrottles.TryGetValue(Drive.ToUpperInvariant(), out Info))
                {
                    // Indicate we need to initialize this volume later
                    Initializing = true;
                    Info = new DiskThrottleInfo();
                    m_LogicalDriveThrottles.Add(Drive.ToUpperInvariant(), Info);
                }

                // Validate the parameter and set it
                if (MaxDiskBusy < 10 || MaxDiskBusy > 100)
                    Info.MaxDiskBusyForVolume = 100;
                else
                    Info.MaxDiskBusyForVolume = MaxDiskBusy;
            }

            // Start the initialization for this volume asynchronously if it was created within this routine
            if (Initializing)
            {
                // Build the info we need to send to the thread
                var LocalInfo = Info;
                // The log task id is captured here and set again inside the task, because the new
                // task would otherwise log under whatever task id its thread happens to carry.
                var LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                SPIBaseSource.cSPI.StartNewTask(() =>
                             {
                                 SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                                 InitializeDiskThrottling(Drive.ToUpperInvariant(), LocalInfo);
                             }, TaskCreationOptions.None);
            }
        }

        /// <summary>
        /// Blocks the calling thread while the whole machine is above 80% CPU, checking once a
        /// second, and never for longer than MaxDelaySeconds plus about one second. A value of zero
        /// or less still sleeps once if throttling starts, because the limit is tested after the
        /// first sleep.
        /// </summary>
        internal static void ThrottleCPUUsage(int MaxDelaySeconds)
        {
            double CpuTimeMs = SPIBaseSource.cSPI.TraceCPUUsageForProcess(false);

            // Skip if we are using less than 80% overall CPU time or this process has low CPU usage (under 20%)
            if (SPIBaseSource.cSPI.MachineCPUPercent <= 80 || CpuTimeMs < 20)
                return;

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg("Delaying processing because of high CPU usage.");

            // Figure out how many seconds can have throttling applied
            var LimitTime = DateTime.UtcNow.AddSeconds(MaxDelaySeconds);

            // Continue period while CPU usage > 80%
            do
            {
                // Sleep 1 second
                Thread.Sleep(1000);

                // Check again to see if we should exit throttling mode
                CpuTimeMs = SPIBaseSource.cSPI.TraceCPUUsageForProcess(true);
                
            } while (SPIBaseSource.cSPI.MachineCPUPercent > 80 && DateTime.UtcNow < LimitTime);
        }
        #endregion
        #endregion

        #region Service support methods
        #region Communications Service
        public void SendMELRADEXSerialized(MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotImplementedException();
        }

        public MELRADEXSerialized SendMELRADEXSerializedWithReply(MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// For every configured machine other than this one that accepts connections, opens the
        /// File I/O, Journal and Status connections in that order. Each step runs only if the one
        /// before it succeeded. It does nothing unless this client is set to create the connections
        /// itself.
        /// </summary>
        private void CreateOutboundConnectionsToHubs()
        {
            SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;

            // Check if our Client is configured to connect to the Hub, and if not, bail
            if (!m_ServiceSet.LocalServiceItem.ClientCreatesConnection)
                return;

            // Trace all entries into major routines or threads
            int LocalLogTaskCount = 0;

            try
            {
                // Trace all entries into major routines or threads
                LocalLogTaskCount = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

                // Get a copy of the current agent configuration values from the database
                var AgentConfigDS = m_ServiceSet.clsSPIComConfig.CloneConfigDataset();
                foreach (var ServiceConfig in AgentConfigDS.ServiceConfigs)
                {
                    // Skip if the service config item is the same as this machine
                    // or if that machine does not accept connections
                    if (ServiceConfig.ComputerName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper || (ServiceConfig.Flags & (int)AgentConfig_Flags.AcceptsConnections) == 0)
                        continue;

                    // Get a hold of the connection
                    SPIException ExceptionData = null;
                    var RemoteEndPoint = m_ServiceSet.FindOrCreateServiceItem(ServiceConfig.ComputerName, "", AgentConfig_Flags.NoCallbackserver);

                    // Create the connections synchronously to prevent another request from getting there first and instantiating multiple connections
                    RemoteEndPoint.AttemptDirectConnect = true;
                    if (RemoteEndPoint.FileIOConnectToService(ref ExceptionData))
                        if (RemoteEndPoint.JrnlConnectToService(ref ExceptionData))
                            RemoteEndPoint.StatusConnectToService(ref ExceptionData);
                }
            }
            catch (Exception ex)
            {
                // An error ends the loop, so machines after the failing one are not connected in
                // this pass.
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(LocalLogTaskCount);
            }
        }

        public FileTaskRequestReply BrowseResponseDirect(BrowseRequest BrowseRequest)
        {
            throw new NotImplementedException();
        }

        private class EKeySave
        {
            public string Result { get; set; }
            public DateTime ExpireTime { get; set; }
        }

        private class KeySave
        {
            public SPICrypto.Data SymKeyData { get; set; }
            public DateTime ExpireTime { get; set; }
        }

        /// <summary>
        /// Waits until every handle in the list is signalled or the shared deadline passes, and
        /// returns true only if every batch that was waited on completed in time.
        /// WaitHandle.WaitAll refuses more than 64 handles, so longer lists are split into batches
        /// of 60. Example: 130 handles are waited on as batches of 60, 60 and 10, all against one
        /// deadline.
        /// </summary>
        internal static bool WaitOnAllHandles(List<WaitHandle> HandleList, TimeSpan TimeoutPeriod)
        {
            // If the list is less than 60, just let the simple call do its work
            if (HandleList.Count < 60)
                return WaitHandle.WaitAll(HandleList.ToArray(), TimeoutPeriod);

            // Otherwise, wait in batches that do not exceed the # of handles that WaitAll allows
            DateTime EndTime = DateTime.UtcNow.AddMilliseconds(TimeoutPeriod.TotalMilliseconds);
            var CopiedList = new List<WaitHandle>();
            // Starts true and is only ever cleared, so a single timed-out batch makes the whole
            // call return false.
            bool Results = true;
            TimeSpan RemainingTimeOut;

            foreach (var Handle in HandleList)
            {
                // A full batch of 60 is waited on before the current handle is added, so no batch
                // ever holds more than 60 handles.
                if (CopiedList.Count >= 60)
                {
                    // Compute the amount of time remaining
                    RemainingTimeOut = EndTime - DateTime.UtcNow;
                    // Later batches get at least 100 ms even after the deadline has passed. With a
                    // 5 second timeout and 3 batches, if the first two use 4.95 seconds, the third
                    // still waits 100 ms rather than 50 ms.
                    if (RemainingTimeOut.TotalMilliseconds < 100)
                        RemainingTimeOut = TimeSpan.FromMilliseconds(100);

                    // Do the block of 60 waits before starting a new block
                    bool Result = Results && WaitHandle.WaitAll(CopiedList.ToArray(), RemainingTimeOut);

                    // Trace any failure seen
                    Results &= Result;

                    // Reset for the next batch
                    CopiedList.Clear();
                }

                // Add the Wait Handle
                CopiedList.Add(Handle);
            }

            // If theres any waits left in the copied list, wait on them as well
            if (CopiedList.Count > 0)
            {
                // Compute the amount of time remaining
                RemainingTimeOut = EndTime - DateTime.UtcNow;
                // The final partial batch gets the same 100 ms floor as the full batches.
                if (RemainingTimeOut.TotalMilliseconds < 100)
                    RemainingTimeOut = TimeSpan.FromMilliseconds(100);

                // Do the block of 60 waits before starting a new block
                bool Result = WaitHandle.WaitAll(CopiedList.ToArray(), RemainingTimeOut);

                // Trace any failure seen
                Results &= Result;

                // Reset for the next batch
                CopiedList.Clear();
            }

            // Return the results
            return Results;
        }

        private class ReturnMsgsControl
        {
            /// <summary>
            /// Returned requests are kept sorted by block sequence key, so they can be handed back
            /// in block order.
            /// </summary>
            public SortedList<FileTaskRequest.BlockSequenceKey, FileTaskRequest> RequestsToReturn { get; } =
                new SortedList<FileTaskRequest.BlockSequenceKey, FileTaskRequest>();
            public Task WorkerTask { get; set; }
            public ManualResetEvent RequestsAvailableForReturn { get; } = new ManualResetEvent(false);
        }

        internal enum SetThreadPriorities : int
        {
            /// <summary>
            /// These values are passed to native thread priority calls. The two background mode
            /// values begin and end background processing mode for a thread rather than setting a
            /// priority level.
            /// </summary>
            THREAD_MODE_BACKGROUND_BEGIN = 0x00010000,
            THREAD_MODE_BACKGROUND_END = 0x00020000,
            THREAD_PRIORITY_IDLE = -15,
            THREAD_PRIORITY_LOWEST = -2,
            THREAD_PRIORITY_BELOW_NORMAL = -1,
            THREAD_PRIORITY_NORMAL = 0,
            THREAD_PRIORITY_ABOVE_NORMAL = 1,
            THREAD_PRIORITY_HIGHEST = 2,
            THREAD_PRIORITY_TIME_CRITICAL = 15
        }
        #endregion
        #endregion
    }
}
