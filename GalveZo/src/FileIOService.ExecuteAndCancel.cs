/*
 * Handles trace control requests from the service hub, cancels a job's file tasks or a single
 * request, answers copy-progress queries, and shuts the service down. ProcessExecuteRequest
 * changes shared logger state on cSPI (task id, folder, file naming, detail level) and the
 * service-wide flags in m_ServiceTraceFlags, then acts on the request type. The cancel paths read
 * m_JobStates and m_FileTaskPool under their locks. Each FileTask's CancelActions then runs on its
 * own long-running task that keeps the caller's log task id. Dispose aborts the host, ends worker
 * threads and waits a bounded time for file tasks, return-message workers and the received-request
 * thread before closing the log task id.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;
using LandaRia;
using SPIStdEnumLib;
using JalmeDor;
using VelvaTec;
using MELRADEXComServiceBaseLib;
using ZalveDor;
using SPIComConfigLib;
using SPIComServiceSetLib;
using MELRADEXBrowseLib;
using MELRADEXSqlLib;
using MELRADEXServiceBusLib;
using System.Collections.Generic;
using ProtoBuf;
using static SPIBaseSource;


namespace GalveZo
{
  public partial class FileIOService : SPIServiceBase, IFileIOService, IDisposable, IUdpFileIOService {

    #region Service Hub Request

    /// <summary>
    /// Applies one trace control request to this service's logger. Returns null on success,
    /// including when the request is ignored on purpose. Any exception is caught and returned as a
    /// MELRADEXExceptionData whose Message starts with "Trace request failed." followed by the
    /// data's text.
    /// </summary>
    private MELRADEXExceptionData ProcessExecuteRequest(JalmeDor.RequestTrace Request,
                                                    System.ServiceModel.OperationContext Context) {
      MELRADEXExceptionData cMELRADEXExceptionDataRet = null;
      int iTrace = 0;

      try {
        // Set before MELRADEXEnter so the entry line is written under the service task id; the job
        // branch below may replace it with the job's display id.
        cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
        iTrace = cSPI.SPIEnter(ModuleName + ".ProcessExecuteRequest");
        string sUserId = "";
        string sMachine = "";
        Guid udSourceId = Guid.Empty;

        // The source id, user id and machine taken from Context are used only in the log line
        // below.
        ExtractHeaderValues(ref udSourceId, ref sUserId, ref sMachine, Context);

        if (cSPI.cSPILog.LogIsActive)
          cSPI.cSPILog.InsertMsg(string.Format("SourceMachine={0}, SourceId={1}, SessionId={2}",
                                                sMachine, udSourceId, sUserId) + Environment.NewLine
                                                + Request.ToString());

        // The purge schedule resets only when the retention value changes, so repeated requests
        // with the same value do not keep pushing the next purge out. Zero retention or no log
        // folder sets the next purge to SPIBase.DBDateSafeMax; otherwise the first purge is ten
        // minutes from now.
        if (ServiceSet.TraceRetention != Request.TraceRetention) {
          ServiceSet.TraceRetention = Request.TraceRetention;

          if (ServiceSet.TraceRetention == 0 || string.IsNullOrEmpty(cSPI.cSPILog.LogFolder))
            m_NextTracePurge = SPIBase.DBDateSafeMax;
          else
            m_NextTracePurge = DateTime.UtcNow.AddMinutes(10);
        }

        // Null becomes empty so later code can test Length and call string methods safely. A
        // non-empty folder then gets a trailing backslash through SPI_BackslashAtEnd.
        Request.TraceFolder = (Request.TraceFolder ?? "");

        if ((Request.TraceFolder ?? String.Empty).Length > 0)
          Request.TraceFolder = cSPI.SPI_BackslashAtEnd(Request.TraceFolder);

        // A request counts as job-scoped only when it has both a JobId and a non-empty display id.
        // The job's state is looked up under the m_JobStates lock.
        if (Request.JobId != Guid.Empty
          && (Request.JobDisplayId ?? String.Empty).Length > 0) {

          // reset LogTaskId to the job display id because the task trace output
          // is using its own cMELRADEX with trace files and LogTaskId. 
          JobStateItem cJobState = null;

          lock (m_JobStates)
            m_JobStates.TryGetValue(Request.JobId, out cJobState);

          // Service may have timed out the job trace, so we may be trying to start trace from hub service
          // after it has stopped. Just ignore...
          if (Request.RequestType == RequestTrace.RequestTypes.TraceStop && cJobState == null) {
            cSPI.cSPILog.InsertMsg("Ignoring request because JobId is not active. ");
            return cMELRADEXExceptionDataRet;
          }

          // For a known job, its own display id is used, and the job is marked as having received
          // a trace request with LastJobReference refreshed. For an unknown job other than a stop,
          // the request's display id is used.
          if (cJobState != null) {
            cSPI.LogTaskId = cJobState.JobDisplayId;
            cJobState.TraceRequestReceived = true;
            cJobState.LastJobReference = DateTime.UtcNow;
          } else
            cSPI.LogTaskId = Request.JobDisplayId;


          // Log file names no longer start with a date. They are prefixed with the task id plus "
          // FileIO", so task id "J42" gives "J42 FileIO".
          cSPI.cSPILog.StartFileNameWithDate = false;
          cSPI.cSPILog.LogFileNamePrefix = cSPI.LogTaskId + " FileIO";

          // always tunr on the service trace options.
          Request.LogDetailLevel |= m_ServiceTraceFlags;

          // only have hubservice trace flags in managed file transfer today.
          // until there is a FileIO trace logger in managed file transfer.
          if (cSPI.IsMFT)
            Request.TraceFolder = "";
        }
        else if (cSPI.ProductCategory == SPIBase.ProductCategories.SPISDMSDK && Context != null) {
          // if trace start or stop request is issued from a FileIO client context, ignore it, 
          // because the SDK is taking care of its own trace for File Transfer Jobs.
          if (cSPI.cSPILog.LogIsActive)
            cSPI.cSPILog.InsertMsg("Ignoring service trace request that is not from the hub service. ");

          return cMELRADEXExceptionDataRet;
        }
        else if (Request.RequestType == RequestTrace.RequestTypes.TraceStart
          || Request.RequestType == RequestTrace.RequestTypes.TraceStartWrap) {

          // Service-wide start. Wrap mode is remembered, and the Memory and Serializing choices
          // become sticky in m_ServiceTraceFlags: set when the request asks for them, cleared when
          // it does not. These same flags are ORed into later job-scoped requests.
          m_ServiceUsingWrapTrace = (Request.RequestType == RequestTrace.RequestTypes.TraceStartWrap);

          if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.Memory) != 0)
            m_ServiceTraceFlags |= SPIEnums.LogDetailLevels.Memory;
          else
            m_ServiceTraceFlags &= ~SPIEnums.LogDetailLevels.Memory;

          if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.Serializing) != 0) {
            // Serializing also turns on BlockTransferIndividual and makes SerializeHelper record
            // serialized sizes. Turning it off clears both flags and the size tracing together.
            m_ServiceTraceFlags |= SPIEnums.LogDetailLevels.Serializing | SPIEnums.LogDetailLevels.BlockTransferIndividual;
            SerializeHelper.TraceSerializedSizes = true;
          }
          else {
            m_ServiceTraceFlags &= ~(SPIEnums.LogDetailLevels.Serializing | SPIEnums.LogDetailLevels.BlockTransferIndividual);
            SerializeHelper.TraceSerializedSizes = false;
          }

          // Example: a request with only Serializing leaves Memory cleared and ends with
          // LogDetailLevel = original | Serializing | BlockTransferIndividual.
          Request.LogDetailLevel |= m_ServiceTraceFlags;
        }
        else if (Request.RequestType == RequestTrace.RequestTypes.TraceStop && cSPI.cSPILog.LogIsActive)
          m_ServiceTraceFlags &= ~SPIEnums.LogDetailLevels.Memory;

        // Job-scoped requests reach this switch too, with their adjusted folder and flags. A
        // TraceStop with an active log has just cleared the sticky Memory flag. An unknown type
        // throws, and the catch turns that into the returned exception data.
        switch (Request.RequestType) {
          case RequestTrace.RequestTypes.TraceStart: {
              // TraceStart only restarts the trace for the same folder:
              // Direct job instances can be configured to use different 
              // trace folders.
              if (!String.IsNullOrEmpty(Request.TraceFolder)) {
                // The folders are compared case-insensitively, ignoring trailing backslashes. A
                // real change stops the open log first, so the LogStart below opens in the new
                // folder.
                if ((cSPI.cSPILog.LogFolder??"").TrimEnd('\\').ToUpperInvariant() != Request.TraceFolder.TrimEnd('\\').ToUpperInvariant())
                  cSPI.cSPILog.LogStop();
                cSPI.cSPILog.LogFolder = Request.TraceFolder;
              }
              cSPI.cSPILog.Title = Request.TraceTitle;
              cSPI.cSPILog.DetailLevel = (int) Request.LogDetailLevel;
              // MemoryStats can come from the request or from the sticky service flags.
              if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.MemoryStats) != 0
                || (m_ServiceTraceFlags & SPIEnums.LogDetailLevels.MemoryStats) != 0)
                cSPI.cSPILog.MemoryStatsStart();
              // A full start differs from a wrap start in its last argument: 0 here, 1000 for
              // wrap.
              cSPI.cSPILog.LogStart(true, true, 0);
              cSPI.cSPILog.InsertMsg("Full trace started: " + Request.ToString());

              break;
            }

          // A wrap start does not apply TraceFolder, so the logger keeps its current folder.
          case RequestTrace.RequestTypes.TraceStartWrap: {

              cSPI.cSPILog.Title = Request.TraceTitle;
              cSPI.cSPILog.DetailLevel = (int) Request.LogDetailLevel;
              if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.MemoryStats) != 0
                || (m_ServiceTraceFlags & SPIEnums.LogDetailLevels.MemoryStats) != 0)
                cSPI.cSPILog.MemoryStatsStart();
              cSPI.cSPILog.LogStart(true, true, 1000);
              cSPI.cSPILog.InsertMsg("Wrap trace started: " + Request.ToString());

              break;
            }
          case RequestTrace.RequestTypes.TraceStop: {

              if ((Request.RequestorUserId ?? String.Empty).Length > 0)
                cSPI.cSPILog.InsertMsg(string.Format("Trace Stop received from '{0}' on {1}. ",
                                                              Request.RequestorUserId,
                                                              Request.RequestorMachine));

              // Memory statistics stop too, even if they were started because of the service
              // flags.
              cSPI.cSPILog.LogStop();
              cSPI.cSPILog.MemoryStatsStop();
              break;
            }
          case RequestTrace.RequestTypes.TraceSplit: {

                if ((Request.RequestorUserId??String.Empty).Length > 0)
                cSPI.cSPILog.InsertMsg(string.Format("Trace Split received from '{0}' on {1}. ",
                                                              Request.RequestorUserId,
                                                              Request.RequestorMachine));

              // Split closes an open log, applies any new folder, title and detail level, then
              // reopens it so tracing continues in a new file. If no log was open, only the
              // settings change and nothing is started.
              bool bLogIsOpen = cSPI.cSPILog.LogIsOpen();

              if (bLogIsOpen)
                cSPI.cSPILog.LogStop();

              if ((Request.TraceFolder??String.Empty).Length > 0)
                cSPI.cSPILog.LogFolder = Request.TraceFolder;

              if ((Request.TraceTitle??String.Empty).Length > 0)
                cSPI.cSPILog.Title = Request.TraceTitle;

              cSPI.cSPILog.DetailLevel = (int) Request.LogDetailLevel;

              if ((Request.LogDetailLevel & SPIEnums.LogDetailLevels.MemoryStats) != 0
                || (m_ServiceTraceFlags & SPIEnums.LogDetailLevels.MemoryStats) != 0)
                cSPI.cSPILog.MemoryStatsStart();

              if (bLogIsOpen) {
                cSPI.cSPILog.LogStart(true, true, 0);

                // The requestor note is written again after the restart, so it appears in both the
                // closed file and the new one.
                if ((Request.RequestorUserId??String.Empty).Length > 0)
                  cSPI.cSPILog.InsertMsg(string.Format("Trace Split received from '{0}' on {1}. ",
                    Request.RequestorUserId, Request.RequestorMachine));
              }

              break;
            }
          // Both dump types write out the wrap trace. DumpWrapTrace gets true only for
          // TraceStopDump. A folder override is applied first, so the dump goes to the requested
          // folder.
          case RequestTrace.RequestTypes.TraceDumpWrap:
          case RequestTrace.RequestTypes.TraceStopDump: {

              cSPI.cSPILog.InsertMsg("TraceDumpWrap received: " + Request.ToString());

              if ((Request.TraceFolder??String.Empty).Length > 0)
                cSPI.cSPILog.LogFolder = Request.TraceFolder;

              cSPI.cSPILog.DumpWrapTrace(Request.RequestType == RequestTrace.RequestTypes.TraceStopDump);
              break;
            }
          default:
            throw new ApplicationException("Unrecognized Request Type=" + (int)Request.RequestType);
        }
      } catch (Exception eOuter) {
        SPI_AssertErrAttach(eOuter);

        cMELRADEXExceptionDataRet = new MELRADEXExceptionData(eOuter);
        cMELRADEXExceptionDataRet.Message = "Trace request failed. " + Environment.NewLine + cMELRADEXExceptionDataRet.ToString();

      } finally {
        // Runs on every path, including the early returns for ignored requests.
        cSPI.SPIExit(iTrace);
      }

      return cMELRADEXExceptionDataRet;
    }

    #endregion

    #region Cancel Active Job and FileTasks

    /// <summary>
    /// Cancels all work for JobId. Copy block tasks are terminated first, then every pooled
    /// FileTask of the job is cancelled asynchronously. After a fixed wait, the remaining hub
    /// requests are aborted and the job's FileIO is released when that is still needed. Errors are
    /// reported and not rethrown.
    /// </summary>
    private void CancelJobTasks(Guid JobId, Guid SourceId) {
      int iTrace = 0;
      // The current buffered line limit is saved here. ServiceBus.DefaultBufferedLinesMax replaces
      // it for this call, and the finally block restores it.
      var lTraceEntryLen = cSPI.cSPILog.BufferedLinesMax;

      try {
        cSPI.cSPILog.BufferedLinesMax = ServiceBus.DefaultBufferedLinesMax;
        iTrace = cSPI.SPIEnter(ModuleName + ".CancelJobTasks");

        if (cSPI.cSPILog.LogIsActive)
          cSPI.cSPILog.InsertMsg(String.Format("JobId={0}, SourceId={1}", JobId, SourceId));

        JobStateItem cJobState = null;

        lock (m_JobStates) {
          m_JobStates.TryGetValue(JobId, out cJobState);
        }

        bool bSetAllToAbort = false;

        // This result later decides whether releasing the job's FileIO is skipped.
        if (cJobState != null)
          bSetAllToAbort = TerminateCopyBlockTasksForJob(cJobState, SourceId);

        var cCancelledTasks = new List<Guid>();
        bool bCancelTaskExecuted = false;

        // Each pass picks one task of this job not yet cancelled and holds the pool lock only
        // while searching. cCancelledTasks ensures each task is cancelled once, even while it is
        // still in the pool. The loop ends when a full scan finds no new task.
        while (true) {

          FileTask cFileTaskToCancel = null;

          lock (LockFileTaskPool) {
            foreach (var cFileTaskReview in m_FileTaskPool.Values) {
              if (cFileTaskReview.JobState.JobId != JobId)
                continue; // not this job

              if (!cCancelledTasks.Contains(cFileTaskReview.TaskId)) {
                cFileTaskToCancel = cFileTaskReview;
                cCancelledTasks.Add(cFileTaskToCancel.TaskId);
                break;
              }
            }
          }

          if (cFileTaskToCancel == null)
            break;

          if (cSPI.cSPILog.LogIsActive)
            cSPI.cSPILog.InsertMsg(string.Format("Creating task to cancel TaskId={0}",
                                                  cFileTaskToCancel.TaskId));
          bCancelTaskExecuted = true;

          // Locals give each lambda its own task and the caller's log task id. That id is set on
          // the new thread so its trace lines are written under the same id.
          FileTask LocalFileTaskToCancel = cFileTaskToCancel;
          var LogTaskId = cSPI.LogTaskId;

          cSPI.StartNewTask(() => {
            cSPI.LogTaskId = LogTaskId;
            LocalFileTaskToCancel.CancelActions();
          }, TaskCreationOptions.LongRunning);
        }

        // lets wait 10 seconds for tasks to terminate...
        if (bCancelTaskExecuted)
          Thread.Sleep(10000);

        // The wait is a fixed 10 seconds whenever any cancel was started, not until the tasks
        // finish. After it, the job's remaining requests are aborted through the service set.
        ServiceSet.AbortJobRequests(JobId);

        // Its possible that the last "FileTask" that was aborted will have run the 
        // "ReleaseFileIO" already.
        // if we aborted the job during a copy block the FileIO will be aborted already, 
        // do not release the fileio again
        if (cJobState != null && !bSetAllToAbort)
          FileIOItem.ReleaseFileIOForJob(cJobState);
      } catch (Exception eOuter) {
        SPI_AssertErrAttach(eOuter);
      } finally {
        cSPI.SPIExit(iTrace);
        // Put back after MELRADEXExit so the exit line is still written under the temporary limit.
        cSPI.cSPILog.BufferedLinesMax = lTraceEntryLen;
      }
    }

    #endregion 

    #region Cancel Queued Remote Request

    /// <summary>
    /// Cancels the one file task whose current request has RequestId. If none matches, it logs and
    /// returns. The cancel runs on a separate long-running task, and this method does not wait for
    /// it.
    /// </summary>
    private void CancelRequest(Guid RequestId) {
      int iTrace = 0;

      try {
        iTrace = cSPI.SPIEnter(ModuleName + ".CancelRequest");

        FileTask cFileTaskToCancel = null;

        // StartWork sets the current task in current stage pool, so its safe to check there...
        lock (LockFileTaskPool) {
          foreach (var cTaskReview in m_FileTaskPool.Values) {
            if (cTaskReview.CurrentFileTaskRequest != null
                && cTaskReview.CurrentFileTaskRequest.RequestId == RequestId) {
              cFileTaskToCancel = cTaskReview;
              break;
            }
          }
        }

        if (cFileTaskToCancel == null) {
          if (cSPI.cSPILog.LogIsActive)
            cSPI.cSPILog.InsertMsg(string.Format("Failed to find RequestId={0} to cancel.",
                                                  RequestId));
          return;
        }


        if (cSPI.cSPILog.LogIsActive)
          cSPI.cSPILog.InsertMsg(string.Format("Starting cancel of RequestId={0}",
                                                RequestId));

        FileTask LocalFileTaskToCancel = cFileTaskToCancel;
        var LogTaskId = cSPI.LogTaskId;

        cSPI.StartNewTask(() => {
          cSPI.LogTaskId = LogTaskId;
          LocalFileTaskToCancel.CancelActions();
        }, TaskCreationOptions.LongRunning);

      } catch (Exception eOuter) {
        SPI_AssertErrAttach(eOuter);
      } finally {
        cSPI.SPIExit(iTrace);
      }
    }

    #endregion

    #region IUdpFileIOService Members

    /// <summary>
    /// Passes the abort to the service set. Exceptions are reported through SPI_AssertErrAttach and
    /// not rethrown to the caller.
    /// </summary>
    public void CancelQueuedRemoteRequest(Guid RequestId) {

      try {
        m_ServiceSet.FileIORequestAborted(RequestId);
      } catch (Exception eOuter) {
        SPI_AssertErrAttach(eOuter);
      }
    }

    #endregion

    #region Get Copy Progress

    /// <summary>
    /// A null request yields an empty array. OperationContext.Current is bound to the calling
    /// thread, so it is captured here and passed to ProcessGetCopyProgress explicitly.
    /// </summary>
    public FileActionStatus[] GetCopyProgress(CopyProgressRequest CopyProgressRequest) {

      // setup call wcf operation context in this thread context
      if (CopyProgressRequest == null)
        return new FileActionStatus[0];

      var Context = OperationContext.Current;
      return cSPI.RunAsTask<FileActionStatus[]>(() => ProcessGetCopyProgress(CopyProgressRequest, Context));
    }

    #endregion

    #region IDisposable Members

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A second call does nothing because disposedValue is set. Shutdown work runs only when
    /// disposing is true and the common layer is initialized.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (!this.disposedValue) {
        if (disposing) {

          // dispose non-managed objects
          if (IsSPICommonInitialized) {
            int iTrace = 0;

            // The caller's log task id is saved so it can be restored once the service-level
            // shutdown logging is done.
            string sCurrTaskId = cSPI.LogTaskId;

            try {
              cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
              iTrace = cSPI.SPIEnter(ModuleName + ".Dispose");
              cSPI.SPI_TerminateProgram = true;

              // Abort is used instead of Close, so an open host is torn down at once without
              // waiting for calls in progress.
              if (ServiceHost != null
                && ServiceHost.State == System.ServiceModel.CommunicationState.Opened) {

                cSPI.cSPILog.InsertMsg("Executing ServiceHost.Abort");
                ServiceHost.Abort();

              }

              List<JobStateItem> lJobStates = null;

              lock (m_JobStates) {
                // The job states are copied under the lock, so TerminateAllThreads runs without
                // holding m_JobStates.
                lJobStates = new List<JobStateItem>(m_JobStates.Values);
              }

              ThreadPoolItem.TerminateAllThreads(lJobStates);
              // The pool is polled every 500 ms for up to 30 seconds until it is empty. Tasks
              // still there afterwards are logged as abandoned, with their current request.
              DateTime dtEnd = DateTime.UtcNow.AddSeconds(30);

              cSPI.cSPILog.InsertMsg("Waiting for file tasks to terminate.");

              while (DateTime.UtcNow < dtEnd) {

                lock (LockFileTaskPool) {
                  if (m_FileTaskPool.Count == 0)
                    break;
                }

                System.Threading.Thread.Sleep(500);
              }

              lock (LockFileTaskPool) {
                foreach (var cFileTaskReview in m_FileTaskPool.Values) {
                  var oSB = new StringBuilder(4096);

                  oSB.AppendFormat("Abandoned FileTask TaskId={0}, JobDisplayId={1}, JobId={2}",
                                    cFileTaskReview.TaskId, 
                                    cFileTaskReview.JobState.JobDisplayId, 
                                    cFileTaskReview.JobState.JobId);

                  if (cFileTaskReview.CurrentFileTaskRequest != null) {
                    oSB.Append(Environment.NewLine);
                    oSB.Append(cFileTaskReview.CurrentFileTaskRequest.ToString());
                  }

                  cSPI.cSPILog.InsertMsg(oSB.ToString());
                }

              }

              lock (m_ReturnMsgs) {
                var m_WorkerTasks = new List<Task>();

                // Each return message's event is set to wake its worker. Then all workers get up
                // to 5 seconds in total, with the m_ReturnMsgs lock held while waiting.
                foreach (var cReturnMsg in m_ReturnMsgs.Values) {
                  m_WorkerTasks.Add(cReturnMsg.WorkerTask);
                  cReturnMsg.RequestsAvailableForReturn.Set();
                }

                if (m_WorkerTasks.Count > 0) {
                  TimeSpan tsWait = TimeSpan.FromSeconds(5);

                  Task.WaitAll(m_WorkerTasks.ToArray(), tsWait);
                }
              }

              // The received-request thread is woken through its event and given up to 5 seconds.
              // The reference is cleared whether or not the thread finished.
              if (m_ReceivedRequestThread != null) {
                m_ReceviedRequestAvailable.Set();
                m_ReceivedRequestThread.Wait(5000);
                m_ReceivedRequestThread = null;
              }

              // need this closed before deleting trace files during setup...
              if (FileIOGlobals.g_cVssFunctions != null) {
                FileIOGlobals.g_cVssFunctions.Dispose();
                FileIOGlobals.g_cVssFunctions = null;
              }

            } catch (Exception eOuter) {
              SPI_AssertErrAttach(eOuter);
            } finally {

              cSPI.SPIExit(iTrace);

              // Runs after MELRADEXExit so the exit line still goes to the service log before it
              // is closed.
              cSPI.LogTaskIdClose();
            }

            // go back to current task id for rest of dispose..
            cSPI.LogTaskId = sCurrTaskId;
          }
        }
      }
      // Set even when disposing is false, so a later call skips all shutdown work.
      this.disposedValue = true;
    }

    #endregion

  }

}
