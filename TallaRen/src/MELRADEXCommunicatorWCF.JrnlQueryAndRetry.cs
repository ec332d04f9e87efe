/*
 * Sends journal queue requests and journal status queries, decides whether a failed transmission
 * is retried, and records the outcome of asynchronous proxy calls. Each sender uses one of three
 * routes: the in-process hub bus, a callback channel from a connection the target opened, or the
 * direct client proxy. Both senders loop: take m_LockJrnlClient, send, turn any failure into an
 * SPIException through SaveCommunicationsException, then ask ShouldTransmissionBeRetried in
 * finally whether to go round again. ProcessRequestCompletionEvent stores an async call's result
 * or error in its AsyncRequestItem and signals that item's event. m_ActiveRequestCount is raised
 * and lowered around each attempt, and LogTaskId is saved on entry and put back after bus calls
 * and on errors.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Discovery;
using ProtoBuf;
using System.Linq;
using System.ComponentModel;

using System.Runtime.CompilerServices;

using SPIStdBaseWLib; 
using LandaRia;
using SPIStdEnumLib;
using SPICryptoLib;
using JalviLia;
using VelvaTec;

using SPIComConfigLib;
using JalmeDor;
using MELRADEXServiceBusLib;
using BraleLix;
using ISPIFileJrnlCallback = ZalveDor.ISPIFileJrnlCallback;

namespace TallaRen
{
	public partial class SPICommunicatorWCF : ISPICommunicator, IDisposable
	{
		/// <summary>
		/// Returns true only when the caller should resend, and then sets MELRADEXEx to null.
		/// RetryCount is a running count of retries the caller keeps across attempts; this method
		/// increments it. On a final failure it may drop the connection, and for services other
		/// than FileIO it consumes AsyncReq.
		/// </summary>
		internal bool ShouldTransmissionBeRetried(ref LandaRia.SPIException MELRADEXEx, ref AsyncRequestItem AsyncReq, ref int RetryCount, string ServiceName, bool ViaCallback = false, int RetryLimit = 3)
		{
			if (AsyncReq != null)
			{
				// An exception already passed in by the caller takes precedence over the one the
				// async item carries.
				if (AsyncReq.Ex != null && MELRADEXEx == null)
				{
					MELRADEXEx = AsyncReq.Ex;
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("AsyncReq Exception Returned: " + MELRADEXEx.ToString()), true, true);
				}
				// Outside the FileIO service, the async item is finished here: the set is told the
				// FileIO request was aborted, the item is disposed, and the caller's reference is
				// set to null.
				if (ServiceName != m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService)
				{
					MELRADEXCommunicatorSetWCF.s_CommunicatorSet.FileIORequestAborted(AsyncReq.Key);
					AsyncReq.Dispose();
					AsyncReq = null;
				}
			}
			// These early returns happen before the drop logic at the end, so no exception,
			// connections being dropped, a non-direct connector, a non-communications error or
			// program shutdown never drop a connection here.
			if (MELRADEXEx == null)
				return false;

			if (DroppingConnections)
				return false;
			if (m_Connector.UseDirectConnection == false)
				return false;
			if (this.IsCommunicationsException(MELRADEXEx) == false)
				return false;
			if (SPIBaseSource.cSPI.SPI_TerminateProgram)
				return false;

			bool Retry = false;

			// CommCommError and these two categories skip retry entirely and reach the drop branch
			// with Retry still false.
			if (MELRADEXEx.EventCategory != SPIBase.EventCategory.CommCommError
			&& (int)MELRADEXEx.EventCategory != 145
			&& (int)MELRADEXEx.EventCategory != 147
				)
			{
				//Default retry limit = 3 unless reset
				if (RetryLimit == 3)
				{
					// The limit is raised only when the caller left the default of 3. Callback
					// transmissions get 5, and so do others once at least 5 direct connections are
					// available. A caller passing 4 keeps 4.
					if (ViaCallback)
						RetryLimit = 5;
					else
					{
						if (this.FileIOConnectionSet.NumAvailableDirectConenctions >= 5)
							RetryLimit = 5;
					}
				}

				// With a limit of 3, counts 0, 1 and 2 allow a retry, and the failure seen at
				// count 3 ends the loop.
				if (RetryCount >= RetryLimit)
				{
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("No retry will be attempted because RetryCount={0:n0} ", RetryCount), true, true);
					Retry = false;
				}
				else
				{
					RetryCount++;

					// The exception message is matched in order and the first matching branch
					// wins. A message matching none of them still increments RetryCount but leaves
					// Retry false.
					string m = MELRADEXEx.Message;
					if (MELRADEXEx.EventCategory == (SPIBase.EventCategory)127 || MELRADEXEx.EventCategory == SPIBase.EventCategory.CommSocketTimedout)//Invalid message probably due to disconnect - try again
					{
						// Only the first such failure is retried. Trace: timeout, count 0 to 1,
						// retry; timeout again, count 1 to 2, category becomes CommCommError, no
						// retry, connection dropped.
						if (RetryCount <= 1)
						{
							if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying {0}. RetryCount={1:n0}", MELRADEXEx.EventCategory, RetryCount), true, true);
							Retry = true;
						}
						else
							MELRADEXEx.EventCategory = SPIBase.EventCategory.CommCommError;//=122
					}
					else if (m.Contains("Sockets.SocketException") && m.Contains("forcibly closed"))
					{	//System.Net.Sockets.SocketException forcibly closed by remote host
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying Sockets.SocketException for forcibly closed. RetryCount={0:n0}", RetryCount), true, true);
						Retry = true;
					}
					else if (m.Contains("CommunicationObjectFaultedException"))
					{
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying CommunicationObjectFaultedException. RetryCount={0:n0}", RetryCount), true, true);
						// This case ends with no retry and falls through to the drop branch.
						Retry = false;
					}
					else if (m.Contains("ServiceModel.CommunicationException"))
					{
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying ServiceModel.CommunicationException. RetryCount={0:n0}", RetryCount), true, true);
						Retry = true;
					}
					else if (m.Contains("ServiceModel.CommunicationObjectAbortedException"))
					{
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying ServiceModel.CommunicationObjectAbortedException. RetryCount={0:n0}", RetryCount), true, true);
						// An aborted communication object is resent only when the transmission
						// went through the callback route.
						Retry = ViaCallback;
					}
					else if (m.Contains("SessionKeyExpiredException"))
					{
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying SessionKeyExpiredException. RetryCount={0:n0}", RetryCount), true, true);
						// The decrement undoes the increment above, so repeated session-key
						// failures never reach the limit.
						RetryCount--; //This exception doesn't count on retry limit                     
						Retry = true;
					}
					else if (m.Contains("SecuritySessionKeyIsStale"))
					{
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying SecuritySessionKeyIsStale. RetryCount={0:n0}", RetryCount), true, true);
						RetryCount--; //This exception doesn't count on retry limit                     
						Retry = true;
					}
				}
			}

			if (Retry)
			{
				// Clearing the exception means the caller's loop ends with no error if the next
				// attempt succeeds.
				MELRADEXEx = null;
				return true;
			}
			else
			{
				// Every other service drops this one connection after a final failure. The FileIO
				// service keeps its connections unless the failure is a dropped connection (Mono
				// leaves such a channel open), so the next call connects again.
				if (ServiceName != m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService || m_Connector.IsDroppedConnection(MELRADEXEx))
					DropSingleConnection(MELRADEXEx, ServiceName);
				return false;
			}
		}

		/// <summary>
		/// Puts the last-failure time of each configured outbound connection back to the base
		/// library's zero date.
		/// </summary>
		internal void ResetConnectionList()
		{
			foreach (SPIComConfigLib.OutboundConnection oc in this.ComputerConfig.AvailableConnectionConfigs)
			{
				oc.LastDestFailureTime = LandaRia.SPIBase.DBDateZero;
			}
		}

		/// <summary>
		/// Sends MonitorRequest to the target's journal service and returns true, or throws the
		/// last exception once retries stop. Awaiting a zero delay does not yield, so the body runs
		/// synchronously on the caller's thread.
		/// </summary>
		public async Task<bool> JrnlQueueQueryJournalAsync(RequestMonitor MonitorRequest)
		{
			await Task.Delay(0);

			int RoutineIdx = 0;
			JrnlConnected();

			LandaRia.SPIException ExConnect = null;
			bool ClientLocked = false;
			bool Repeat = false; int RetryCount = 0;
			string SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

			do
			{
				// Each resend carries a fresh RequestId, so the receiver sees it as a request
				// separate from the failed one.
				if (Repeat)
					MonitorRequest.RequestId = Guid.NewGuid();

				Repeat = false;

				try
				{
					RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".JrnlQueueQueryJournalAsync");
					// The hub and direct routes release the mutex before sending. The callback
					// route holds it through the send, and finally releases it. ClientLocked
					// records which case applies so the mutex is released exactly once.
					this.m_LockJrnlClient.WaitOne();
					ClientLocked = true;
					Interlocked.Increment(ref m_ActiveRequestCount);

					if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(MonitorRequest.ToString(), true, true);
					// Hub route: the request is queued on the in-process journal bus with no
					// network call.
					if (m_Connector.IsHubService)
					{
						m_LockJrnlClient.ReleaseMutex();
						ClientLocked = false;
						MELRADEXExceptionData ExResponse = null;
						ExResponse = MELRADEXServiceBusLib.MELRADEXJrnlBus.QueueRequest(MonitorRequest);
						SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
						if (ExResponse != null)
						{
							ExConnect = ExResponse.CreateMELRADEXException(SPIBaseSource.cSPI);
						}
					}
					else if (m_Connector.UseDirectConnection == false)
					{
						// Callback route: the call reuses the operation context of the connection
						// the target machine opened. Without one, a CommCommError is thrown, which
						// ShouldTransmissionBeRetried never retries.
						OperationContext Context = MELRADEXServiceBusLib.MELRADEXJrnlBus.GetJournalOperationContext(m_Connector.ComputerNameUpper);
						if (Context == null)
							throw new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, string.Format("No Journal callback connection is available to {0}. ", ComputerName), SPIBase.EventSeverity.Err, SPIBase.EventCategory.CommCommError);

						ISPIFileJrnlCallback Callback = Context.GetCallbackChannel<ISPIFileJrnlCallback>();
						// Headers set inside this scope go on the outgoing message of this
						// channel. The operation timeout is taken from the connector for each
						// call.
						using (new OperationContextScope(Context))
						{
							MELRADEXMsgHeader<System.Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
							MELRADEXMsgHeader<System.Guid>.SetCurrent("RequestId", MonitorRequest.RequestId);
							MELRADEXMsgHeader<string>.SetCurrent("Action", "QueueRequest");
							MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
							MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
							MELRADEXMsgHeader<System.Guid>.SetCurrent("SourceId", this.m_ConnectorSet.SourceId);

							Context.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);
							MELRADEXExceptionData ExResponse = Callback.CallbackQueueRequest(MonitorRequest);
							m_Connector.JrnlLastMsgTime = DateTime.UtcNow;
							if (ExResponse != null)
							{
								ExConnect = ExResponse.CreateMELRADEXException(SPIBaseSource.cSPI);
							}
						}
					}
					else
					{
						MELRADEXExceptionData ExResponse = null;
						// The client is copied while the lock is held so this send keeps using it
						// even if m_JrnlClient is replaced after the mutex is released.
						SPIFileJrnlProxy.SPIFileJrnlClient LocalClient = this.m_JrnlClient;
						m_LockJrnlClient.ReleaseMutex();
						ClientLocked = false;
						using (new OperationContextScope(LocalClient.InnerChannel))
						{
							MELRADEXMsgHeader<System.Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
							MELRADEXMsgHeader<System.Guid>.SetCurrent("RequestId", MonitorRequest.RequestId);
							MELRADEXMsgHeader<string>.SetCurrent("Action", "QueueRequest");
							MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
							MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
							MELRADEXMsgHeader<System.Guid>.SetCurrent("SourceId", this.m_ConnectorSet.SourceId);

							ExResponse = LocalClient.QueueRequest(MonitorRequest);

						}
						// The service reports errors as returned data rather than by throwing.
						// Converting that data puts it through the same retry decision as a thrown
						// exception.
						if (ExResponse != null)
						{
							ExConnect = ExResponse.CreateMELRADEXException(SPIBaseSource.cSPI);
						}
						else if (JrnlConnected()) m_Connector.JrnlLastMsgTime = DateTime.UtcNow;
					}

				}
				catch (Exception e)
				{
					SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
					// Any exception, including ones thrown by this method itself, becomes
					// ExConnect and is judged in finally.
					ExConnect = SaveCommunicationsException(e);
				}
				finally
				{
					{
						AsyncRequestItem AsyncReq = null;
						// No async item is involved, so only ExConnect governs the decision.
						// Naming the journal service means a final failure drops this connection.
						Repeat = ShouldTransmissionBeRetried(ref ExConnect, ref AsyncReq, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService);
					}

					Interlocked.Decrement(ref m_ActiveRequestCount);
					SPIBaseSource.cSPI.SPIExit(RoutineIdx);
					if (ClientLocked)
					{
						this.m_LockJrnlClient.ReleaseMutex();
						ClientLocked = false;
					}
				}
			} while (Repeat);

			// Reaching here with ExConnect set means retries ended or were refused.
			if (ExConnect != null) throw ExConnect;
			return true;
		}

		/// <summary>
		/// Completion handler for async proxy calls. Results are stored only when UserState is
		/// exactly an AsyncRequestItem. Any other completion has its error, if present, attached to
		/// the error log.
		/// </summary>
		internal void ProcessRequestCompletionEvent(Object sender, System.ComponentModel.AsyncCompletedEventArgs e, string SourceDesc, MELRADEXExceptionData Ex = null)
		{
			string SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

			m_ConnectorSet.TraceToAgent(false);
			try
			{
				Interlocked.Increment(ref m_ActiveRequestCount);
				SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("ProcessRequestCompletionEvent SourceDesc={0} e.Canceled={1}", SourceDesc, e.Cancelled), true, true);

				if (e.UserState != null && e.UserState.GetType() == typeof(AsyncRequestItem))
				{

					// The item is looked up again by key under the shared list lock. If it is no
					// longer listed, the completion is ignored and nothing is signalled.
					lock (AsyncRequestItem.s_LockLists)
					{
						AsyncRequestItem ari = AsyncRequestItem.FindByKey(((AsyncRequestItem)e.UserState).Key);
						if (ari != null)
						{
							// Only one branch applies. A cancel without an error becomes a
							// CommSendRequest abort; an error is classified, and if also cancelled
							// is downgraded to a CommCanceled warning; otherwise returned error
							// data wins over the typed result.
							if (e.Cancelled && e.Error == null)
							{
								ari.Ex = new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, string.Format("{0} transmission aborted on '{1}'. ", SourceDesc, this.m_Connector.DisplayTraceName), SPIBase.EventSeverity.Err, SPIBase.EventCategory.CommSendRequest);
							}
							else if (e.Error != null)
							{
								ari.Ex = CompletionException(e.Error, SourceDesc);
								if (e.Cancelled)
								{
									ari.Ex.AddMessage("Operation was canceled. ");
									ari.Ex.EventSeverity = SPIBase.EventSeverity.Warning;
									ari.Ex.EventCategory = SPIBase.EventCategory.CommCanceled;
								}
							}
							else if (Ex != null)
							{
								ari.Ex = Ex.CreateMELRADEXException(SPIBaseSource.cSPI);
							}
							else if (e is TallaRen.MELRADEXFileIOProxy.GetCopyProgressCompletedEventArgs)
							{
								TallaRen.MELRADEXFileIOProxy.GetCopyProgressCompletedEventArgs gcpce = (TallaRen.MELRADEXFileIOProxy.GetCopyProgressCompletedEventArgs)e;
								ari.CopyProgress = gcpce.Result;
							}
							else if (e is TallaRen.MELRADEXFileIOProxy.GetServiceStatusCompletedEventArgs)
							{
								TallaRen.MELRADEXFileIOProxy.GetServiceStatusCompletedEventArgs gssce = (TallaRen.MELRADEXFileIOProxy.GetServiceStatusCompletedEventArgs)e;
								ari.IOServiceStatus = gssce.Result;
							}
							else if (e is TallaRen.SPIFileJrnlProxy.GetServiceStatusCompletedEventArgs)
							{
								TallaRen.SPIFileJrnlProxy.GetServiceStatusCompletedEventArgs gssce = (TallaRen.SPIFileJrnlProxy.GetServiceStatusCompletedEventArgs)e;
								ari.JrnlServiceStatus = gssce.Result;
							}
							else if (e is TallaRen.SPIStatusProxy.GetConfigurationCompletedEventArgs)
							{
								TallaRen.SPIStatusProxy.GetConfigurationCompletedEventArgs gcex = (TallaRen.SPIStatusProxy.GetConfigurationCompletedEventArgs)e;
								ari.ConfigXML = gcex.Result;
							}
							else if (e is TallaRen.SPIStatusProxy.GetServiceStatusCompletedEventArgs)
							{
								TallaRen.SPIStatusProxy.GetServiceStatusCompletedEventArgs gssce = (TallaRen.SPIStatusProxy.GetServiceStatusCompletedEventArgs)e;
								ari.StatusServiceStatus = gssce.Result;
							}
							// These are set for every item found, whatever branch ran, so a waiter
							// on CompletionEvent always wakes.
							ari.CanDisposeEvent = true;
							ari.CompletionEvent.Set();
						}
					}
				}
				else if (e.Error != null)
				{
					SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.None, SPIBase.EventCategory.None, e.Error);
				}
			}
			catch (Exception e1)
			{
				SPIBaseSource.SPI_AssertErrAttach(e1);
			}
			finally
			{
				Interlocked.Decrement(ref m_ActiveRequestCount);
				SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
			}

		}
		/// <summary>
		/// CommunicationObjectAbortedException derives from CommunicationException, so the first
		/// test covers both. A TimeoutException maps to CommSocketTimedout, which
		/// ShouldTransmissionBeRetried retries once. Every other error maps to CommError.
		/// </summary>
		private LandaRia.SPIException CompletionException(Exception ex, string SourceDesc)
		{
			SPIBase.EventCategory category = SPIBase.EventCategory.CommError;
			if (ex is System.ServiceModel.CommunicationObjectAbortedException || ex is System.ServiceModel.CommunicationException)
				category = SPIBase.EventCategory.CommSendRequest;
			else if (ex is System.TimeoutException)
				category = SPIBase.EventCategory.CommSocketTimedout;
			return new LandaRia.SPIException(SPIBaseSource.cSPI, true, ex, 0, string.Format("Error from {0} on {1}. ", SourceDesc, this.m_Connector.DisplayTraceName), SPIBase.EventSeverity.Err, category);
		}

		/// <summary>
		/// Passing a null client makes the direct route use m_JrnlClient.
		/// </summary>
		public async Task<JrnlServiceStatus> JrnlGetServiceStatusAsync(bool SkipConnect = false, bool RetryTimeouts = true)
		{
			return await JrnlGetServiceStatusAsync(null, SkipConnect, RetryTimeouts);
		}

		/// <summary>
		/// Returns the journal service status, or null if connections are being dropped before the
		/// first attempt. When the direct route runs without SkipConnect, it also updates the ping
		/// time and the server clock offset.
		/// </summary>
		internal async Task<JrnlServiceStatus> JrnlGetServiceStatusAsync(SPIFileJrnlProxy.SPIFileJrnlClient LocalClient, bool SkipConnect = false, bool RetryTimeouts = true)
		{
			await Task.Delay(0);
			JrnlServiceStatus tempJrnlGetServiceStatus = null;
			int RoutineIdx = 0;
			bool ClientLocked = false;
			bool Repeat = false; int RetryCount = 0;
			string SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

			LandaRia.SPIException ExConnect = null;
			do
			{
				// Breaking out here leaves ExConnect null, because a retry cleared it, so the
				// method returns whatever status it has, possibly null, without throwing.
				if (DroppingConnections)
					break;
				ExConnect = null;
				Repeat = false;
				try
				{
					RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".JrnlGetServiceStatusAsync");
					this.m_LockJrnlClient.WaitOne();
					ClientLocked = true;

					Interlocked.Increment(ref m_ActiveRequestCount);
					// Unless SkipConnect is set, a disconnected direct connector connects first. A
					// callback-only connector cannot start a connection and fails with
					// CommCommError.
					if (SkipConnect == false && !JrnlConnected())
					{
						if (m_Connector.UseDirectConnection == false)
							throw new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, "No journal callback connection is available. ", SPIBase.EventSeverity.Err, SPIBase.EventCategory.CommCommError);

						SPIConnector.ConnectToServiceResponse rc = await JrnlConnectToServiceAsync(new Guid(), RetryTimeouts);
						if (rc.MELRADEXEx != null)
							throw rc.MELRADEXEx;
					}

					double StartPerfTime = SPIBaseW.HighResTimer();
					JrnlGetServiceStatus_CallNum++;
					// Every tenth call asks for transaction monitor info, for example calls 10, 20
					// and 30.
					bool IncludeTMInfo = ((JrnlGetServiceStatus_CallNum % 10) == 0);
					JrnlServiceStatus.JrnlStatus_Flags tempFlags = 0;
					if (IncludeTMInfo)
						tempFlags |= JrnlServiceStatus.JrnlStatus_Flags.RequestTransactionMonitorInfo;
					string AssemblyFileVersion = SPIBaseSource.SPI_AssemblyFileVersion();
					if (m_Connector.IsHubService)
					{
						m_LockJrnlClient.ReleaseMutex();
						ClientLocked = false;
						tempJrnlGetServiceStatus = MELRADEXJrnlBus.GetServiceStatus(m_ConnectorSet.JobId, (int)SPIBaseSource.cSPI.SPIProgramId, SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, AssemblyFileVersion, (int)tempFlags);
						SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(m_Connector.DisplayTraceName + ": " + tempJrnlGetServiceStatus.ToString(), true, true);
					}
					else if (m_Connector.UseDirectConnection == false)
					{
						OperationContext Context = MELRADEXServiceBusLib.MELRADEXJrnlBus.GetJournalOperationContext(m_Connector.ComputerNameUpper);
						if (Context == null)
							throw new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, string.Format("No Journal callback connection is available to {0}. ", ComputerName), SPIBase.EventSeverity.Err, SPIBase.EventCategory.CommCommError);

						ISPIFileJrnlCallback Callback = Context.GetCallbackChannel<ISPIFileJrnlCallback>();
						using (new OperationContextScope(Context))
						{
							MELRADEXMsgHeader<System.Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
							MELRADEXMsgHeader<string>.SetCurrent("Action", "GetServiceStatus");
							MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
							MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
							MELRADEXMsgHeader<System.Guid>.SetCurrent("SourceId", this.m_ConnectorSet.SourceId);

							Context.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);
							tempJrnlGetServiceStatus = Callback.CallbackGetServiceStatus(m_ConnectorSet.JobId, (int)SPIBaseSource.cSPI.SPIProgramId, SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, AssemblyFileVersion, (int)tempFlags);
							SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
						}
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(m_Connector.DisplayTraceName + ": " + tempJrnlGetServiceStatus.ToString(), true, true);
					}
					else
					{
						if (LocalClient == null)
							LocalClient = m_JrnlClient;
						m_LockJrnlClient.ReleaseMutex();
						ClientLocked = false;
						using (new OperationContextScope(LocalClient.InnerChannel))
						{
							MELRADEXMsgHeader<System.Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
							MELRADEXMsgHeader<string>.SetCurrent("Action", "GetServiceStatus");
							MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
							MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
							MELRADEXMsgHeader<System.Guid>.SetCurrent("SourceId", this.m_ConnectorSet.SourceId);

							tempJrnlGetServiceStatus = LocalClient.GetServiceStatus(m_ConnectorSet.JobId, (int)SPIBaseSource.cSPI.SPIProgramId, SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, AssemblyFileVersion, (int)tempFlags);
						}
						// A null status is turned into an exception so it passes through the same
						// retry decision as other failures.
						if (tempJrnlGetServiceStatus == null)
							throw new System.ApplicationException("You appear to have forgotten to update the Journal client references with <ProtoBuf.ServiceModel.ProtoBehavior()>.");
						if (SkipConnect == false)
							ComputePingTime(StartPerfTime);
						// The offset assumes the server read its clock halfway through the round
						// trip. Example: elapsed 40 ms, local now 12:00:00.090, so the midpoint is
						// 12:00:00.070; a server time of 12:00:00.100 gives +30 ms.
						if (m_Connector.OnLocalMachine == false)
						{
							double ElapsedMS = SPIBaseW.HighResTimer() - StartPerfTime;
							m_Connector.ServerTimeDiff = tempJrnlGetServiceStatus.CurrentUTCTime - DateTime.UtcNow.AddMilliseconds(-ElapsedMS / 2.0);
						}
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(m_Connector.DisplayTraceName + ": " + tempJrnlGetServiceStatus.ToString() + "\r\n" + string.Format("ServerTimeDiff={0}", m_Connector.ServerTimeDiff), true, true);

						if (JrnlConnected())
							m_Connector.JrnlLastMsgTime = DateTime.UtcNow;
					}

				}
				catch (Exception e)
				{
					SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;

					ExConnect = SaveCommunicationsException(e);
				}
				finally
				{
					// Setting the count to 10 exceeds both possible limits, 3 and 5, so no error
					// is retried. The categories that bypass the limit are never retried anyway.
					if (RetryTimeouts == false)
						RetryCount = 10;
					{
						AsyncRequestItem tempar = null;
						Repeat = ShouldTransmissionBeRetried(ref ExConnect, ref tempar, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService);
					}
					Interlocked.Decrement(ref m_ActiveRequestCount);
					SPIBaseSource.cSPI.SPIExit(RoutineIdx);
					if (ClientLocked)
					{
						this.m_LockJrnlClient.ReleaseMutex();
						ClientLocked = false;
					}
				}
			} while (Repeat);

			// A failure left after the loop is rethrown, so callers get either a status or an
			// exception.
			if (ExConnect != null) throw ExConnect;
			return tempJrnlGetServiceStatus;
		}
	}
}
