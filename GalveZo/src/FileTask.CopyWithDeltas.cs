#nullable disable
using JalmeDor;
using SPIComServiceSetLib;
using LandaRia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static SPIBaseSource;

namespace GalveZo;

internal partial class FileTask : IDisposable
{
    // The entry point method to process a copy File IO Action
    //    based upon rsync algo
    private Boolean CopyWithDeltas(FileIOItem SourceFileIO)
    {
        // Holds the entry point for tracing
        int trcEnter = 0;
        // Holds the running requests sent to the remote destinations
        List<Task<FileTaskRequest>> RunningTasks = [];
        Task AsyncProcessDeltaCopy = null;
        Boolean RetVal = false;

        try
        {
            // Log
            trcEnter = cSPI.SPIEnter(ModuleName + ".CopyWithDeltas", SPIBase.EnterExitTraceLevels.Flows);
            lock (m_LockFileCopyStatus)
            {
                if (m_FileCopyStatus != null)
                { // OR Flag
                    m_FileCopyStatus.Flags |= FileActionStatus.FileActionFlags.DeltaCopyRequested;
                }
            }
            // Build list of Block Managers to ping
            foreach (FileTaskRequest Rf in m_CopyRemoteDests.Values)
            {
                CopyBlockServiceToPing ccp = new()
                {
                    ComService = (ComServiceItem)Rf.ServiceItem,
                    SourceId = Rf.SourceId
                };
                if (ccp.ComService == null)
                {
                    ccp.ComService = FileIOGlobals.g_cFileIOService.ServiceSet.FindServiceByComputerName(Rf.ComServerName);
                }
                // Thread Safe properties
                lock (m_CopyBlockServicesToPing)
                {
                    // The ping list is keyed by ccp.Key, so duplicate services from several
                    // destinations are added only once.
                    if (!m_CopyBlockServicesToPing.ContainsKey(ccp.Key))
                    {
                        m_CopyBlockServicesToPing.Add(ccp.Key, ccp);
                    }
                }
            }
            // Thread Safe testing
            lock (m_CopyBlockServicesToPing)
            {
                if (m_CopyBlockServicesToPing.Count > 0)
                {
                    // This is a single shot 30 second timer, created only when there is at least
                    // one block service to ping. The finally block stops and disposes it.
                    m_CopyBlockPingTimer = new System.Timers.Timer
                    {
                        Interval = 30000,
                        AutoReset = false,
                        Enabled = true
                    };
                    m_CopyBlockPingTimer.Elapsed += m_CopyBlockPingTimer_Elapsed;
                }
            }
            // Start inter-task queue handling
            m_CancelThreads = false;
            // The helper tasks start before signature generation, so inter-task requests and delta
            // needs can be handled as soon as the generator produces them.
            m_InterTaskQueueTask = cSPI.StartNewTask(() =>
            {
                InterTaskQueueTask();
            }, TaskCreationOptions.LongRunning);

            // Start a new task to read the queued Delta Needs
            m_DeltaNeedsTask = cSPI.StartNewTask(() =>
            {
                DeltaNeedsTask();
            }, TaskCreationOptions.LongRunning);

            // Load the Signature Generator
            m_CopyDeltaSource = SourceFileIO;
            SourceFileIO.DeltaClass.StartSignatureGeneration(SourceFileIO, this);
            // Wait for the header block to become available
            FileBuffer HdrBuffer = SourceFileIO.DeltaClass.GetSignatureHeaders();
            // A null header means signature generation could not load the source. Every path still
            // needing action is failed with the generator's error so it is not left half done.
            if (HdrBuffer == null)
            {
                foreach (ActionPath apn in from ap in m_TaskRequest.ActionPaths where ap != null select ap)
                {
                    if (apn.ActionResult == ActionPath.ActionResults.NeedsAction)
                    {
                        apn.ActionResult = ActionPath.ActionResults.Failure;
                        apn.ResultEx = SourceFileIO.DeltaClass.GenerateSignatureError;
                    }
                }
                // Due to thread racing, sometimes the SendFile thinks it had a successful
                //    completion before the Signature generator can load and see the file is gone.
                //    So the checks below cause a failure in that instance leaving the file partially
                //    skipped which can corrupt the Incremental info. Typically someone input a file
                //    and then just immediately deleted it in the same batch run
                RetVal = false;
                // And get out
                return RetVal;
            }
            if (CancelAction)
            {
                RetVal = false;
                return RetVal;
            }
            // Set to not calc source CRC - we need it to match the deltas...
            m_CopyDeltaSource.CalculateCRC = false;

            // Fire off a delta request to the destinations - allocate space for remote responses
            foreach (FileTaskRequest Rf in m_CopyRemoteDests.Values)
            {
                FileTaskRequest RemoteRequest = Rf;
                // Set up the proper request type on the remote
                RemoteRequest.FileAction = FileTaskRequest.ActionRequests.StartDeltaCopy;
                // Set the buffer to the first delta signature buffer - it goes before the C/U/D's
                HdrBuffer.StreamId = SourceFileIO.CurrentStreamId;
                HdrBuffer.StreamName = SourceFileIO.CurrentStreamName;
                RemoteRequest.Buffer = HdrBuffer;
                RemoteRequest.AgentCompressLevel = 0;
                // Update the ActionPaths in the local remote request from the original request.
                PrepDestinationRequest(RemoteRequest);
                // And Set a unique id for this request
                RemoteRequest.RequestId = Guid.NewGuid();
                m_RemoteRequestIsBusy = true;
                string LocalLogTaskid = RemoteRequest.JobDisplayId;
                // LocalLogTaskid is copied into a local so each send task logs with its own
                // request's job id, not the last value of the loop.
                Task<FileTaskRequest> SendTask = cSPI.StartNewTaskWithResult(() =>
                {
                    cSPI.LogTaskId = LocalLogTaskid;
                    // Monitor is false because this task is the caller that waits for the reply.
                    return FileIOGlobals.g_cFileIOService.SendRequestToRemotes(RemoteRequest, m_ParentSourceId, m_ParentSourceAgent,
                        // Not Monitoring - we are acting as the caller via this task
                        false);
                }, TaskCreationOptions.LongRunning);
                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg($"Starting TaskId={SendTask.Id} for SendRequestToRemotes for RequestId={RemoteRequest.RequestId}, FileAction={RemoteRequest.FileAction}", true, true);
                }
                RunningTasks.Add(SendTask);
            }
            JobState.LastJobReference = DateTime.UtcNow;
            // The local destination is handled on its own task, in parallel with the remote sends,
            // using the same header buffer.
            if (m_CopyLocalDest != null)
            {
                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg($"Starting AsyncProcessDeltaCopy", true, true);
                }
                AsyncProcessDeltaCopy = cSPI.StartNewTask(() =>
                {
                    ProcessDeltaCopy(SourceFileIO, HdrBuffer);
                }, TaskCreationOptions.LongRunning);
            }
            JobState.LastJobReference = DateTime.UtcNow;
            if (RunningTasks.Count > 0)
            {
                // Go until all are done or we cancel the whole mess
                while (!Task.WaitAll([.. RunningTasks], TimeSpan.FromSeconds(5)))
                {
                    if (CancelAction)
                    {
                        RetVal = true;
                        break;
                    }
                }
                JobState.LastJobReference = DateTime.UtcNow;
                int RNIndex = -1;
                foreach (Task<FileTaskRequest> Tn in RunningTasks)
                {
                    RNIndex += 1;
                    FileTaskRequest RemoteComplete;
                    if (!Tn.IsCompleted)
                    {
                        // This task never finished so skip it
                        //   but find the associated source actionpath that needs completed
                        //   and complete it with error as the task was sent but we bailed.
                        //   The tasks are in parallel with the m_CopyRemoteDests values
                        foreach (ActionPath Sap in from ap in m_CopyRemoteDests.Values.ElementAt(RNIndex).ActionPaths where ap != null && ap.IsSourcePath == false && ap.ActionResult == ActionPath.ActionResults.NeedsAction select ap)
                        {
                            CreatePathEvent(Sap, SPIBase.EventSeverity.Error, SPIBase.EventCategory.ItemSpecific, string.Format(SPI_Msg(4962), Sap.ComServerName), null, int.MinValue);
                            // The remote request was sent but never completed, so its open
                            // destination paths are closed as failed. Otherwise they would stay at
                            // NeedsAction.
                            Sap.ActionResult = ActionPath.ActionResults.FailedOnGenSignature;
                            m_TaskRequest.ActionPaths[Sap.IdxPath] = Sap;
                            RetVal = true;
                        }
                    }
                    else
                    {
                        RemoteComplete = Tn.Result;
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(RemoteComplete.ToString(), true, true);
                        }
                        // The results of a finished remote request are merged back into the
                        // original request's action paths.
                        MergeCompletitionIntoOriginalRequest(RemoteComplete, true);
                    }
                }
            }
            m_RemoteRequestIsBusy = false;
            // Wait for the Local Thread if required
            if (AsyncProcessDeltaCopy != null)
            {
                // The local copy shares the source, the header buffer and the helper tasks stopped
                // below, so it is waited for to its end; it ends by itself on a cancel.
                AsyncProcessDeltaCopy.Wait();
                SetDeltaCopyStats();
            }
            // RetVal is set to true when the wait loop was cancelled, or when a remote task was
            // still running after it and its pending destination paths were marked failed.
            // Inverting it returns false in those cases and true when every remote request
            // completed.
            RetVal = !RetVal;
            return RetVal;

            // The catch block handles exceptions and program errors in the job
        }
        catch (Exception ex)
        {
            CreateTaskException(ex);
            RetVal = false;
            return RetVal;
        }
        finally
        {
            // Clear the busy flag
            m_RemoteRequestIsBusy = false;
            // Dispose of the ping timer
            if (m_CopyBlockPingTimer != null)
            {
                m_CopyBlockPingTimer.Stop();
                m_CopyBlockPingTimer.Dispose();
                m_CopyBlockPingTimer = null;
            }
            // Stop the InterTask queue handler
            m_CancelThreads = true;
            if (m_InterTaskQueueTask != null)
            {
                // The queue handler may be blocked waiting on this event. Setting it after
                // m_CancelThreads is true wakes the handler so it can see the cancel and exit
                // within the 5 second wait.
                if (m_InterTaskRequestQueueAvailable != null)
                {
                    m_InterTaskRequestQueueAvailable.Set();
                }
                _ = m_InterTaskQueueTask.Wait(5000);
                m_InterTaskQueueTask = null;
            }
            // Stop the DeltaNeeds task
            if (m_DeltaNeedsTask != null)
            {
                // Same as above: wake the delta needs reader so it notices m_CancelThreads and
                // ends.
                m_DeltaNeedsAvailable.Set();
                _ = m_DeltaNeedsTask.Wait(5000);
                m_DeltaNeedsTask = null;
            }
            // Logging exit
            cSPI.SPIExit(trcEnter);
        }
    }

    // Pings the copy block task on each remote destination's service, so its inactivity check
    // does not end it while the delta copy runs, then starts the single shot timer again.
    private void m_CopyBlockPingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            lock (m_CopyBlockServicesToPing)
            {
                foreach (CopyBlockServiceToPing ccp in m_CopyBlockServicesToPing.Values.Where(c => c.ComService != null))
                {
                    ccp.ComService.Connector.FileIOPingCopyBlockTask(m_TaskId, m_TaskRequest.JobId, ccp.SourceId);
                }
            }
            // The finally block of CopyWithDeltas stops and clears the timer when the copy ends.
            m_CopyBlockPingTimer?.Start();
        }
        catch (Exception ex)
        {
            SPI_AssertErrAttach(ex);
        }
    }
}
