/*
 * Manages one connector's WCF links to a hub, a status service and a file journal service. The
 * state checks take each client's lock only briefly and, when they can't get it, return the last
 * state they saw. Whenever a proxy or its channel is replaced, the setters move the completion,
 * fault and close handlers to the new object. Each of those handlers passes its work to
 * SPIBaseSource.cSPI.RunAsTask, so the WCF thread returns at once. Values are encrypted with the
 * connector's public certificate and cached. File status requests go to the hub through a retry
 * loop that reconnects when needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;

using SPIComConfigLib;
using JalmeDor;
using BraleLix;
using SPICryptoLib;
using IxlaLia;
using VelvaTec;
using MELRADEXServiceBusLib;
using LandaRia;
using SPIStdBaseWLib;

using TallaRen.MELRADEXHubProxy;
using TallaRen.SPIStatusProxy;
using TallaRen.SPIFileJrnlProxy;

namespace TallaRen
{
    public partial class SPICommunicatorWCF : ISPICommunicator, IDisposable
    {
        #region === Properties ===
        #region Hub Connection

        /// <summary>
        /// Returns Item unchanged when it is null or empty, already starts with the "*7" prefix, or
        /// when no public certificate is set. Otherwise it encrypts Item with
        /// m_Connector.PublicCert and returns "*7" plus the Base64 ciphertext. Because of the
        /// prefix check, passing an output back in returns it as it is: "abc" gives "*7…", and a
        /// second call with that "*7…" value gives the same "*7…".
        /// </summary>
        private string ProcessValue(String Item)
        {
            String ResultsValue = null;
            if (Item is null || Item.Length == 0 || Item.StartsWith("*7") || String.IsNullOrEmpty(m_Connector.PublicCert))
            {
                return Item;
            }
            // Results are cached per input under the lock so the same plain value always maps to
            // the same ciphertext and the asymmetric encryption runs once per value. Keys are
            // compared by exact ordinal match, so "abc" and "ABC" get separate entries.
            lock (m_ProcessedValues)
            {
                ResultsValue = "";
                if (m_ProcessedValues.TryGetValue(Item, out ResultsValue))
                {
                    return ResultsValue;
                }
                // The plain text is wrapped in an SPICrypto.Data object because that is the type
                // Encrypt takes.
                var Temp = new SPICrypto.Data { Text = Item };
                using (var Crypto = new SPICrypto.Asymmetric())
                {
                    ResultsValue = "*7" + Crypto.Encrypt(Temp, m_Connector.PublicCert).Base64;
                }

                // Add cannot meet a duplicate key here: the lookup missed, and the lock has been
                // held since that lookup, so no other thread can have added Item in between.
                m_ProcessedValues.Add(Item, ResultsValue);
            }
            return ResultsValue;
        }

        /// <summary>
        /// Latency comes from ComputePingTime, so the unit is whatever MELRADEXBaseW.HighResTimer
        /// returns. Before the first ping m_LastPingTime is 0, so async stays allowed until a slow
        /// ping is measured.
        /// </summary>
        private bool m_AllowAsync => m_LastPingTime < 10000;     // Allow async requests only while latency stays below 10000
        /// <summary>
        /// Guards m_HubClient. HubFileStatusRequestAsync holds it while it checks and reconnects,
        /// and HubClientState takes it only briefly. The constructor appends the computer name to
        /// its name.
        /// </summary>
        private MELRADEXMutexTraced m_LockHubClient = new MELRADEXMutexTraced("m_LockHubClient");

        // For Connections with Server
        private MELRADEXMutexTraced m_LockConnections = new MELRADEXMutexTraced("m_LockConnections");

        /// <summary>
        /// Last hub state seen under the lock. It is returned unchanged when HubClientState cannot
        /// get the lock, so it may lag the real state.
        /// </summary>
        private CommunicationState _HubClientState = CommunicationState.Closed;
        /// <summary>
        /// Refreshes _HubClientState from m_HubClient (a null client counts as Closed) only if
        /// WaitOne(15) succeeds. Otherwise it returns the cached value, so a caller doesn't wait
        /// behind a request that is holding the lock during a reconnect.
        /// </summary>
        public CommunicationState HubClientState()
        {
            if (m_LockHubClient.WaitOne(15))
            {
                if (m_HubClient == null)
                {
                    _HubClientState = CommunicationState.Closed;
                }
                else
                {
                    _HubClientState = m_HubClient.State;
                }
                m_LockHubClient.ReleaseMutex();
            }
            return _HubClientState;
        }

        public bool HubConnected()
        {
            var State = HubClientState();

            // Created and Opening count as connected along with Opened, so a proxy that was just
            // built but not yet opened passes. Closing, Closed and Faulted do not pass.
            return (State == CommunicationState.Opened || State == CommunicationState.Created || State == CommunicationState.Opening);
        }

        public bool JrnlConnected()
        {
            // When the bus is used instead of a direct connection, the journal link exists if the
            // bus has an operation context registered under this computer's upper-case name. The
            // proxy state is not consulted in that case.
            if (!m_Connector.UseDirectConnection)
            {
                return MELRADEXJrnlBus.GetJournalOperationContext(m_Connector.ComputerNameUpper) != null;
            }
            var State = JrnlClientState;

            return (State == CommunicationState.Opened || State == CommunicationState.Created || State == CommunicationState.Opening);
        }

        public bool StatusConnected()
        {
            if (!m_Connector.UseDirectConnection)
            {
                // Bus mode looks up a context keyed by both the upper-case computer name and the
                // connector set's SourceId. A context for another source on the same machine does
                // not count.
                return MELRADEXStatusBus.GetServiceOperationContext(m_Connector.ComputerNameUpper, m_ConnectorSet.SourceId) != null;
            }
            var State = StatusClientState;

            return (State == CommunicationState.Opened || State == CommunicationState.Created || State == CommunicationState.Opening);
        }

        public bool FileIOConnected()
        {
            var Result = false;
            // The checks run in this order, and the hub service check wins even when
            // UseDirectConnection is set. A hub service only needs the SPIIOBus response pointer
            // to be set. Bus mode needs any callback connection to the agent. Direct mode needs
            // any direct FileIO connection.
            if (m_Connector.IsHubService)
            {
                Result = (SPIIOBus.ptrFileIOResponse != null);
            }
            else if (!m_Connector.UseDirectConnection)
            {
                Result = FileIOConnectionSet.AnyCallbackConnectionsToAgent();   // No async
            }
            else
            {
                Result = FileIOConnectionSet.FileIOAnyDirectConnections();      // No async
            }
            return Result;
        }

        #endregion
        #region Journal Support

        /// <summary>
        /// After disposal this reports Closed, and for a hub service it always reports Opened
        /// without reading the proxy. Otherwise it uses the same short-lock refresh as
        /// HubClientState and falls back to the cached _JrnlClientState.
        /// </summary>
        internal CommunicationState JrnlClientState
        {
            get
            {
                if (disposedValue)
                {
                    return CommunicationState.Closed;
                }
                if (m_Connector.IsHubService)
                {
                    return CommunicationState.Opened;
                }
                if (m_LockJrnlClient.WaitOne(15))
                {
                    if (m_JrnlClient == null)
                    {
                        _JrnlClientState = CommunicationState.Closed;
                    }
                    else
                    {
                        _JrnlClientState = m_JrnlClient.State;
                    }
                    m_LockJrnlClient.ReleaseMutex();
                }
                return _JrnlClientState;
            }
        }

        // File Journal Proxy
        // Contains
        //     Channel Factory for connecting to MELRADEXFileJrnlProxy service
        //     Events Handler for the connection
        private CommunicationState _JrnlClientState = CommunicationState.Closed;
        /// <summary>
        /// Guards m_JrnlClient for JrnlClientState.
        /// </summary>
        private MELRADEXMutexTraced m_LockJrnlClient = new MELRADEXMutexTraced("m_LockJrnlClient");

        private SPIFileJrnlClient _m_JrnlClient;
        /// <summary>
        /// The setter detaches every completion handler from the old proxy before it stores the new
        /// one, then attaches them to the new proxy. A replaced proxy then no longer raises into
        /// this object, and setting the same proxy twice doesn't stack handlers.
        /// MethodImplOptions.Synchronized locks this instance while the swap runs.
        /// </summary>
        [DebuggerNonUserCode]
        private SPIFileJrnlClient m_JrnlClient
        {
            get => _m_JrnlClient;
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_m_JrnlClient != null)
                {
                    _m_JrnlClient.ExchangeLockListsCompleted -= m_JrnlClient_ExchangeLockListsCompleted;
                    _m_JrnlClient.ExchangeLockListsWithReplyCompleted -= m_JrnlClient_ExchangeLockListsCompleted;
                    _m_JrnlClient.ExecuteRequestCompleted -= m_JrnlClient_ExecuteRequestCompleted;
                    _m_JrnlClient.GetServiceStatusCompleted -= m_JrnlClient_GetServiceStatusCompleted;
                    _m_JrnlClient.QueueRequestCompleted -= m_JrnlClient_QueueRequestCompleted;
                }
                _m_JrnlClient = value;
                if (value != null)
                {
                    _m_JrnlClient.ExchangeLockListsCompleted += m_JrnlClient_ExchangeLockListsCompleted;
                    // The plain and the WithReply lock-list completions share one handler, so both
                    // are reported as "Exchange Locks".
                    _m_JrnlClient.ExchangeLockListsWithReplyCompleted += m_JrnlClient_ExchangeLockListsCompleted;
                    _m_JrnlClient.ExecuteRequestCompleted += m_JrnlClient_ExecuteRequestCompleted;
                    _m_JrnlClient.GetServiceStatusCompleted += m_JrnlClient_GetServiceStatusCompleted;
                    _m_JrnlClient.QueueRequestCompleted += m_JrnlClient_QueueRequestCompleted;
                }
            }
        }
        #endregion
        #region Status Support

        /// <summary>
        /// Same pattern as JrnlClientState: Closed after disposal, Opened for a hub service, and
        /// otherwise a short-lock refresh from m_StatusClient or the cached _StatusClientState.
        /// </summary>
        public CommunicationState StatusClientState
        {
            get
            {
                if (disposedValue)
                {
                    return CommunicationState.Closed;
                }
                if (m_Connector.IsHubService)
                {
                    return CommunicationState.Opened;
                }
                if (m_LockStatusClient.WaitOne(15))
                {
                    if (m_StatusClient == null)
                    {
                        _StatusClientState = CommunicationState.Closed;
                    }
                    else
                    {
                        _StatusClientState = m_StatusClient.State;
                    }
                    m_LockStatusClient.ReleaseMutex();
                }
                return _StatusClientState;
            }
        }

        internal bool DroppingConnections { get; set; }

        // Status Proxy
        // Contains
        //     Channel Factory for connecting to MELRADEXStatusProxy service
        //     Events Handler for the connection
        private CommunicationState _StatusClientState = CommunicationState.Closed;
        /// <summary>
        /// Guards m_StatusClient for StatusClientState.
        /// </summary>
        private MELRADEXMutexTraced m_LockStatusClient = new MELRADEXMutexTraced("m_LockStatusClient");

        private MELRADEXStatusClient _m_StatusClient;
        /// <summary>
        /// Moves the eight status completion handlers from the old proxy to the new one under the
        /// instance lock. A null value only detaches them.
        /// </summary>
        [DebuggerNonUserCode]
        private MELRADEXStatusClient m_StatusClient
        {
            get => _m_StatusClient;
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_m_StatusClient != null)
                {
                    _m_StatusClient.GetServiceStatusCompleted -= m_StatusClient_GetServiceStatusCompleted;
                    _m_StatusClient.PublishCompleted -= m_StatusClient_PublisherCompleted;
                    _m_StatusClient.RestartServiceCompleted -= m_StatusClient_RestartServiceCompleted;
                    _m_StatusClient.SendCommandCompleted -= m_StatusClient_SendCommandCompleted;
                    _m_StatusClient.SendCommandCompletionCompleted -= m_StatusClient_SendCommandCompletionCompleted;
                    _m_StatusClient.SendConfigurationCompleted -= m_StatusClient_SendConfigurationCompleted;
                    _m_StatusClient.SubscribeCompleted -= m_StatusClient_SubscribeCompleted;
                    _m_StatusClient.TraceRequestCompleted -= m_StatusClient_TraceRequestCompleted;
                }
                _m_StatusClient = value;
                if (value != null)
                {
                    _m_StatusClient.GetServiceStatusCompleted += m_StatusClient_GetServiceStatusCompleted;
                    _m_StatusClient.PublishCompleted += m_StatusClient_PublisherCompleted;
                    _m_StatusClient.RestartServiceCompleted += m_StatusClient_RestartServiceCompleted;
                    _m_StatusClient.SendCommandCompleted += m_StatusClient_SendCommandCompleted;
                    _m_StatusClient.SendCommandCompletionCompleted += m_StatusClient_SendCommandCompletionCompleted;
                    _m_StatusClient.SendConfigurationCompleted += m_StatusClient_SendConfigurationCompleted;
                    _m_StatusClient.SubscribeCompleted += m_StatusClient_SubscribeCompleted;
                    _m_StatusClient.TraceRequestCompleted += m_StatusClient_TraceRequestCompleted;
                }
            }
        }

        // Time between ping results
        internal void ComputePingTime(Double StartTime)
        {
            // StartTime must come from the same HighResTimer, so the difference is in its units.
            // For example, a start of 1000 read at 1500 gives 500; that is below the 10000 limit
            // of m_AllowAsync, so async stays allowed. The same value is published as
            // m_Connector.Latency.
            m_LastPingTime = SPIBaseW.HighResTimer() - StartTime;
            m_Connector.Latency = m_LastPingTime;
        }
        #endregion
        #endregion
        #region Status Event Support

        // Status Client Support
        [DebuggerNonUserCode]
        private ICommunicationObject m_StatusClientICom
        {
            get => _m_StatusClientICom;
            // Moves the Faulted and Closed handlers when the status channel object is replaced, so
            // only the current channel can trigger the reconnect delay below.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_m_StatusClientICom != null)
                {
                    _m_StatusClientICom.Faulted -= m_StatusClientICom_Faulted;
                    _m_StatusClientICom.Closed -= m_StatusClientICom_Closed;
                }
                _m_StatusClientICom = value;
                if (value != null)
                {
                    _m_StatusClientICom.Faulted += m_StatusClientICom_Faulted;
                    _m_StatusClientICom.Closed += m_StatusClientICom_Closed;
                }
            }
        }

        private ICommunicationObject _m_StatusClientICom;

        /// <summary>
        /// Hands the work to RunAsTask so the WCF thread that raised Faulted returns at once. The
        /// lambda reports true to RunAsTask.
        /// </summary>
        private void m_StatusClientICom_Faulted(object sender, EventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                ProcessStatusClientICom_Faulted(sender, e);
                return true;
            });
        }

        private void ProcessStatusClientICom_Faulted(object sender, EventArgs e)
        {
            // The log task id is saved first and restored last, so the id seen after this handler
            // matches the one before it, whatever the trace and log calls did to it.
            var SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

            m_ConnectorSet.TraceToAgent(false);

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg($"MELRADEXStatus on {m_Connector.DisplayTraceName} Faulted", true, true);
            }
            // A fault pushes the connector's next reconnect attempt 20 seconds past the current
            // UTC time. The Closed path below logs the same way but leaves NextReconnectTime
            // alone.
            m_Connector.NextReconnectTime = DateTime.UtcNow.AddSeconds(20);
            SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
        }

        private void m_StatusClientICom_Closed(object sender, EventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                ProcessStatusClientICom_Closed(sender, e);
                return true;
            });
        }

        /// <summary>
        /// Same as the fault path: trace to the agent is turned off and the close is logged. No
        /// reconnect delay is set, because an orderly close needs none.
        /// </summary>
        private void ProcessStatusClientICom_Closed(object sender, EventArgs e)
        {
            var SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

            m_ConnectorSet.TraceToAgent(false);

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg($"MELRADEXStatus on {m_Connector.DisplayTraceName} Closed", true, true);
            }
            SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
        }

        private void m_StatusClient_GetServiceStatusCompleted(object sender, SPIStatusProxy.GetServiceStatusCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                try
                {
                    // This event is forwarded without a result, so only the error and cancel state
                    // reach ProcessRequestCompletionEvent.
                    ProcessRequestCompletionEvent(sender, e, "Status Service GetServiceStatus");
                }
                catch (Exception Ex)
                {
                }
                return true;
            });
        }

        private void m_StatusClient_PublisherCompleted(object sender, SPIStatusProxy.PublishCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                try
                {
                    // Error and Cancelled are checked first because reading e.Result on a failed
                    // or cancelled call throws (standard for generated AsyncCompletedEventArgs).
                    // Those cases go through the overload that takes no result.
                    if (e.Error != null || e.Cancelled)
                    {
                        ProcessRequestCompletionEvent(sender, e, "Publisher Request");
                    }
                    else
                    {
                        ProcessRequestCompletionEvent(sender, e, "Publisher Request", e.Result);
                    }
                }
                catch (Exception Ex)
                {
                }
                return true;
            });
        }

        private void m_StatusClient_RestartServiceCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                // RestartService reports only AsyncCompletedEventArgs, so there is no result to
                // forward.
                ProcessRequestCompletionEvent(sender, e, "Restart Service");
                return true;
            });
        }

        private void m_StatusClient_SendCommandCompleted(object sender, SPIStatusProxy.SendCommandCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                try
                {
                    // Each status completion below calls ProcessRequestCompletionEvent with its
                    // own label so the log shows which operation finished. Those that have a
                    // return value pass e.Result as well.
                    ProcessRequestCompletionEvent(sender, e, "Send Command", e.Result);
                }
                catch (Exception Ex)
                {
                }
                return true;
            });
        }

        private void m_StatusClient_SendCommandCompletionCompleted(object sender, SPIStatusProxy.SendCommandCompletionCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                try
                {
                    ProcessRequestCompletionEvent(sender, e, "Send Command Completion", e.Result);
                }
                catch (Exception Ex)
                {
                }
                return true;
            });
        }

        private void m_StatusClient_SendConfigurationCompleted(object sender, SPIStatusProxy.SendConfigurationCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                try
                {
                    ProcessRequestCompletionEvent(sender, e, "Send Configuration", e.Result);
                }
                catch (Exception Ex)
                {
                }
                return true;
            });
        }

        private void m_StatusClient_SubscribeCompleted(object sender, SPIStatusProxy.SubscribeCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                try
                {
                    ProcessRequestCompletionEvent(sender, e, "Subscribe", e.Result);
                }
                catch (Exception Ex)
                {
                }
                return true;
            });
        }

        private void m_StatusClient_TraceRequestCompleted(object sender, SPIStatusProxy.TraceRequestCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                try
                {
                    ProcessRequestCompletionEvent(sender, e, "Status Trace Request", e.Result);
                }
                catch (Exception Ex)
                {
                }
                return true;
            });
        }

        #endregion
        #region Journal Event Support
        // Journal Client Support
        private void m_JrnlClient_ExchangeLockListsCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Receives both ExchangeLockListsCompleted and ExchangeLockListsWithReplyCompleted,
            // which the m_JrnlClient setter attaches here. No result is forwarded.
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                ProcessRequestCompletionEvent(sender, e, "Exchange Locks");
                return true;
            });
        }

        private void m_JrnlClient_ExecuteRequestCompleted(object sender, SPIFileJrnlProxy.ExecuteRequestCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                try
                {
                    // ExecuteRequest completions are labelled "Journal Trace Request" in the
                    // completion log.
                    ProcessRequestCompletionEvent(sender, e, "Journal Trace Request", e.Result);
                }
                catch (Exception Ex)
                {
                }
                return true;
            });
        }

        private void m_JrnlClient_GetServiceStatusCompleted(object sender, SPIFileJrnlProxy.GetServiceStatusCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                try
                {
                    // Journal status completions are forwarded without a result, like the status
                    // service's GetServiceStatus.
                    ProcessRequestCompletionEvent(sender, e, "Journal Status Request");
                }
                catch (Exception Ex)
                {
                }
                return true;
            });
        }

        private void m_JrnlClient_QueueRequestCompleted(object sender, SPIFileJrnlProxy.QueueRequestCompletedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                try
                {
                    ProcessRequestCompletionEvent(sender, e, "Journal Queue Request", e.Result);
                }
                catch (Exception Ex)
                {
                }
                return true;
            });
        }

        #endregion
        #region Journal Event Support

        // Journal Client Support
        [DebuggerNonUserCode]
        private ICommunicationObject m_JrnlClientICom
        {
            get => _m_JrnlClientICom;
            // Same handler swap as m_StatusClientICom, here for the journal channel's Faulted and
            // Closed events.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_m_JrnlClientICom != null)
                {
                    _m_JrnlClientICom.Faulted -= m_JrnlClientICom_Faulted;
                    _m_JrnlClientICom.Closed -= m_JrnlClientICom_Closed;
                }
                _m_JrnlClientICom = value;
                if (value != null)
                {
                    _m_JrnlClientICom.Faulted += m_JrnlClientICom_Faulted;
                    _m_JrnlClientICom.Closed += m_JrnlClientICom_Closed;
                }
            }
        }

        private ICommunicationObject _m_JrnlClientICom;
        private int JrnlGetServiceStatus_CallNum;

        private void m_JrnlClientICom_Faulted(object sender, EventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                ProcessJrnlClientICom_Faulted(sender, e);
                return true;
            });
        }

        /// <summary>
        /// Same as the status fault path, with a FileJrnl message: trace to the agent is turned
        /// off, the fault is logged and the next reconnect is set 20 seconds ahead.
        /// </summary>
        private void ProcessJrnlClientICom_Faulted(object sender, EventArgs e)
        {
            var SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

            m_ConnectorSet.TraceToAgent(false);
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg($"MELRADEXFileJrnl on {m_Connector.DisplayTraceName} Faulted", true, true);
            }
            m_Connector.NextReconnectTime = DateTime.UtcNow.AddSeconds(20);
            SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
        }

        private void m_JrnlClientICom_Closed(object sender, EventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                ProcessJrnlClientICom_Closed(sender, e);
                return true;
            });
        }

        /// <summary>
        /// Logs the journal close and turns off trace to the agent. NextReconnectTime is not
        /// changed.
        /// </summary>
        private void ProcessJrnlClientICom_Closed(object sender, EventArgs e)
        {
            var SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;
            
            m_ConnectorSet.TraceToAgent(false);
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg($"MELRADEXFileJrnl on {m_Connector.DisplayTraceName} Closed", true, true);
            }
            SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
        }
        #endregion
        #region ISPICommunicator

        /// <summary>
        /// The constructor appends "[ComputerName]" to this, and it is used as the prefix for the
        /// names passed to SPIEnter.
        /// </summary>
        private string ModuleName = "MELRADEXCommunicatorWCF";
        /// <summary>
        /// Cache used by ProcessValue, compared ordinally so values that differ only in case are
        /// encrypted separately.
        /// </summary>
        private Dictionary<String, String> m_ProcessedValues = new Dictionary<string, string>(256, StringComparer.Ordinal);
        /// <summary>
        /// A separate dictionary that compares case-insensitively, unlike m_ProcessedValues.
        /// </summary>
        internal Dictionary<String, String> ProcessedValues = new Dictionary<string, string>(256, StringComparer.OrdinalIgnoreCase);
        private SPIConnector m_Connector;
        private MELRADEXConnectorSet m_ConnectorSet;
        internal SPIComConfig clsSPIComConfig;
        private MELRADEXHubClient m_HubClient;
        private ICommunicationObject _m_HubClientICom;
        private FileIOCallback m_ServiceBusIOCallback;
        private OutboundConnection m_JrnlDestConnection;
        /// <summary>
        /// Incremented and decremented with Interlocked around each hub request attempt, so it
        /// counts attempts in progress across threads.
        /// </summary>
        private int m_ActiveRequestCount;
        private long m_NextLockListBlockNumber;
        private bool disposedValue;
        internal string ComputerName => m_Connector.ComputerName;
        internal ComputerConfig ComputerConfig => m_Connector.ComputerConfig;
        internal FileIOConnectionSet FileIOConnectionSet { get; set; }
        /// <summary>
        /// Read live from ComputerConfig on every access, not copied.
        /// </summary>
        private List<OutboundConnection> m_OutboundConnections => ComputerConfig.AvailableConnectionConfigs;
        /// <summary>
        /// True when any available connection is UDP. An empty list gives FirstOrDefault's default
        /// of false.
        /// </summary>
        private bool HasUdpConnection => ComputerConfig.AvailableConnectionConfigs.Where(c => c.IsUdp).Select(c => true).FirstOrDefault();

        // Time it takes to make connection between left and right sides
        private double m_LastPingTime = 0;

        private bool m_JrnlConnectionDropEventNeeded = false;
        private bool m_StatusConnectionDropEventNeeded = false;

        public SPICommunicatorWCF(SPIConnector Connector, MELRADEXConnectorSet ConnectorSet, SPIComConfig ComConfig)
        {
            // m_Connector is set before anything else because ComputerName reads through it, and
            // the next line needs ComputerName for ModuleName.
            m_Connector = Connector;
            ModuleName += $"[{ComputerName}]";
            var RoutineIdx = 0;
            try
            {
                // The index returned here is what SPIExit in the finally block closes, so entry
                // and exit stay paired whether the constructor succeeds or throws.
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".New");
                m_Connector = Connector;
                m_ConnectorSet = ConnectorSet;
                clsSPIComConfig = ComConfig;
                FileIOConnectionSet = new FileIOConnectionSet(Connector, ConnectorSet, this);
                m_LockHubClient.MutexName = "m_LockHubClient." + ComputerName;
                // Turns on certificate policy validation under the given name before any
                // connection is made.
                CertificatePolicyValidator.Enable("SureSyncSSL");
            }
            catch (Exception ex)
            {
                // The exception is attached to the error record and then rethrown with throw;, so
                // the caller still receives the original exception and stack.
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        #endregion
        #region Transit Service Bus Operations

        private JalmeDor.PublisherInfo SavedPublisherInfo { get; set; }
        #endregion

        /// <summary>
        /// Sends one file status request to the hub and retries while ShouldTransmissionBeRetried
        /// says to. It returns the hub's reply or, after the last failed attempt, a
        /// MELRADEXExceptionData that wraps the error.
        /// </summary>
        public async Task<MELRADEXExceptionData> HubFileStatusRequestAsync(MFTFileStatusRequest Request)
        {
            // Task.Delay(0) returns a completed task, so this await does not yield, and the method
            // runs on the caller's thread until HubConnectToServiceAsync.
            await Task.Delay(0);
            MELRADEXExceptionData Result = null;
            var RoutineIdx = 0;
            // The returned value is discarded. The call only refreshes the cached hub state before
            // the loop.
            HubConnected();
            SPIException ExConnect = null;
            bool ClientLocked = false;
            bool Transmit = false;
            var RetryCount = 0;

            // For Retry situations, save the taskid at time of call to this procedure
            var SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;
            Result = null;
            do
            {
                // These are reset at the start of every attempt so a retry doesn't inherit the
                // previous attempt's error or reply.
                Transmit = false;
                ExConnect = null;
                Result = null;
                try
                {
                    RoutineIdx = SPIBaseSource.cSPI.SPIEnter((ModuleName + ".HubFileStatusRequestAsync"));

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);
                    }

                    // This waits with no timeout because the connect-if-needed step must not run
                    // in two callers at once. Only the first caller to find the hub down
                    // reconnects.
                    m_LockHubClient.WaitOne();
                    ClientLocked = true;

                    Interlocked.Increment(ref m_ActiveRequestCount);

                    if (!HubConnected())
                    {
                        // A failed connect is thrown into the catch below, so it goes through the
                        // same error and retry path as a failed send.
                        ExConnect = await HubConnectToServiceAsync();
                        if (ExConnect != null)
                        {
                            throw ExConnect;
                        }
                    }
                    // The proxy reference is copied and the lock released before the network call.
                    // Other requests are then not held up behind this one, and this call keeps
                    // using this proxy even if m_HubClient is replaced meanwhile.
                    var SaveHubClient = this.m_HubClient;
                    m_LockHubClient.ReleaseMutex();
                    ClientLocked = false;

                    OperationContextScope Scope;
                    // The scope is opened on this proxy's InnerChannel, and the headers set inside
                    // it apply only to the FileStatusRequest call made within the same using
                    // block.
                    using (Scope = new OperationContextScope(SaveHubClient.InnerChannel))
                    {
                        // Each request carries the job and request ids, the action name, and the
                        // destination and source machines plus the source id. This lets the
                        // receiver route the request and match its reply.
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                        MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId);
                        MELRADEXMsgHeader<String>.SetCurrent("Action", "FileStatusRequest");
                        MELRADEXMsgHeader<String>.SetCurrent("DestMachine", ComputerName);
                        MELRADEXMsgHeader<String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                        // The hub call itself is synchronous. The method is async only for the
                        // reconnect step.
                        Result = SaveHubClient.FileStatusRequest(Request);
                    }
                }
                catch (Exception ex)
                {
                    // The log task id is restored before the error is recorded, so the failure is
                    // logged under the task that made the call, not one changed during the
                    // attempt.
                    SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                    ExConnect = SaveCommunicationsException(ex, 0, false, "Error occurred while trying to send a command. ");
                }
                finally
                {
                    AsyncRequestItem ARI = null;
                    // Decides from ExConnect and RetryCount whether to loop again. Both are passed
                    // by ref, so the decision can update them. No async request item applies to
                    // this call, so ARI is passed as null.
                    Transmit = ShouldTransmissionBeRetried(ref ExConnect, ref ARI, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_HubService);

                    Interlocked.Decrement(ref m_ActiveRequestCount);

                    if (ExConnect != null)
                    {
                        // On a final error, any partial reply is replaced by an exception wrapper,
                        // so the caller gets exactly one of the two.
                        Result = new MELRADEXExceptionData(ExConnect);
                    }

                    SPIBaseSource.cSPI.SPIExit(RoutineIdx);
                    // The lock is still held only if the attempt threw before the release after
                    // the connect step, for example when the connect failed. It is released here
                    // so the next attempt or caller is not blocked.
                    if (ClientLocked)
                    {
                        m_LockHubClient.ReleaseMutex();
                        ClientLocked = false;
                    }
                }
            }
            while (Transmit);

            // Holds the outcome of the last attempt only. Earlier failed attempts that were
            // retried are not returned.
            return Result;
        }
    }
}
