/*
 * Answers three kinds of remote call: copy-progress polls, browse or SQL enumeration requests, and
 * service-status queries. A progress poll takes a snapshot of running file tasks and queued
 * delayed copies. It returns as many items as fit in half the message size and parks the rest in
 * m_DelayedCopyProgress for the same caller's next poll. A browse request is run on a background
 * task; ProcessBrowse creates or finds a browse or SQL object in m_BrowseItems and hands the
 * request to it. Results and errors come back through ReturnBrowseRequest, which sends them to the
 * calling machine. A status query fills an IOServiceStatus and, for most requestors, builds a
 * diagnostic text. Shared collections are each touched under their own lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using ZalveDor;
using JalmeDor;
using MELRADEXComServiceBaseLib;
using SPIComServiceSetLib;
using MELRADEXBrowseLib;
using SPIComConfigLib;
using SPICryptoLib;
using VelvaTec;
using MELRADEXSqlLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using JalviLia;
using static SPIBaseSource;

namespace GalveZo
{
    public partial class FileIOService : SPIServiceBase, IFileIOService, IUdpFileIOService, IDisposable
    {
		/// <summary>
		/// Returns one batch of statuses, or the initial empty array if anything throws, because
		/// that value is what the method returns after the catch. Items held back by an earlier
		/// poll under the same job and source key are returned first, and no new snapshot is taken
		/// until that backlog is used up.
		/// </summary>
		private FileActionStatus[] ProcessGetCopyProgress(CopyProgressRequest CopyProgressRequest, OperationContext Context)
		{
			// Starts at 0 so the finally block can call SPIExit even when SPIEnter was never
			// reached.
			int TraceIdx = 0;

			FileActionStatus[] ActionStatusesToBeReturned = new FileActionStatus[0];
			
			try
			{
				string SourceMachine = "";
				string SessionId = "";

				// An empty JobId means the poll covers every job. Otherwise a known job gets
				// LastJobReference refreshed, and log lines carry its display id.
				if (CopyProgressRequest.JobId != Guid.Empty)
				{
					JobStateItem JobState = null;

					lock(m_JobStates)
					{
						if (m_JobStates.TryGetValue(CopyProgressRequest.JobId, out JobState))
						{
							JobState.LastJobReference = System.DateTime.UtcNow;	                            
							cSPI.LogTaskId = JobState.JobDisplayId;
						}
					}
				}
				else
				{
					if (cSPI.SPIProgramId == SPIBase.SPIProgramIds.RDPService || cSPI.SPIProgramId == SPIBase.SPIProgramIds.RdcService)
					{
                        cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
					}
				}

	            // Entered only after LogTaskId is set, so the trace entry carries the job's id.
	            TraceIdx = cSPI.SPIEnter(this.ModuleName + ".ProcessGetCopyProgress");
	            
				Guid SourceId = new Guid();
				// Fills SourceId, SessionId and SourceMachine from the message headers in Context;
				// SourceId becomes part of the key for held-back items.
				ExtractHeaderValues(ref SourceId, ref SessionId, ref SourceMachine, Context);

				if (cSPI.cSPILog.LogIsActive)
				{
					cSPI.cSPILog.InsertMsg(string.Format("SourceMachine={0}, SourceId={1}, SessionId={2}", SourceMachine, SourceId, SessionId) + Environment.NewLine + CopyProgressRequest.ToString());
				}
				
				List<FileActionStatus> CurrentCopyProgress = null;

				// Joining job and source gives each caller polling the same job its own remainder.
				string RequestIds = CopyProgressRequest.JobId.ToString() + "|" + SourceId.ToString();

				lock (m_DelayedCopyProgress)
				{
					// Reading and removing under one lock hands a remainder to one poll only.
					if (m_DelayedCopyProgress.TryGetValue(RequestIds, out CurrentCopyProgress))
					{
						m_DelayedCopyProgress.Remove(RequestIds);
					}
				}

				if (CurrentCopyProgress == null)
				{
					CurrentCopyProgress = new List<FileActionStatus>();

					// A pool task is reported only if it is a copy or browse action, belongs to
					// the requested job (or any job for an empty JobId), and has a FileCopyStatus.
					lock (LockFileTaskPool)
					{
						foreach (FileTask Task in m_FileTaskPool.Values)
						{
							if (Task.CurrentFileTaskRequest != null)
							{
								if (Task.CurrentFileTaskRequest.IsCopyAction || 
									Task.CurrentFileTaskRequest.FileAction == FileTaskRequest.ActionRequests.Browse)
								{
									if ((Task.CurrentFileTaskRequest.JobId == CopyProgressRequest.JobId || 
                                        CopyProgressRequest.JobId == Guid.Empty))
									{
										if (Task.FileCopyStatus != null)
										{
											// When all jobs are polled, tasks whose job is no
											// longer in m_JobStates are skipped; the continue
											// moves to the next pool task.
											if (CopyProgressRequest.JobId == Guid.Empty)
											{
												JobStateItem JobState = null;

												lock (m_JobStates)
												{
													if (!m_JobStates.TryGetValue(Task.CurrentFileTaskRequest.JobId, out JobState)) continue;
												}
											}
											
											if (Task.CurrentFileTaskRequest.IsFolder)
											{
												// The flag is set on the task's own status, so it is
												// already present in every later clone.
												Task.FileCopyStatus.Flags |= FileActionStatus.FileActionFlags.IsFolder;                                 
    										}

											FileActionStatus ActionStatus = Task.FileCopyStatus.Clone();

											ActionStatus.RequestId = Task.CurrentFileTaskRequest.RequestId;

											TransmissionStatistics TransmissionStatistics = MELRADEXThrottle.cMELRADEXThrottle.StatisticsForTask(Task.TaskId, Task.JobState.JobId);

											// Encoded read plus write bytes from the throttle
											// statistics for this task; checked arithmetic sends
											// an overflow to the catch, which leaves the empty
											// result.
											ActionStatus.BytesTransmitted = checked(TransmissionStatistics.ReadEncodedBytes + TransmissionStatistics.WriteEncodedBytes);                                    

											CurrentCopyProgress.Add(ActionStatus);
										}
									}
								}
							}
						}
					}

					// Every queued delayed copy gets a placeholder status, whatever JobId was
					// asked for. Unlike pool entries, these carry BytesTransmitted -2 and
					// BytesCopied 0.
					lock (m_ReceivedRequestQueue)
					{
						foreach (FileTaskRequest fr in m_DelayedFileCopies)
						{
							FileActionStatus ActionStatus = new FileActionStatus();

							ActionStatus.BytesCopied = 0;
							ActionStatus.BytesTransmitted = -2;

							// Add delayed destination paths (ex: job is still analyzing the contents of a folder)
							
							List<string> FileDestRoots = new List<string>();

                            // Null paths are skipped. Only destination paths still Pending are
                            // listed, formatted as "[server]root"; server HOST1 with root D:\Data
                            // gives "[HOST1]D:\Data".
                            foreach (ActionPath ap in fr.ActionPaths.Where(ap => ( ap != null )))
							{
								if (ap.IsSourcePath == false && ap.ActionResult == ActionPath.ActionResults.Pending)
								{
									FileDestRoots.Add(string.Format("[{0}]{1}", ap.ComServerName, ap.RootPath));
								}
							}

							ActionStatus.DestRoots = FileDestRoots.ToArray();

							ActionStatus.FileAction = fr.FileAction;
							ActionStatus.FileName = fr.PrimaryFileName;
							ActionStatus.FileSize = 0;
							ActionStatus.Flags = FileActionStatus.FileActionFlags.None;

							if (fr.IsFolder)
							{
								ActionStatus.Flags |= FileActionStatus.FileActionFlags.IsFolder;                                 
    						}

							ActionStatus.LastActionActivityCheck = System.DateTime.UtcNow;
							ActionStatus.RequestId = fr.RequestId;
							ActionStatus.SourceRoot = "";
							// StartTime and the activity check share the same instant.
							ActionStatus.StartTime = ActionStatus.LastActionActivityCheck;
							ActionStatus.SubFolder = fr.Subfolder;

							// A negative SourcePathIdx leaves SourceRoot empty and FileSize 0.
							if (fr.SourcePathIdx >= 0)
							{
								ActionPath SourcePath = fr.ActionPaths[fr.SourcePathIdx];

								ActionStatus.SourceRoot = string.Format("[{0}]{1}", SourcePath.ComServerName, SourcePath.RootPath);
								ActionStatus.FileSize = SourcePath.SuperOpenParams.CurFileSize;
							}
							
							CurrentCopyProgress.Add(ActionStatus);
						}
					}
				}

				// The budget is half the maximum message size less 256. With 65536 the budget is
				// 32512, and item sizes 20000, 10000 and 5000 leave 12512, then 2512, then -2488.
				// The loop breaks at CP = 2, so two items are returned and the third is kept.
				int MaxPayloadSize = checked(MaxMessageSize / 2 - 256);

				int CP = 0;

				for (CP = 0; CP < CurrentCopyProgress.Count; CP = checked(CP + 1))
				{
					MaxPayloadSize = checked(MaxPayloadSize - CurrentCopyProgress[CP].ClassSize);

					if (MaxPayloadSize <= 0) break;
				}

				// CP reaching Count means everything fit; the list is cleared so the logged
				// remainder is 0.
				if (CP >= CurrentCopyProgress.Count)
				{
					ActionStatusesToBeReturned = CurrentCopyProgress.ToArray();
					
					CurrentCopyProgress.Clear();
				}
				else
				{
					// The first item of the batch carries DelayedCopyReturn to mark that more
					// items are held for a later poll.
					CurrentCopyProgress[0].Flags |= FileActionStatus.FileActionFlags.DelayedCopyReturn;

				 	// Take(CP) excludes the item that used up the budget; it heads the stored
				 	// remainder.
				 	ActionStatusesToBeReturned = CurrentCopyProgress.Take(CP).ToArray();

					CurrentCopyProgress.RemoveRange(0, CP);
					
					lock (m_DelayedCopyProgress)
					{
						m_DelayedCopyProgress.Add(RequestIds, CurrentCopyProgress);
					}
				}

				if (ActionStatusesToBeReturned != null && ActionStatusesToBeReturned.Count() > 0)
				{
					// Bit 128 of DetailLevel adds one log line per returned status.
					if (cSPI.cSPILog.LogIsActive && (cSPI.cSPILog.DetailLevel & 128) != 0)
					{
						StringBuilder basLog = new StringBuilder(4 * 1024);

						foreach (FileActionStatus fStatus in ActionStatusesToBeReturned)
						{
							basLog.AppendLine(fStatus.ToString());
						}

						cSPI.cSPILog.InsertMsg(basLog.ToString());
					}
				}
				
				if (cSPI.cSPILog.LogIsActive)
				{
					cSPI.cSPILog.InsertMsg(string.Format("GetCopyProgress JobId={0}, ItemsReturned={1:n0}, Remaining Items={2:n0}, SessionId={3}", 
                            CopyProgressRequest.JobId.ToString(), ActionStatusesToBeReturned.Length, CurrentCopyProgress.Count, SessionId));
				}
			}
			catch (Exception e)
			{
				SPI_AssertErrAttach(e, "", "");
			}
			finally
			{
				cSPI.SPIExit(TraceIdx);
			}

			return ActionStatusesToBeReturned;
		}

		#region IFileIOService CallBacks
		
 		/// <summary>
 		/// OperationContext.Current is thread-bound, so it is captured before the work moves to
 		/// another thread. The reply value is always null; browse results reach the caller through
 		/// ReturnBrowseRequest.
 		/// </summary>
 		public FileTaskRequestReply BrowseWithReply(BrowseRequest BrowseRequest)
		{
			var Context = OperationContext.Current;
			return cSPI.RunAsTask<FileTaskRequestReply>(() =>
			{
				ProcessBrowse(BrowseRequest, false, Context);

				return null;
			});	
		}

		/// <summary>
		/// One-way form of BrowseWithReply; the caller receives nothing directly, and results are
		/// sent back through ReturnBrowseRequest.
		/// </summary>
		public void Browse(BrowseRequest Request)
		{
			var Context = OperationContext.Current;
			cSPI.RunAsTask<bool>(() =>
			{
				ProcessBrowse(Request, true, Context);
				
                return true;
			});
		}

		//-----------------------------------------------------------
		// Process locally
		//-----------------------------------------------------------
		private void ProcessBrowse(BrowseRequest Request, bool IsOneWay, 
		                           OperationContext Context)
		{
            int TraceIdx = 0;
			
			BrowseItem BrowseItm = null;
            System.Security.Principal.WindowsImpersonationContext WImpContext = null;

			try
            {
                // Log lines carry the job's display id when the request has one, otherwise the
                // service-wide id.
                if ((Request.JobDisplayId ?? string.Empty).Length > 0)
                {
                    cSPI.LogTaskId = Request.JobDisplayId;
                }
                else
                {
                    cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                }

				TraceIdx = cSPI.SPIEnter(this.ModuleName + ".ProcessBrowse");
				
				string SessionId = "";

				// The request's own source values are defaults that the headers may override. They
				// are written back because ReturnBrowseRequest routes the reply by SourceMachine.
				Guid SourceId = Request.SourceId;
				string SourceMachine = Request.SourceMachine;

				ExtractHeaderValues(ref SourceId, ref SessionId, ref SourceMachine, Context);

				Request.SourceMachine = SourceMachine;
				Request.SourceId = SourceId;
				
                if (cSPI.cSPILog.LogIsActive)
				{
					cSPI.cSPILog.InsertMsg(string.Format("SourceMachine={0}, SourceId={1}, SessionId={2}",
						Request.SourceMachine, Request.SourceId, SessionId) + Environment.NewLine + Request.ToString());
				}

				// Impersonate if able to

				System.Security.Principal.WindowsIdentity CallerWindowsIdentity = null;

				// Impersonates only a non-anonymous Windows caller. Any failure is swallowed and
				// the browse continues under the service's own identity; the finally block undoes
				// impersonation on this thread.
				try
				{
					if (System.ServiceModel.ServiceSecurityContext.Current != null)
					{
						CallerWindowsIdentity = System.ServiceModel.ServiceSecurityContext.Current.WindowsIdentity;
						
						if (CallerWindowsIdentity != null && !CallerWindowsIdentity.IsAnonymous)
						{
							cSPI.cSPILog.InsertMsg(string.Format("RequesterId={0}, IsAnonymous={1}", CallerWindowsIdentity.Name, CallerWindowsIdentity.IsAnonymous));

							WImpContext = CallerWindowsIdentity.Impersonate();
						}
					}
				}
				catch (Exception)
				{
					CallerWindowsIdentity = null;
				}
				
                Request.AgentReg1 = ProcessValue(Request.AgentReg1);
                Request.AgentReg2 = ProcessValue(Request.AgentReg2);
                Request.SQLReg1 = ProcessValue(Request.SQLReg1);
                Request.SQLReg2 = ProcessValue(Request.SQLReg2);

                // An empty BrowseClassId marks a first request. StartEnumeration gets a Browse
                // object and every other type an SPISql object, both with ReturnBrowseRequest as
                // the reply callback. The new id is written into the request so follow-up requests
                // find the same object.
                if (Request.BrowseClassId == System.Guid.Empty)
                {
                    BrowseItm = new BrowseItem();

                    if (Request.RequestType == BrowseRequest.RequestTypes.StartEnumeration)
                    {
                        SPIBase basBrowse = cSPI;
                        // cSPI is passed by reference and reassigned afterwards, so the
                        // constructor may replace it.
                        BrowseItm.BrowseCls = new MELRADEXBrowseLib.Browse(ref basBrowse, ReturnBrowseRequest);
                        cSPI = basBrowse;

                        Request.BrowseClassId = BrowseItm.BrowseCls.BrowseId;
                    }
                    else
                    {
                        BrowseItm.SQLCls = new SPISql(cSPI, ReturnBrowseRequest);

                        Request.BrowseClassId = BrowseItm.SQLCls.SpiSqlId;
                    }

                    lock (m_BrowseItems)
                    {
                        m_BrowseItems.Add(Request.BrowseClassId, BrowseItm);
                    }
                }
                else
                {
                    // Find browse object for initial receipt of folder node request or next reqeust of child folders after 
                    //   enumerating the first requested folder node
                    lock (m_BrowseItems)
                    {
                        // A follow-up whose object was already removed, for example after a Done
                        // reply, gets an error reply instead of processing.
                        m_BrowseItems.TryGetValue(Request.BrowseClassId, out BrowseItm);
                    }

                    if (BrowseItm == null)
                    {
                        Request.ExceptionData = new JalmeDor.MELRADEXExceptionData(0, "Desired browse class no longer exists.",
                                                                                        SPIBase.EventSeverity.Error, SPIBase.EventCategory.FileList);
                        ReturnBrowseRequest(Request);

                        return;
                    }
                }

                // Processing runs on a long-running task and this method returns without waiting.
                // The log task id is captured here and reapplied inside the task so its log lines
                // keep the same id.
                if (BrowseItm.BrowseCls != null)
                {
                    var LocalLogTaskId = cSPI.LogTaskId;
                    cSPI.StartNewTask(() =>
                    {
                        cSPI.LogTaskId = LocalLogTaskId;

                        BrowseItm.BrowseCls.ProcessBrowseRequest(Request);
                    }, TaskCreationOptions.LongRunning);
                }
                else
                {
                    var LocalLogTaskId = cSPI.LogTaskId;
                    cSPI.StartNewTask(() =>
                    {
                        cSPI.LogTaskId = LocalLogTaskId;

                        BrowseItm.SQLCls.ProcessBrowseRequest(Request);
                    }, TaskCreationOptions.LongRunning);
                }
			}
			catch (Exception e)
			{
				// Any failure is packed into ExceptionData and sent back, so the caller still
				// receives a reply.
				SPI_AssertErrAttach(e, "", "");
				
				Request.ExceptionData = new JalmeDor.MELRADEXExceptionData(e);

				ReturnBrowseRequest(Request);
			}
			finally
			{
                if (WImpContext != null) WImpContext.Undo();
				
				cSPI.SPIExit(TraceIdx);
			}
		}

		/// <summary>
		/// Reply path for the browse and SQL objects and for ProcessBrowse's error cases; it never
		/// throws to its caller, because exceptions are only logged.
		/// </summary>
		private void ReturnBrowseRequest(BrowseRequest BrowseRequest)
		{
			int TraceIdx = 0;

			try
            {
                if ((BrowseRequest.JobDisplayId ?? string.Empty).Length > 0)
                {
                    cSPI.LogTaskId = BrowseRequest.JobDisplayId;
                }
                else
                {
                    cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                }
	            
                TraceIdx = cSPI.SPIEnter(this.ModuleName + ".ReturnBrowseRequest");

				// Remove from processing list if reached the end and have a final folder listing (empty or with content)
				
				if (BrowseRequest.RequestType == BrowseRequest.RequestTypes.TreeDoneError ||
					BrowseRequest.RequestType == BrowseRequest.RequestTypes.TreeEnumerationDone ||
                    BrowseRequest.RequestType == BrowseRequest.RequestTypes.BrowseDone)
				{
					lock (m_BrowseItems)
					{
						m_BrowseItems.Remove(BrowseRequest.BrowseClassId);
					}
				}

				// Replies are routed by machine name; if no service entry matches, the reply is
				// only logged and then dropped.
				ComServiceItem CallingMachine = m_ServiceSet.FindServiceByComputerName(BrowseRequest.SourceMachine);

				if (CallingMachine == null)
				{
					if (cSPI.cSPILog.LogIsActive)
					{
						cSPI.cSPILog.InsertMsg(string.Format("Failed to find browse reply SourceMachine={0}", BrowseRequest.SourceMachine));
					}
					return;
				}
				
				CallingMachine.FileIOBrowseResponse(BrowseRequest);               
			}
			catch (Exception e)
			{
				SPI_AssertErrAttach(e, "", "");
			}
			finally
			{
				cSPI.SPIExit(TraceIdx);				
			}
		}		

		/// <summary>
		/// Captures the WCF context before switching threads and returns whatever
		/// ProcessGetServiceStatus builds.
		/// </summary>
		public IOServiceStatus GetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine)
		{
			var Context = OperationContext.Current;
			return cSPI.RunAsTask<IOServiceStatus>(() =>
			{
				return ProcessGetServiceStatus(JobId, ProgramType, RequestorMachine, Context);
			});
		}	

		/// <summary>
		/// Always returns a Status object; an exception leaves the fields set so far, and the
		/// finally block logs it.
		/// </summary>
		private IOServiceStatus ProcessGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, OperationContext Context)
		{
			int TraceIdx = 0;
            cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;

            IOServiceStatus Status = new IOServiceStatus();

			SPIBase.SPIProgramIds RequestorProgramId = (SPIBase.SPIProgramIds)ProgramType;
			
			try
			{
				TraceIdx = cSPI.SPIEnter(this.ModuleName + ".ProcessGetServiceStatus");

				string SourceMachine = "";
				string SessionId = "";

				Guid SourceId = new Guid();
				ExtractHeaderValues(ref SourceId, ref SessionId, ref SourceMachine, Context);

				if (cSPI.cSPILog.LogIsActive)
				{
					cSPI.cSPILog.InsertMsg(string.Format("SourceMachine={0}, SourceId={1}, SessionId={2}",
						SourceMachine, SourceId, SessionId));
				}
				
				Status.CurrentUTCTime = System.DateTime.UtcNow;
				Status.DBDateZero = SPIBase.DBDateZero;

				// Seeds the by-ref argument with the object's current minimum, which RDCVersion
				// may update before it is stored back.
				int MinimumRDCVersion = Status.MinimumRDCVersion;

				Status.RDCVersion = VelvaTec.MELRADEXServerInfo.RDCVersion(ref MinimumRDCVersion);

				Status.MinimumRDCVersion = MinimumRDCVersion;

				Status.OSVersionString = Environment.OSVersion.Version.ToString();
                Status.ServiceStartTime = m_ServiceStartTime;
				Status.ServiceVersionString = SPI_AssemblyFileVersion();
				// Major and minor parts of the executing assembly's file version.
				Status.ServiceVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileMajorPart;
				Status.ServiceRelease = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileMinorPart;

				Status.SystemFeatureFlags = IOServiceStatus.SystemFeatures.None;
				// This file I/O service is the MFT agent's own (a test connection reads the flag as the agent software installed).
				Status.SystemFeatureFlags |= IOServiceStatus.SystemFeatures.MFTService;

				// Feature flags are OR-ed onto None, so each check adds its bit independently.
				if (IsLockingDriverPresent())
				{
					Status.SystemFeatureFlags |= IOServiceStatus.SystemFeatures.LockingInstalled;
				}

				// Reported as soon as the active copy count reaches the configured maximum.
				if (NumActiveFileCopies >= MaxActiveFileCopies)
				{
					Status.SystemFeatureFlags |= IOServiceStatus.SystemFeatures.MaxActiveCopiesReached;
				}

				// BaseUtcOffset ignores daylight saving; a zone at UTC-5 gives -300 all year.
				Status.TimeZoneUtcOffset = Convert.ToInt32(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

				// Only remote connections with a positive latency are included, keyed by
				// upper-case server name; an empty map is sent as null.
				Status.ConnectionsLatency = ServiceSet.Values.Where(c => !c.OnLocalMachine && c.Latency > 0).ToDictionary(x => x.ComServerNameUpper, x => Convert.ToSingle(x.Latency));

				if (Status.ConnectionsLatency != null && Status.ConnectionsLatency.Count == 0)
				{
					Status.ConnectionsLatency = null;
				}
				
				Status.StatusMessage = "";
				
				// The diagnostic text is skipped for RDC service requestors, and for RDP service
				// requestors unless the product category is RplusCloud.
				if (RequestorProgramId != SPIBase.SPIProgramIds.RDPService ||
				    cSPI.ProductCategory == SPIBase.ProductCategories.RplusCloud)
				{				
					if (RequestorProgramId != SPIBase.SPIProgramIds.RdcService)
					{
						// JobState is here to look-up the this job, if it exists, to adjust the log bits about this job

						JobStateItem JobState = null;
						
						StringBuilder basLog = new StringBuilder(2048);

						lock(m_JobStates)
						{							
							basLog.AppendFormat("JobStates.Count={0:n0}, RequesterMachine={1}", 
							                    m_JobStates.Count, RequestorMachine);

							// Each job gets its own block. The requested job also has
							// LastJobReference refreshed and is kept in JobState, which later
							// enables the detailed listings.
							foreach (JobStateItem JSI in m_JobStates.Values)
							{
								if (JSI.JobId == JobId)
								{
									if (RequestorProgramId != SPIBase.SPIProgramIds.RDPService || 
                                        cSPI.ProductCategory == SPIBase.ProductCategories.RplusCloud)
									{
										if (RequestorProgramId != SPIBase.SPIProgramIds.RdcService)
										{
											JSI.LastJobReference = System.DateTime.UtcNow;
											JobState = JSI;
										}
									}
								}
							
								basLog.Append(Environment.NewLine); // Each job starts with a new line
								basLog.Append(Environment.NewLine); // Add a spacer line between jobs

								basLog.AppendFormat("JobDisplayId={0}, JobId={1}, MaxDataBlocksize={2:n0}, MaxNetLoad={3}%" + Environment.NewLine +
								                    "    PeakBandwidth={4:n0}K/Sec, LastJobReference.ToLocalTime={5:yyyy-MM-dd HH:mm:ss}, NumActiveFileIOClasses={6:n0}",
								                    JSI.JobDisplayId, JSI.JobId.ToString(), JSI.MaxDataBlocksize, JSI.MaxNetLoad, JSI.PeakBandwidth, 
								                    JSI.LastJobReference.ToLocalTime(), JSI.NumActiveFileIOClasses);
								
								// The busy-action messages are copied into a list before they are
								// enumerated.
								foreach (string Msg in (new List<string>(JSI.BusyCopyActions.Values)))
								{
									basLog.Append(Environment.NewLine);
									basLog.Append(Msg);
								}								
							}
						}
						
						basLog.Append(Environment.NewLine);

	                    basLog.AppendFormat("NumActiveFileCopies={0:n0}, MaxActiveFileCopies={1:n0}", NumActiveFileCopies, MaxActiveFileCopies);
	                    
	                    basLog.AppendFormat(", m_ReceivedRequestQueue.Count={0:n0}", m_ReceivedRequestQueue.Count());

	                    int TotalDelayedProgress = 0;

						lock (m_ReturnMsgs)
						{
							foreach (ReturnMsgsControl rc in m_ReturnMsgs.Values)
							{
								// Sums the return messages still waiting across all return-message
								// controls; checked arithmetic sends an overflow to the catch.
								TotalDelayedProgress = checked(TotalDelayedProgress + rc.RequestsToReturn.Count()); 
							}
						}

						basLog.AppendFormat(", RequestsToReturn Count={0:n0}", TotalDelayedProgress);

	                    basLog.AppendFormat(", m_BrowseItems.Count={0:n0}", m_BrowseItems.Count);

	                    // StatusMessage is taken here, so the task and class listings appended
	                    // below reach only the log, not the caller.
	                    Status.StatusMessage = basLog.ToString();

	                    lock (LockFileTaskPool)
	                    {
							if (m_FileTaskPool.Count > 0)
							{
								basLog.Append(Environment.NewLine); // Ends the job list 
							}

							basLog.Append(Environment.NewLine);	// Blank line before content
							
							basLog.AppendFormat("m_FileTaskPool.Count={0:n0}", m_FileTaskPool.Count);

							// Per-task lines appear in debug mode, or when the requested job was
							// found and DetailLevel bit 512 is set.
							if (cSPI.DebugMode || (JobState != null && (cSPI.cSPILog.DetailLevel & 512) != 0))
							{
								foreach (FileTask Task in m_FileTaskPool.Values)
								{
									basLog.Append(Environment.NewLine);
									basLog.Append(Task.ToString());
								}
							}                	
	                    }

						lock (m_CopyBlockTasksForRemotes)
						{
							if (m_CopyBlockTasksForRemotes.Count > 0)
							{
								basLog.Append(Environment.NewLine); // Ends the job list 
							}

							basLog.Append(Environment.NewLine);	// Blank line before content
							
							basLog.AppendFormat("m_CopyBlockTasksForRemotes.Count={0:n0}", m_CopyBlockTasksForRemotes.Count);

							if (cSPI.DebugMode || (JobState != null && (cSPI.cSPILog.DetailLevel & 512) != 0))
							{
								foreach (CopyBlockTask Task in m_CopyBlockTasksForRemotes.Values)
								{
									basLog.Append(Environment.NewLine);
									basLog.Append(Task.ToString());
								}
							}                	
	                    }

						if (cSPI.DebugMode || (JobState != null && (cSPI.cSPILog.DetailLevel & 512) != 0))
						{
							basLog.Append(Environment.NewLine);
							basLog.Append(Environment.NewLine);

							basLog.Append(FileIOItem.TraceClassList());
						}
						
						// The full text is logged only under the same condition that adds the
						// detailed listings.
						if (cSPI.DebugMode || (JobState != null && (cSPI.cSPILog.DetailLevel & 512) != 0))
						{
							if (cSPI.cSPILog.LogIsActive)
							{	
								cSPI.cSPILog.InsertMsg(basLog.ToString());
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				SPI_AssertErrAttach(e, "", "");
			}
			finally
			{
				// Logs the returned status even after an exception, before the trace exit.
				if (cSPI.cSPILog.LogIsActive)
				{
					cSPI.cSPILog.InsertMsg(string.Format("Requester ProgramType={0}, RequesterJobId={1}",
						RequestorProgramId.ToString(), JobId.ToString()) + Environment.NewLine + Status.ToString());
				}
				cSPI.SPIExit(TraceIdx);
			}
			
			return Status;
		}
		
		#endregion
	}
}
