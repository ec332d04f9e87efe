/*
 * Implements disposal, lock-list sending and status-service queries for one remote connector. The
 * request methods share one pattern: take the per-service lock, count themselves in
 * m_ActiveRequestCount, and connect if needed. They then route the call in process through the
 * service bus for a hub service, or through a stored callback channel when no direct connection is
 * used (not for the config query), or else through the WCF proxy with custom message headers. On
 * the direct path the lock is released before the slow network call. A retry loop driven by
 * ShouldTransmissionBeRetried repeats failed attempts and rethrows the last saved exception.
 * StatusDropConnection and Dispose use the same locks and counter to tear connections down.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using BraleLix;
using MELRADEXServiceBusLib;
using SPIStdEnumLib;
using VelvaTec;
using IxlaLia;
using JalviLia;
using JalmeDor;
using SPIComConfigLib;
using LandaRia;
using SPIStdBaseWLib;
using ISPIFileJrnlCallback = ZalveDor.ISPIFileJrnlCallback;
using ISPIStatusCallback = ZalveDor.ISPIStatusCallback;

namespace TallaRen
{
	public partial class SPICommunicatorWCF : BraleLix.ISPICommunicator, IDisposable
	{
		#region IDisposable Support 
		
		// This code added by Visual Basic to correctly implement the disposable pattern.
		protected virtual void Dispose(bool disposing)
		{
			// disposedValue is set before any teardown, so a second or re-entrant call returns at
			// once, even if the teardown below throws.
			if (!this.disposedValue)
			{
				this.disposedValue = true;
				if (disposing)
				{
					var RoutineIdx = 0;
					try
					{
						RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Dispose", SPIBase.EnterExitTraceLevels.eeEntryExit);
						// The count of requests still in flight is logged with group separators,
						// so 1234 prints as "1,234".
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
							SPIBaseSource.cSPI.cSPILog.InsertMsg("m_ActiveRequestCount=" + string.Format("{0:n0}", m_ActiveRequestCount), true, true);

						// Connections are dropped before the hub lock client is disposed and
						// cleared. Errors are reported through SPI_AssertErrAttach and swallowed,
						// so Dispose does not throw.
						DropConnection(false, false);
						if (m_LockHubClient != null)
						{
							m_LockHubClient.Dispose();
							m_LockHubClient = null;
						}
					}
					catch (Exception e)
					{
						SPIBaseSource.SPI_AssertErrAttach(e, "", "");
					}
					finally
					{
						SPIBaseSource.cSPI.SPIExit(RoutineIdx);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Send a lock list to the remote computer.
		/// </summary>
		public async Task<bool> JrnlSendLockListAsync(JalmeDor.LockList JobLockList)
		{
			// Task.Delay(0) returns an already completed task, so this await does not yield. The
			// method runs synchronously up to the first real await on a connect call.
			await Task.Delay(0);

			var RoutineIdx = 0;
			JrnlConnected();
			LandaRia.SPIException ExConnect = null;
			bool ClientLocked = false;
			bool e = false;
			int RetryCount = 0;
			// The log task id is captured so it can be restored after bus calls and after
			// exceptions.
			string SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

			do
			{
				// On a retry pass the lock list gets a fresh RequestId rather than reusing the
				// failed attempt's id.
				if (e)
				{
					JobLockList.RequestId = Guid.NewGuid();
				}
				e = false;
				try
				{
					RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".JrnlSendLockListAsync");

					//This locks all of the clients for this MELRADEXCommunicatorWCF process to the Journal.
					//In addition it locks all access to the job for MELRADEXConnectionSet.
					//Dispose() and .Open() should be serialized together so we don't create multiple connections at the same time.

					m_LockJrnlClient.WaitOne();
					// ClientLocked records whether this pass still holds the journal lock, so the
					// finally block releases it exactly once, whichever path the pass took.
					ClientLocked = true;
					// The counter is decremented in finally. StatusDropConnection reads it to
					// decide whether to send its unsubscribe request.
					Interlocked.Increment(ref m_ActiveRequestCount);

					SPIFileJrnlProxy.SPIFileJrnlClient client;
					if (!JrnlConnected())
					{
						SPIConnector.ConnectToServiceResponse o = await JrnlConnectToServiceAsync(Guid.Empty, true);
						if ((o.MELRADEXEx != null))
						{
							throw o.MELRADEXEx;
						}
					}
					// A caller-supplied RequestId is kept on the first pass; only an empty one is
					// replaced.
					if (JobLockList.RequestId == Guid.Empty)
					{
						JobLockList.RequestId = Guid.NewGuid();
					}
					JobLockList.ClientVersion = m_ConnectorSet.ClientVersionInt;
					JobLockList.ComServiceId = m_Connector.ComServerGuid;
					JobLockList.TimeStamp = DateTime.UtcNow;
					// Block numbers and the job key are stamped only outside IsMFT mode. The
					// number is advanced under the journal lock, so concurrent senders get
					// distinct consecutive numbers, such as 7 then 8.
					if (!(SPIBaseSource.cSPI.IsMFT))
					{
						JobLockList.BlockNumber = m_NextLockListBlockNumber;
						m_NextLockListBlockNumber = m_NextLockListBlockNumber + 1;
						JobLockList.JobKey = m_ConnectorSet.JobKey;
					}
					if (m_Connector.IsHubService)
					{
						// Otherwise DoCommunicatorOperation() will attempt to lock the same object.
						m_LockJrnlClient.ReleaseMutex();
						ClientLocked = false;					
						// Hub services exchange the list in process. A continue in a do-while
						// jumps to the while test, so the finally block still runs and its retry
						// decision ends or repeats the loop.
						MELRADEXServiceBusLib.MELRADEXJrnlBus.ExchangeLockLists(JobLockList);
						SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
						continue;
					}
					else if (!(m_Connector.UseDirectConnection))
					{
						// Without a direct connection, the list goes back over the callback
						// channel the remote journal opened to this machine, looked up by
						// upper-cased computer name. The journal lock stays held through that call
						// and is released in finally.
						OperationContext callbackcontext = MELRADEXServiceBusLib.MELRADEXJrnlBus.GetJournalOperationContext(m_Connector.ComputerNameUpper);
						if (callbackcontext == null)
						{
							throw new LandaRia.SPIException(SPIBaseSource.cSPI,null,0, "No Journal callback connection is available to " + ComputerName + ". ", SPIBase.EventSeverity.esFatal, SPIBase.EventCategory.ecUnknown, "");
						}
						ISPIFileJrnlCallback callback = callbackcontext.GetCallbackChannel<ISPIFileJrnlCallback>();
						using (OperationContextScope scope = new OperationContextScope(callbackcontext))
						{
							MELRADEXMsgHeader<System.Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
							MELRADEXMsgHeader<System.Guid>.SetCurrent("RequestId", JobLockList.RequestId);
							MELRADEXMsgHeader<string>.SetCurrent("DestMachine",m_Connector.ComputerNameUpper);
							MELRADEXMsgHeader<string>.SetCurrent("SourceMachine",MachineName.LocalMachine.ComputerNameUpper);
							MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
							MELRADEXMsgHeader<string>.SetCurrent("Action","ExchangeLockListsWithReply");
							// The callback timeout is set for each call from the connector, so a
							// resolved value of 30 becomes 30 seconds.
							callbackcontext.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);
							callback.CallbackExchangeLockListsWithReply(JobLockList);
						}
						continue;
					}
					// The proxy reference is copied while the lock is held, so the send uses this
					// client even if m_JrnlClient is replaced after the lock is let go.
					client = m_JrnlClient;

					m_LockJrnlClient.ReleaseMutex();
					ClientLocked = false;
					// don't need to hold this lock during the send.

					if (m_Connector.ComputerNameUpper != MachineName.LocalMachine.ComputerNameUpper)
					{
						// Throttling applies only to remote destinations and only when the
						// system-wide or per-connector bytes-per-millisecond limit is positive;
						// the list's serialized size is what gets throttled.
						if (m_ConnectorSet.SystemLimitBytesPerMS > 0 || m_Connector.LimitBytesPerMS > 0)
						{
							m_ConnectorSet.ThrottleSend((int)SerializeHelper.SerializedSize(JobLockList), m_Connector);
						}
					}
					// Headers set inside this scope are attached to the outgoing message of the
					// single call made within it.
					using (OperationContextScope scope = new OperationContextScope(client.InnerChannel))
					{
						MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
						MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", JobLockList.RequestId);
						MELRADEXMsgHeader<string>.SetCurrent("DestMachine",m_Connector.ComputerNameUpper);
						MELRADEXMsgHeader<string>.SetCurrent("SourceMachine",MachineName.LocalMachine.ComputerNameUpper);
						MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
						MELRADEXMsgHeader<string>.SetCurrent("Action","ExchangeLockListsWithReply");
						client.ExchangeLockListsWithReply(JobLockList);
					}
					if (JrnlConnected())
					{
						m_Connector.JrnlLastMsgTime = DateTime.UtcNow;
					}
				}
				catch (Exception ex)
				{
					SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
					// Exceptions are converted and kept rather than thrown, so the finally block
					// can decide whether to retry.
					ExConnect = SaveCommunicationsException(ex, 0, false, "Error occurred while sending lock list. ");
				}
				finally
				{
					AsyncRequestItem DummyAsyncRequestItem = null;
					// The retry check is given the journal service name and 3. Whatever ExConnect
					// holds after it is thrown once the loop ends.
					e = ShouldTransmissionBeRetried(ref ExConnect, ref DummyAsyncRequestItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService, false, 3);
					Interlocked.Decrement(ref m_ActiveRequestCount);
					SPIBaseSource.cSPI.SPIExit(RoutineIdx);
					if (ClientLocked)
					{
						m_LockJrnlClient.ReleaseMutex();
						ClientLocked = false;
					}
				}
			} while (e);
			if (ExConnect != null)
			{
				throw ExConnect;
			}
			// Failure surfaces only as an exception, so a completed call returns true.
			return true;
		}

		/// <summary>
		/// Blocks until the command's completion event is set or its Ex is filled, checking every
		/// 15 seconds. While the status connection looks alive and EndRetries has not passed, it
		/// only logs and keeps waiting. Otherwise it aborts the status client and stores a timeout
		/// exception in Ex.
		/// </summary>
		private void StatusCommandWait(AsyncCommand AsyncCommand, DateTime EndRetries)
		{
			var StartTime = DateTime.UtcNow;
			int WaitMSeconds = 15 * 1000;
			// WaitOne is evaluated first, so after Ex is set the loop can still wait one more
			// 15-second slice. Example: EndRetries is 40 s after the start and the connection
			// stays live. Retries are logged at 15 s and 30 s, the timeout is set at 45 s, and the
			// method returns at about 60 s.
			while (! (AsyncCommand.CompletionEvent.WaitOne(WaitMSeconds) || AsyncCommand.Ex != null))
			{
				if (StatusConnected() && DateTime.UtcNow < EndRetries)
				{
					SPIBaseSource.cSPI.cSPILog.InsertMsg(m_Connector.DisplayTraceName + " StatusCommandWait retrying wait because the connection appears to be active. ");
				}
				else
				{
					StatusAbortClient();
					AsyncCommand.Ex = new LandaRia.SPIException(SPIBaseSource.cSPI, true, null,0 ,m_Connector.TimeoutMessage(StartTime, true) + "Service=Status Service. ", SPIBase.EventSeverity.esFatal, SPIBase.EventCategory.ecNetwork, "");
				}
			}
		}

		/// <summary>
		/// Stamps LastDestFailureTime with the current UTC time on every available outbound
		/// connection whose RouteServiceConfigId matches the route in use. With no current
		/// connection config, the computer's own ServiceConfigId is the value matched. If several
		/// entries match, all are stamped; if none match, nothing changes.
		/// </summary>
		internal void MarkConnectionAsFailed()
		{
			// When we receive a connection exception, blame the connection we're currently using as the problem.
			Guid UsedOutBoundServiceName = ComputerConfig.ServiceConfigId;
			// If we had a destination basis for resolving our route, exclude that from the default outbound service name.
			// if not, then this identifies the direct connection to the destination computer. 
			if (ComputerConfig.CurrentConnectionConfig != null)
			{
				UsedOutBoundServiceName = ComputerConfig.CurrentConnectionConfig.RouteServiceConfigId;
			}
			foreach (OutboundConnection AvailableConnectionConfig in ComputerConfig.AvailableConnectionConfigs)
			{
				if (AvailableConnectionConfig.RouteServiceConfigId == UsedOutBoundServiceName)
				{
					AvailableConnectionConfig.LastDestFailureTime = DateTime.UtcNow;
				}
			}
		}

		/// <summary>
		/// Abort the status connection.
		/// </summary>
		/// <param name="AlreadyDropped">
		/// If the connection is already dropped and we need to tear down the client.
		/// The client has to be torndown to reset software state regarding the closed connection.
		/// </param>
		private void StatusDropConnection(bool AlreadyDropped = false)
		{
			if (m_LockStatusClient == null)
			{
				if (!m_Connector.IsHubService)
					return;
			}
			// If the lock cannot be taken within 250 ms, the drop is skipped and nothing is
			// changed.
			if (!m_LockStatusClient.WaitOne(250))
				return;
			var RoutineIdx = 0;
			try
			{
				RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

				// The scheduler list is marked as not retrieved on every drop that gets the lock,
				// whether or not a connection was up.
				m_Connector.RetrievedSchedulerList = false;
				if (StatusConnected() && ! AlreadyDropped)
				{
					// The unsubscribe and the trace request run on another task that takes
					// m_LockStatusClient, so this thread lets it go until they return.
					m_LockStatusClient.ReleaseMutex();
					// The unsubscribe request is sent only when no request is in flight, checked
					// while the lock is released.
					if (m_ActiveRequestCount == 0)
					{
						// There's a slight timing issue here where it's possible to miss an incoming status change that occurs just as we drop.
						// Try to but may not succeed in removing our status callback.

						try
						{
							JalmeDor.SubscribeRequest subscribeRequest = new JalmeDor.SubscribeRequest();
							subscribeRequest.DBGuid = Guid.Empty;
							subscribeRequest.DetailsNeeded = JalmeDor.SubscribeRequest.StatusDetailFlags.SendChangesOnly;
							subscribeRequest.JobId = Guid.Empty;
							subscribeRequest.RequesterGroups = "";
							subscribeRequest.ClientVersion = m_ConnectorSet.ClientVersionInt;
							m_Connector.StatusSubscribe(subscribeRequest);
						}
						catch (Exception ex)
						{
							SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
						}
					}
					// Outside the two listed programs, a tracing mode other than DisableTracing is
					// switched to ExternalService when the connection drops.
					if (SPIBaseSource.cSPI.SPIProgramId != SPIBase.SPIProgramIds.MELRADEX_SQLCoordinatorService_enum && SPIBaseSource.cSPI.SPIProgramId != SPIBase.SPIProgramIds.MELRADEX_JrnlSvc_enum)
					{
						if (m_Connector.StatusTracingService != JalmeDor.RequestTrace.RequestTypes.DisableTracing && m_Connector.StatusTracingService != JalmeDor.RequestTrace.RequestTypes.ExternalService)
						{
							m_Connector.StatusTracingService = JalmeDor.RequestTrace.RequestTypes.ExternalService;
						}
					}
					// The lock is retaken before teardown, so the abort below and the ReleaseMutex
					// in finally run with the lock held.
					m_LockStatusClient.WaitOne();
				}
				// Don't try to abort a subhub client connection.
				if (!m_Connector.IsHubService)
				{
					try
					{
						// A live client is aborted directly. An already dropped client, or one
						// whose Abort throws, goes through StatusAbortClient instead.
						if (StatusConnected() && ! AlreadyDropped)
						{
							m_StatusClient.Abort();
						}
						else
						{
							StatusAbortClient();
						}
					}
					catch (Exception)
					{
						StatusAbortClient();
					}
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						SPIBaseSource.cSPI.cSPILog.InsertMsg("Status connection dropped. ");

					// This test only ensures that the connection has to have been ok at some point in the past.
					if (m_StatusConnectionDropEventNeeded)
					{
						// The flag is cleared before signalling, so the lost-connection event
						// fires once until something sets the flag again. The log task id is
						// restored after the signal.
						m_StatusConnectionDropEventNeeded = false;
						var SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;
						m_ConnectorSet.SignalConnectionLost(m_Connector, null);
						SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
					}
				}
				// The client reference is cleared for hub services too, although they skip the
				// abort above.
				m_StatusClient = null;
			}
			catch (Exception e)
			{
				SPIBaseSource.SPI_AssertErrAttach(e, "", "");
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(RoutineIdx);
				// Errors are reported and swallowed. The lock is released on every path that got
				// past the 250 ms wait.
				m_LockStatusClient.ReleaseMutex();
			}
		}

		/// <summary>
		/// Get a DataSet object containing the config database as known by this service.
		/// </summary>
		public async Task<DBAgentConfig> StatusGetConfigDBAsync(JalmeDor.CommandRequest.GetConfigurationOptions Options)
		{

			await Task.Delay(0);
			DBAgentConfig tempStatusGetConfigDB = null;

			var RoutineIdx = 0;
			StatusConnected();
			LandaRia.SPIException ExConnect = null;

			tempStatusGetConfigDB = null;
			bool ClientLocked = false;
			bool e = false;
			int RetryCount = 0;
			string SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

			do
			{
				e = false;
				try
				{
					RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".StatusGetConfigDBAsync");

					// This locks all of the clients for this MELRADEXCommunicatorWCF process to the Status Service.
					// In addition it locks all access to the job for MELRADEXConnectionSet.
					// Dispose() and .Open() should be serialized together so we don't create multiple connections at the same time.

					m_LockStatusClient.WaitOne();
					ClientLocked = true;
					Interlocked.Increment(ref m_ActiveRequestCount);
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						SPIBaseSource.cSPI.cSPILog.InsertMsg("Options=" + Options.ToString());
					// Callback-only connectors are rejected inside the try, so the exception is
					// saved and passed to the retry check like a network error.
					if (!m_Connector.UseDirectConnection)
					{
						throw new NotImplementedException("StatusGetConfigDB is not supported when using callbacks. ");
					}
					string ConfigDBXml = "";
					if (m_Connector.IsHubService)
					{
						// Options is passed as its integer value to both the bus and the proxy.
						ConfigDBXml = MELRADEXServiceBusLib.MELRADEXStatusBus.GetConfiguration(Convert.ToInt32(Options));
						SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
					}
					else
					{
						SPIStatusProxy.MELRADEXStatusClient client;
						if (!StatusConnected())
						{
							SPIConnector.ConnectToServiceResponse o = await StatusConnectToServiceAsync(Guid.Empty, true, true);
							if ((o.MELRADEXEx != null))
							{
								throw o.MELRADEXEx;
							}
						}
						client = m_StatusClient;

						// As in the lock-list send, the lock is released before the remote call,
						// and the copied client is used for it.
						m_LockStatusClient.ReleaseMutex();
						ClientLocked = false;
						using (OperationContextScope scope = new OperationContextScope(client.InnerChannel))
						{
							MELRADEXMsgHeader<System.Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
							MELRADEXMsgHeader<System.String>.SetCurrent("Action", "GetConfiguration");
							MELRADEXMsgHeader<System.String>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
							MELRADEXMsgHeader<System.String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
							MELRADEXMsgHeader<System.Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
							ConfigDBXml = client.GetConfiguration(Convert.ToInt32(Options));
						}
					}
					// A null or empty reply leaves the result null, which is returned without
					// error.
					if ((ConfigDBXml ?? "").Length > 0)
					{
						tempStatusGetConfigDB = new DBAgentConfig();
						// Disable relations check, because the ip address for change data tables might not be good.
						tempStatusGetConfigDB.EnforceConstraints = false;
						using (StringReader srReader = new StringReader(ConfigDBXml))
						{
							tempStatusGetConfigDB.ReadXml(srReader);
						}
						// AdjustTime shifts the dataset's time values. If a SourceDatabases row
						// has DBGUID Guid.Empty, it is that row's DBDateZero minus the local
						// DBDateZero; a remote zero 5 seconds later gives +5 s. Otherwise
						// FindAdjustTime derives it by scanning the dataset.
						TimeSpan AdjustTime = TimeSpan.Zero;
						var rowTarget = (from c in tempStatusGetConfigDB.SourceDatabases where c.DBGUID == Guid.Empty select new {c.DBGUID, c.DBDateZero}).FirstOrDefault();
						if (rowTarget != null)
						{
							// Verify that we just imported a date for Guid.Empty.
							AdjustTime = rowTarget.DBDateZero - LandaRia.SPIBase.DBDateZero;
						}
						else
						{
							AdjustTime = IxlaLia.MELRADEXAdoNet.FindAdjustTime(tempStatusGetConfigDB);
							if (AdjustTime != TimeSpan.Zero)
							{
								SPIBaseSource.cSPI.cSPILog.InsertMsg("TimeAdjustment=" + AdjustTime + " set from scanning dataset. ");
							}
						}
						// A zero shift leaves the data untouched.
						if (AdjustTime != TimeSpan.Zero)
						{
							IxlaLia.MELRADEXAdoNet.AdjustTimeValues(AdjustTime, tempStatusGetConfigDB);
						}
						m_ConnectorSet.clsSPIComConfig.ValidateConfigDB(tempStatusGetConfigDB);
						// Bit 1 of Options ORs flag bit 8 into every agent config row: Options 3
						// sets it, Options 2 does not, and other row flag bits are kept.
						if ((Convert.ToInt32(Options) & 1) != 0)
						{
							foreach (DBAgentConfig.AgentConfigsRow ac in tempStatusGetConfigDB.AgentConfigs.Rows)
							{
								ac.Flags |= 8;
							}
						}
						// Constraints are re-enabled only after the shift and the validation. A
						// DataSet checks them at this point and throws on a violation, which goes
						// to the catch and the retry check. AcceptChanges then marks the loaded
						// rows Unchanged.
						tempStatusGetConfigDB.EnforceConstraints = true;
						tempStatusGetConfigDB.AcceptChanges();
					}
				}
				catch (Exception ex)
				{
					SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
					ExConnect = SaveCommunicationsException(ex, 0, false);
				}
				finally
				{
					AsyncRequestItem DummyAsyncRequestItem = null;
					e = ShouldTransmissionBeRetried(ref ExConnect, ref DummyAsyncRequestItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService, false, 3);

					Interlocked.Decrement(ref m_ActiveRequestCount);
					SPIBaseSource.cSPI.SPIExit(RoutineIdx);
					if (ClientLocked)
					{
						m_LockStatusClient.ReleaseMutex();
						ClientLocked = false;
					}
				}
			} while (e);
			if (ExConnect != null)
			{
				throw ExConnect;
			}
			return tempStatusGetConfigDB;
		}
		
		/// <summary>
		/// Get service status object
		/// </summary>
		/// <returns>An MELRADEXComMessages.StatusServiceStatus object with server status information.</returns>
		public async Task<JalmeDor.StatusServiceStatus> StatusGetServiceStatusAsync(JalmeDor.StatusServiceStatus.Status_Flags ClientFlags)
		{
			// The public entry connects if needed, retries timeouts and uses the shared status
			// client.
			return await StatusGetServiceStatusAsync(false, true, ClientFlags, null);
		}

		/// <summary>
		/// SkipConnect skips both the connect step and the ping-time measurement. RetryTimeouts
		/// false changes the retry count passed to the check. LocalClient lets a caller supply the
		/// proxy used on the direct path.
		/// </summary>
		internal async Task<JalmeDor.StatusServiceStatus> StatusGetServiceStatusAsync(bool SkipConnect, bool RetryTimeouts, JalmeDor.StatusServiceStatus.Status_Flags ClientFlags, SPIStatusProxy.MELRADEXStatusClient LocalClient)
		{

			await Task.Delay(0);
			JalmeDor.StatusServiceStatus tempStatusGetServiceStatus = null;

			var RoutineIdx = 0;
			StatusConnected();
			LandaRia.SPIException ExConnect = null;

			tempStatusGetServiceStatus = null;
			bool ClientLocked = false;
			bool e = false;
			int RetryCount = 0;
			string SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

			do
			{
				// If connections are being dropped, no attempt is made. On the first pass this
				// returns null without an exception. On a later pass, ExConnect as the retry check
				// left it is thrown if set.
				if (DroppingConnections)
				{
					break;
				}
				e = false;
				// Unlike the other methods, ExConnect is cleared on each pass, so only the latest
				// attempt's failure can be thrown.
				ExConnect = null;
				try
				{
					RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".StatusGetServiceStatusAsync");

					m_LockStatusClient.WaitOne();
					ClientLocked = true;
					Interlocked.Increment(ref m_ActiveRequestCount);
					if (!SkipConnect && !StatusConnected())
					{
						SPIConnector.ConnectToServiceResponse o = await StatusConnectToServiceAsync(Guid.Empty, RetryTimeouts, true);
						if ((o.MELRADEXEx != null))
						{
							throw o.MELRADEXEx;
						}
					}
					// The timer starts just before the request, so the measured interval covers
					// one round trip.
					double dTimer1 = SPIBaseW.HighResTimer();
					string sAssemblyVersion = SPIBaseSource.SPI_AssemblyFileVersion();
					if (m_Connector.IsHubService)
					{
						tempStatusGetServiceStatus = MELRADEXServiceBusLib.MELRADEXStatusBus.GetServiceStatus(m_ConnectorSet.JobId, Convert.ToInt32(SPIBaseSource.cSPI.SPIProgramId), MachineName.LocalMachine.ComputerName, sAssemblyVersion, Convert.ToInt32(ClientFlags));
						SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
							SPIBaseSource.cSPI.cSPILog.InsertMsg(m_Connector.DisplayTraceName + ": " + tempStatusGetServiceStatus.ToString());
						// The hub path skips the ping, clock-offset and version bookkeeping below;
						// only the result is logged.
						continue;
					}
					else if (!m_Connector.UseDirectConnection)
					{
						OperationContext callbackcontext = MELRADEXServiceBusLib.MELRADEXStatusBus.GetServiceOperationContext(m_Connector.ComputerNameUpper, m_ConnectorSet.SourceId);
						if (callbackcontext == null)
						{
							throw new LandaRia.SPIException(SPIBaseSource.cSPI,null,0, String.Format("{0} does not have a callback connection to the Status service on {1}. ", MachineName.LocalMachine.ComputerName,	ComputerName), SPIBase.EventSeverity.esFatal, SPIBase.EventCategory.ecUnknown, "");
						}
						ISPIStatusCallback callback = callbackcontext.GetCallbackChannel<ISPIStatusCallback>();
						using (OperationContextScope scope = new OperationContextScope(callbackcontext))
						{
							JalmeDor.MELRADEXMsgHeader<System.Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
							JalmeDor.MELRADEXMsgHeader<System.String>.SetCurrent("Action", "GetServiceStatus");
							JalmeDor.MELRADEXMsgHeader<System.String>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
							JalmeDor.MELRADEXMsgHeader<System.String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
							JalmeDor.MELRADEXMsgHeader<System.Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
							callbackcontext.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);
							tempStatusGetServiceStatus = callback.CallbackGetServiceStatus(m_ConnectorSet.JobId, Convert.ToInt32(SPIBaseSource.cSPI.SPIProgramId), MachineName.LocalMachine.ComputerName, sAssemblyVersion, Convert.ToInt32(ClientFlags));
						}
					}
					else
					{
						if (LocalClient == null)
						{
							// The shared client is read under the lock, and only when the caller
							// passed none.
							LocalClient = m_StatusClient;
						}
						m_LockStatusClient.ReleaseMutex();
						ClientLocked = false;
						// we don't want to hold this lock open for several seconds that it could take to get status
						using (OperationContextScope scope = new OperationContextScope(LocalClient.InnerChannel))
						{
							JalmeDor.MELRADEXMsgHeader<System.Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
							JalmeDor.MELRADEXMsgHeader<System.String>.SetCurrent("Action", "GetServiceStatus");
							JalmeDor.MELRADEXMsgHeader<System.String>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
							JalmeDor.MELRADEXMsgHeader<System.String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
							JalmeDor.MELRADEXMsgHeader<System.Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
							tempStatusGetServiceStatus = LocalClient.GetServiceStatus(m_ConnectorSet.JobId, Convert.ToInt32(SPIBaseSource.cSPI.SPIProgramId), MachineName.LocalMachine.ComputerName, sAssemblyVersion, Convert.ToInt32(ClientFlags));
						}
						if (tempStatusGetServiceStatus == null)
						{
							// A null reply on the direct path is treated as a failure and goes
							// through the same retry handling.
							throw new ApplicationException("You appear to have forgotten to update the Status client references with <ProtoBuf.ServiceModel.ProtoBehavior()>.");
						}
					}

					if (!SkipConnect)
					{
						ComputePingTime(dTimer1);
					}
					if (!m_Connector.OnLocalMachine)
					{
						double Ping = SPIBaseW.HighResTimer() - dTimer1;
						// The clock offset assumes the server stamped its time halfway through the
						// round trip, with the timer treated as milliseconds. Example: a 200 ms
						// ping, with the server's time 0.5 s ahead of the local time, gives a
						// midpoint 0.6 s earlier and a ServerTimeDiff of +0.6 s.
						m_Connector.ServerTimeDiff = tempStatusGetServiceStatus.CurrentUTCTime - DateTime.UtcNow.AddMilliseconds(-Ping / 2);
					}
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						SPIBaseSource.cSPI.cSPILog.InsertMsg(m_Connector.DisplayTraceName + ": " + tempStatusGetServiceStatus.ToString() + "\r\n" + "ServerTimeDiff=" + m_Connector.ServerTimeDiff);

					// The remote version is learned only while AgentVersion is still 0. The
					// version string is parsed to bytes and then to an integer.
					if (m_Connector.AgentVersion == 0)
					{
						// Remote computer's Agent versions is not found.
						m_Connector.FileSvcDLLVersion = tempStatusGetServiceStatus.ServiceVersionString;
						m_Connector.AgentVersion = SPIBaseSource.cSPI.BytesToInt(SPIBaseSource.cSPI.ParseVersionString(m_Connector.FileSvcDLLVersion));
					}
					if (StatusConnected())
					{
						m_Connector.StatusLastMsgTime = DateTime.UtcNow;
						// The next forced status ping is scheduled two hours after this message.
						m_Connector.StatusNextForceStatusPing = m_Connector.StatusLastMsgTime.AddHours(2);
					}
				}
				catch (Exception ex)
				{
					SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
					ExConnect = SaveCommunicationsException(ex, 0, false);
				}
				finally
				{
					if (!RetryTimeouts)
					{
						// When timeouts are not retried, the counter is pinned at 10 before the
						// check, however many passes have run.
						RetryCount = 10;
					}
					AsyncRequestItem DummyAsyncRequestItem = null;
					e = ShouldTransmissionBeRetried(ref ExConnect, ref DummyAsyncRequestItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService, false, 3);
					System.Threading.Interlocked.Decrement(ref m_ActiveRequestCount);
					SPIBaseSource.cSPI.SPIExit(RoutineIdx);
					if (ClientLocked)
					{
						m_LockStatusClient.ReleaseMutex();
						ClientLocked = false;
					}
				}
			} while (e);
			if (ExConnect != null)
			{
				throw ExConnect;
			}
			// A null result without an exception happens only when connections were being dropped
			// before the first attempt.
			return tempStatusGetServiceStatus;
		}
	}
}
