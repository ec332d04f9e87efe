/*
 * Opens connections from this communicator to a remote service over WCF and reports failures in
 * the returned response's MELRADEXEx instead of throwing them. FileIOConnectToServiceAsync picks a
 * hub, callback or direct connection, sends the direct case to the connection set, and brackets
 * the call with a smaller log buffer and an active-request count. JrnlConnectToServiceAsync holds
 * m_LockJrnlClient for the whole call. It runs a retry loop that builds a duplex journal client,
 * sets its credentials, checks the service's version and sends trace requests, and then signals
 * connection events on the connector set. JrnlTestConnectionAsync makes a single connection
 * attempt and then queries the service status of the default connection.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ServiceModel = System.ServiceModel;
	
using LandaRia;
using BraleLix;

namespace TallaRen
{
	public partial class SPICommunicatorWCF : ISPICommunicator
	{
		/// <summary>
		/// A hub service returns through FileIOConnectToHubAsync before the try, so neither the
		/// log-buffer change nor the active-request count applies to it. Exceptions raised inside
		/// the try come back as MELRADEXEx on the response.
		/// </summary>
		public async Task<SPIConnector.ConnectToServiceResponse> FileIOConnectToServiceAsync(Guid JobId, string JobDisplayId, bool TestConnect, Guid AgentConfigId, bool RetryTimeouts, bool FromHubService)
		{
			SPIConnector.ConnectToServiceResponse ConnectToServiceResponse = new SPIConnector.ConnectToServiceResponse();
			int nEnterId = 0;
			
			if (this.m_Connector.IsHubService)
			{
				return await this.FileIOConnectToHubAsync(JobId, JobDisplayId);
			}
			
			// Suppresss logging to a buffer.
			// Otherwise, the logging can be very noisy, especially for the agent, 
			// and can result in tens of thousands of lines of log file output just from this function. 
			int nBufferedLinesMax = SPIBaseSource.cSPI.cSPILog.BufferedLinesMax;
			// The original limit is saved above and put back in the finally block, so every exit
			// path that reaches the try restores it.
			SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = 30;
			try {
				nEnterId = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".FileIOConnectToServiceAsync");
				if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
				{
					SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("{0}, TestConnect={1}, AgentConfigId={2}, RetryTimeouts={3}", this.m_Connector.DisplayTraceName, TestConnect, AgentConfigId, RetryTimeouts));
				}

				// Paired with the decrement in the finally block, so the count drops again even
				// when the local-agent check throws or the connect fails.
				this.FileIOConnectionSet.FileIOIncrementTotalActiveRequests(JalmeDor.FileTaskRequest.ActionRequests.SetActTask);

				// Only the file I/O server and agent programs refuse a connector on the local
				// machine. The ArgumentException is caught below and returned as MELRADEXEx.
				if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.FIOSvr || SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.FIOAgt)
				{
					if (this.m_Connector.OnLocalMachine)
					{
						throw new ArgumentException("Attempting to create a client connection to own local agent. ");
					}
				}

				// Connectors without a direct connection go through the callback path and never
				// set AttemptedDirectConnect.
				if (! this.m_Connector.UseDirectConnection)
				{
					ConnectToServiceResponse = await this.FileIOConnectionSet.FileIOConnectViaCallbackAsync(JobId, JobDisplayId);
					return ConnectToServiceResponse;
				} 
				
				this.m_Connector.AttemptedDirectConnect = true;
				ConnectToServiceResponse = await this.FileIOConnectionSet.CreateInitialConnectionAsync(AgentConfigId, JobId, JobDisplayId, RetryTimeouts, TestConnect, FromHubService);
				return ConnectToServiceResponse;
				
			} 
			catch (Exception Ex)
			{
				// If an awaited connect threw, its result was never assigned, so the error is
				// stored on the response created at the top of the method.
				ConnectToServiceResponse.MELRADEXEx = SaveCommunicationsException(Ex, 0, false, "Error occurred while trying to create a connection to the File I/O service. ");
				return ConnectToServiceResponse;
			} 
			finally 
			{
				this.FileIOConnectionSet.FileIODecrementTotalActiveRequests();
				// Any result without an error, from the callback or the direct path, marks that a
				// drop event is needed later.
				if (ConnectToServiceResponse.MELRADEXEx == null)
				{
					this.m_Connector.FileIOConnectionDropEventNeeded = true;
				}
					
				SPIBaseSource.cSPI.SPIExit(nEnterId);
				SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = nBufferedLinesMax;
			}
		}

		/// <summary>
		/// AgentConfigId of Guid.Empty means the connector's default client: on success it replaces
		/// m_JrnlClient and raises connection signals. Any other id only tests a pairing; that
		/// client is aborted at the end, and a second pass breaks out at once. Errors come back in
		/// MELRADEXEx. Only exceptions outside the retry loop's inner handler are rethrown.
		/// </summary>
		public async Task<SPIConnector.ConnectToServiceResponse> JrnlConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts)
		{
			int nEnterId = 0;
			SPIConnector.ConnectToServiceResponse ConnectToServiceResponse = new SPIConnector.ConnectToServiceResponse();
			SPIFileJrnlProxy.SPIFileJrnlClient JrnlClient = null;
			ServiceModel.EndpointAddress EndPoint = null;
			ServiceModel.Channels.Binding Binding = null;
			SPIComConfigLib.OutboundConnection DestConnection;
			bool bInitialConnection = true;
			bool bWasConnected = false;
			bool bWasDown = false;
			bool bWasNotFoundError = false;
			int nTotalSeconds = 0;
			
			await Task.Delay(0);
			
			try
			{
				nEnterId = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".JrnlConnectToServiceAsync");

				// Held until the outer finally, so concurrent connects on this communicator run
				// one at a time.
				this.m_LockJrnlClient.WaitOne();

				this.ResetConnectionList();

				// Both flags are read before any pass changes state. They choose which signal
				// fires after the loop, and a JrnlLastMsgTime of DBDateSafeMax counts as down.
				bWasConnected = this.JrnlConnected();
				bWasDown = this.m_Connector.JrnlLastMsgTime == SPIBase.DBDateSafeMax;

				while (true)
				{
					bWasNotFoundError = false;

					// Checked on every pass, so a retry stops as soon as connections start
					// dropping. This break skips the inner finally, so the warning is kept.
					if (this.DroppingConnections)
					{
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						{
							SPIBaseSource.cSPI.cSPILog.InsertMsg("Ignoring request because DroppingConnections=True");
						}
						ConnectToServiceResponse.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, "Dropping all connections. ", SPIBase.EventSeverity.Warning, SPIBase.EventCategory.PingRequest, "");

						break;
					}

					try
					{
						bool bConnectFailed = false;

						// Decremented in the inner finally, so the count covers one attempt at a
						// time.
						Interlocked.Increment(ref this.m_ActiveRequestCount);

						// Without a direct connection no client is built here. The pass ends
						// either way, and the retry decision in the inner finally then replaces
						// the callback warning.
						if (!this.m_Connector.UseDirectConnection)
						{
							if (MELRADEXServiceBusLib.MELRADEXJrnlBus.GetJournalOperationContext(this.m_Connector.ComputerNameUpper) == null)
							{
								ConnectToServiceResponse.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, "No callback connection exists. ", SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Other, "");
							}
							break;
						}

						// A default connection that is already up returns at once. This skips the
						// signalling and drop-event steps after the loop.
						if (AgentConfigId == Guid.Empty && this.JrnlConnected())
						{
							return ConnectToServiceResponse;
						}

						// On the first pass a destination marked down gets JrnlLastMsgTime set
						// three minutes ahead. On later passes a paired test gives up instead of
						// retrying.
						if (bInitialConnection)
						{
							bInitialConnection = false;
							if (this.m_Connector.JrnlLastMsgTime == SPIBase.DBDateSafeMax)
							{
								this.m_Connector.JrnlLastMsgTime = DateTime.UtcNow.AddMinutes(3);
							}
						}
						else if (AgentConfigId != Guid.Empty)
						{
							break;
						}
						
						if (!this.m_Connector.IsHubService)
						{
							// Set the host and the service port number or named pipe name.
							SPIComConfigLib.OutboundConnection _DestConnection = null;
							// EndPoint and _DestConnection are filled by ref. A null binding stays
							// null, and the check before the loop repeats then refuses another
							// pass.
							Binding = this.CreateEndPointAndBinding(this.m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService, ref EndPoint, AgentConfigId, ref _DestConnection);
							if (Binding == null)
							{
								if (ConnectToServiceResponse.MELRADEXEx == null)
								{
									ConnectToServiceResponse.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, "No outbound connection is available. ", SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Other, "");
								}
								bConnectFailed = true;
							}
							else
							{
								DestConnection = _DestConnection;
								
								ServiceModel.InstanceContext instanceContext = new ServiceModel.InstanceContext(MELRADEXCommunicatorSetWCF.s_CommunicatorSet.JrnlCallback);

								SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating journal client for: " + EndPoint.Uri.ToString());
								JrnlClient = new SPIFileJrnlProxy.SPIFileJrnlClient(instanceContext, Binding, EndPoint);
								if (AgentConfigId == Guid.Empty)
								{	// Only for communicators not paired with matching agents do we replace the default connection.
									// The earlier default client is aborted rather than closed
									// before being replaced.
									if (this.m_JrnlClient != null)
									{
										this.m_JrnlClient.Abort();
									}
									this.m_JrnlClient = JrnlClient;
									this.m_JrnlDestConnection = DestConnection;
								}

								SPIStdEnumLib.MFTEnums.EncryptionTypes EncryptionType = DestConnection.EncryptionTypeResolved;

								// The pipe test comes first, so a named-pipe binding allows
								// impersonation whatever its encryption type. Of the other
								// bindings, only MutualCertificate allows it.
								if (Binding is ServiceModel.NetNamedPipeBinding)
								{
									// Client Credentials are the identity of the client/host from which you are making the calls.
									// It is the identity of the host and process that is represented by the proxy.
									JrnlClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation; // Allows the service to impersonate the client.
								}
								else if (EncryptionType == SPIStdEnumLib.MFTEnums.EncryptionTypes.CertificateConstant)
								{
									// Client Credentials are the identity of the client/host from which you are making the calls.
									// It is the identity of the host and process that is represented by the proxy.
									JrnlClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Anonymous; // Does not allow the service to impersonate the client.
									JrnlClient.ClientCredentials.ServiceCertificate.Authentication.CertificateValidationMode = ServiceModel.Security.X509CertificateValidationMode.ChainTrust;
									JrnlClient.ClientCredentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
								}
								else if (EncryptionType == SPIStdEnumLib.MFTEnums.EncryptionTypes.MutualCertificate)
								{
									// Client Credentials are the identity of the client/host from which you are making the calls.
									// It is the identity of the host and process that is represented by the proxy.
									JrnlClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation; // Allows the service to impersonate the client.
								}
								else if (EncryptionType == SPIStdEnumLib.MFTEnums.EncryptionTypes.None)
								{
									JrnlClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Anonymous;
								}
								else
								{
									JrnlClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Anonymous;
								}
 
								if (AgentConfigId == Guid.Empty)
								{	// Only for communicators not paired with matching agents do we replace the default connection.
									// Both fields then refer to the same client object.
									this.m_JrnlClientICom = this.m_JrnlClient;
								}
							}
						}
						
						if (!bConnectFailed)
						{
							// Query for the connection being in a valid state and for the agent's version number. 
							JalmeDor.JrnlServiceStatus JrnlServiceStatus = await this.JrnlGetServiceStatusAsync(JrnlClient, true, RetryTimeouts);
							// A service that rejects this protocol gets its destination blocked
							// through BlockPingsTime and its client closed, and the pass counts as
							// failed.
							if ((JrnlServiceStatus.Flags & JalmeDor.JrnlServiceStatus.JrnlStatus_Flags.ProtocolVersionNotSupported) != 0)
							{
								ConnectToServiceResponse.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, String.Format("The communications service on '{0}' is at version level {1} and does not support this client program version of {2}. ", this.m_Connector.DisplayTraceName, JrnlServiceStatus.ServiceVersionString, SPIBaseSource.SPI_AssemblyFileVersion()), SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Fault, "");
								
								// Block all requests for this destinaton for a while. 
								this.m_Connector.JrnlLastMsgTime = this.m_ConnectorSet.BlockPingsTime;

								if (JrnlClient != null)
								{
									JrnlClient.Close();
								}

								bConnectFailed = true;
							} 
							else
							{
								// Only a parsed, positive value is compared with the minimum
								// supported version, so a version string that yields zero skips
								// this check.
								Int32 nMajorMinor24bit = SPIBaseSource.cSPI.BytesToInt(SPIBaseSource.cSPI.ParseVersionString(JrnlServiceStatus.ServiceVersionString));
								if (nMajorMinor24bit > 0 && nMajorMinor24bit < this.m_ConnectorSet.MinSuppoortedAgentVersion)
								{
									ConnectToServiceResponse.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, String.Format("The communications service on '{0}' is at version level {1}. {2} is the minimum version supported by this client program, version={3}. ", this.m_Connector.DisplayTraceName, JrnlServiceStatus.ServiceVersionString, this.m_ConnectorSet.MinSuppoortedAgentVersionString, SPIBaseSource.SPI_AssemblyFileVersion()), SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Fault, "");
									
									// Block all requests for this destinaton for a while. 
									this.m_Connector.JrnlLastMsgTime = this.m_ConnectorSet.BlockPingsTime;

									if (JrnlClient != null)
									{
										JrnlClient.Close();
									}

									bConnectFailed = true;
								} 
							}
						}

						if (!bConnectFailed)
						{
							// Clears any error left by an earlier pass, because this pass got past
							// the version checks.
							ConnectToServiceResponse.MELRADEXEx = null;

							SPIBaseSource.cSPI.cSPILog.InsertMsg("JrnlConnectToService successfully connected, so far. ");

							// The connector's resolved timeout is applied only after the status
							// query and version checks have passed.
							JrnlClient.InnerChannel.OperationTimeout = TimeSpan.FromSeconds(this.m_Connector.ResolvedTimeoutSeconds);

							this.m_Connector.JrnlLastMsgTime = DateTime.UtcNow;
							Queue<JalmeDor.RequestTrace> JrnlTraceRequests = null;
							// The values are copied under the lock, so the trace requests below
							// are awaited without holding it.
							lock (this.m_Connector.JrnlTraceRequests)
							{
								JrnlTraceRequests = new Queue<JalmeDor.RequestTrace>(this.m_Connector.JrnlTraceRequests.Values);
							}
							
							// Only when no trace requests are stored and the program is not MFT is
							// a default request built from the connector set's job and log
							// settings.
							if (JrnlTraceRequests.Count == 0 && (!SPIBaseSource.cSPI.IsMFT))
							{
								JalmeDor.RequestTrace JrnlTraceRequest = new JalmeDor.RequestTrace();

								if (!String.IsNullOrEmpty(this.m_ConnectorSet.TraceTitle))
								{
									JrnlTraceRequest.TraceTitle = this.m_ConnectorSet.TraceTitle;
								}
								JrnlTraceRequest.LogDetailLevel = this.m_ConnectorSet.LogDetailLevel;

								JrnlTraceRequest.JobId = this.m_ConnectorSet.JobId;
								JrnlTraceRequest.JobKey =this.m_ConnectorSet.JobKey;
								JrnlTraceRequest.JobDisplayId =this.m_ConnectorSet.JobDisplayId;

								JrnlTraceRequest.ComServiceId = this.m_Connector.ComServerGuid;

								if ((JrnlTraceRequest.RequesterUserId ?? String.Empty).Length == 0)
								{
									JrnlTraceRequest.RequesterUserId = Environment.UserDomainName + @"\" + Environment.UserName;
								}

								if ((JrnlTraceRequest.RequesterMachine ?? String.Empty).Length == 0)
								{
									JrnlTraceRequest.RequesterMachine = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
								}

								// FileIO service running with the hub flag gives FromHubService,
								// running without it gives FromAgent, and not running gives
								// FromProgram.
								if ((this.ComputerConfig.ServiceConfigsFlags & SPIComConfigLib.ComputerConfig.ServiceConfigsFlagEnum.FileIO_ServiceRunning) != 0)
								{
									if ((this.ComputerConfig.ServiceConfigsFlags & SPIComConfigLib.ComputerConfig.ServiceConfigsFlagEnum.FileIO_HubService) != 0)
									{
										JrnlTraceRequest.RequestType = JalmeDor.RequestTrace.RequestTypes.FromHubService;
									}
									else
									{
										JrnlTraceRequest.RequestType = JalmeDor.RequestTrace.RequestTypes.FromAgent;
									}
								}
								else
								{
									JrnlTraceRequest.RequestType = JalmeDor.RequestTrace.RequestTypes.FromProgram;
								}

								// IsMFT is already false inside this block, so every remote
								// connector gets an empty trace folder here.
								if (this.m_Connector.OnLocalMachine) 
								{
									JrnlTraceRequest.TraceFolder = SPIBaseSource.cSPI.cSPILog.LogFolder;
								} 
								else if (!SPIBaseSource.cSPI.IsMFT)
								{
									JrnlTraceRequest.TraceFolder = "";
								} 
								
								JrnlTraceRequests.Enqueue(JrnlTraceRequest);
							}
							
							// Requests are sent in queue order, and the first one that returns an
							// error stops the rest.
							foreach (JalmeDor.RequestTrace RequestTrace in JrnlTraceRequests)
							{
								ConnectToServiceResponse.MELRADEXEx = await this.JrnlTraceRequestAsync(RequestTrace);
								if (ConnectToServiceResponse.MELRADEXEx != null)
								{
									break;
								}
							}
						}
					} 
					catch (Exception Ex)
					{
						ConnectToServiceResponse.MELRADEXEx = this.SaveCommunicationsException(Ex, 0, false, "Error occurred while trying to create a connection. ");
					} 
					finally 
					{
						Interlocked.Decrement(ref this.m_ActiveRequestCount);

						// nTotalSeconds goes by ref into the retry decision and can carry a value
						// from one pass to the next. Without RetryTimeouts it is reset to 10
						// before each decision.
						if (! RetryTimeouts)
						{
							nTotalSeconds = 10;
						}
						AsyncRequestItem AsyncRequest = null;
						SPIException MELRADEXEx = null; 
						// The retry decision replaces whatever exception the attempt recorded:
						// ShouldTransmissionBeRetried fills a fresh MELRADEXEx, so an error from
						// the try block survives only if it hands one back.
						bWasNotFoundError = this.ShouldTransmissionBeRetried(ref MELRADEXEx, ref AsyncRequest, ref nTotalSeconds, this.m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService, false, 3);
						ConnectToServiceResponse.MELRADEXEx = MELRADEXEx;
					}
					
					// An error that is not a retryable not-found error marks the connection as
					// failed.
					if (!bWasNotFoundError && ConnectToServiceResponse.MELRADEXEx != null)
					{
						this.m_Connector.MarkConnectionAsFailed();
					}
				
					// Another pass runs only when this pass built a binding and the decision left
					// an error or a not-found result. For example, a status query that throws on
					// pass one retries, and a paired test then breaks at the top of pass two.
					if (Binding != null && (bWasNotFoundError || ConnectToServiceResponse.MELRADEXEx != null))
					{
						continue;
					}

					break;
				} 

				// Signals fire only for the default connection and only if it was not connected at
				// entry. A destination that was down reports a new agent connection; otherwise the
				// connection counts as recovered.
				if (AgentConfigId == Guid.Empty)
				{
					if (ConnectToServiceResponse.MELRADEXEx == null)
					{
						if (!bWasConnected)
						{
							this.m_NextLockListBlockNumber = 0;
							if (bWasDown)
							{
								this.m_ConnectorSet.SignalAgentConnectionEstablished(this.m_Connector);
							} 
							else
							{
								this.m_ConnectorSet.SignalConnectionRecovered(this.m_Connector, this.m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService);
							}
						}
						this.m_Connector.HadSuccessfulConnect = true;
					}
				}
				else
				{
					// Abort the client that was only used to test: Mono's Close of a duplex channel
					// waits out the whole close timeout.
					if (JrnlClient != null) {JrnlClient.Abort();}
				}
				
				// Reached only through a loop break, so any successful connect, paired or default,
				// asks for a drop event later.
				if (ConnectToServiceResponse.MELRADEXEx == null)
				{
					this.m_Connector.JrnlConnectionDropEventNeeded = true;
				}
				
				return ConnectToServiceResponse;
			}
			catch (Exception ProcessingException)
			{
				// Attaches the exception to the error state and rethrows it. The finally block
				// still releases the mutex.
				SPIBaseSource.SPI_AssertErrAttach(ProcessingException, "", "");
				throw;
			}
			finally
			{
				// The communicator's state is logged only for calls that started without a journal
				// connection.
				if (!bWasConnected && SPIBaseSource.cSPI.cSPILog.LogIsActive)
				{
					SPIBaseSource.cSPI.cSPILog.InsertMsg(this.ToString());
				}
				if (nEnterId > 0) {SPIBaseSource.cSPI.SPIExit(nEnterId);}

				this.m_LockJrnlClient.ReleaseMutex();
			}
		}

		/// <summary>
		/// Passes RetryTimeouts false, so the connect runs its retry decisions with a ten-second
		/// total. For a default connection that is already up, it fills a missing DestConnection
		/// from m_JrnlDestConnection and queries the status with a null client. A failed query
		/// becomes a Connection warning on the response.
		/// </summary>
		public async Task<SPIConnector.ConnectToServiceResponse> JrnlTestConnectionAsync(Guid AgentConfigId)
		{
			int nEnterId = 0;
			SPIConnector.ConnectToServiceResponse ConnectToServiceResponse = null;
			
			try
			{
				nEnterId = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".JrnlTestConnectionAsync");

				ConnectToServiceResponse = await this.JrnlConnectToServiceAsync(AgentConfigId, false);
				if (ConnectToServiceResponse.DestConnection == null  && AgentConfigId == Guid.Empty && ConnectToServiceResponse.MELRADEXEx == null && this.JrnlConnected())
				{
					ConnectToServiceResponse.DestConnection = this.m_JrnlDestConnection;
					try
					{
						await this.JrnlGetServiceStatusAsync(null, true, false);
					}
					catch (Exception Ex)
					{
						ConnectToServiceResponse.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, Ex, 0, "", SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Connection, "");
					}
				}

				return ConnectToServiceResponse;
			}
			catch (Exception Ex)
			{
				SPIBaseSource.SPI_AssertErrAttach(Ex, "", "");
				// The connect may not have returned when the exception occurred, so a response is
				// created here so that one is always returned.
				if (ConnectToServiceResponse == null)
				{
					ConnectToServiceResponse = new SPIConnector.ConnectToServiceResponse();
				}
				ConnectToServiceResponse.MELRADEXEx = SPIBaseSource.cSPI.SPIErr_LastException;
				return ConnectToServiceResponse;
			}
			finally 
			{
				SPIBaseSource.cSPI.SPIExit(nEnterId);
			}
		}
	}
}
