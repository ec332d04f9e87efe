/*
 * Represents one target computer for a MELRADEXConnectorSet. It keeps that machine's state:
 * last-message times, measured latency, trace requests, tracing modes and file-copy throttling.
 * Hub, journal, status and file I/O calls go to an ISPICommunicator, which the set's
 * CommunicatorFactory picks in the constructor. Each synchronous method hands its async
 * counterpart to cSPI.ExecuteAsyncFunction and returns what it produces. The async versions stamp
 * requester identity, job and version fields before the communicator sees the request. Connection
 * settings such as binding, port, encryption, access name and throughput limits are read live from
 * ComputerConfig, which the constructor must set along with m_Communicator before any other member
 * is used. Latency figures are shared with the connector set through its ConnectionsLatency table,
 * under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using LandaRia;
using SPIStdBaseWLib;
using SPICryptoLib;
using SPIComConfigLib;
using JalmeDor;
using SPIStdEnumLib;


namespace BraleLix
{

	/// <summary>
	/// One instance per target machine name; the owning connector set passes itself in, and Dispose
	/// releases the communicator that all transport calls depend on.
	/// </summary>
	public class SPIConnector : IDisposable
	{

		/// <summary>
		/// Every connection, request and drop operation in this class is forwarded here. It is set
		/// once by the constructor and set to null by Dispose, so members that forward to it must
		/// not be called after disposal.
		/// </summary>
		internal ISPICommunicator m_Communicator;

		/// <summary>
		/// The constructor appends "[HubName]" to this, so every SPIEnter trace name identifies
		/// which machine's connector produced it.
		/// </summary>
		private string ModuleName = "SPIConnector";

		/// <summary>
		/// The owning set. It supplies job identity, client version, encrypted user groups, log
		/// detail level and the communicator factory, and it holds the shared ConnectionsLatency
		/// table that Latency and FileIOSaveServiceStatus write to.
		/// </summary>
		private MELRADEXConnectorSet m_ConnectorSet;
		public int ActiveRequestCount;
		/// <summary>
		/// The hub's last-message time starts at the zero date, so the connector set's timer pings
		/// a new connector (a time at the safe maximum date is never pinged). The other
		/// last-message times start at the safe maximum date, which marks that no message has been
		/// seen yet.
		/// </summary>
		private DateTime _HubLastMsgTime = SPIBase.DBDateZero;
		/// <summary>
		/// A random id for this instance, sent as ComServiceId on publish, subscribe, journal queue
		/// query and status trace requests. HubTraceRequestAsync sends ConnectorId instead, which
		/// is a separate random Guid.
		/// </summary>
		private Guid _ComServerGuid = Guid.NewGuid();
		/// <summary>
		/// Journal, status and file I/O trace requests are each kept in their own dictionary, keyed
		/// by request Guid.
		/// </summary>
		public Dictionary<Guid, RequestTrace> JrnlTraceRequests = new Dictionary<Guid, RequestTrace>();
		public Dictionary<Guid, RequestTrace> StatusTraceRequests = new Dictionary<Guid, RequestTrace>();
		public Dictionary<Guid, RequestTrace> FileIOTraceRequests { get; set; } = new Dictionary<Guid, RequestTrace>();

		/// <summary>
		/// Backing field for DelayFileCopies; it only changes through that property's setter, so
		/// that a change is always signalled to the connector set.
		/// </summary>
		private bool _DelayFileCopies;
		private bool _AttemptDirectConnect;
		public bool JrnlConnectionDropEventNeeded;
		public bool StatusConnectionDropEventNeeded;
		public bool FileIOConnectionDropEventNeeded;
		private DateTime _JrnlLastMsgTime = SPIBase.DBDateSafeMax;
		private DateTime _StatusLastMsgTime = SPIBase.DBDateSafeMax;
		/// <summary>
		/// Starts at the safe maximum date, so no forced status ping falls due until some caller
		/// sets a real time.
		/// </summary>
		public DateTime StatusNextForceStatusPing { get; set; } = SPIBase.DBDateSafeMax;
		private bool _RetrievedSchedulerList = false;
		private JalmeDor.RequestTrace.RequestTypes _StatusTracingService;

		/// <summary>
		/// Read under its own lock by the JrnlTracingJob getter; only its first entry's RequestType
		/// is ever reported.
		/// </summary>
		private Dictionary<Guid, RequestTrace> JrnlAcriveTraceRequests = new Dictionary<Guid, RequestTrace>();
		private bool _TraceLockDriver;
		private JalmeDor.RequestTrace.RequestTypes _JrnlTracingService;
		public bool NeedToSendConfiguration { get; set; } = true;
		/// <summary>
		/// Zero means "no endpoint-specific value", which makes ResolvedTimeoutSeconds fall through
		/// to the computer setting and then to the default.
		/// </summary>
		private int _ResolvedTimeoutSeconds = 0;
		private SPIStdBaseWLib.MachineName m_MachineName;
		/// <summary>
		/// Remote clock minus the estimated local clock, recomputed by FileIOSaveServiceStatus for
		/// remote machines only; zero until the first timed status report.
		/// </summary>
		public TimeSpan ServerTimeDiff = new TimeSpan(0L);


		// Communication channel for status requests
		public OutboundConnection StatusDestConnection;
		/// <summary>
		/// Read from the communicator on every access rather than cached, so it reflects the live
		/// hub channel.
		/// </summary>
		public CommunicationState HubClientState
		{
			get
			{
				return m_Communicator.HubClientState();
			}

		}

		public bool HubConnectionWasAttempted { get; set; }
		public bool PingBusy { get; set; }
		/// <summary>
		/// FileIOSaveServiceStatus sets this on every status report, from one feature bit of
		/// SystemFeatureFlags.
		/// </summary>
		public bool DelayFileCopies
		{
			get
			{
				return _DelayFileCopies;
			}

			set
			{
				// The equality test keeps repeated status reports with the same bit from logging
				// and signalling the file copy threads again each time.
				if (value != _DelayFileCopies)
				{
					_DelayFileCopies = value;
					// Signal to the file copy threads to look for a new configuration
					if ((SPIBaseSource.cSPI.cSPILog.LogIsActive))
						SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("DelayFileCopies now set to {0} for {1}", DelayFileCopies, this.DisplayTraceName), true, true);
					// The set is told which connector changed, so only that machine's copy work
					// needs to re-read its configuration.
					m_ConnectorSet.SignalDelayFileCopiesChanged(this);
				}
			}
		}

		public string PublicCert { get; set; }
		public SubscribeRequest SavedSubscribeRequest { get; set; }
		public bool DroppingConnections { get; set; }
		/// <summary>
		/// Raw result of the most recent ComputePingTime call, in HighResTimer units; unlike
		/// Latency it is overwritten every time, even with a larger value.
		/// </summary>
		private double m_LastPingTime;
		public DateTime HubLastMsgTime
		{
			get
			{
				return _HubLastMsgTime;
			}

			set
			{
				// Only a real change is stored and logged, so repeated writes of the same time do
				// not fill the log.
				if (value != _HubLastMsgTime)
				{
					_HubLastMsgTime = value;
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						SPIBaseSource.cSPI.cSPILog.InsertMsg($"{this.ComputerNameUpper} HubLastMsgTime.ToLocalTime={this._HubLastMsgTime.ToLocalTime()}", true, true);
				}
			}
		}

		public bool HubConnected
		{
			get
			{
				return m_Communicator.HubConnected();
			}
		}

		public bool JrnlConnected
		{
			get
			{
				return m_Communicator.JrnlConnected();
			}
		}

		public bool StatusConnected
		{
			get
			{
				return m_Communicator.StatusConnected();
			}
		}

		public bool FileIOConnected
		{
			get
			{
				return m_Communicator.FileIOConnected();
			}
		}

		/// <summary>
		/// Decides by program id and product category whether traffic to this machine goes direct.
		/// The console and unlisted programs always go direct. ManagerService or JalteRio under the
		/// SPIManagerService category, and ManagerMFT, go direct only when this machine's config
		/// does not have ClientCreatesConnection set. For example, ManagerService with the flag
		/// true on this computer's config returns false.
		/// </summary>
		public bool UseDirectConnection
		{
			get
			{
				if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.ManagerConsole)
				{
					//' If the console can use the file copying interface then it will be direct.
					//' The console will always be performing status pings and journals status requests
					return true;
				}

				else if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.ManagerService || SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.JalteRio)
				{
					// Here the decision depends only on the target machine's own ComputerConfig
					// flag.
					if (SPIBaseSource.cSPI.ProductCategory == SPIBase.ProductCategories.SPIManagerService)
					{
						return !(ComputerConfig.ClientCreatesConnection);
					}

					else if (SPIBaseSource.cSPI.ProductCategory == SPIBase.ProductCategories.SPIContinuity || SPIBaseSource.cSPI.ProductCategory == SPIBase.ProductCategories.SPI)
					{
						//Is the job running on this machine Or does that machine use a local FileIO service
						if (this.m_ConnectorSet.LocalServiceItem.ComputerConfig.ClientCreatesConnection)
						{
							//If it's a service for this machine then it really doesn't matter
							return true;
						}

						else
						{
							//Does that job require per-query journal checks Or would the user rather save up the traffic
							return !(ComputerConfig.ClientCreatesConnection);
						}
					}

					else
					{
						//' only the console will use other product categories
						return true;
					}
				}

				else if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.ManagerMFT)
				{
					// ManagerMFT uses the same rule as the hub service category: direct unless the
					// target has ClientCreatesConnection set.
					return !(ComputerConfig.ClientCreatesConnection);
				}

				else
				{
					return true;
				}
			}
		}

		/// <summary>
		/// Read by callers to decide whether to try a direct connection; the setter logs only real
		/// changes.
		/// </summary>
		public bool AttemptDirectConnect
		{
			get
			{
				// A stored true is cleared lazily on read whenever UseDirectConnection is now
				// false, so the getter can never report true for a machine that must not connect
				// directly.
				if (!(UseDirectConnection))
				{
					_AttemptDirectConnect = false;
				}

				return _AttemptDirectConnect;
			}

			set
			{
				if (_AttemptDirectConnect != value)
				{
					_AttemptDirectConnect = value;
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						SPIBaseSource.cSPI.cSPILog.InsertMsg($"{this.DisplayTraceName} AttemptDirectConnect={this._AttemptDirectConnect}", true, true);
				}
			}
		}

		/// <summary>
		/// Gives the name used in trace lines. When the access name differs from the computer name,
		/// ignoring case, both are shown: computer "Alpha" reached as "AlphaNet" gives
		/// "Alpha{AlphaNet}", while "Alpha" reached as "ALPHA" gives just "Alpha".
		/// </summary>
		public string DisplayTraceName
		{
			get
			{
				if (ComputerNameUpper == AccessName.ToUpperInvariant())
				{
					return ComputerName;
				}

				else
				{
					return ComputerName + "{" + AccessName + "}";
				}
			}
		}

		public Guid ComServerGuid
		{
			get
			{
				return _ComServerGuid;
			}
		}

		/// <summary>
		/// True only inside ManagerService or JalteRio, when the target's config says the client
		/// creates the connection and the target is not this computer. Every other program, and the
		/// local machine, gets false.
		/// </summary>
		public bool ClientCreatesConnection
		{
			get
			{
				if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.ManagerService || SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.JalteRio)
				{
					if (ComputerConfig.ClientCreatesConnection)
					{
						return !(OnLocalMachine);
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Compares upper-cased names, so a name that differs from the local computer name only in
		/// case still counts as local.
		/// </summary>
		public bool OnLocalMachine
		{
			get
			{
				return ComputerNameUpper == SPIStdBaseWLib.MachineName.LocalMachine.ComputerName.ToUpperInvariant();
			}
		}

		/// <summary>
		/// True when the set's product category is SPIManagerService and the target is this
		/// computer. FileIOSaveServiceStatus uses it to skip ping timing, and
		/// JrnlQueueQueryJournalAsync uses it to set ViaServiceBus.
		/// </summary>
		public bool IsHubService
		{
			get
			{
				return m_ConnectorSet.clsSPIComConfig.ProductCategory == SPIBase.ProductCategories.SPIManagerService && OnLocalMachine;
			}
		}

		public DateTime JrnlLastMsgTime
		{
			get
			{
				return _JrnlLastMsgTime;
			}

			set
			{
				if (value != _JrnlLastMsgTime)
				{
					_JrnlLastMsgTime = value;
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						SPIBaseSource.cSPI.cSPILog.InsertMsg($"{this.DisplayTraceName} JrnlLastMsgTime.ToLocalTime={this._JrnlLastMsgTime.ToLocalTime():yyyy-MM-dd HH:mm:ss}", true, true);
				}
			}
		}

		public DateTime StatusLastMsgTime
		{
			get
			{
				return _StatusLastMsgTime;
			}

			set
			{
				if (value != _StatusLastMsgTime)
				{
					_StatusLastMsgTime = value;
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						SPIBaseSource.cSPI.cSPILog.InsertMsg($"{this.DisplayTraceName} StatusLastMsgTime.ToLocalTime={this._StatusLastMsgTime.ToLocalTime():yyyy-MM-dd HH:mm:ss}", true, true);
				}
			}
		}

		public bool RetrievedSchedulerList
		{
			get
			{
				return _RetrievedSchedulerList;
			}

			set
			{
				// This property don't toggle every time so full trace lines aren't necessary
				_RetrievedSchedulerList = value;
			}
		}

		/// <summary>
		/// Under IsMFT the setter ignores the value entirely. Otherwise it stores the value and at
		/// once sends a status trace request built from it, so assigning the same value again sends
		/// another request.
		/// </summary>
		public RequestTrace.RequestTypes StatusTracingService
		{
			get
			{
				return _StatusTracingService;
			}

			set
			{
				if (!SPIBaseSource.cSPI.IsMFT)
				{
					_StatusTracingService = value;
					StatusTraceStartStop(_StatusTracingService);
				}
			}
		}

		/// <summary>
		/// A live list owned by ComputerConfig. ResetConnectionList and MarkConnectionAsFailed
		/// change its elements in place, so the changes are visible to anything else reading that
		/// config.
		/// </summary>
		private List<OutboundConnection> m_OutboundConnections
		{
			get
			{
				return ComputerConfig.AvailableConnectionConfigs;
			}
		}

		/// <summary>
		/// Auto-property with no logic here; callers set and read it to schedule reconnects.
		/// </summary>
		public DateTime NextReconnectTime { get; set; }
		/// <summary>
		/// The throughput limits are read from the current connection config on each access, so
		/// they follow any change of active connection without being copied.
		/// </summary>
		public double LimitBytesPerMS
		{
			get
			{
				return ComputerConfig.CurConnLimitBytesPerMS;
			}
		}

		internal double NextWriteAllowed { get; set; }

		public double LimitPercentOfNet
		{
			get
			{
				return ComputerConfig.CurConnLimitPercentOfNet;
			}
		}

		/// <summary>
		/// Only the change from false to true issues a request: it sets JrnlTracingJob to
		/// LocksOnly, which sends a job trace request. The change to false just updates the flag.
		/// </summary>
		public bool TraceLockDriver
		{
			get
			{
				return _TraceLockDriver;
			}

			set
			{
				if (_TraceLockDriver != value)
				{
					// Unlike the other setters here, this logs the change without first checking
					// LogIsActive.
					SPIBaseSource.cSPI.cSPILog.InsertMsg($"{this.DisplayTraceName} TraceLockDriver={value}", true, true);
					_TraceLockDriver = value;
					// Start tracing for Locks
					if (_TraceLockDriver)
					{
						JrnlTracingJob = JalmeDor.RequestTrace.RequestTypes.LocksOnly;
					}
				}
			}
		}

		/// <summary>
		/// Under IsMFT the value is dropped. Otherwise it is stored and a service-level journal
		/// trace request (ForService true) is sent at once.
		/// </summary>
		public RequestTrace.RequestTypes JrnlTracingService
		{
			get
			{
				return _JrnlTracingService;
			}

			set
			{
				if (!SPIBaseSource.cSPI.IsMFT)
				{
					_JrnlTracingService = value;
					JrnlTraceStartStop(true, _JrnlTracingService);
				}
			}
		}

		/// <summary>
		/// The getter reports the active job trace type from JrnlAcriveTraceRequests. The setter
		/// keeps no local copy; it sends a job-level request (ForService false), so a later read
		/// shows the new value only once the active request dictionary reflects it.
		/// </summary>
		public RequestTrace.RequestTypes JrnlTracingJob
		{
			get
			{
				// Debug.Assert runs only in debug builds; it flags the case where more than one
				// active request exists and all but the first would go unreported.
				Debug.Assert(JrnlAcriveTraceRequests.Count <= 1, "Is JrnlTracingJob is supposed to return only the first JrnlAcriveTraceRequest?");
				// The same dictionary object serves as the lock, so any code that changes the
				// dictionary must take this lock too.
				lock (JrnlAcriveTraceRequests)
				{
					if (JrnlAcriveTraceRequests.Count == 0)
					{
						return RequestTrace.RequestTypes.None;
					}

					else
					{
						// The Count check just above guarantees ElementAtOrDefault(0) returns an
						// entry here, so RequestType is read from a non-null value.
						return JrnlAcriveTraceRequests.Values.ElementAtOrDefault(0).RequestType;
					}
				}
			}

			set
			{
				if (!SPIBaseSource.cSPI.IsMFT)
				{
					JrnlTraceStartStop(false, value);
				}
			}
		}

		public IOServiceStatus.SystemFeatures SystemFeatureFlags { get; set; }
		public int RDCVersion { get; set; }
		public int MinimumRDCVersion { get; set; }
		public string OSVersionString { get; set; }
		public bool AutoDiscovered { get; set; }
		public bool IsMFTHub { get; set; }
		public ComputerConfig ComputerConfig { get; set; }
		/// <summary>
		/// Resolution order is: an endpoint-specific value, then the computer's TimeoutSeconds,
		/// then the default. With the field at 0 and TimeoutSeconds at 30 the result is 30; with
		/// both at 0, or with ComputerConfig null, it is ConnectionConfig.DefaultTimeoutSeconds.
		/// </summary>
		public int ResolvedTimeoutSeconds
		{
			get
			{
				// if there's a setting for a specific service endpoint, then use that
				// if there is a setting for the hub then use that
				// otherwise, use the default
				if (_ResolvedTimeoutSeconds > 0)
				{
					return _ResolvedTimeoutSeconds;
				}

				else if (ComputerConfig != null && ComputerConfig.TimeoutSeconds > 0)
				{
					return ComputerConfig.TimeoutSeconds;
				}

				else
				{
					return ConnectionConfig.DefaultTimeoutSeconds;
				}
			}

			set
			{
			}
		}

		/// <summary>
		/// Both name forms come from the MachineName built in the constructor from HubName, so they
		/// stay fixed for the connector's life.
		/// </summary>
		public string ComputerName
		{
			get
			{
				return m_MachineName.ComputerName;
			}
		}

		public string ComputerNameUpper
		{
			get
			{
				return m_MachineName.ComputerNameUpper;
			}
		}

		/// <summary>
		/// Random per instance and separate from _ComServerGuid; it is sent as RequesterConnectorId
		/// on hub requests and as ComServiceId on hub trace requests.
		/// </summary>
		private Guid _ConnectorId = Guid.NewGuid();
		public Guid ConnectorId
		{
			get
			{
				return _ConnectorId;
			}
		}

		/// <summary>
		/// StartTime must be a HighResTimer reading taken when the call began. The elapsed value is
		/// stored raw, and is then offered to Latency, which keeps only the lowest positive figure.
		/// </summary>
		public void ComputePingTime(double StartTime)
		{
			// this is called for both outbound and inbound calls so we need
			// to make sure that the client isn't just reporting back on a
			// ping that it sent in the past
			// Reports with times over a second are likely to be job launches
			// or other things that we don't want saved as the actual latency
			m_LastPingTime = SPIBaseW.HighResTimer() - StartTime;
			Latency = m_LastPingTime;
		}

		public double Latency
		{
			get
			{
				return _Latency;
			}

			// Keeps the smallest positive reading ever seen. Readings of 5.2, then 3.1, then 4.0
			// leave Latency at 3.1. Zero or negative readings are ignored, and the first positive
			// reading is always taken because _Latency starts at 0.
			set
			{
				if (value > 0d)
				{
					if (_Latency == 0d || value < _Latency)
					{
						_Latency = value;
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
							SPIBaseSource.cSPI.cSPILog.InsertMsg($"{SPIStdBaseWLib.MachineName.LocalMachine.ComputerName} to {this.ComputerName} Latency={this._Latency:n3}ms", true, true);

						// The latency table is shared with the connector set and with
						// FileIOSaveServiceStatus, so each write happens under its lock. The key
						// is the upper-cased computer name and the value is stored as float.
						lock (m_ConnectorSet.ConnectionsLatency)
						{
							if (m_ConnectorSet.ConnectionsLatency.ContainsKey(this.ComputerNameUpper))
							{
								m_ConnectorSet.ConnectionsLatency[this.ComputerNameUpper] = (float)this._Latency;
							}

							else
							{
								m_ConnectorSet.ConnectionsLatency.Add(this.ComputerNameUpper, (float)this._Latency);
							}
						}
					}
				}
			}
		}

		private double _Latency;
		public bool HadSuccessfulConnect { get; set; }
		public bool AttemptedDirectConnect { get; set; }
		public bool ReportConnectionLost { get; set; }
		public bool EncryptionTypeDefaulted { get; set; }
		/// <summary>
		/// A port of 0 means "use the default". TCP and named pipe bindings get the config's
		/// DefaultTCPPort, and any other binding gets 80; a nonzero port is returned unchanged
		/// whatever the binding. For example, HTTPS with port 0 gives 80, and TCP with port 8443
		/// gives 8443.
		/// </summary>
		public int ResolvedPortNumber(SPIStdEnumLib.MFTEnums.BindingTypes BindingType, int PortNumber)
		{
			if (PortNumber == 0)
			{
				// TCP or named pipe
				if (BindingType == SPIStdEnumLib.MFTEnums.BindingTypes.Bind_TCP || BindingType == SPIStdEnumLib.MFTEnums.BindingTypes.Bind_NamedPipe)
				{
					return m_ConnectorSet.clsSPIComConfig.DefaultTCPPort;
				}

				else
				{
					return 80;
				}
			}

			else
			{
				return PortNumber;
			}
		}

		/// <summary>
		/// Binding, encryption, port and access name all describe the current connection config and
		/// are read on each access, so they change when ComputerConfig switches connections.
		/// </summary>
		public SPIStdEnumLib.MFTEnums.BindingTypes BindingType
		{
			get
			{
				return ComputerConfig.CurConnBindingType;
			}
		}

		public SPIStdEnumLib.MFTEnums.EncryptionTypes EncryptionType
		{
			get
			{
				return ComputerConfig.CurConnEncryptionType;
			}
		}

		public int PortNumber
		{
			get
			{
				return ComputerConfig.CurConnPort;
			}
		}

		public string AccessName
		{
			get
			{
				return ComputerConfig.CurConnAccessName;
			}
		}

		public int AgentVersion { get; set; }
		public string FileSvcDLLVersion { get; set; }

		/// <summary>
		/// The steps run in order: naming, binding choice, ComputerConfig lookup, service config
		/// registration, then communicator creation. The communicator is created last, so it sees
		/// the final binding and an existing ComputerConfig. Any failure is attached to the error
		/// log and rethrown, so no half-built connector is returned.
		/// </summary>
		internal SPIConnector(string HubName, string AccessName, MELRADEXConnectorSet ConnectorSet, MFTEnums.AgentConfig_Flags ConfigFlags, SPIStdEnumLib.MFTEnums.BindingTypes BindingType, SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags ServiceFlags)
		{
			// The hub name is folded into ModuleName first, so even the constructor's own SPIEnter
			// trace names the machine.
			ModuleName = ModuleName + "[" + HubName + "]";
			var x = 0;
			try
			{
				// SPIEnter returns a handle that the finally block passes to SPIExit, so the exit
				// trace is written on both the success and the rethrow paths.
				x = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".New", SPIBase.EnterExitTraceLevels.cSPILogTraceLevelDetails);
				m_ConnectorSet = ConnectorSet;

				m_MachineName = new SPIStdBaseWLib.MachineName(HubName);
				// A TCP or NamedPipeAndHTTPS binding to this very computer is switched to a named
				// pipe form. The hub programs get Bind_NamedPipeHttpsHubToClient and all other
				// programs get plain Bind_NamedPipe; remote targets keep the binding they were
				// given.
				if (BindingType == SPIStdEnumLib.MFTEnums.BindingTypes.Bind_TCP || BindingType == SPIStdEnumLib.MFTEnums.BindingTypes.Bind_NamedPipeAndHTTPS)
				{
					if (ComputerName.ToUpperInvariant() == SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper)
					{
						// If we are connecting to ourself then named pipes is better than https
						if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.ManagerService || SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.JalteRio)
						{
							// The hub keeps the certificates synced
							BindingType = SPIStdEnumLib.MFTEnums.BindingTypes.Bind_NamedPipeHttpsHubToClient;
						}

						else
						{
							// But we really are actually connecting through our local hub so lets not disrupt anything
							BindingType = SPIStdEnumLib.MFTEnums.BindingTypes.Bind_NamedPipe;
						}
					}
				}

				// Must run before anything reads the connection properties, since BindingType,
				// PortNumber, AccessName and the throughput limits all dereference ComputerConfig.
				ComputerConfig = ConnectorSet.clsSPIComConfig.FindOrCreateComputerConfig(this.ComputerName);
				// True only when the target's config has a scheduler and the running product is
				// MFT.
				IsMFTHub = ComputerConfig.HasScheduler && SPIBaseSource.cSPI.SPI_ProductId == SPIBase.ProductIds.MFT;

				// The service config is registered with TCP, no encryption and port 0, whatever
				// binding was chosen above; the chosen binding is only given to the communicator.
				ConnectorSet.clsSPIComConfig.FindOrCreateServiceConfig(HubName, AccessName, ConfigFlags, SPIStdEnumLib.MFTEnums.BindingTypes.Bind_TCP, SPIStdEnumLib.MFTEnums.EncryptionTypes.ET_None, 0, ServiceFlags);
				// The factory's communicator set for this binding is requested before
				// GetCommunicator, which then creates this connector's own communicator.
				m_ConnectorSet.CommunicatorFactory.GetCommunicatorSet(SPIBaseSource.cSPI, BindingType, m_ConnectorSet);
				m_Communicator = m_ConnectorSet.CommunicatorFactory.GetCommunicator(this, m_ConnectorSet, BindingType, m_ConnectorSet.clsSPIComConfig);

				return;
			}

			catch (Exception ex)
			{
				SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
				// A bare throw rethrows with the original stack trace after the error has been
				// attached.
				throw;
			}

			finally
			{
				SPIBaseSource.cSPI.SPIExit(x);
			}
		}

		/// <summary>
		/// This method should only be used by the SPIConnector
		/// </summary>
		/// <param name="Request"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		public MELRADEXExceptionData HubFileStatusRequest(MFTFileStatusRequest Request)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => HubFileStatusRequestAsync(Request));
		}

		/// <summary>
		/// Connector id, job id and program type are always overwritten. User, machine, groups and
		/// culture are filled only when empty, so values the caller supplied are kept.
		/// </summary>
		public async Task<MELRADEXExceptionData> HubFileStatusRequestAsync(MFTFileStatusRequest Request)
		{
			Request.RequesterConnectorId = ConnectorId;
			Request.RequesterJobId = m_ConnectorSet.JobId;
			if (string.IsNullOrEmpty(Request.RequesterUserId))
			{
				Request.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
			}

			if (string.IsNullOrEmpty(Request.RequesterMachine))
			{
				Request.RequesterMachine = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
			}

			if (string.IsNullOrEmpty(Request.RequesterGroups))
			{
				Request.RequesterGroups = m_ConnectorSet.GetEncryptedUserGroups();
			}

			Request.RequesterProgramType = SPIBaseSource.cSPI.SPIProgramId;
			if (string.IsNullOrEmpty(Request.RequesterCultureId))
			{
				Request.RequesterCultureId = System.Globalization.CultureInfo.CurrentCulture.Name;
			}

			return await m_Communicator.HubFileStatusRequestAsync(Request);
		}

		/// <summary>
		/// This method should only be used by the SPIConnector
		/// </summary>
		/// <param name="MFTDBUpdates"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		public MELRADEXExceptionData HubUIUpdates(MFTDBUpdates MFTDBUpdates)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => HubUIUpdatesAsync(MFTDBUpdates));
		}

		/// <summary>
		/// Same stamping as HubFileStatusRequestAsync, except that no job id or culture is set on
		/// UI updates.
		/// </summary>
		public async Task<MELRADEXExceptionData> HubUIUpdatesAsync(MFTDBUpdates MFTDBUpdates)
		{
			MFTDBUpdates.RequesterConnectorId = ConnectorId;
			if (string.IsNullOrEmpty(MFTDBUpdates.RequesterUserId))
			{
				MFTDBUpdates.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
			}

			if (string.IsNullOrEmpty(MFTDBUpdates.RequesterMachine))
			{
				MFTDBUpdates.RequesterMachine = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
			}

			if (string.IsNullOrEmpty(MFTDBUpdates.RequesterGroups))
			{
				MFTDBUpdates.RequesterGroups = m_ConnectorSet.GetEncryptedUserGroups();
			}
			MFTDBUpdates.RequesterProgramType = SPIBaseSource.cSPI.SPIProgramId;

			return await this.m_Communicator.HubUIUpdatesAsync(MFTDBUpdates);
		}

		/// <summary>
		/// This method should only be used by the SPIConnector
		/// </summary>
		/// <param name="Request"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		public LandaRia.SPIException HubTraceRequest(MFTTraceRequest Request)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => HubTraceRequestAsync(Request));
		}

		/// <summary>
		/// This sends ConnectorId as ComServiceId, where the journal and status traces send
		/// ComServerGuid.
		/// </summary>
		public async Task<LandaRia.SPIException> HubTraceRequestAsync(MFTTraceRequest Request)
		{
			Request.ComServiceId = ConnectorId;
			if (string.IsNullOrEmpty(Request.RequesterUserId))
			{
				Request.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
			}

			if (string.IsNullOrEmpty(Request.RequesterMachine))
			{
				Request.RequesterMachine = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
			}

			if (string.IsNullOrEmpty(Request.RequesterGroups))
			{
				Request.RequesterGroups = m_ConnectorSet.GetEncryptedUserGroups();
			}
			// TraceFolder is always cleared, so a folder the caller set never reaches the hub.
			Request.TraceFolder = "";

			return await this.m_Communicator.HubTraceRequestAsync(Request);
		}

		/// <summary>
		/// A deliberate drop: the connection is not already dropped and recovery is not allowed.
		/// </summary>
		public void DropConnections()
		{
			DropConnection(false, false);
		}

		public void DropConnection(bool AlreadyDropped = false, bool AllowRecovery = false)
		{
			m_Communicator.DropConnection(AlreadyDropped, AllowRecovery);
		}

		internal void AbortActiveRequests()
		{
			m_Communicator.AbortActiveRequests();
		}

		public SPIException HubConnectToService(Guid AgentConfigId, bool RetryTimeouts = true)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => HubConnectToServiceAsync(AgentConfigId, RetryTimeouts));
		}
		public async Task<SPIException> HubConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts = true)
		{
			return await this.m_Communicator.HubConnectToServiceAsync(AgentConfigId, RetryTimeouts);
		}

		public MFTServiceStatus HubGetServiceStatus(bool SkipConnect, bool RetryTimeouts, MFTServiceStatus.Status_Flags ClientFlags)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => HubGetServiceStatusAsync(SkipConnect, RetryTimeouts, ClientFlags));
		}

		public async Task<MFTServiceStatus> HubGetServiceStatusAsync(bool SkipConnect = false, bool RetryTimeouts = true, MFTServiceStatus.Status_Flags ClientFlags = MFTServiceStatus.Status_Flags.None)
		{
			return await this.m_Communicator.HubGetServiceStatusAsync(SkipConnect, RetryTimeouts, ClientFlags);
		}

		/// <summary>
		/// Reacts to a failed call only when ReportConnectionLost is set, the exception counts as a
		/// dropped connection, and no drop is already under way. The drop and the set notification
		/// then run on a new task, so the calling thread is released first.
		/// </summary>
		public void SignalConnectionLost(SPIException exMELRADEX, OperationContext Context = null)
		{
			if (!ReportConnectionLost)
				return;

			var z = 0;
			try
			{
				z = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SignalConnectionLost", SPIBase.EnterExitTraceLevels.cSPILogTraceLevelDetails);

				// IsDroppedConnection treats a null exception as a drop and may rewrite the
				// exception's EventCategory before the set sees it.
				if (!IsDroppedConnection(exMELRADEX))
					return;
				// As soon as this flag is set we should be able to considered it safe to 
				// create a new connection and any request using an older connection should
				// be concluded at this point so that the list of ActiveRequestIds should be empty
				if (DroppingConnections)
					return;

				// The log task id is captured here because the new task runs on another thread;
				// assigning it inside the task keeps the drop's log lines grouped with the failing
				// call.
				string LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;

				// Release the current thread after logging the problem
				SPIBaseSource.cSPI.StartNewTask(() =>
				{
					SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
					// Now that the thread that was handling this has been released it is safe to
					// shut this connection down and let the client callback
					this.DropConnection(true, true);

					this.m_ConnectorSet.SignalConnectionLost(this, exMELRADEX);
				}, TaskCreationOptions.None);
			}

			catch (Exception ex)
			{
				// Failures are attached to the error log but not rethrown, so reporting a lost
				// connection never throws back into the failing call.
				SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
			}

			finally
			{
				SPIBaseSource.cSPI.SPIExit(z);
			}
		}

		/// <summary>
		/// Classifies a failure as a lost connection by event category, by text in the message, or
		/// by the type of the inner exception. Null counts as dropped. On a match the exception's
		/// EventCategory is changed to SPI_UnableToConnect. For example, an exception whose message
		/// contains "SocketException" returns true and is relabelled, whatever its original
		/// category.
		/// </summary>
		public bool IsDroppedConnection(SPIException ExConnect)
		{
			if (ExConnect is null)
				return true;
			bool bResult = ExConnect.EventCategory==SPIBase.EventCategory.SPI_UnableToConnect || ExConnect.EventCategory == SPIBase.EventCategory.SPI_EndpointUnreachable || ExConnect.EventCategory==SPIBase.EventCategory.SPI_CommunicationObjectAbortedException || ExConnect.Message.Contains("System.TimeoutException") || ExConnect.Message.Contains("CommunicationObjectAbortedException") || ExConnect.Message.Contains("CommunicationException") || ExConnect.Message.Contains("EndpointNotFoundException") || ExConnect.Message.Contains("IOException") || ExConnect.Message.Contains("SocketException") || (ExConnect.InnerException != null && ((ExConnect.InnerException is TimeoutException) || (ExConnect.InnerException is CommunicationObjectAbortedException) || (ExConnect.InnerException is CommunicationException) || (ExConnect.InnerException is System.IO.IOException) || (ExConnect.InnerException is System.Net.Sockets.SocketException)));
			if (bResult)
			{
				ExConnect.EventCategory = SPIBase.EventCategory.SPI_UnableToConnect;
			}
			
			return bResult;

		}

		/// <summary>
		/// Builds one of four messages: a response wait or a send timeout, each either through a
		/// callback or direct. Callback messages name DestinationName and the others name
		/// this.ComputerName. WaitStartTime must be UTC, because it is subtracted from
		/// DateTime.UtcNow.
		/// </summary>
		public string TimeoutMessage(DateTime WaitStartTime, bool WaitIsForResponse, bool ViaCallback = false, string DestinationName = "")
		{
			string sResult = null;

			var ElapsedTime = DateTime.UtcNow.Subtract(WaitStartTime);

			if (WaitIsForResponse)
			{
				if (ViaCallback)
				{
					// At 120 seconds and above the message switches to minutes. With the n0
					// format, 90 seconds gives "90 seconds" and 300 seconds gives "5 minutes".
					if (ElapsedTime.TotalSeconds >= 120d)
					{
						
						sResult=string.Format("Callback to '{0}' from '{1}' failed to receive a response after {2:n0} minutes. ", DestinationName, SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, ElapsedTime.TotalMinutes);
					}

					else
					{
						sResult=string.Format("Callback to '{0}' from '{1}' failed to receive a response after {2:n0} seconds. ", DestinationName, SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, ElapsedTime.TotalSeconds);
					}
				}

				else if (ElapsedTime.TotalSeconds >= 120d)
				{
					sResult=string.Format("{0} failed to receive a response from '{1}' after {2:n0} minutes. ", SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, this.ComputerName, ElapsedTime.TotalMinutes);
				}

				else
				{
					sResult=string.Format("{0} failed to receive a response from '{1}' after {2:n0} seconds. ", SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, this.ComputerName, ElapsedTime.TotalSeconds);
				}
			}

			else if (ViaCallback)
			{
				if (ElapsedTime.TotalSeconds >= 120d)
				{
					sResult="Callback to '" + DestinationName + "' from '" + SPIStdBaseWLib.MachineName.LocalMachine.ComputerName + "' timed out while sending a message after " +  ElapsedTime.TotalMinutes.ToString("n0") + " minutes. ";
				}

				else
				{
					sResult="Callback to '" + DestinationName + "' from '" + SPIStdBaseWLib.MachineName.LocalMachine.ComputerName + "' timed out while sending a message after " +  ElapsedTime.TotalSeconds.ToString("n0") + " seconds. ";
				}
			}

			else if (ElapsedTime.TotalSeconds >= 120d)
			{
				sResult=string.Format("{0} timed out while sending a message to '{1}' after {2:n0} minutes. ", SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, this.ComputerName, ElapsedTime.TotalMinutes);
			}

			else
			{
				sResult=string.Format("{0} timed out while sending a message to '{1}' after {2:n0} seconds. ", SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, this.ComputerName, ElapsedTime.TotalSeconds);
			}

			return sResult;
		}

		/// <summary>
		/// Setting every outbound connection's LastDestFailureTime to DBDateZero clears all failure
		/// marks set by MarkConnectionAsFailed.
		/// </summary>
		public void ResetConnectionList()
		{
			foreach (OutboundConnection conn in m_OutboundConnections)
				conn.LastDestFailureTime = SPIBase.DBDateZero;
		}

		/// <summary>
		/// The failed route is the current connection's RouteServiceConfigId, or the computer's
		/// ServiceConfigId when no connection is current. Every outbound connection on that route
		/// is stamped with the current UTC time, not just the one in use.
		/// </summary>
		public void MarkConnectionAsFailed()
		{
			Guid ServerId = ComputerConfig.ServiceConfigId;
			if (ComputerConfig.CurrentConnectionConfig != null)
				ServerId = ComputerConfig.CurrentConnectionConfig.RouteServiceConfigId;
			foreach (OutboundConnection conn in m_OutboundConnections)
			{
				if (conn.RouteServiceConfigId == ServerId)
					conn.LastDestFailureTime = DateTime.UtcNow;
			}
		}

		/// <summary>
		/// This method will return a thread to the UI between attempts to get a response from the Hub
		/// service.  
		/// </summary>
		/// <param name="Request"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		public MFTHubResponse HubRequest(MFTHubRequest Request)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => HubRequestAsync(Request));
		}

		/// <summary>
		/// RequestId is always replaced with a new Guid, so each call is a distinct request even
		/// when a request object is reused. ClientVersionString and program type are always
		/// overwritten, and the other requester fields are filled only when empty.
		/// </summary>
		public async Task<MFTHubResponse> HubRequestAsync(MFTHubRequest Request)
		{
			Request.RequestId = Guid.NewGuid();
			Request.RequesterConnectorId = ConnectorId;
			if (string.IsNullOrEmpty(Request.RequesterUserId))
			{
				Request.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
			}

			if (string.IsNullOrEmpty(Request.RequesterMachine))
			{
				Request.RequesterMachine = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
			}

			if (string.IsNullOrEmpty(Request.RequesterGroups))
			{
				Request.RequesterGroups = m_ConnectorSet.GetEncryptedUserGroups();
			}

			Request.RequesterProgramType = SPIBaseSource.cSPI.SPIProgramId;
			Request.ClientVersionString = SPIBaseSource.SPI_AssemblyFileVersion();
			// A DateFilter earlier than DBDateZero is raised to DBDateZero before sending.
			if (Request.DateFilter < SPIBase.DBDateZero)
			{
				Request.DateFilter = SPIBase.DBDateZero;
			}

			if (string.IsNullOrEmpty(Request.RequesterCultureId))
			{
				Request.RequesterCultureId = System.Globalization.CultureInfo.CurrentCulture.Name;
			}

			var response = await m_Communicator.HubRequestAsync(Request);
			return response;
		}

		/// <summary>
		/// This form of connect to service returns true if it was successful, false otherwise.
		/// </summary>
		/// <returns></returns>
		/// <remarks></remarks>

		public bool JrnlConnectToService()
		{
			return (JrnlConnectToService(AgentConfigId: Guid.Empty, RetryTimeouts: true).MELRADEXEx is null);
		}

		/// <summary>
		/// Guid.Empty is passed as the agent config id, and the exception from the response is
		/// returned through the ref parameter, null on success.
		/// </summary>
		public bool JrnlConnectToService(ref SPIException returnedEx)
		{
			var response = JrnlConnectToService(AgentConfigId: Guid.Empty, RetryTimeouts: true);
			returnedEx = response.MELRADEXEx;
			return (response.MELRADEXEx is null);
		}

		public bool JrnlConnectToService(Guid AgentConfigId, ref SPIException returnedEx)
		{
			var response = JrnlConnectToService(AgentConfigId, RetryTimeouts: true);
			returnedEx = response.MELRADEXEx;
			return (response.MELRADEXEx is null);
		}

		/// <summary>
		/// This private form also returns the destination connection the communicator chose.
		/// </summary>
		private bool JrnlConnectToService(bool RetryTimeouts, Guid AgentConfigId, ref SPIException returnedEx, ref OutboundConnection DestConnection)
		{
			var response = JrnlConnectToService(AgentConfigId, RetryTimeouts);
			returnedEx = response.MELRADEXEx;
			DestConnection = response.DestConnection;
			return (response.MELRADEXEx is null);
		}

		/// <summary>
		/// A result with a null MELRADEXEx is treated as success by every caller in this class;
		/// DestConnection may still be null then, which StatusTestConnectionAsync checks for.
		/// </summary>
		public class ConnectToServiceResponse
		{
			public SPIException MELRADEXEx { get; set; }
			public OutboundConnection DestConnection { get; set; }
		}

		public ConnectToServiceResponse JrnlConnectToService(Guid AgentConfigId, bool RetryTimeouts = true)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => JrnlConnectToServiceAsync(AgentConfigId, RetryTimeouts));
		}


		public async Task<ConnectToServiceResponse> JrnlConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts = true)
		{
			return await this.m_Communicator.JrnlConnectToServiceAsync(AgentConfigId, RetryTimeouts);
		}


		/// <summary>
		/// Unlike most wrappers, this one calls the communicator directly instead of its own async
		/// method, though both do the same thing.
		/// </summary>
		public ConnectToServiceResponse StatusConnectToService(Guid AgentConfigId, bool RetryTimeouts = true, bool AutoPubSubscribe = true)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => m_Communicator.StatusConnectToServiceAsync(AgentConfigId, RetryTimeouts, AutoPubSubscribe));
		}

		public async Task<ConnectToServiceResponse> StatusConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts = true, bool AutoPubSubscribe = true)
		{
			return await m_Communicator.StatusConnectToServiceAsync(AgentConfigId, RetryTimeouts, AutoPubSubscribe);
		}


		public bool JrnlQueueQueryJournal(RequestMonitor MonitorRequest)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => JrnlQueueQueryJournalAsync(MonitorRequest));
		}

		/// <summary>
		/// If the journal channel is not connected, it connects first and throws the returned
		/// exception when that fails. It then stamps the request and queues it.
		/// </summary>
		public async Task<bool> JrnlQueueQueryJournalAsync(RequestMonitor MonitorRequest)
		{
			if (!JrnlConnected)
			{
				SPIException Ex = null;
				if (!JrnlConnectToService(ref Ex))
					throw Ex;
			}

			// Generate a RequestId if the caller does not provide one.   We did not do this
			// at the lower level because the caller,.e.g. QueryJournal in cSPIConnectorSet, may need to
			// save the request Id for monitoring the request via SignalHubJournalEventsReceived.
			if (MonitorRequest.RequestId == Guid.Empty)
				MonitorRequest.RequestId = Guid.NewGuid();

			// Just in case these weren't set on the MonitorRequest.  Also to protect the service agent from a malicious client violating
			// the client version checking.   They don't have to be set for anonymous requests.
			if (!SPIBaseSource.cSPI.IsMFT)
			{
				MonitorRequest.JobId = m_ConnectorSet.JobId;
				MonitorRequest.JobKey = m_ConnectorSet.JobKey;
				MonitorRequest.JobDisplayId = m_ConnectorSet.JobDisplayId;
			}
			MonitorRequest.ClientVersion = m_ConnectorSet.ClientVersionInt;
			MonitorRequest.ComServiceId = ComServerGuid;
			// Added 5/2018 for tracing
			if (string.IsNullOrEmpty(MonitorRequest.RequesterUserId))
			{
				MonitorRequest.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
			}

			if (string.IsNullOrEmpty(MonitorRequest.RequesterMachine))
			{
				MonitorRequest.RequesterMachine = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
			}

			// True only when the target is the local hub service, in which case the request is
			// marked as going via the service bus.
			MonitorRequest.ViaServiceBus = IsHubService;
			return await m_Communicator.JrnlQueueQueryJournalAsync(MonitorRequest);
		}

		public JrnlServiceStatus JrnlGetServiceStatus(bool SkipConnect = false, bool RetryTimeouts = true)
		{
			// Request service agent status.
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => JrnlGetServiceStatusAsync(SkipConnect, RetryTimeouts));
		}

		/// <summary>
		/// Returns the communicator's task directly without awaiting, so its exceptions reach
		/// whoever awaits it.
		/// </summary>
		public Task<JrnlServiceStatus> JrnlGetServiceStatusAsync(bool SkipConnect = false, bool RetryTimeouts = true)
		{
			// Request service agent status.
			return m_Communicator.JrnlGetServiceStatusAsync(SkipConnect, RetryTimeouts);
		}


		public SPIException JrnlTraceRequest(RequestTrace Request)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => JrnlTraceRequestAsync(Request));
		}

		public async Task<SPIException> JrnlTraceRequestAsync(RequestTrace Request)
		{
			return await m_Communicator.JrnlTraceRequestAsync(Request);
		}

		/// <summary>
		/// This will collect information for the journal, but not included within the queue query request.  In addition
		/// this will launch the journallistener thread
		/// </summary>
		/// <param name="ForService"></param>
		/// <param name="RequestType"></param>
		/// <remarks></remarks>
		internal bool JrnlTraceStartStop(bool ForService, RequestTrace.RequestTypes RequestType)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => JrnlTraceStartStopAsync(ForService, RequestType));
		}

		internal async Task<bool> JrnlTraceStartStopAsync(bool ForService, RequestTrace.RequestTypes RequestType)
		{
			return await m_Communicator.JrnlTraceStartStopAsync(ForService, RequestType);
		}

		/// <summary>
		/// This funciton will be called by ISPIConnector.JrnlConnect prior to receiving any monitor events
		/// so it should not assume that a receiver exists, particularly not one that has exposed itself as
		/// ISPIMonitorEvents
		/// </summary>
		/// <param name="Events"></param>
		/// <remarks></remarks>
		public bool JrnlMonitorEvents(ResponseMonitorEvents Events)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => JrnlMonitorEventsAsync(Events));
		}

		public async Task<bool> JrnlMonitorEventsAsync(ResponseMonitorEvents Events)
		{
			return await m_Communicator.JrnlMonitorEventsAsync(Events);
		}

		/// <summary>
		/// The void journal and status wrappers below wait on their async call but drop its bool
		/// result, so callers that need it must use the async form.
		/// </summary>
		public void JrnlQueueMonRequest(RequestMonitor MonRequest)
		{
			SPIBaseSource.cSPI.ExecuteAsyncFunction(() => JrnlQueueMonRequestAsync(MonRequest));
		}

		public async Task<bool> JrnlQueueMonRequestAsync(RequestMonitor MonRequest)
		{
			return await m_Communicator.JrnlQueueMonRequestAsync(MonRequest);
		}

		public void JrnlResponse(ResponseToRequest Response)
		{
			SPIBaseSource.cSPI.ExecuteAsyncFunction(() => JrnlResponseAsync(Response));
		}
		public async Task<bool> JrnlResponseAsync(ResponseToRequest Response)
		{
			return await m_Communicator.JrnlResponseAsync(Response);
		}

		public void JrnlSendLockList(LockList JobLockList)
		{
			SPIBaseSource.cSPI.ExecuteAsyncFunction(() => JrnlSendLockListAsync(JobLockList));
		}

		public async Task<bool> JrnlSendLockListAsync(LockList JobLockList)
		{
			return await this.m_Communicator.JrnlSendLockListAsync(JobLockList);
		}

		public ConnectToServiceResponse JrnlTestConnection(Guid AgentConfigId)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => this.JrnlTestConnectionAsync(AgentConfigId));
		}

		public async Task<ConnectToServiceResponse> JrnlTestConnectionAsync(Guid AgentConfigId)
		{
			return await this.m_Communicator.JrnlTestConnectionAsync(AgentConfigId);
		}

		public DBAgentConfig StatusGetConfigDB(CommandRequest.GetConfigurationOptions Options)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => StatusGetConfigDBAsync(Options));
		}

		internal async Task<DBAgentConfig> StatusGetConfigDBAsync(CommandRequest.GetConfigurationOptions Options)
		{
			return await m_Communicator.StatusGetConfigDBAsync(Options);
		}

		public StatusServiceStatus StatusGetServiceStatus(StatusServiceStatus.Status_Flags ClientFlags)
		{
			// Request service agent status.
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => this.StatusGetServiceStatusAsync(ClientFlags));
		}

		/// <summary>
		/// Asks the communicator for the status service's status, passing the client flags.
		/// </summary>
		public async Task<StatusServiceStatus> StatusGetServiceStatusAsync(StatusServiceStatus.Status_Flags ClientFlags)
		{
			//' call the Communicator which has Connectors for the differnt connection types and let it call the status
			return await this.m_Communicator.StatusGetServiceStatusAsync(ClientFlags);
		}

		public void StatusMergeConfig(string ConnectionDB, string JobDisplayId, int Options)
		{
			SPIBaseSource.cSPI.ExecuteAsyncFunction(() => this.StatusMergeConfigAsync(ConnectionDB, JobDisplayId, Options));
		}

		public async Task<bool> StatusMergeConfigAsync(string ConnectionDB, string JobDisplayId, int Options)
		{
			return await this.m_Communicator.StatusMergeConfigAsync(ConnectionDB, JobDisplayId, Options);
		}

		public void StatusPublish(PublisherInfo PublisherInfo)
		{
			SPIBaseSource.cSPI.ExecuteAsyncFunction(() => this.StatusPublishAsync(PublisherInfo));
		}

		/// <summary>
		/// The request id is filled only when empty. ComServiceId, client version and publisher
		/// identity are always overwritten, unlike the requester fields elsewhere, which caller
		/// values can keep.
		/// </summary>
		public async Task<bool> StatusPublishAsync(PublisherInfo PublisherInfo)
		{
			if (PublisherInfo.RequestId == Guid.Empty)
				PublisherInfo.RequestId = Guid.NewGuid();
			PublisherInfo.ComServiceId = ComServerGuid;
			PublisherInfo.ClientVersion = m_ConnectorSet.ClientVersionInt;
			// JobId is set only when the program is not LicenseManager and the product is not MFT.
			// JobDisplayId, by contrast, is set for every non-MFT program, LicenseManager
			// included.
			if (!(SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.LicenseManager))
			{
				if (!SPIBaseSource.cSPI.IsMFT)
				{
					PublisherInfo.JobId = m_ConnectorSet.JobId;
				}

			}
			if (!SPIBaseSource.cSPI.IsMFT)
				PublisherInfo.JobDisplayId = m_ConnectorSet.JobDisplayId;
			PublisherInfo.PublisherUserId = Environment.UserDomainName + @"\" + Environment.UserName;
			PublisherInfo.PublisherMachine = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
			PublisherInfo.PublisherType = SPIBaseSource.cSPI.SPIProgramId;
			return await this.m_Communicator.StatusPublishAsync(PublisherInfo);
		}

		/// <summary>
		/// saves the status reported by the file io service of the service agent / hub service
		/// </summary>
		/// <param name="ServiceStatus"></param>
		/// <param name="StartTime"></param>
		/// <remarks></remarks>

		public void FileIOSaveServiceStatus(IOServiceStatus ServiceStatus, double StartTime)
		{
			if (!IsHubService)
			{
				// Only non-hub targets get this null check; for the hub service a null status
				// reaches ToString below.
				if (ServiceStatus is null)
					throw new ApplicationException("You appear to have forgotten to update the File I/O client references with <ProtoBuf.ServiceModel.ProtoBehavior()>.");
				// A StartTime of 0 marks a reply that was not timed, so latency and clock offset
				// are left unchanged.
				if (StartTime != 0.0d)
				{
					ComputePingTime(StartTime);
					if (!OnLocalMachine)
					{
						// The clock offset assumes the reply was made halfway through the call. If
						// the call took 40 ms and the server's UTC reads 40 ms ahead of now, the
						// offset is that time minus (now − 20 ms), which is 60 ms.
						var FinishTime = SPIBaseW.HighResTimer() - StartTime;
						ServerTimeDiff = ServiceStatus.CurrentUTCTime - DateTime.UtcNow.AddMilliseconds(-FinishTime / 2);
					}
				}
			}
			if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
				SPIBaseSource.cSPI.cSPILog.InsertMsg(DisplayTraceName + ": " + ServiceStatus.ToString() + "\r\n" + string.Format("ServerTimeDiff={0}", ServerTimeDiff), true, true);


			FileSvcDLLVersion = ServiceStatus.ServiceVersionString;
			// AgentVersion is derived from the service's version string by parsing it into bytes
			// and packing those into an int, so it can be compared numerically.
			AgentVersion = SPIBaseSource.cSPI.BytesToInt(SPIBaseSource.cSPI.ParseVersionString(FileSvcDLLVersion));
			SystemFeatureFlags = ServiceStatus.SystemFeatureFlags;
			OSVersionString = ServiceStatus.OSVersionString;
			RDCVersion = ServiceStatus.RDCVersion;
			MinimumRDCVersion = ServiceStatus.MinimumRDCVersion;
			// Bit value 2 of the feature flags drives DelayFileCopies. Its setter acts only on a
			// change, so the connector set is signalled only when the bit flips between reports.
			DelayFileCopies = ((int)ServiceStatus.SystemFeatureFlags & 2) != 0;
			if (ServiceStatus.ConnectionsLatency != null)
			{
				lock (m_ConnectorSet.ConnectionsLatency)
				{
					// The whole shared table is replaced by the service's view, under the same
					// lock the Latency setter uses, so this machine's own entry is lost unless the
					// service reports it.
					m_ConnectorSet.ConnectionsLatency.Clear();
					foreach (var item in ServiceStatus.ConnectionsLatency)
						m_ConnectorSet.ConnectionsLatency.Add(item.Key, item.Value);
				}
			}
		}

		public void StatusSendCommand(CommandRequest CommandRequest)
		{
			SPIBaseSource.cSPI.ExecuteAsyncFunction(() => this.StatusSendCommandAsync(CommandRequest));
		}
		public async Task<bool> StatusSendCommandAsync(CommandRequest CommandRequest)
		{
			return await this.m_Communicator.StatusSendCommandAsync(CommandRequest);
		}

		public SPIException StatusTraceRequest(RequestTrace Request)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => StatusTraceRequestAsync(Request));
		}

		public async Task<SPIException> StatusTraceRequestAsync(RequestTrace Request)
		{
			return await m_Communicator.StatusTraceRequestAsync(Request);
		}

		/// <summary>
		/// Builds and sends a status trace request of the given type for this machine. None becomes
		/// ServiceAndService. Any exception is dropped without logging, so the setter that calls
		/// this never throws, and SPIExit still runs in finally.
		/// </summary>
		private void StatusTraceStartStop(RequestTrace.RequestTypes RequestType)
		{

			var z = 0;
			try
			{
				z = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".StatusTraceStartStop", SPIBase.EnterExitTraceLevels.cSPILogTraceLevelDetails);
				if (RequestType == RequestTrace.RequestTypes.None)
				{
					RequestType = RequestTrace.RequestTypes.ServiceAndService;
				}

				var Request = new RequestTrace();
				Request.JobId = Guid.Empty;
				Request.JobDisplayId = "";
				Request.ComServiceId = ComServerGuid;
				Request.LogDetailLevel = this.m_ConnectorSet.LogDetailLevel;
				if (string.IsNullOrEmpty(Request.RequesterUserId))
				{
					Request.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
				}

				if (string.IsNullOrEmpty(Request.RequesterMachine))
				{
					Request.RequesterMachine = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
				}

				Request.RequestType = RequestType;
				// A local target traces into this process's own log folder. A remote target gets
				// an empty folder when not MFT, and under MFT the folder is left as the new
				// request had it.
				if (OnLocalMachine)
				{
					Request.TraceFolder = SPIBaseSource.cSPI.cSPILog.LogFolder;
				}

				else if (!SPIBaseSource.cSPI.IsMFT)
				{
					// We are registering the only journal listeners on local machine (as opposed
					// to helper services on other machines and we don't have one on the machine that we are requesting
					// that they perform the tracing, so this will go away.
					Debug.WriteLine("We really don't want to see this right now");
					Request.TraceFolder = "";
				}

				StatusTraceRequest(Request);
				return;
			}

			catch (Exception)
			{
			}

			finally
			{
				SPIBaseSource.cSPI.SPIExit(z);
			}
		}

		public void StatusSubscribe(SubscribeRequest SubscribeRequest)
		{
			SPIBaseSource.cSPI.ExecuteAsyncFunction(() => StatusSubscribeAsync(SubscribeRequest));
		}

		/// <summary>
		/// Stamps client version, ComServiceId, job id, SID and subscriber type on every call, and
		/// fills user and machine when empty. Groups either come from the set or are translated, as
		/// below.
		/// </summary>
		public async Task<bool> StatusSubscribeAsync(SubscribeRequest SubscribeRequest)
		{
			//' Includes client version for version controls
			SubscribeRequest.ClientVersion = m_ConnectorSet.ClientVersionInt;
			SubscribeRequest.ComServiceId = ComServerGuid;
			//' included to allow service side to limit the responses better
			SubscribeRequest.RequesterJobId = m_ConnectorSet.JobId;
			if (string.IsNullOrEmpty(SubscribeRequest.RequesterUserId))
			{
				SubscribeRequest.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
			}

			if (string.IsNullOrEmpty(SubscribeRequest.RequesterMachine))
			{
				SubscribeRequest.RequesterMachine = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
			}

			// Empty groups are filled from the set's encrypted groups. Groups starting with "*"
			// are sent unchanged. Any other value goes through SPICrypto.Symmetric.TranslateTo
			// before sending.
			if (string.IsNullOrEmpty(SubscribeRequest.RequesterGroups))
			{
				SubscribeRequest.RequesterGroups = m_ConnectorSet.GetEncryptedUserGroups();
			}

			else if (!SubscribeRequest.RequesterGroups.StartsWith("*"))
			{
				SubscribeRequest.RequesterGroups = SPICrypto.Symmetric.TranslateTo(SubscribeRequest.RequesterGroups, SPICrypto.SPIDecryptionType.EncryptedByFenberoV1AdPasswords);
			}
			// RequesterSID is given the local machine name, not a security identifier.
			SubscribeRequest.RequesterSID = Environment.MachineName;
			SubscribeRequest.SubscriberType = SPIBaseSource.cSPI.SPIProgramId;
			return await m_Communicator.StatusSubscribeAsync(SubscribeRequest);
		}

		public ConnectToServiceResponse StatusTestConnection(Guid AgentConfigId)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => StatusTestConnectionAsync(AgentConfigId));
		}

		/// <summary>
		/// Connects with retries and auto-subscribe both off, so a test does not set up a
		/// subscription.
		/// </summary>
		public async Task<ConnectToServiceResponse> StatusTestConnectionAsync(Guid AgentConfigId)
		{


			var Response = this.StatusConnectToService(AgentConfigId, false, false);
			// If the agent config is empty then we were connecting to the same place we are now previously connected so check to see
			// if we still have the same connection
			if (Response.DestConnection is null && AgentConfigId == Guid.Empty && Response.MELRADEXEx is null && StatusConnected)
			{
				Response.DestConnection = this.StatusDestConnection;
				try
				{
					await this.StatusGetServiceStatusAsync(StatusServiceStatus.Status_Flags.None);
				}

				catch (Exception ex)
				{
					// A failure of the confirming status call is wrapped as a critical, non-fatal
					// assert exception in the response instead of being thrown.
					Response.MELRADEXEx = new LandaRia.SPIException(SPIBaseSource.cSPI, ex, 0, "", SPIBase.EventSeverity.Critical, SPIBase.EventCategory.SPI_Program_Assert_NonFatal, "");
				}
			}

			return Response;
		}


		public ConnectToServiceResponse FileIOConnectToService(Guid AgentConfigId, Guid JobId, string JobDisplayId = "", bool RetryTimeouts = true, bool TestConnect = false, bool FromHubService = false)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => FileIOConnectToServiceAsync(AgentConfigId, JobId, JobDisplayId, RetryTimeouts, TestConnect, FromHubService));
		}

		/// <summary>
		/// An empty JobId or JobDisplayId is replaced from the connector set; each is checked and
		/// filled on its own.
		/// </summary>
		public async Task<ConnectToServiceResponse> FileIOConnectToServiceAsync(Guid AgentConfigId, Guid JobId, string JobDisplayId = "", bool RetryTimeouts = true, bool TestConnect = false, bool FromHubService = false)
		{
			if (JobId == Guid.Empty)
				JobId = this.m_ConnectorSet.JobId;
			if (string.IsNullOrEmpty(JobDisplayId))
				JobDisplayId = this.m_ConnectorSet.JobDisplayId;
			return await m_Communicator.FileIOConnectToServiceAsync(AgentConfigId, JobId, JobDisplayId, RetryTimeouts, TestConnect, FromHubService);
		}

		/// <summary>
		/// Returns the status of the file io service itself
		/// </summary>
		/// <param name="RetryTimeouts"></param>
		/// <param name="SkipConnect"></param>
		/// <remarks></remarks>
		public IOServiceStatus GetIOServiceStatus(bool RetryTimeouts = true, bool SkipConnect = false)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => GetIOServiceStatusAsync(RetryTimeouts, SkipConnect));
		}

		public async Task<IOServiceStatus> GetIOServiceStatusAsync(bool RetryTimeouts = true, bool SkipConnect = false)
		{
			return await m_Communicator.GetIOServiceStatusAsync(RetryTimeouts, SkipConnect);
		}

		/// <summary>
		/// Hands the request and its response, async and timeout options to the async form, which
		/// does the stamping and routing.
		/// </summary>
		public FileTaskRequest FileIOFileTaskRequest(FileTaskRequest Request, bool ResponseExpected, bool AllowAsync = true, int TimeOut = int.MaxValue, bool FromHubService = false)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => FileIOFileTaskRequestAsync(Request, ResponseExpected, AllowAsync, TimeOut));
		}


		/// <summary>
		/// Stamps ids and sequence numbers, then sets the task id header flags from the running
		/// program, the target and the action, before sending.
		/// </summary>
		public async Task<FileTaskRequest> FileIOFileTaskRequestAsync(FileTaskRequest Request,  bool ResponseExpected, bool AllowAsync = true, int TimeOut = int.MaxValue)
		{
			// If File calls already have CopyId values set by Copy-In, then use them.
			if (Request.RequestId == Guid.Empty)
				Request.RequestId = Guid.NewGuid();
			// JobDisplayId is overwritten only together with an empty JobId, so a request with a
			// job id keeps its display id as given.
			if (Request.JobId == Guid.Empty)
			{
				Request.JobId = m_ConnectorSet.JobId;
				Request.JobDisplayId = m_ConnectorSet.JobDisplayId;
			}
			if (string.IsNullOrEmpty(Request.OriginComServerName))
				Request.OriginComServerName = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
			// RequestOrder is a numeric value that is used to indicate the sequence in which file requests
			// were made,
			// Need to preserve it if all this request is doing is adding or updating an item
			if ((Request.Flags & FileTaskRequest.RequestFlags.PreserveRequestOrder) == 0 || Request.RequestOrder == 0L)
			{
				Request.RequestOrder = Interlocked.Increment(ref FileTaskRequest.s_RequestOrder);
				Request.WhenToProcess = DateTime.UtcNow;
			}
			// The preserve flag is cleared after use, so it never travels with the request.
			Request.Flags = Request.Flags & (~FileTaskRequest.RequestFlags.PreserveRequestOrder);
			// Outside ManagerService and JalteRio the rule is simple: a local target gets neither
			// header flag and a remote one gets TransmitTaskIdHeader only. The two header flags
			// are always made mutually exclusive.
			if (!((SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.JalteRio || (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.ManagerService))))
			{
				// MFT direct IO that is not going to the same computer needs to go direct
				if (OnLocalMachine)
				{
					Request.Flags &= ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader);
				}

				else
				{
					Request.Flags = (Request.Flags & ~FileTaskRequest.RequestFlags.TransmitTaskIdRHeader) | FileTaskRequest.RequestFlags.TransmitTaskIdHeader;
				}
			}

			else
			{
				FileTaskRequest.ActionRequests RequestType = Request.FileAction;
				// A Join is routed by the action it forwards, so a joined copy follows the copy
				// rules.
				if (RequestType == FileTaskRequest.ActionRequests.Join)
					RequestType = Request.ForwardedFileAction;
				switch (RequestType)
				{
					case FileTaskRequest.ActionRequests.AddItemsToHashList:
					case FileTaskRequest.ActionRequests.CopyFileRequest:
						{
							// For CopyFile request, RequestType = Join is converted to the action it is meant to carry out
							if (Request.ActionPaths[Request.SourcePathIdx].ComServerNameUpper == SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper)
							{
								Request.Flags = (Request.Flags & ~FileTaskRequest.RequestFlags.TransmitTaskIdRHeader) | FileTaskRequest.RequestFlags.TransmitTaskIdHeader;
							}

							else
							{
								// Most of File IO that is initiated by the Hub Service requires administrator rights
								// for running the copy in, cut and paste, file tree build, and job search.
								Request.Flags = (Request.Flags & ~FileTaskRequest.RequestFlags.TransmitTaskIdHeader) | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader;
							}
							break;
						}

					case FileTaskRequest.ActionRequests.TreeBuildRequest:
					case FileTaskRequest.ActionRequests.JobSearch:
					case FileTaskRequest.ActionRequests.CleanupOldCopies:
					case FileTaskRequest.ActionRequests.GetProperties:
						{
							if (OnLocalMachine)
							{
								Request.Flags &= ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader);
							}

							else
							{
								Request.Flags = (Request.Flags & ~FileTaskRequest.RequestFlags.TransmitTaskIdRHeader) | FileTaskRequest.RequestFlags.TransmitTaskIdHeader;
							}

							break;
						}

					case FileTaskRequest.ActionRequests.RemoveItemsFromHashList:
						{
							// Hash list removal sends TransmitTaskIdRHeader to a remote target,
							// where the tree build, search, cleanup and property actions send
							// TransmitTaskIdHeader.
							if (OnLocalMachine)
							{
								Request.Flags &= ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader);
							}

							else
							{
								Request.Flags = (Request.Flags & ~FileTaskRequest.RequestFlags.TransmitTaskIdHeader) | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader;
							}

							break;
						}

					default:
						{
							// Actions not listed above follow the same local/remote rule as the
							// other programs.
							if (OnLocalMachine)
							{
								Request.Flags &= ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader);
							}

							else
							{
								Request.Flags = (Request.Flags & ~FileTaskRequest.RequestFlags.TransmitTaskIdRHeader) | FileTaskRequest.RequestFlags.TransmitTaskIdHeader;
							}

							break;
						}
				}
			}

			// The final argument is always false here.
			return await m_Communicator.FileIOFileTaskRequestAsync(Request, ResponseExpected, AllowAsync, TimeOut, false);
		}


		public void FileIOPingCopyBlockTask(Guid TaskId, Guid JobId, Guid SourceId)
		{
			SPIBaseSource.cSPI.ExecuteAsyncFunction(() => FileIOPingCopyBlockTaskAsync(TaskId, JobId, SourceId));
		}

		public async Task<bool> FileIOPingCopyBlockTaskAsync(Guid TaskId, Guid JobId, Guid SourceId)
		{
			return await m_Communicator.FileIOPingCopyBlockTaskAsync(TaskId, JobId, SourceId);
		}

		public void FileIOResponse(FileTaskRequest Request)
		{
			SPIBaseSource.cSPI.ExecuteAsyncFunction(() => FileIOResponseAsync(Request));
		}

		public async Task<bool> FileIOResponseAsync(FileTaskRequest Request)
		{
			return await m_Communicator.FileIOResponseAsync(Request);
		}

		/// <summary>
		/// This and the two methods below call the communicator directly; they have no async
		/// counterpart in this class and stamp nothing on the request.
		/// </summary>
		public BrowseRequest FileIOBrowse(BrowseRequest Request)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => m_Communicator.FileIOBrowseAsync(Request));
		}

		public SPIException FileIOTestOutboundConnection(string DestComputerName, Guid DestConfigId, MFTEnums.TestConnection_Options Options)
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => m_Communicator.FileIOTestOutboundConnectionAsync(DestComputerName, DestConfigId, Options));
		}

		public SPIException StatusRestartServices()
		{
			return SPIBaseSource.cSPI.ExecuteAsyncFunction(() => m_Communicator.StatusRestartServicesAsync());
		}

		#region IDisposable Support

		/// <summary>
		/// Safe to call more than once: the null check skips disposal after the first call, and
		/// clearing the field drops the reference to the communicator.
		/// </summary>
		public void Dispose()
		{
			if (m_Communicator != null)
			{
				m_Communicator.Dispose();
				m_Communicator = null;
			}
		}

		#endregion
	}
}
