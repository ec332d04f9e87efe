/*
 * Receives file task requests from other agents and turns each into queued work.
 * QueueReceivedRequest normalizes a request, drops repeats, records job settings through
 * GetOrCreateJobState, and rejects requests with no callback connection or meant for another
 * machine. Accepted requests go into m_ReceivedRequestQueue, or wait in m_DelayedFileCopies until
 * QueueDelayedFileCopies frees a copy slot, and m_ReceviedRequestAvailable is signaled.
 * ReceiveRequestTask is the consumer loop: it takes the first queued entry and hands it to
 * ProcessReceivedRequest. ProcessReceivedRequest sends it to a copy block task or an existing
 * destination FileTask, or starts a new FileTask. ProcessReceivedRequest drops any request whose
 * job state was not created first at queue time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using LandaRia;
using SPIStdEnumLib;
using SPIStdBaseWLib;
using JalmeDor;
using MELRADEXComServiceBaseLib;
using MELRADEXServiceBusLib;
using VelvaTec;
using MELRADEXBrowseLib;
using MELRADEXSqlLib;
using MELRADEXCloudServices;
using static SPIBaseSource;


namespace GalveZo {
	public partial class FileIOService : SPIServiceBase, ZalveDor.IFileIOService, ZalveDor.IUdpFileIOService, IDisposable {
		/// <summary>
		/// Handles requests outside the consumer thread, so the shared collections it touches are
		/// each updated under their own lock.
		/// </summary>
		public void QueueReceivedRequest(FileTaskRequest Request) {
			cSPI.LogTaskId = Request.JobDisplayId;
			// A null path array becomes empty so the Length checks and later loops over
			// ActionPaths need no null test.
			if (Request.ActionPaths == null)
				Request.ActionPaths = new ActionPath[0];
			// Serialized exception data becomes a live exception once, and the data field is
			// cleared so only the live form travels on.
			if (Request.exData != null) {
				Request.ex = Request.exData.CreateMELRADEXException(cSPI);
				Request.exData = null;
			}
			string sLocalComputerName = MachineName.LocalMachine.ComputerNameUpper;
			if (Request.ActionPaths.Length > 0) {
				int maxIdx = -1;
				bool bifNeededToConvert = false;
				// For each non-null path, tracks the largest IdxPath and whether any path sits at
				// a position other than its own IdxPath.
				for (int idx = 0; idx <= Request.ActionPaths.GetUpperBound(0); idx++) {
					if (Request.ActionPaths[idx] != null) {
						ActionPath ap = Request.ActionPaths[idx];
						// Records the agent version reported for a remote server's service item,
						// skipping version 0 and paths whose server is this computer.
						if (ap.AgentVersion != 0 && ap.ComServerNameUpper != sLocalComputerName) {
							this.ServiceSet.FindOrCreateServiceItem(ap.ComServerNameUpper, ap.ComServiceAccessName, SPIStdEnumLib.MFTEnums.AgentConfig_Flags.Version19).SetAgentVersion(ap.AgentVersion);
						}
						if (ap.IdxPath != idx)
							bifNeededToConvert = true;
						if (ap.IdxPath > maxIdx)
							maxIdx = ap.IdxPath;
						// UseCallerACLs is removed from every received path's open flags.
						ap.OpenFlags &= ~MELRADEXFileRequest.MELRADEX_File_Request_Flags.UseCallerACLs;
						if (ap.ResultExData != null) {
							ap.ResultEx = ap.ResultExData.CreateMELRADEXException(cSPI);
							ap.ResultExData = null;
						}
						// A request-level error is copied onto each path that is still Busy and
						// has no error of its own, and that path becomes OrigContentMissing. Each
						// path gets its own clone.
						if (Request.ex != null && ap.ResultEx == null && ap.ActionResult == ActionPath.ActionResults.Busy) {
							ap.ResultEx = Request.ex.Clone();
							ap.ActionResult = ActionPath.ActionResults.OrigContentMissing;
						}
					}
				}
				// Cleared only when paths exist, since the error now lives on the paths; a request
				// with no paths keeps its request-level error.
				Request.ex = null;
				// Rebuilds the array so each path sits at its IdxPath. Example: two paths with
				// IdxPath 0 and 3 give a four-slot array with slots 1 and 2 null. Paths sharing an
				// IdxPath leave only the later one.
				if (bifNeededToConvert) {
					ActionPath[] newArray = new ActionPath[maxIdx + 1];
					for (int idx = 0; idx <= Request.ActionPaths.GetUpperBound(0); idx++) {
						if (Request.ActionPaths[idx] != null)
							newArray[Request.ActionPaths[idx].IdxPath] = Request.ActionPaths[idx];
					}
					Request.ActionPaths = newArray;
				}
			}
			// Whatever ForceQueueHeader the sender set is replaced: it ends up set exactly when
			// LastBlock arrived, and LastBlock itself never stays set.
			if ((Request.Flags2 & FileTaskRequest.RequestFlags2.LastBlock) != 0) {
				// if this is LastBlock then make sure we set ForceQueueHeader option
				Request.Flags2 |= FileTaskRequest.RequestFlags2.ForceQueueHeader;
				Request.Flags2 &= ~FileTaskRequest.RequestFlags2.LastBlock;
			}
			else {
				// if not LastBlock then make sure we clear ForceQueueHeader option
				Request.Flags2 &= ~FileTaskRequest.RequestFlags2.ForceQueueHeader;
			}
			if (cSPI.cSPILog.LogIsActive) {
				cSPI.cSPILog.InsertMsg("QueueReceivedRequest RequestId=" + Request.RequestId.ToString() + Environment.NewLine +
					$"OriginComServerName={Request.OriginComServerName}, SourceId={Request.SourceId}" + Environment.NewLine +
					$"WhenToProcess.ToLocalTime={Request.WhenToProcess.ToLocalTime():yyyy-MM-dd HH:mm:ss}, RequestOrder={Request.RequestOrder:n0}");
			}

			// verify we haven't see this RequestId recently before proceeding
			LinkedList<Guid> recentRequestIds = m_RecentRequestIds;
			// Every RequestId is recorded, but the list is searched only for requests flagged
			// PossibleDuplicate. Only the 10 most recent ids are kept, so the 11th add drops the
			// oldest. A duplicate is dropped with no reply.
			lock (recentRequestIds) {
				if ((Request.Flags2 & FileTaskRequest.RequestFlags2.PossibleDuplicate) != 0) {
					foreach (Guid rId in m_RecentRequestIds) {
						if (Request.RequestId == rId) {
							if (cSPI.cSPILog.LogIsActive) {
								cSPI.cSPILog.InsertMsg("Duplicate RequestId is being ignored. ");
							}
							return;     // ignore request
						}
					}
				}
				m_RecentRequestIds.AddLast(Request.RequestId);
				if (m_RecentRequestIds.Count > 10)
					m_RecentRequestIds.RemoveFirst();
			}

			// Job state is created or refreshed before the checks below, so a request rejected
			// later still leaves its job entry in m_JobStates.
			JobStateItem jobstate = GetOrCreateJobState(Request);
			if (jobstate.CancelException != null) {
				// we stored an exception in jobstate - probably due to cancel action being received before work was queued
				if (cSPI.cSPILog.LogIsActive) {
					cSPI.cSPILog.InsertMsg("Changing request to pass saved CancelException:" + Environment.NewLine + jobstate.CancelException.ToString());
				}
				// With Subfolder emptied, ProcessReceivedRequest takes the single-job cancel path
				// for this JobId and SourceId instead of reading a job id list. The saved
				// exception is used only once because it is cleared.
				Request.FileAction = FileTaskRequest.ActionRequests.CancelCallerTasks;
				Request.Subfolder = "";
				Request.ex = jobstate.CancelException;
				jobstate.CancelException = null;
			}

			// Only requests that carry a SourceId get the callback and destination machine checks.
			if (Request.SourceId != Guid.Empty) {
				FileTaskRequest errorReturnRequest=null;
				SPIComServiceSetLib.ComServiceItem ComVSLocalItem=(SPIComServiceSetLib.ComServiceItem)Request.ServiceItem;
				// Without a callback connection for this source, the job's tasks for this source
				// are cancelled and the request goes back carrying the error.
				if (!ComVSLocalItem.FileIOAnyCallbackConnections(Request.SourceId)) {
					Request.ex=new SPIException(cSPI,true,null,0,
						$"No available callback connection exists for '{ComVSLocalItem.DisplayName(false)}', " +
						$"SourceId={Request.SourceId}. FileIOConnectToService was not received. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Map,"");
					CancelJobTasks(Request.JobId,Request.SourceId);
					errorReturnRequest= Request;
				}
				else if (Request.ComServerNameUpper != m_ServiceSet.LocalServiceItem.ComServerNameUpper &&
					Request.FileAction != FileTaskRequest.ActionRequests.SetOption &&
					Request.FileAction != FileTaskRequest.ActionRequests.CancelCallerTasks &&
					Request.ComServerNameUpper != MachineName.LocalMachineClusterName.ToUpperInvariant() &&
					!IsLoopbackName(Request.ComServerName)) {
					// Reached only when the destination matches none of these: the local service
					// name, the cluster name, or a name configured with a loopback address.
					// SetOption and CancelCallerTasks are accepted whatever the name.
					string errormsg="An agent request was received that was intended for a different machine. "+
						$"Expected destination={Request.ComServerName}, received by={MachineName.LocalMachine.ComputerName}";
					if (cSPI.cSPILog.LogIsActive) {
						cSPI.cSPILog.InsertMsg(errormsg + Environment.NewLine + Request.ToString());
					}
					Request.ex=new SPIException(cSPI,true,null,0,errormsg, SPIBase.EventSeverity.ErrMajor, SPIBase.EventCategory.Map,"");
					errorReturnRequest= Request;
				}
				// Rejected requests are returned with their error and are never queued.
				if (errorReturnRequest != null) {
					QueueRequestForReturn(errorReturnRequest);
					return;
				}
			}
			// CancelRequest runs right here and is never queued, so it takes effect ahead of
			// requests already waiting in the queue.
			if (Request.FileAction == FileTaskRequest.ActionRequests.CancelRequest) {
				CancelRequest(Request.ParentRequestId);
				return;
			}
			// This lock also guards m_DelayedFileCopies and the copy slot comparison;
			// QueueDelayedFileCopies takes the same lock.
			lock (m_ReceivedRequestQueue) {
				// Example: with MaxActiveFileCopies 4 and 4 copies active, this copy waits in
				// m_DelayedFileCopies until QueueDelayedFileCopies finds a free slot.
				if (Request.IsCopyAction && NumActiveFileCopies >= MaxActiveFileCopies) {
					m_DelayedFileCopies.Enqueue(Request);
					if (cSPI.cSPILog.LogIsActive) {
						cSPI.cSPILog.InsertMsg($"QueueReceivedRequest to m_DelayedFileCopies RequestId={Request.RequestId}, " +
							$"NumActiveFileCopies={NumActiveFileCopies:n0}{Environment.NewLine}" +
							$"MaxActiveFileCopies={MaxActiveFileCopies:n0}, DelayedFileCopies.Count={m_DelayedFileCopies.Count:n0}");
					}
					return;
				}

				// Second duplicate check, by block sequence key. Without it, Add would throw on a
				// key already queued.
				if (m_ReceivedRequestQueue.ContainsKey(Request.BlockSequenceKeyValue)) {
					if (cSPI.cSPILog.LogIsActive) {
						cSPI.cSPILog.InsertMsg($"Ignoring duplicate RequestId={Request.RequestId}");
					}
					return;     // ignore request
				}
				m_ReceivedRequestQueue.Add(Request.BlockSequenceKeyValue, Request);
				if (cSPI.cSPILog.LogIsActive) {
					cSPI.cSPILog.InsertMsg($"m_ReceivedRequestQueue.Count={m_ReceivedRequestQueue.Count():n0}");
				}
				// Wakes ReceiveRequestTask; the event stays signaled until that loop finds the
				// queue empty.
				m_ReceviedRequestAvailable.Set();
			}
		}
		/// <summary>
		/// Moves parked copies in arrival order, up to the number of free slots. Example: max 4 and
		/// 2 active let at most 2 through, and a duplicate is dropped without using a slot. When
		/// active copies exceed the max, the count is negative and none move.
		/// </summary>
		internal void QueueDelayedFileCopies() {
			lock (m_ReceivedRequestQueue) {
				int availableFileCopies = MaxActiveFileCopies-NumActiveFileCopies;
				while (m_DelayedFileCopies.Count > 0 && availableFileCopies > 0) {
					FileTaskRequest Request = m_DelayedFileCopies.Dequeue();
					if (cSPI.cSPILog.LogIsActive) {
						cSPI.cSPILog.InsertMsg($"QueueDelayedFileCopies RequestId={Request.RequestId}, " +
							$"WhenToProcess.ToLocalTime={Request.WhenToProcess.ToLocalTime():yyyy-MM-dd HH:mm:ss}, RequestOrder={Request.RequestOrder:n0}, " +
							$"DelayedFileCopies.Count={m_DelayedFileCopies.Count:n0}");
					}
					if (m_ReceivedRequestQueue.ContainsKey(Request.BlockSequenceKeyValue)) {
						if (cSPI.cSPILog.LogIsActive) {
							cSPI.cSPILog.InsertMsg($"Ignoring duplicate RequestId={Request.RequestId}");
						}
					}
					else {
						m_ReceivedRequestQueue.Add(Request.BlockSequenceKeyValue, Request);
						m_ReceviedRequestAvailable.Set();
						availableFileCopies--;
					}
				}
			}
		}
		private JobStateItem GetOrCreateJobState(FileTaskRequest Request) {
			JobStateItem jobstate = null;
			jobstate=null;
			bool boolSaveJobAndUserToSqlDatabase = false;
			// A MaxNetLoad of 0 is read as 100. It is normalized before the comparison below so a
			// sender that sends 0 is not seen as a change each time.
			if (Request.MaxNetLoad == 0)
				Request.MaxNetLoad = 100;

			lock (m_JobStates) {		// StackTrace of Locks
				if (!m_JobStates.TryGetValue(Request.JobId, out jobstate)) {
					jobstate = new JobStateItem(Request.JobId);
					jobstate.JobDisplayId = Request.JobDisplayId;
					jobstate.MaxDataBlocksize = Request.MaxDataBlocksize;
					jobstate.MaxNetLoad = Request.MaxNetLoad;
					jobstate.PeakBandwidth = Request.PeakBandwidth;
					boolSaveJobAndUserToSqlDatabase = true;
					m_JobStates.Add(Request.JobId, jobstate);
					if (cSPI.cSPILog.LogIsActive) {
						cSPI.cSPILog.InsertMsg($"GetOrCreateJobState Created new JobState. m_JobStates.Count={m_JobStates.Count:n0}" +
							Environment.NewLine + jobstate.ToString());
					}
				}
				else {
					// An existing job is updated, and saved, only when one of these four settings
					// differs from the request.
					if (jobstate.JobDisplayId != Request.JobDisplayId ||
						jobstate.MaxDataBlocksize != Request.MaxDataBlocksize ||
						jobstate.MaxNetLoad != Request.MaxNetLoad ||
						jobstate.PeakBandwidth != Request.PeakBandwidth) {
						jobstate.JobDisplayId = Request.JobDisplayId;
						jobstate.MaxDataBlocksize = Request.MaxDataBlocksize;
						jobstate.MaxNetLoad = Request.MaxNetLoad;
						jobstate.PeakBandwidth = Request.PeakBandwidth;
						boolSaveJobAndUserToSqlDatabase = true;
					}
				}//ENDIF Got JobState or not?
				// Stamped on every call, new job or not.
				jobstate.LastJobReference = DateTime.UtcNow;
			}//END LOCK JobStates
			// Saved after the lock is released, so the throttle call does not hold m_JobStates.
			// MaxNetLoad is passed as a fraction: 50 becomes 0.5.
			if (boolSaveJobAndUserToSqlDatabase) {
				JalviLia.MELRADEXThrottle.cMELRADEXThrottle.SaveJobInfo(Request.JobId,Request.JobDisplayId,0,((double)jobstate.MaxNetLoad/100));
			}
			return jobstate;
		}
		/// <summary>
		/// The single consumer of m_ReceivedRequestQueue. The thread is named only if it has no
		/// name yet. A request that throws is logged and the loop goes on; only the terminate flag
		/// ends it.
		/// </summary>
		private void ReceiveRequestTask() {
			int nEnterVar = 0;
			FileTaskRequest NextRequest = null;
			if ((Thread.CurrentThread.Name??string.Empty).Length == 0) {
				Thread.CurrentThread.Name = "FileIOReceiveRequest";
			}
			try {
				cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
				nEnterVar = cSPI.SPIEnter(ModuleName + ".ReceiveRequestThread",SPIBase.EnterExitTraceLevels.Intermediate);
				while (true) {
					try {
						cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
						cSPI.cSPILog.FlushBufferedLines();
						// Because the event is reset only when the queue is found empty, one
						// signal can drain several requests.
						m_ReceviedRequestAvailable.WaitOne();
						// Termination is checked only after a wake, so shutdown needs the event
						// signaled.
						if (cSPI.SPI_TerminateProgram) {
							break;
						}
						NextRequest = null;
						lock (m_ReceivedRequestQueue) {
							if (m_ReceivedRequestQueue.Count == 0) {
								// Resetting under the queue lock means a producer's later Add and
								// Set cannot be lost between the check and the reset.
								m_ReceviedRequestAvailable.Reset();
								continue;
							}
							NextRequest = m_ReceivedRequestQueue.Values[0];
							m_ReceivedRequestQueue.RemoveAt(0);
						}
						// Processing runs outside the lock so producers can keep queueing
						// meanwhile.
						ProcessReceivedRequest(NextRequest);
					}
					catch (Exception ex6b) {
						SPI_AssertErrAttach(ex6b,"");
					}
				}//END LOOP
				return;
			}
			catch (Exception ex6a) {
				SPI_AssertErrAttach(ex6a,"");
				return;
			}
			finally {
				cSPI.SPIExit(nEnterVar);
			}
		}
		/// <summary>
		/// Routes one dequeued request: caller cancels, then job state lookup, then resume or
		/// repeat, then write copy blocks, then requests to an existing task, and finally path
		/// connection and a new FileTask. The log task id and buffered line limit are set for this
		/// request and restored in finally.
		/// </summary>
		private void ProcessReceivedRequest(FileTaskRequest NextRequest) {
			int nEnterVar = 0;
			string sSavedLogTaskId = cSPI.LogTaskId;
			try {
				cSPI.LogTaskId = NextRequest.JobDisplayId;
				cSPI.cSPILog.BufferedLinesMax = ServiceBus.DefaultBufferedLinesMax;
				nEnterVar = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name,SPIBase.EnterExitTraceLevels.Intermediate);
				if (cSPI.cSPILog.LogIsActive) {
					cSPI.cSPILog.InsertMsg($"m_ReceivedRequestQueue dequeued RequestId={NextRequest.RequestId}, " +
						$"WhenToProcess.ToLocalTime={NextRequest.WhenToProcess.ToLocalTime():yyyy-MM-dd HH:mm:ss}, RequestOrder={NextRequest.RequestOrder:n0}");
				}
				if (NextRequest.FileAction == FileTaskRequest.ActionRequests.CancelCallerTasks) {
					if (cSPI.IsMFT) {
						// On MFT, a non-empty Subfolder holds comma-separated job GUIDs, each
						// cancelled for all sources. A malformed GUID throws, is logged, and the
						// rest of the list is skipped.
						if ((NextRequest.Subfolder??string.Empty).Length > 0) {
							// list of JobIds to cancel
							string[] jobIds = NextRequest.Subfolder.Split(new char[] { ',' });
							try {
								foreach (var jobId in jobIds) {
									this.CancelJobTasks(new Guid(jobId),Guid.Empty);
								}
							}
							catch (Exception ex6b) {
								SPI_AssertErrAttach(ex6b,"");
							}
							return;
						}
					}//ENDIF IsMFT
					this.CancelJobTasks(NextRequest.JobId,NextRequest.SourceId);
					return;
				}
				bool bIsNewStateInfo = false;
				JobStateItem jobstate=null;

				lock (m_JobStates) {		// StackTrace of Locks
					// A job unknown here is dropped without any reply.
					if (!m_JobStates.TryGetValue(NextRequest.JobId,out jobstate)) {
						if (cSPI.cSPILog.LogIsActive){
							cSPI.cSPILog.InsertMsg("JobState not found.  Request ignored. " + Environment.NewLine + NextRequest.ToString());
							cSPI.cSPILog.DumpWrapTrace(false);
						}
						return;
					}
					jobstate.JobDisplayId=NextRequest.JobDisplayId;
					jobstate.MaxDataBlocksize=NextRequest.MaxDataBlocksize;
					if (NextRequest.MaxNetLoad == 0)
						NextRequest.MaxNetLoad = 100;
					// Unlike GetOrCreateJobState, only load and bandwidth changes trigger a save
					// here; display id and block size are updated silently.
					if (jobstate.MaxNetLoad!=NextRequest.MaxNetLoad || jobstate.PeakBandwidth!=NextRequest.PeakBandwidth){
						bIsNewStateInfo=true;
						jobstate.MaxNetLoad=NextRequest.MaxNetLoad;
						jobstate.PeakBandwidth=NextRequest.PeakBandwidth;
					}
					jobstate.LastJobReference=DateTime.UtcNow;		
					// The found job state is attached to the request for the handlers below.
					NextRequest.JobState=jobstate;					
				}//END LOCK JobStates
				if (bIsNewStateInfo) {
					JalviLia.MELRADEXThrottle.cMELRADEXThrottle.SaveJobInfo(NextRequest.JobId,NextRequest.JobDisplayId,0,((double)jobstate.MaxNetLoad/100));
				}

				// Resume and repeat requests go to the copy block task kept for the origin file
				// task.
				if (NextRequest.FileAction == FileTaskRequest.ActionRequests.ResumeWrites || NextRequest.FileAction == FileTaskRequest.ActionRequests.RepeatLastBlock) {
					if (cSPI.cSPILog.LogIsActive) {
						cSPI.cSPILog.InsertMsg($"Received Request: m_ReceivedRequestQueue={m_ReceivedRequestQueue.Count():n0}"  +
                            Environment.NewLine + NextRequest.ToString());
					}
					CopyBlockTask cbTask=null;
					lock (m_CopyBlockTasksForRemotes) {
						m_CopyBlockTasksForRemotes.TryGetValue(NextRequest.OriginFileTaskId,out cbTask);
					}
					// With no copy block task, buffers are released and a clone goes back as
					// CancelCopyBlockTasks. Its Busy paths are marked OrigContentMissing with a
					// warning exception.
					if (cbTask == null) {
						ServiceSet.ReleaseBuffers(NextRequest);
						FileTaskRequest ftr = NextRequest.Clone(false,true,false);
						ftr.RequestId=NextRequest.RequestId;
						SPIException ex = new SPIException(cSPI,true,null,0,SPI_Msg(5792), SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Service,"");
						foreach (var ap in ftr.ActionPaths.Where(ap => ap != null)) {
							if (ap.ActionResult == ActionPath.ActionResults.Busy) {
								ap.ActionResult = ActionPath.ActionResults.OrigContentMissing;
								ap.ResultEx = ex;
							}
						}
						ftr.Buffer = null;
						ftr.FileBuffers = null;
						ftr.FileAction = FileTaskRequest.ActionRequests.CancelCopyBlockTasks;
						// Aiming the reply at the origin task makes the receiving agent route it,
						// through the destination task branch below, to CopyBlockErrorReturned.
						ftr.DestinationFileTaskId=ftr.OriginFileTaskId;
						FileTaskRequestComplete(ftr);
					}
					else {
						cbTask.EnqueueBuffer(NextRequest);
					}
					return;
				}
				// A block of a remote source goes to the writer of the files its OpenDest opened
				// here. The writer answers the file's last block once it is written; the others
				// are answered now.
				if (NextRequest.FileAction == FileTaskRequest.ActionRequests.WRITE_COPY_BLOCK) {
					CreateAnyNeededCopyBlockTask(NextRequest,jobstate);
					// Only destination paths that have a FileIOGuid and no action yet are moved to
					// Initialized.
					foreach (var ap in NextRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.FileIOGuid != Guid.Empty && ap.ActionResult == ActionPath.ActionResults.NoAction)) {
						ap.ActionResult = ActionPath.ActionResults.Initialized;
					}
					// CreateAnyNeededCopyBlockTask runs first, so this lookup expects a task to
					// exist for the origin file task.
					FindCopyBlockTask(NextRequest.OriginFileTaskId).EnqueueBuffer(NextRequest);
					if ((NextRequest.Buffer.BlockType & FileBuffer.sectDescFlags.EndCopyOnFile) == 0) {
						ReturnWithoutData(NextRequest);
					}
					return;
				}
				if (NextRequest.DestinationFileTaskId != Guid.Empty && NextRequest.FileAction != FileTaskRequest.ActionRequests.SetOption) {
					// these are intertask requests to an existing task
					if (cSPI.cSPILog.LogIsActive) {
						cSPI.cSPILog.InsertMsg("Received DestTask Request: " + NextRequest.ToString());
					}
					FileTask destFileTask = null;
					lock (LockFileTaskPool) {
						// lets see if this Task already exists
						m_FileTaskPool.TryGetValue(NextRequest.DestinationFileTaskId,out destFileTask);
					}
					// A missing task or a task on another request leaves an error, which is
					// returned by the check at the end of this branch.
					if (destFileTask == null) {
                        NextRequest.ex = new SPIException(cSPI,null,0,"Unable to locate destination FileTask", SPIBase.EventSeverity.Error, SPIBase.EventCategory.IOHelper,"");
                    }
                    else if (NextRequest.ParentRequestId != destFileTask.CurrentFileTaskRequest.ParentRequestId && NextRequest.ParentRequestId != destFileTask.CurrentFileTaskRequest.RequestId) {
						// received RequestId is not supported in the existing Task
						// and not resume or pause writes for current RequestId
                        NextRequest.ex = new SPIException(cSPI,null,0,"Destination FileTask not processing expected request.", SPIBase.EventSeverity.Error, SPIBase.EventCategory.IOHelper,"");
                    }
                    else {
						// start the next phase of this request when possible
						if (cSPI.cSPILog.LogIsActive) {
							cSPI.cSPILog.InsertMsg("Processing request on destination FileTask");
						}
						if (NextRequest.FileAction == FileTaskRequest.ActionRequests.PauseDestWrites || NextRequest.FileAction == FileTaskRequest.ActionRequests.ResumeDestWrites) {
							// manage destination flow
							destFileTask.PauseOrResumeDestWriter(NextRequest);
						}
						else if (NextRequest.FileAction == FileTaskRequest.ActionRequests.CancelCopyBlockTasks) {
							destFileTask.CopyBlockErrorReturned(NextRequest);
						}
                        else if (NextRequest.FileAction == FileTaskRequest.ActionRequests.ResendStreamBlock) {
                            // Passes the block's sequence number, the upper-cased server name, and
                            // whether the block is flagged as an error.
                            destFileTask.ResendFileBlock(NextRequest.Buffer.SequenceNumber, NextRequest.ComServerNameUpper.ToUpperInvariant(), (NextRequest.Buffer.BlockType & FileBuffer.sectDescFlags.Error) != 0);
                        }
                        else {
							destFileTask.EnqueInterTaskRequest(NextRequest);
						}
						// The sending task waits for a reply.
						ReturnWithoutData(NextRequest);
						return;
					}
                    if (NextRequest.ex != null) {
						// return on error
						QueueRequestForReturn(NextRequest);
					}
					return;
				}

				// SetOption skips path connection. When ConnectToPaths returns true, the request
				// is flagged VerifyMFTMediaProcessing.
				if (NextRequest.FileAction != FileTaskRequest.ActionRequests.SetOption) {
					if (ConnectToPaths(NextRequest,jobstate)) {
						NextRequest.FileActnFlags|=FileTaskRequest.FileActionsFlags.VerifyMFTMediaProcessing;
					}
				}
				if (NextRequest.FileAction == FileTaskRequest.ActionRequests.FindData) {
					SPIFindData searchInfo = NextRequest.FindData;
					// Connects only for a search with a user name, no FTP properties and a
					// non-empty root path. On failure it sets ErrorCode 1065 and returns the
					// request.
					if (string.IsNullOrEmpty(searchInfo.PathUserName) == false && searchInfo.FtpProperties == null && string.IsNullOrEmpty(searchInfo.SearchPath.RootPath(false)) == false) {
						NextRequest.FileActnFlags |= FileTaskRequest.FileActionsFlags.VerifyMFTMediaProcessing;
                        NextRequest.ex = ConnectToPath(ProcessValue(searchInfo.PathUserName), ProcessValue(searchInfo.PathPassword), searchInfo.SearchPath.RootPath(false), jobstate);
						if (NextRequest.ex != null) {
							searchInfo.ErrorCode=1065;
							QueueRequestForReturn(NextRequest);
							return;
						}
					}
				}
				else if (NextRequest.FileAction == FileTaskRequest.ActionRequests.VolumeInfo) {
					// AgentReg1 and AgentReg2 fill the places where FindData passes the user name
					// and password.
					if ((NextRequest.VolumeInfo.AgentReg1 ?? string.Empty).Length > 0) {
						NextRequest.FileActnFlags|=FileTaskRequest.FileActionsFlags.VerifyMFTMediaProcessing;
						NextRequest.ex = this.ConnectToPath(NextRequest.VolumeInfo.AgentReg1, NextRequest.VolumeInfo.AgentReg2, NextRequest.VolumeInfo.Path, jobstate);;
						if (NextRequest.ex != null) {
							NextRequest.VolumeInfo.ErrorCode=1065;
							QueueRequestForReturn(NextRequest);
							return;
						}
					}
				}
				// The task is added to the pool under LockFileTaskPool before its worker starts,
				// so requests addressed to its TaskId can find it.
				FileTask newFileTask=null;
				lock (LockFileTaskPool) {
					newFileTask = new FileTask(jobstate);
					m_FileTaskPool.Add(newFileTask.TaskId,newFileTask);
					if (cSPI.cSPILog.LogIsActive) {
						cSPI.cSPILog.InsertMsg($"New FileTaskPool item. JobDisplayId={NextRequest.JobDisplayId}, m_FileTaskPool.Count={m_FileTaskPool.Count:n0}");
					}
				}//END LOCK
				newFileTask.StartFileTaskWorker(NextRequest);
				return;
			}
			catch (Exception ex3a) {
				SPI_AssertErrAttach(ex3a,"");
				// The exception is logged and rethrown, and ReceiveRequestTask's inner catch keeps
				// the loop running.
				throw;
			}
			finally {
				cSPI.SPIExit(nEnterVar);
				cSPI.cSPILog.BufferedLinesMax = 0;
				cSPI.LogTaskId = sSavedLogTaskId;
			}
		}
		/// <summary>
		/// Answers a request whose data the receiver keeps: the reply is a copy without its block
		/// and delta needs, as the reply's buffers are released once it is sent.
		/// </summary>
		private void ReturnWithoutData(FileTaskRequest Request) {
			// The reply keeps the original RequestId and drops the block and delta request, so the
			// received buffers stay with the writer.
			FileTaskRequest reply = Request.Clone(false,true,true);
			reply.RequestId = Request.RequestId;
			reply.Buffer = null;
			reply.DeltaRequest = null;
			QueueRequestForReturn(reply);
		}
		/// <summary>
		/// A computer name this service set reaches at a loopback address (another name for this
		/// computer in the configuration) is this computer too.
		/// </summary>
		private bool IsLoopbackName(string ComputerName) {
			IPAddress address;
			string accessName = ServiceSet.FindServiceByComputerName(ComputerName)?.AccessName ?? "";
			return string.Equals(accessName, "localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(accessName, out address) && IPAddress.IsLoopback(address));
		}
		/// <summary>
		/// An unknown job returns silently. The release runs after the m_JobStates lock is
		/// released.
		/// </summary>
		internal void ReleaseUNCThreadConnectionsForJobId(Guid JobId) {
			JobStateItem jobstate=null;
			lock (m_JobStates) {		// StackTrace of Locks
				if (!m_JobStates.TryGetValue(JobId,out jobstate)) return;
			}//END LOCK JobStates
			ReleaseUNCThreadConnections(jobstate);
		}
	}// class FileIOService
}
