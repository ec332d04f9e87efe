/*
 * Serves the hub operations of BraleLix.ISPICommunicator for one connector over a gRPC-Web
 * channel; every journal, status and file-I/O operation throws NotSupportedException. Connection
 * state lives in _HubClientState. HubConnectToService sets it to Opened after a successful status
 * round trip, SaveCommunicationsException sets it to Faulted on a communications failure, and
 * DropConnection sets it to Closed, so each call checks HubConnected and reconnects on demand.
 * m_LockClient guards the channel and client, m_LockConnections keeps connecting and dropping
 * apart, and HubConnectToService takes them in that order. Failures are turned into SPIException
 * by SaveCommunicationsException, classified by IsCommunicationsException, and retried or
 * signalled as lost by ShouldTransmissionBeRetried. CreateEndPointAndBinding and
 * GetOutboundConnection pick an outbound connection config and build a WCF endpoint and binding
 * from it.
 */
using Grpc.Net.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using static LandaRia.SPIBase;

namespace SPICommunicatorgRPCLib
{
  /// <summary>
  /// Each instance is bound to one connector, whose computer name, access name and port it uses for
  /// every call and trace.
  /// </summary>
  public class SPICommunicatorgRPC : BraleLix.ISPICommunicator, System.IDisposable
  {
    /// <summary>
    /// The connector being served. It supplies host, port and computer name, and it holds the
    /// per-connection state these methods read and write: HubLastMsgTime, DroppingConnections,
    /// PingBusy and the connect flags.
    /// </summary>
    private BraleLix.SPIConnector m_Connector = null;
    /// <summary>
    /// Built by CreateChannel. DropConnection disposes it and sets it to null, and
    /// HubConnectToService rebuilds it when it finds null.
    /// </summary>
    private GrpcChannel m_Channel = null;
    /// <summary>
    /// Generated client stub over m_Channel. CreateChannel replaces it together with the channel,
    /// while DropConnection disposes only the channel and leaves this reference in place.
    /// </summary>
    private GRPCContracts.SPIAgent_gRPC.SPIAgent_gRPCClient  m_Client = null;
    /// <summary>
    /// Requests in progress, changed only by Interlocked increments and decrements around calls;
    /// within this class it is read only for the Dispose log line.
    /// </summary>
    private int m_ActiveRequestCount = 0;
    internal SPIComConfigLib.SPIComConfig clsSPIComConfig;
    /// <summary>
    /// Owning connector set. It supplies the configured service names, the job id sent with status
    /// requests, the minimum agent version, and the connection-established notification.
    /// </summary>
    private BraleLix.MELRADEXConnectorSet m_ConnectorSet;

    /// <summary>
    /// Returns the stored state without contacting the agent.
    /// </summary>
    public System.ServiceModel.CommunicationState HubClientState()
    {
      return _HubClientState;
    }

    /// <summary>
    /// gRPC-Web holds no channel state, so this is the outcome of the last connect or call:
    /// Opened after a successful connect, Faulted after a communications failure, Closed once
    /// the connection is dropped.
    /// </summary>
    public bool HubConnected()
    {
      // Only Opened counts as connected, so both Faulted and Closed send callers to
      // HubConnectToService. Reading the state changes nothing else.
      return _HubClientState == System.ServiceModel.CommunicationState.Opened;
    }

    internal string ComputerName
    {
      get
      {
        return m_Connector.ComputerName;
      }
    }

    /// <summary>
    /// Read through the connector on each access; it provides the outbound connection list and
    /// DestExchangeConfig used when choosing a connection.
    /// </summary>
    internal SPIComConfigLib.ComputerConfig ComputerConfig
    {
      get
      {
        return m_Connector.ComputerConfig;
      }
    }

    /// <summary>
    /// Evaluated on every access, so it reflects the connector's current ComputerConfig list rather
    /// than a list captured at construction.
    /// </summary>
    private List<SPIComConfigLib.OutboundConnection> m_OutboundConnections
    {
      get
      {
        return ComputerConfig.AvailableConnectionConfigs;
      }
    }

    /// <summary>
    /// Trace prefix. The constructor appends the computer name in brackets, so trace names read
    /// like SPICommunicatorgRPC[NAME].HubRequest.
    /// </summary>
    private string ModuleName = "SPICommunicatorgRPC";
    /// <summary>
    /// Guards use and recreation of m_Channel and m_Client. The synchronous call methods hold it
    /// only while they check or make the connection; HubConnectToService holds it for its whole
    /// attempt.
    /// </summary>
    private LandaRia.MELRADEXMutexTraced m_LockClient = new LandaRia.MELRADEXMutexTraced("m_LockClient");
    /// <summary>
    /// Keeps connecting and dropping apart. HubConnectToService takes it after m_LockClient;
    /// DropConnection takes it first and then only tries m_LockClient with a bounded wait.
    /// </summary>
    private LandaRia.MELRADEXMutexTraced m_LockConnections = new LandaRia.MELRADEXMutexTraced("m_LockConnections");
    /// <summary>
    /// Read by HubConnected. Opened is set only in HubConnectToService, Faulted only in
    /// SaveCommunicationsException, and Closed here and in DropConnection.
    /// </summary>
    private System.ServiceModel.CommunicationState _HubClientState = System.ServiceModel.CommunicationState.Closed;

    //communications constructor
    public SPICommunicatorgRPC(
      BraleLix.SPIConnector Connector, 
      BraleLix.MELRADEXConnectorSet ConnectorSet,
      SPIComConfigLib.SPIComConfig ComConfig)
    {
      // Assigned before the next line because ComputerName reads through m_Connector. A null
      // Connector throws on the next line, which lies outside the try and so is not traced.
      m_Connector = Connector;
      ModuleName += string.Format("[{0}]",ComputerName);

      int RoundLevel = 0;
      try
      {
        RoundLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".New", EnterExitTraceLevels.Detail);

        m_Connector = Connector;
        m_ConnectorSet = ConnectorSet;
        
        clsSPIComConfig = ComConfig;

        // Gives the client lock a name that includes the computer name, such as m_LockClient.NAME.
        m_LockClient.MutexName = "m_LockClient." + ComputerName;

        // The channel is only built here and no call is made, so construction does not need a
        // reachable agent. The first hub call connects through HubConnectToService.
        CreateChannel();
      }
      catch (System.Exception e)
      {
        // Errors are traced and then rethrown unchanged, so the caller of a failed construction
        // gets the original exception.
        SPIBaseSource.SPI_AssertErrAttach(e);
        throw;
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(RoundLevel);
      }
    }

    /// <summary>
    /// The channel and client to the connector's access name and port: made by the constructor,
    /// and again by the connect that follows a DropConnection, which disposes the channel.
    /// </summary>
    private void CreateChannel()
    {
      string CombinedAccessName = string.Format("https://{0}:{1}", m_Connector.AccessName, m_Connector.ResolvedPortNumber(SPIStdEnumLib.MFTEnums.BindingTypes.TCP, m_Connector.PortNumber));
      // In debug mode, when the connector names this machine, the configured address is replaced
      // by the fixed local one.
      if (SPIBaseSource.cSPI.DebugMode)
      {
        if (m_Connector.ComputerNameUpper == SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper)
        {
          CombinedAccessName = "https://localhost:5001";
        }
      }
             
      // GrpcWebHandler makes the channel speak gRPC-Web over an ordinary HttpClientHandler instead
      // of plain HTTP/2 gRPC.
      var httpHandler = new Grpc.Net.Client.Web.GrpcWebHandler(new System.Net.Http.HttpClientHandler());
      GrpcChannelOptions channelOptions = new Grpc.Net.Client.GrpcChannelOptions
      {
        HttpHandler = httpHandler
      };

      // ForAddress only records the address and options. No network traffic happens until the
      // first call through the client.
      m_Channel = Grpc.Net.Client.GrpcChannel.ForAddress(
        CombinedAccessName,channelOptions);

      // The client is tied to this channel, so it is replaced together with the channel whenever
      // CreateChannel runs.
      m_Client = new GRPCContracts.SPIAgent_gRPC.SPIAgent_gRPCClient(m_Channel);
    }

    ///<summary>
    ///Transmit a MFTFileStatusRequest and return a SPIExceptionData containing any exception that was generated at the other end.
    ///</summary>
    public JalmeDor.MELRADEXExceptionData HubFileStatusRequest(JalmeDor.MFTFileStatusRequest Request)
    {
      // Makes sure the hub is connected under m_LockClient and logs the request. The result is
      // null unless that work throws; an error is returned as exception data, not thrown.
      JalmeDor.MELRADEXExceptionData ReturnedEx=null;
      int RoutineIdx = 0;
      bool ConnectOk = HubConnected(); //this does a HubLastMsgTime update

      LandaRia.SPIException ExConnect=null;
      bool bHasMutex = false;

      bool retryConnecting = true;
      string SavedLogTaskId = SPIBaseSource.cSPI.LogTaskId;

      //If there is an exception when executing this then it gets converted to an SPIException and returned in SPIExceptionData.
      ReturnedEx = null;
      do
      {
        retryConnecting = false;
        ExConnect = null;
        ReturnedEx = null;
        try
        {
          RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".HubFileStatusRequest", EnterExitTraceLevels.Detail);
          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);

          // The mutex is held only across the connected check and the connect. bHasMutex tells the
          // finally whether a release is still owed, which is the case when HubConnectToService
          // fails and ExConnect is thrown.
          m_LockClient.WaitOne();
          bHasMutex = true;
          System.Threading.Interlocked.Increment(ref m_ActiveRequestCount);
          // HubConnected is tested first so an open connection costs no connect. A failed
          // connect's error is thrown to the catch below for conversion.
          if (!HubConnected() && !HubConnectToService(ref ExConnect, Guid.Empty, true))
            throw (ExConnect);
          m_LockClient.ReleaseMutex();
          bHasMutex = false;

        }
        catch (Exception e)
        {
          // Puts back the log task id saved before the loop, so logging continues under the
          // caller's id after a failure.
          SPIBaseSource.cSPI.LogTaskId = SavedLogTaskId;
          Exception ex = e;
          string moduleName = SPIBaseSource.SPI_Msg(5774);
          // Every error, whether from communications or not, is converted here and returned as
          // MELRADEXExceptionData; SPI_Msg(5774) supplies the suffix text.
          ExConnect = SaveCommunicationsException(ex, m_ConnectorSet.clsSPIComConfig.ServiceName_HubService, 0, false, moduleName);
          ReturnedEx = new JalmeDor.MELRADEXExceptionData(ExConnect);
        }
        finally
        {
          System.Threading.Interlocked.Decrement(ref m_ActiveRequestCount);
          SPIBaseSource.cSPI.SPIExit(RoutineIdx);
          if (bHasMutex)
          {
            // Releases the mutex only if the try still held it, so a failed connect does not leave
            // m_LockClient owned.
            m_LockClient.ReleaseMutex();
            bHasMutex = false;
          }
        }
      } while (retryConnecting);
      return ReturnedEx;
    }
    /// <summary>
    /// Same shape as HubFileStatusRequest: connect under the mutex, then log after the release.
    /// Errors come back as exception data and a success returns null.
    /// </summary>
    public JalmeDor.MELRADEXExceptionData HubUIUpdates(JalmeDor.MFTDBUpdates MFTDBUpdates)
    {
      JalmeDor.MELRADEXExceptionData ReturnedEx = null;
      int RoutineIdx = 0;
      HubConnected(); //this does a HubLastMsgTime update
      LandaRia.SPIException ExConnect = null;
      bool bHasMutex = false;

      bool retryConnecting = true;
      string SavedLogTaskId = SPIBaseSource.cSPI.LogTaskId;

      //If there is an exception when executing this then it gets converted to an SPIException and returned in SPIExceptionData.
      ReturnedEx = null;
      do
      {
        retryConnecting = false;
        try
        {
          RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".HubUIUpdates", EnterExitTraceLevels.Detail);

          m_LockClient.WaitOne();
          bHasMutex = true;
          System.Threading.Interlocked.Increment(ref m_ActiveRequestCount);
          if (!HubConnected() && !HubConnectToService(ref ExConnect, Guid.Empty, true))
            throw (ExConnect);
          m_LockClient.ReleaseMutex();
          bHasMutex = false;

          // Logged only after the mutex is released, and only when the connect succeeded.
          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg(MFTDBUpdates.ToString(), true, true);

        }
        catch (Exception e)
        {
          SPIBaseSource.cSPI.LogTaskId = SavedLogTaskId;
          Exception ex = e;
          string moduleName = SPIBaseSource.SPI_Msg(5774);
          ExConnect = SaveCommunicationsException(ex, m_ConnectorSet.clsSPIComConfig.ServiceName_HubService, 0, false, moduleName);
          ReturnedEx = new JalmeDor.MELRADEXExceptionData(ExConnect);
        }
        finally
        {
          System.Threading.Interlocked.Decrement(ref m_ActiveRequestCount);
          SPIBaseSource.cSPI.SPIExit(RoutineIdx);
          if (bHasMutex)
          {
            m_LockClient.ReleaseMutex();
            bHasMutex = false;
          }
        }
      } while (retryConnecting);
      return ReturnedEx;
    }

    /// <summary>
    /// Takes and releases m_LockClient only around the counter increment, then logs the request and
    /// returns null. Any exception is returned as an SPIException instead of being thrown.
    /// </summary>
    public LandaRia.SPIException HubTraceRequest(JalmeDor.MFTTraceRequest Request)
    {
      int RoutineIdx = 0;
      bool bMutexHeld = false;

      string SavedLogTaskId = SPIBaseSource.cSPI.LogTaskId;
      try
      {
        RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".HubTraceRequest", EnterExitTraceLevels.Detail);

        m_LockClient.WaitOne();
        bMutexHeld = true;
        System.Threading.Interlocked.Increment(ref m_ActiveRequestCount);
        m_LockClient.ReleaseMutex();
        bMutexHeld = false;
        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
          SPIBaseSource.cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);

        // HubConnected only reads the state, and its result is not used here.
        HubConnected(); //this does a HubLastMsgTime update
        return null;
      }
      catch (Exception e)
      {
        SPIBaseSource.cSPI.LogTaskId = SavedLogTaskId;
        Exception ex = e;
        return new LandaRia.SPIException("Unexpected exception. ", ex);
      }
      finally
      {
        System.Threading.Interlocked.Decrement(ref m_ActiveRequestCount);
        SPIBaseSource.cSPI.SPIExit(RoutineIdx);
        if (bMutexHeld)
        {
          m_LockClient.ReleaseMutex();
          bMutexHeld = false;
        }
      }
    }

    /// <summary>
    /// Changes HubLastMsgTime to this calls ending time.
    /// Drops the connection.
    /// Connection will be re-established on next call.
    /// </summary>
    public void DropConnection(bool AlreadyDropped, bool AllowRecovery)
    {
      // Both paths of the finally end with PingBusy and DroppingConnections cleared and
      // m_LockConnections released, so connects waiting on that lock continue once the drop is
      // done.
      int RoutineIdx = 0;

      try
      {
        RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DropConnection", EnterExitTraceLevels.Detail);
        m_LockConnections.WaitOne();
        // While this is set, HubConnectToService refuses to connect, HubGetServiceStatus returns
        // null, and ShouldTransmissionBeRetried declines retries.
        m_Connector.DroppingConnections = true;
        m_Connector.PingBusy = true;
        // DBDateSafeMax is the marker value for HubLastMsgTime. HubConnectToService checks for it
        // and moves it two minutes ahead when it finds it.
        m_Connector.HubLastMsgTime = LandaRia.SPIBase.DBDateSafeMax;
        _HubClientState = System.ServiceModel.CommunicationState.Closed;
        // Without recovery the connector is marked as never having attempted a connection. The
        // finally repeats this, so it holds even if the steps between throw.
        if (!AllowRecovery) m_Connector.HubConnectionWasAttempted = false;

        //Locking the client should be ok since we are either getting a new client or are closing the old one for good.
        if (m_LockClient.WaitOne(15))
        {
          // HubConnectToService takes m_LockClient before m_LockConnections, the reverse of this
          // method, so the client lock is only tried for a bounded wait. If it is not won in time,
          // the channel stays undisposed and the drop still completes.
          try
          {
            if(m_Channel!=null)
            {
              // Only the channel is disposed and nulled. m_Client keeps its reference, and the
              // next HubConnectToService sees m_Channel null and builds both again.
              m_Channel.Dispose();
              m_Channel = null;
            }
          }
          catch (Exception e)
          {
            SPIBaseSource.SPI_AssertErrAttach(e);
            throw;
          }
          finally
          {
            m_LockClient.ReleaseMutex();
          }
        }
      }
      catch (Exception e)
      {
        // Errors are traced but not rethrown, so a drop does not pass them to its caller.
        SPIBaseSource.SPI_AssertErrAttach(e);
      }
      finally
      {
        // With recovery, the last-message time becomes now. Without it, the marker value and the
        // cleared attempt flag leave the connector as if it had never connected.
        if (AllowRecovery)
          m_Connector.HubLastMsgTime = System.DateTime.UtcNow;
        else
        {
          m_Connector.HubLastMsgTime = LandaRia.SPIBase.DBDateSafeMax;
          m_Connector.HubConnectionWasAttempted = false;
        }
        m_Connector.PingBusy = false;
        m_Connector.DroppingConnections = false;
        SPIBaseSource.cSPI.SPIExit(RoutineIdx);
        m_LockConnections.ReleaseMutex();
      }
    }

    public void AbortActiveRequests()
    {
    }

    private void HubAbortClient()
    {
      try
      {
        m_LockClient.WaitOne();
      }
      catch (Exception)
      {
      }
      finally
      {
        m_LockClient.ReleaseMutex();
      }
    }

    /// <summary>
    /// Use this in the client to exchange data with an agent service.
    /// </summary>
    /// <param name="AgentConfigId">
    /// The agent configuration id to use. If blank, any available agent is accessed using
    /// the normal retry logic.
    /// </param>
    /// <returns>
    /// Returns true if a connection completes. Otherwise it returns false.
    /// </returns>
    public bool HubConnectToService(ref LandaRia.SPIException returnedEx, Guid AgentConfigId, bool RetryTimeouts=true)
    {
      // Holds m_LockClient and m_LockConnections for the whole attempt, retries included. So only
      // one connect per communicator runs at a time, and DropConnection cannot take
      // m_LockConnections until it ends.
      bool Result = false;
      int RoutineIdx = 0;
      int RetryCount = 0;

      Result = false;
      RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".HubConnectToService", EnterExitTraceLevels.Detail);
      m_LockClient.WaitOne();
      m_LockConnections.WaitOne();
      m_Connector.ResetConnectionList();

      // Captured before connecting so the connection-established signal below fires only when this
      // call moved the hub from not connected to connected.
      bool bAlreadyConnected = HubConnected();

      returnedEx = null;

      bool ReTry = false;
      bool SendMessage = true;

      do
      {
        ReTry = false;

        // Checked on every pass. A drop under way ends the attempt with a warning-level networking
        // error and skips the failure marking at Done.
        if (m_Connector.DroppingConnections)
        {
          returnedEx = new LandaRia.SPIException(SPIBaseSource.cSPI, LandaRia.SPIBase.EventSeverity.Warning, LandaRia.SPIBase.EventCategory.Networking,
            "The BravaDor Communications service is shutting down. " + string.Format("Server={0}", ComputerName));
          break;
        }
        try
        {
          System.Threading.Interlocked.Increment(ref m_ActiveRequestCount);

          // Checked again under the locks because another caller may have connected while this one
          // waited; in that case no status call is made.
          if(HubConnected())
          {
            Result = true;
            goto Done;
          }
          m_Connector.HubConnectionWasAttempted = true;

          // Runs only on the first pass: if HubLastMsgTime holds the DBDateSafeMax marker, it is
          // moved two minutes past now.
          if (SendMessage)
          {
            SendMessage = false;
            if (m_Connector.HubLastMsgTime == LandaRia.SPIBase.DBDateSafeMax)
              m_Connector.HubLastMsgTime = System.DateTime.UtcNow.AddMinutes(2);
          }
          // m_Channel is null after DropConnection, so the channel and client are rebuilt here
          // before the status call.
          if (m_Channel == null)
            CreateChannel();
          SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating Hub client for: " + m_Channel.Target, true, true);

          // The connect is a status round trip with SkipConnect true, so HubGetServiceStatus does
          // not call back into this method. It runs on this thread while m_LockClient is held
          // here, and its exceptions land in the catch below.
          var Status = HubGetServiceStatus(true, RetryTimeouts, 0);

          // An agent that flags this client as outdated ends the attempt without retry, and
          // HubLastMsgTime is set to one day before the marker value.
          if ((Status.Flags & JalmeDor.MFTServiceStatus.Status_Flags.SPICommOutdated) != 0)
          {
            returnedEx = new LandaRia.SPIException(SPIBaseSource.cSPI, null
              , 0, string.Format(
                        "The communications service on '{0}' is at version level {1} and does not support this client program version of {2}. "
                        , ComputerName, Status.ServiceVersionString, SPIBaseSource.SPI_AssemblyFileVersion()));
            m_Connector.HubLastMsgTime = LandaRia.SPIBase.DBDateSafeMax.AddDays(-1);
            goto Done;
          }

          // The version string is parsed and packed into an int to compare with
          // MinSuppoortedAgentVersion. A result of zero or less skips the minimum-version check.
          var ServerVersion = SPIBaseSource.cSPI.BytesToInt(SPIBaseSource.cSPI.ParseVersionString(Status.ServiceVersionString));
          if (ServerVersion>0)
          {
            if (ServerVersion < m_ConnectorSet.MinSuppoortedAgentVersion)
            {
              returnedEx = new LandaRia.SPIException(SPIBaseSource.cSPI, null
                , 0, string.Format(
                          "The communications service on '{0}' is at version level {1}. {2} is the minimum version supported by this client program, version={3}. "
                          , ComputerName, Status.ServiceVersionString, m_ConnectorSet.MinSuppoortedAgentVersionString,SPIBaseSource.SPI_AssemblyFileVersion()));
              m_Connector.HubLastMsgTime = LandaRia.SPIBase.DBDateSafeMax.AddDays(-1);
              goto Done;
            }
          }
          returnedEx = null;
          Result = true;
          SPIBaseSource.cSPI.cSPILog.InsertMsg("HubConnectToService successfully connected. ", true, true);
          // Opened is set only here, after a successful status call and both version checks. From
          // this point HubConnected returns true.
          _HubClientState = System.ServiceModel.CommunicationState.Opened;
          m_Connector.HubLastMsgTime = System.DateTime.UtcNow;
          goto Done;
        }
        catch (System.Exception e)
        {
          // Every failure of the pass, including exceptions from HubGetServiceStatus, is converted
          // and then judged for retry. A retry clears returnedEx and loops with the existing
          // channel.
          returnedEx = SaveCommunicationsException(e,m_ConnectorSet.clsSPIComConfig.ServiceName_HubService,0,false, "Error occurred while trying to create a connection. ");
          // Retried up to three times; a failure that is not retried signals the loss.
          ReTry = ShouldTransmissionBeRetried(ref returnedEx, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_HubService);
          goto Done;
        }
        finally
        {
          System.Threading.Interlocked.Decrement(ref m_ActiveRequestCount);
        }
      // Reached by every exit from a pass except the DroppingConnections break. Only a final
      // failure, one that will not be retried, marks the connection as failed.
      Done:
        if (!ReTry && !Result)
          m_Connector.MarkConnectionAsFailed();
      } while (ReTry);
      // On success the connector records HadSuccessfulConnect and ReportConnectionLost, and the
      // connector set is signalled only if this call made the connection.
      if (Result)
      {
        m_Connector.HadSuccessfulConnect = true;
        if (!bAlreadyConnected)
          m_ConnectorSet.SignalConnectionEstablished(m_Connector);
      }
      if (Result)
        m_Connector.ReportConnectionLost = true;
      // Whatever the loop stored, HubLastMsgTime is left 16 seconds before now on every return,
      // success or failure.
      m_Connector.HubLastMsgTime = System.DateTime.UtcNow.AddSeconds(-16);
      SPIBaseSource.cSPI.SPIExit(RoutineIdx);
      // The locks are released in the reverse of the order they were taken.
      m_LockConnections.ReleaseMutex();
      m_LockClient.ReleaseMutex();

      return Result;
    }

    public JalmeDor.MFTServiceStatus HubGetServiceStatus(bool SkipConnect, bool RetryTimeouts, JalmeDor.MFTServiceStatus.Status_Flags ClientFlags)
    {
      // Makes one GetServiceStatus round trip and returns the converted status, or throws the
      // SPIException that SaveCommunicationsException made from the failure.
      int RoutineIdx = 0;
      HubConnected();

      LandaRia.SPIException ex = null;
      // Returns null without contacting the agent while a drop is under way.
      if (m_Connector.DroppingConnections)
        return null;

      JalmeDor.MFTServiceStatus Response = null;

      bool ServiceChannelExceptionCaught = false;
      bool ReTry = false;
      string SavedLogTaskId = SPIBaseSource.cSPI.LogTaskId;
      do
      {
        ReTry = false;
        ex = null;
        try
        {
          RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".HubGetServiceStatus", EnterExitTraceLevels.Detail);

          m_LockClient.WaitOne();
          // Despite its name, this flag records that m_LockClient is held, so the finally knows
          // whether to release it.
          ServiceChannelExceptionCaught = true;
          System.Threading.Interlocked.Increment(ref m_ActiveRequestCount);
          // With SkipConnect false, a missing connection is made first. HubConnectToService passes
          // true, so this branch is skipped during a connect.
          if (!SkipConnect)
          {
            if (!HubConnected())
            {
              if (!HubConnectToService(ref ex, Guid.Empty, RetryTimeouts))
                throw (ex);
            }
          }
          // Timing starts before the lock release and the request conversion, so both are counted
          // in the round trip along with the call.
          double ClientCallStart = SPIStdBaseWLib.SPIBaseW.HighResTimer();

          // The lock is released before the network call, so other callers are not held up for its
          // duration.
          m_LockClient.ReleaseMutex();
          ServiceChannelExceptionCaught = false;
          string Ver = SPIBaseSource.SPI_AssemblyFileVersion();
          // The request carries the job id, program id, local machine name, this assembly's
          // version and the caller's flags; the reply is converted to MFTServiceStatus.
          Response = m_Client.GetServiceStatus(GRPCContracts.StatusRequest.CreateStatusRequest(m_ConnectorSet.JobId, SPIBaseSource.cSPI.SPIProgramId,
            SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, Ver, (JalmeDor.MFTServerStatus.MFTServerStatus_Flags)ClientFlags, GRPCContracts.RequestType.QueryHubservicestatus)).CreateMFTServiceStatus();
          // Ping time is recorded only for calls made outside a connect.
          if (!SkipConnect)
            m_Connector.ComputePingTime(ClientCallStart);

          double RoundTripMS = SPIStdBaseWLib.SPIBaseW.HighResTimer() - ClientCallStart;
          // Estimates the server clock offset against the local time at the call's midpoint.
          // Example: a round trip of 40 ms and a server time equal to the local time at the reply
          // gives a difference of +20 ms.
          m_Connector.ServerTimeDiff = Response.CurrentUTCTime - System.DateTime.UtcNow.AddMilliseconds(-RoundTripMS / 2);
          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg(m_Connector.ComputerNameUpper + ": " + Response.ToString() + "\r\n" + string.Format("ServerTimeDiff={0}", m_Connector.ServerTimeDiff), true, true);

          // HubLastMsgTime is refreshed only when already connected; during a connect,
          // HubConnectToService sets it itself.
          if (HubConnected())
          m_Connector.HubLastMsgTime = System.DateTime.UtcNow;
          // continue jumps to the loop test. With ReTry false the loop ends, ex is null, and the
          // response is returned.
          continue;
        }
        catch (System.Exception e)
        {
          SPIBaseSource.cSPI.LogTaskId = SavedLogTaskId;
          // The converted error is kept and thrown after the loop. A communications failure here
          // also sets the hub state to Faulted.
          ex = SaveCommunicationsException(e,m_ConnectorSet.clsSPIComConfig.ServiceName_HubService,0,false);
        }
        finally
        {
          System.Threading.Interlocked.Decrement(ref m_ActiveRequestCount);
          SPIBaseSource.cSPI.SPIExit(RoutineIdx);
          if (ServiceChannelExceptionCaught)
          {
            m_LockClient.ReleaseMutex();
            ServiceChannelExceptionCaught = false;
          }
        }
      } while (ReTry);
      if (ex != null)
        throw (ex);
      return Response;
    }
    /// <summary>
    /// Chooses an outbound connection, records its timeout on the connector, and builds a WCF
    /// endpoint address and binding for the named service. EndPoint and DestConnection are returned
    /// through ref; a null result with both null means no usable connection was found.
    /// </summary>
    internal System.ServiceModel.Channels.Binding CreateEndPointAndBinding(
      string ServiceName, 
      ref System.ServiceModel.EndpointAddress EndPoint, 
      Guid AgentConfigId,
      ref SPIComConfigLib.OutboundConnection DestConnection)
    {
      System.ServiceModel.Channels.Binding XBinding = null;
      int RoutineIdx = 0;
      EndPoint = null;

      try
      {
        RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateEndPointAndBinding", EnterExitTraceLevels.Detail);

        DestConnection = null;
        // For the status service with no specific agent, DestExchangeConfig is used unless it
        // failed within the last hour. Otherwise the first outbound connection without such a
        // failure is used. Example: DestExchangeConfig failed 20 minutes ago and the first listed
        // connection 3 hours ago, so the first listed one is chosen.
        if (ServiceName == m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService
            && ComputerConfig.DestExchangeConfig != null
            && AgentConfigId==Guid.Empty)
        {
          //If DestExchangeConfig failed recently then use the first config without a recent failure
          System.DateTime CutOffTime = System.DateTime.UtcNow.AddHours(-1);
          if (ComputerConfig.DestExchangeConfig.LastDestFailureTime <= CutOffTime)
          {
            DestConnection = ComputerConfig.DestExchangeConfig;
          }
          else
          {
            foreach (SPIComConfigLib.OutboundConnection Conn in m_OutboundConnections)
            {
              if (Conn.LastDestFailureTime <= CutOffTime)
              {
                DestConnection = Conn;
                break;
              }
            }
          }
        }
        else if(AgentConfigId != Guid.Empty)
        {
          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Selecting specific AgentConfigId={0}",AgentConfigId), true, true);
          // A specific agent id selects the first outbound connection with that id, whatever its
          // failure time. No match leaves DestConnection null.
          DestConnection = m_OutboundConnections.Where(c => c.AgentConfigId == AgentConfigId).FirstOrDefault();
        }
        else
        {
          DestConnection = GetOutboundConnection(false);
        }
        // With no connection, the method returns before changing the connector's timeout.
        if (DestConnection == null)
        {
          return XBinding;
        }

        var bindingType = DestConnection.BindingType;
        // A configured TimeoutSeconds of 0 means the default timeout.
        m_Connector.ResolvedTimeoutSeconds = DestConnection.TimeoutSeconds;
        if (m_Connector.ResolvedTimeoutSeconds == 0)
          m_Connector.ResolvedTimeoutSeconds = SPIComConfigLib.ConnectionConfig.DefaultTimeoutSeconds;

        var Enc = DestConnection.EncryptionType;

        // UDP and named-pipe connections have their encryption type replaced by the fixed value
        // 255 cast to the enum, whatever was configured.
        if (bindingType == SPIStdEnumLib.MFTEnums.BindingTypes.UDP || bindingType == SPIStdEnumLib.MFTEnums.BindingTypes.NamedPipe)
          Enc = (SPIStdEnumLib.MFTEnums.EncryptionTypes)255;

        // NotSet falls back to the default encryption type. EncryptionTypeDefaulted is flagged
        // unless this is the status service with a DestExchangeConfig present.
        if (Enc == SPIStdEnumLib.MFTEnums.EncryptionTypes.NotSet)
        {
          if (ServiceName != m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService
              || ComputerConfig.DestExchangeConfig == null)
            m_Connector.EncryptionTypeDefaulted = true;
          Enc = SPIComConfigLib.ConnectionConfig.DefaultEncryptionType;
        }
        string EndPointAddress;
        // The address suffix is the service name followed by the encryption type's numeric value:
        // a service named Hub with an encryption value of 2 gives Hub2.
        EndPointAddress = ServiceName + System.Convert.ToInt32(Enc).ToString();

        System.ServiceModel.DnsEndpointIdentity Identity = null;
        // Only AES256Signed adds a DNS endpoint identity, with a fixed name, and only TCP
        // endpoints use it.
        if (Enc == SPIStdEnumLib.MFTEnums.EncryptionTypes.AES256Signed)
        {
          string staticName = "SureSyncSSL";
          Identity = new System.ServiceModel.DnsEndpointIdentity(staticName);
          SPIBaseSource.cSPI.cSPILog.InsertMsg("Using DnsEndpointIdentity=" + staticName, true, true);
        }
        // The file-IO service uses its own buffer maximum, and UDP overrides either value with the
        // datagram payload limit.
        int Max = m_ConnectorSet.clsSPIComConfig.DefaultMaxBuffSize;
        if (ServiceName == m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService)
          Max = m_ConnectorSet.clsSPIComConfig.DefaultIOMaxBuffSize;
        if (bindingType == SPIStdEnumLib.MFTEnums.BindingTypes.UDP)
          Max = 65507; //This is the size of the data stored in the DGRAM (excluding header data)

        #region AddRoutingFormatEndpoint

        //Add routing endpoints if indicated
        if (DestConnection.NeedRoutingService)
        {
          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Creating routing endpoint for ServiceConfigId={0}, AgentConfigId={1}"
              , ComputerConfig.ServiceConfigId.ToString(), DestConnection.AgentConfigId.ToString()), true, true);
          if (bindingType == SPIStdEnumLib.MFTEnums.BindingTypes.NamedPipe)
          {
            EndPoint = new System.ServiceModel.EndpointAddress(string.Format("net.pipe://{0}/{1}",
              SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, EndPointAddress));
          }
          else if (bindingType == SPIStdEnumLib.MFTEnums.BindingTypes.TCP)
          {
            if (Identity != null)
              EndPoint = new System.ServiceModel.EndpointAddress(
                new System.Uri(string.Format("net.tcp://{0}:{1}/Routing/{2}/{3}",
                  DestConnection.AccessName, m_Connector.ResolvedPortNumber(bindingType, DestConnection.Port), 
                  DestConnection.DestinationConfigId.ToString(), EndPointAddress)),
                Identity);
            else
              EndPoint = new System.ServiceModel.EndpointAddress(new System.Uri(
                string.Format("net.tcp://{0}:{1}/Routing/{2}/{3}",
                DestConnection.AccessName, m_Connector.ResolvedPortNumber(bindingType, DestConnection.Port), DestConnection.DestinationConfigId.ToString(), EndPointAddress))
                );
          }
          else
            throw new System.ApplicationException("Invalid BindingType=" + bindingType.ToString());
        }
        else
        {
          //no routing, one stop.
          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Creating endpoint for ServiceConfigId={0}, AgentConfigId={1}"
              , ComputerConfig.ServiceConfigId.ToString(), DestConnection.AgentConfigId.ToString()), true, true);
          // Direct connections support named pipe, TCP and UDP. Named-pipe endpoints always name
          // the local machine; TCP and UDP use the connection's access name and resolved port.
          if (bindingType == SPIStdEnumLib.MFTEnums.BindingTypes.NamedPipe)
          {
            EndPoint = new System.ServiceModel.EndpointAddress(string.Format("net.pipe://{0}/{1}",
              SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, EndPointAddress));
          }
          else  if (bindingType == SPIStdEnumLib.MFTEnums.BindingTypes.TCP)
          {
            if (Identity != null)
            {
              EndPoint = new System.ServiceModel.EndpointAddress(
                new System.Uri(string.Format("net.tcp://{0}:{1}/{2}",
                  DestConnection.AccessName, m_Connector.ResolvedPortNumber(bindingType, DestConnection.Port), EndPointAddress)),
                Identity);
            }
            else
              EndPoint = new System.ServiceModel.EndpointAddress(
                new System.Uri(
                  string.Format("net.tcp://{0}:{1}/{2}",
                        DestConnection.AccessName, m_Connector.ResolvedPortNumber(bindingType, DestConnection.Port), EndPointAddress))
                        );
          }
          else if (bindingType == SPIStdEnumLib.MFTEnums.BindingTypes.UDP)
          {
            EndPoint = new System.ServiceModel.EndpointAddress(
                  new System.Uri(
                    string.Format("soap.udp://{0}:{1}/{2}",
                          DestConnection.AccessName, m_Connector.ResolvedPortNumber(bindingType, DestConnection.Port), EndPointAddress)
                          ));
          }
          else
            throw new System.ApplicationException("Invalid BindingType=" + bindingType.ToString());

        }

        #endregion

        // The binding comes from the shared configuration for the resolved binding type,
        // encryption, buffer size and timeout.
        XBinding = m_ConnectorSet.clsSPIComConfig.CreateBinding(
          bindingType
          , Enc
        , Max, true, m_Connector.ResolvedTimeoutSeconds);

        // Bind is a CustomBinding built from XBinding, used to log its elements and passed to
        // UpdateBinding. The method returns XBinding itself.
        var Bind = new System.ServiceModel.Channels.CustomBinding(XBinding);

        if(SPIBaseSource.cSPI.cSPILog.LogIsActive)
        {
          foreach(var BindingElement in Bind.Elements)
          {
            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("BindingElement Type={0}, IsMessageEncodingBindingElement={1}",
              BindingElement.GetType().ToString(), BindingElement is System.ServiceModel.Channels.MessageEncodingBindingElement), true, true);
          }
        }
        m_ConnectorSet.clsSPIComConfig.UpdateBinding(Bind, bindingType, EndPointAddress);

        return XBinding;
      }
      catch (System.Exception e)
      {
        // Every failure, including the invalid-binding ApplicationException, is rethrown as a
        // configuration SPIException that wraps the original.
        throw new LandaRia.SPIException(SPIBaseSource.cSPI, true
          , e, 0, "Error creating connection configuration. "
          , LandaRia.SPIBase.EventSeverity.Response
          , LandaRia.SPIBase.EventCategory.Configuration
          );
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(RoutineIdx);
      }
    }
    /// <summary>
    /// Skips UDP connections unless UdpOnly is set, in which case only UDP ones qualify. Among
    /// connections with no failure in the last hour, the first that isn't DestExchangeConfig wins;
    /// DestExchangeConfig is used only if nothing else qualifies. Example: DestExchangeConfig ok, A
    /// failed 10 minutes ago, B ok gives B; if B also failed, the result is DestExchangeConfig.
    /// </summary>
    private SPIComConfigLib.OutboundConnection GetOutboundConnection(bool UdpOnly = false)
    {
      SPIComConfigLib.OutboundConnection ReturnVal = null;
      ReturnVal = null;
      //Use the first config without a recent failure, preferring configs other than DestExchangeConfig
      System.DateTime CutOffTime = System.DateTime.UtcNow.AddHours(-1);
      SPIComConfigLib.OutboundConnection ConnectionForDestExch = null;
      foreach (var Conn in m_OutboundConnections)
      {
        if (UdpOnly)
        {
          if (Conn.BindingType != SPIStdEnumLib.MFTEnums.BindingTypes.UDP)
            continue;
        }
        else if (Conn.BindingType == SPIStdEnumLib.MFTEnums.BindingTypes.UDP)
          continue;
        if (Conn.LastDestFailureTime <= CutOffTime)
        {
          if (Conn == ComputerConfig.DestExchangeConfig)
          {
            ConnectionForDestExch = Conn;
          }
          else
          {
            // The chosen connection is also stored as the computer config's
            // CurrentConnectionConfig.
            ComputerConfig.CurrentConnectionConfig = Conn;
            return Conn;
          }
        }
      }
      if (ConnectionForDestExch != null)
      {
        ComputerConfig.CurrentConnectionConfig = ConnectionForDestExch;
        ReturnVal = ConnectionForDestExch;
      }
      // Null when every candidate failed within the hour or none has the wanted binding type.
      return ReturnVal;
    }
    /// <summary>
    /// Returns an MFTHubResponse for the request, carrying any connection error as a warning.
    /// </summary>
    public JalmeDor.MFTHubResponse HubRequest(JalmeDor.MFTHubRequest Request)
    {
      // Makes sure the hub is connected and logs the request, then returns the response built in
      // the finally. A failed connect is reported as a warning in the response message instead of
      // being thrown.
      JalmeDor.MFTHubResponse ClientResponse = null;
      int RoutineIdx = 0;
      bool Connected = HubConnected(); //this does a HubLastMsgTime update
      LandaRia.SPIException ConnectionException = null;
      bool bHasMutex = false;

      bool retry = true;
      string SavedLogTaskId = SPIBaseSource.cSPI.LogTaskId;
      ClientResponse = null;
      while (retry)
      {
        retry = false;
        ConnectionException = null;
        ClientResponse = null;
        try
        {
          RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".HubRequest", EnterExitTraceLevels.Detail);

          m_LockClient.WaitOne();
          bHasMutex = true;
          System.Threading.Interlocked.Increment(ref m_ActiveRequestCount);
          if (!HubConnected() )
          {
            if (!HubConnectToService(ref ConnectionException, Guid.Empty, true))
              throw (ConnectionException);
          }
          m_LockClient.ReleaseMutex();
          bHasMutex = false;

          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);

        }
        catch (System.Exception)
        {
          // Every exception is swallowed here; only a failed connect, through ConnectionException,
          // shows up in the response.
          SPIBaseSource.cSPI.LogTaskId = SavedLogTaskId; //Unwind any Enter/Exit calls made
        }
        finally
        {
          System.Threading.Interlocked.Decrement(ref m_ActiveRequestCount);

          // The fallback response echoes the request id and names this connector as the requester.
          if (ClientResponse == null)
            ClientResponse = new JalmeDor.MFTHubResponse()
            { RequestId = Request.RequestId, RequesterConnectorId = m_Connector.ConnectorId };

          if (ConnectionException != null)
          {
            if (ClientResponse.Message == null)
              ClientResponse.Message = "";
            // Messages are joined by a newline: an existing message A plus connect error B becomes
            // A, a newline, then B.
            if (ClientResponse.Message.Length > 0) ClientResponse.Message += Environment.NewLine;
            ClientResponse.Message += LandaRia.SPIException.SPI_ExceptionMessage(ConnectionException);
            ClientResponse.IsWarning = true;
          }
          SPIBaseSource.cSPI.SPIExit(RoutineIdx);
          if (bHasMutex)
          {
            m_LockClient.ReleaseMutex();
            bHasMutex = false;
          }
        }
      }
      return ClientResponse;
    }

    private static long SerializedSize<T>(T MsgItem)
    {
      long Size = 0;

      Size = 0;
      using (var stream = new System.IO.MemoryStream())
      {
        Size = stream.Length;
      }

      return Size;
    }

    /// <summary>
    /// Classifies an SPIException as a communications failure by its event category, by known
    /// exception names in its message, or by the type of its inner exception. Null is not one.
    /// </summary>
    private bool IsCommunicationsException(LandaRia.SPIException ExConnect)
    {
      if (ExConnect == null) return false;
      if ((ExConnect.EventCategory == LandaRia.SPIBase.EventCategory.Networking)
          || ((int)ExConnect.EventCategory == 149) //Use fault rather than timeout
          || (ExConnect.EventCategory == LandaRia.SPIBase.EventCategory.Call)
          || (ExConnect.EventCategory == LandaRia.SPIBase.EventCategory.TimeoutHTTP)
          || (ExConnect.EventCategory == LandaRia.SPIBase.EventCategory.Timeout)
          || ((int)ExConnect.EventCategory == 145) //This is a HTTP Response event from waiting too long
          || ((int)ExConnect.EventCategory == 147) //Arg outofRange Exception from Routing service
          )
        return true;
      // Message matching catches wrapped failures whose category is not one of those listed above.
      if (ExConnect.Message.Contains("System.TimeoutException") ||
          ExConnect.Message.Contains("CommunicationObjectAbortedException") ||
          ExConnect.Message.Contains("CommunicationException") ||
          ExConnect.Message.Contains("EndpointNotFoundException") ||
          ExConnect.Message.Contains("Sockets.SocketException") ||
          ExConnect.Message.Contains("CommunicationObjectFaultedException") ||
          ExConnect.Message.Contains("SessionKeyExpiredException") ||
          ExConnect.Message.Contains("SecuritySessionKeyIsStale") ||
          (ExConnect.InnerException != null
            && (ExConnect.InnerException is System.TimeoutException ||
            ExConnect.InnerException is System.ServiceModel.CommunicationObjectAbortedException ||
            ExConnect.InnerException is System.ServiceModel.CommunicationException)
            ))
      {
        // A match found this way is recategorised to 149 as a side effect, so a later check passes
        // on the category test.
        ExConnect.EventCategory = (LandaRia.SPIBase.EventCategory)149;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Turns any exception into an SPIException whose message names the local and remote machines.
    /// For communications failures it also faults the hub state and sets the event category;
    /// callers return or throw the result.
    /// </summary>
    internal LandaRia.SPIException SaveCommunicationsException(System.Exception ex, string ServiceName, int TimeoutSeconds = 0, bool ViaCallback = false, string SuffixMsg = "")
    {
      string SuffixMsg2 = SuffixMsg;
      if (ViaCallback)
        SuffixMsg2 += "Connection was via a callback. ";
      LandaRia.SPIException ExConnect;
      string ErrMsg;

      // A null exception becomes a configuration error, with no change to the hub state.
      if (ex == null)
      {
        ErrMsg = string.Format("Unexpected error when transmitting from {0} to {1}. ", SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, ComputerName) + SuffixMsg2;

        return new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, ErrMsg
          , LandaRia.SPIBase.EventSeverity.Error
          , LandaRia.SPIBase.EventCategory.Configuration
          );
      }

      ExConnect = null;
      // An existing SPIException is returned with SuffixMsg added, without classification or a
      // state change.
      if (ex is LandaRia.SPIException)
      {
        ExConnect = (ex as LandaRia.SPIException);
        ExConnect.AddMessage(SuffixMsg);
        return ExConnect;
      }

      Exception MoreEx = ex;
      ExConnect = null;
      // Other exceptions are first wrapped as configuration errors; IsCommunicationsException may
      // then recategorise them.
      ExConnect = new LandaRia.SPIException(SPIBaseSource.cSPI, MoreEx
          , 0, ""
          , LandaRia.SPIBase.EventSeverity.Error
          , LandaRia.SPIBase.EventCategory.Configuration
          );
      {
        var withBlock = ExConnect;
        // Errors that are not communications failures get the generic message and leave
        // _HubClientState unchanged.
        if (!IsCommunicationsException(withBlock))
        {
          withBlock.SetMessage(string.Format("Unexpected error when transmitting from {0} to {1}. ", SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, ComputerName) + SuffixMsg2 + ExConnect.Message);
          return withBlock;
        }

        // A communications failure leaves the hub not connected, so the next call reconnects.
        _HubClientState = System.ServiceModel.CommunicationState.Faulted;
        withBlock.EventCategory = (LandaRia.SPIBase.EventCategory)149;
        // Security-message and endpoint-not-found failures get explanatory text and the Networking
        // category, which ShouldTransmissionBeRetried does not retry.
        if (ex is System.ServiceModel.Security.MessageSecurityException)
        {
          SuffixMsg2 = "You cannot exchange messages with the server because your computer clock is inaccurate. Your clock setting must be within 5 minutes of the true time of day. Since computers, by default, synchronize their clocks via the Internet with an accurate time source, you probably have your time zone set incorrectly. This error only occurs with encrypted transmissions. Please correct your clock settings and try again. " + Environment.NewLine + string.Format("Transmission attempted from {0} to {1}. ", SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, ComputerName) + SuffixMsg2;
          withBlock.EventCategory = LandaRia.SPIBase.EventCategory.Networking;
        }
        else if (ex is System.ServiceModel.EndpointNotFoundException)
        {
          SuffixMsg2 = "The BravaDor Communications Agent Service does not appear to be running or is currently unreachable on your network. " + Environment.NewLine + string.Format("Transmission attempted from {0} to {1}. ", SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, ComputerName) + SuffixMsg2;
          withBlock.EventCategory = LandaRia.SPIBase.EventCategory.Networking;
        }
        else if ((ex is System.TimeoutException) || (TimeoutSeconds > 0))
        {
          // A TimeoutException gets category Timeout; a positive TimeoutSeconds without one gets
          // Call. Text: 300 seconds reads 5 minutes, 150 reads 2 minutes by integer division, 90
          // reads 90 seconds, and 0 gives the generic timeout text. Each call in this class passes
          // 0.
          if (ex is System.TimeoutException)
            withBlock.EventCategory = LandaRia.SPIBase.EventCategory.Timeout;
          else
            withBlock.EventCategory = LandaRia.SPIBase.EventCategory.Call;
          if (TimeoutSeconds >= 120)
            SuffixMsg2 = string.Format("A transmission timed out after {0:n0} minutes when transmitting from {1} to {2}. ",
              TimeoutSeconds / 60, SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, ComputerName) + SuffixMsg2;
          else if (TimeoutSeconds == 0)
            SuffixMsg2 = string.Format("A Timeout Exception occurred during a transmission when transmitting from {0} to {1}. "
              , SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, ComputerName) + SuffixMsg2;
          else
            SuffixMsg2 = string.Format("A transmission timed out after {0:n0} seconds when transmitting from {1} to {2}. ",
              TimeoutSeconds, SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, ComputerName) + SuffixMsg2;
        }
        else
        {
          SuffixMsg2 = string.Format("Unexpected error when transmitting from {0} to {1}. ", SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, ComputerName) + SuffixMsg2;
        }
        // The chosen text is placed before the wrapped message.
        withBlock.SetMessage(SuffixMsg2 + ExConnect.Message);
        return withBlock;
      }
    }
    /// <summary>
    /// Decides whether a failed transmission is tried again. On a retry the exception is cleared
    /// through ref and true is returned; when the decision is reached without a retry, the
    /// connector is told the connection was lost.
    /// </summary>
    internal bool ShouldTransmissionBeRetried(ref LandaRia.SPIException MELRADEXEx, ref int RetryCount, string ServiceName)
    {
      // A null exception returns false with no lost-connection signal.
      if (MELRADEXEx == null) return false;

      // Neither a retry nor a signal while connections are being dropped, and the same holds for
      // errors that are not communications failures.
      if (m_Connector.DroppingConnections)
        return false;

      if (!IsCommunicationsException(MELRADEXEx))
        return false;

      bool ReTry = false;
      // Networking and categories 145 and 147 are never retried. Others qualify only while
      // RetryCount is under 3 and the message names a retryable exception. The count goes 0, 1, 2,
      // 3 over three retries, so a fourth failure is final: up to four attempts in all.
      if (MELRADEXEx.EventCategory != LandaRia.SPIBase.EventCategory.Networking
          && (int)MELRADEXEx.EventCategory != 145 //This is a HTTP Response event from waiting too long
          && (int)MELRADEXEx.EventCategory != 147 //Arg outofRange Exception from Routing service
          )
      {
        if (RetryCount >= 3)
        {
          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("No retry will be attempted because RetryCount={0:n0} "
              , RetryCount), true, true);
          ReTry = false;
        }
        else
        {
          RetryCount += 1;
          string Msg = MELRADEXEx.Message;
          if (Msg.Contains("Sockets.SocketException"))
          {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
              SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying Sockets.SocketException. RetryCount={0:n0}"
                , RetryCount), true, true);
            ReTry = true;
          }
          else if (Msg.Contains("CommunicationObjectFaultedException"))
          {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
              SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying CommunicationObjectFaultedException. RetryCount={0:n0}"
                , RetryCount), true, true);
            ReTry = true;
          }
          else if (Msg.Contains("ServiceModel.CommunicationException"))
          {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
              SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying ServiceModel.CommunicationException. RetryCount={0:n0}"
                , RetryCount), true, true);
            ReTry = true;
          }
          else if (Msg.Contains("ServiceModel.CommunicationObjectAbortedException"))
          {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
              SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying ServiceModel.CommunicationObjectAbortedException. RetryCount={0:n0}"
                , RetryCount), true, true);
            ReTry = true;
          }
          else if (Msg.Contains("SessionKeyExpiredException"))
          {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
              SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying SessionKeyExpiredException. RetryCount={0:n0}"
                , RetryCount), true, true);
            ReTry = true;
          }
          else if (Msg.Contains("SecuritySessionKeyIsStale"))
          {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
              SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Retrying SecuritySessionKeyIsStale. RetryCount={0:n0}"
                , RetryCount), true, true);
            ReTry = true;
          }
          else if (SPIBaseSource.cSPI.SPI_TerminateProgram==false)
          {
            //The client made a Network request, but the call timed out.
            if (MELRADEXEx.EventCategory == LandaRia.SPIBase.EventCategory.Call)
              MELRADEXEx.EventCategory = LandaRia.SPIBase.EventCategory.Networking;
          }
        }
      }
      // A retry leaves no exception for the caller, and the connect loop makes another pass.
      if (ReTry)
      {
        MELRADEXEx = null;
        return true;
      }
      //If this exception should not trigger a retry then signal that the connection was lost.
      m_Connector.SignalConnectionLost(MELRADEXEx, null);
      return false;
    }


    #region IDisposable Support
    private bool disposedValue = false; // To detect redundant calls

    /// <summary>
    /// Runs only once, because disposedValue is set first. With disposing, it drops the connection
    /// without recovery and disposes the client lock; errors are traced and not rethrown.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        disposedValue = true;
        if (disposing)
        {
          int RoutineIdx = 0;
          try
          {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Dispose", EnterExitTraceLevels.Detail);
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
              SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("m_ActiveRequestCount={0:n0}", m_ActiveRequestCount), true, true);
            // Dropping without recovery clears HubConnectionWasAttempted and leaves HubLastMsgTime
            // at the marker value.
            DropConnection(false, false);
            if (m_LockClient != null)
            {
              m_LockClient.Dispose();
              m_LockClient = null;
            }
          }
          catch (System.Exception ex)
          {
            SPIBaseSource.SPI_AssertErrAttach(ex);
          }
          finally
          {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
          }
        }
      }
    }
    public void Dispose()
    {
      // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Connects synchronously if needed, then awaits the gRPC call. A reply with severity None
    /// means success and returns null; any other severity is converted to exception data, and any
    /// thrown error goes through HubCallFailed. Unlike the synchronous methods, it takes no lock
    /// and does not touch m_ActiveRequestCount.
    /// </summary>
    public async System.Threading.Tasks.Task<JalmeDor.MELRADEXExceptionData> HubFileStatusRequestAsync(JalmeDor.MFTFileStatusRequest Request)
    {
      int RoutineIdx = 0;
      try
      {
        RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".HubFileStatusRequestAsync", EnterExitTraceLevels.Detail);
        LandaRia.SPIException ExConnect = null;
        // HubConnectToService blocks this thread, holding both locks, until the connect finishes
        // or fails.
        if (!HubConnected() && !HubConnectToService(ref ExConnect, Guid.Empty, true))
          throw (ExConnect);

        var FileStatusRequest = GRPCContracts.FileStatusRequest.CreateFileStatusRequest(Request);
        var ResponseEx= await m_Client.MFTFileStatusRequestAsync(FileStatusRequest);
        // HubLastMsgTime is refreshed only after a reply arrives.
        m_Connector.HubLastMsgTime = System.DateTime.UtcNow;
        if (ResponseEx.EventSeverity==LandaRia.SPIBase.EventSeverity.None)
        {
          return null;
        }
        return new JalmeDor.MELRADEXExceptionData(ResponseEx.CreateMELRADEXException(SPIBaseSource.cSPI));
      }
      catch (Exception ex)
      {
        return new JalmeDor.MELRADEXExceptionData(HubCallFailed(ex));
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(RoutineIdx);
      }
    }

    /// <summary>
    /// Same flow as HubFileStatusRequestAsync, sending the updates through MFTUIUpdatesAsync.
    /// </summary>
    public async System.Threading.Tasks.Task<JalmeDor.MELRADEXExceptionData> HubUIUpdatesAsync(JalmeDor.MFTDBUpdates MFTDBUpdates)
    {
      int RoutineIdx = 0;
      try
      {
        RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".HubUIUpdatesAsync", EnterExitTraceLevels.Detail);
        LandaRia.SPIException ExConnect = null;
        if (!HubConnected() && !HubConnectToService(ref ExConnect, Guid.Empty, true))
          throw (ExConnect);

        var DBUpdates = GRPCContracts.DBUpdates.CreateDBUpdates(MFTDBUpdates);
        var ResponseEx = await m_Client.MFTUIUpdatesAsync(DBUpdates);
        m_Connector.HubLastMsgTime = System.DateTime.UtcNow;
        if (ResponseEx.EventSeverity == LandaRia.SPIBase.EventSeverity.None)
        {
          return null;
        }
        return new JalmeDor.MELRADEXExceptionData(ResponseEx.CreateMELRADEXException(SPIBaseSource.cSPI));
      }
      catch (Exception ex)
      {
        return new JalmeDor.MELRADEXExceptionData(HubCallFailed(ex));
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(RoutineIdx);
      }
    }

    /// <summary>
    /// Journal connections are not served by this communicator.
    /// </summary>
    public bool JrnlConnected()
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Same flow as the other async calls, but the agent's error is returned as the SPIException
    /// itself rather than wrapped in exception data.
    /// </summary>
    public async System.Threading.Tasks.Task<LandaRia.SPIException> HubTraceRequestAsync(JalmeDor.MFTTraceRequest Request)
    {
      int RoutineIdx = 0;
      try
      {
        RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".HubTraceRequestAsync", EnterExitTraceLevels.Detail);
        LandaRia.SPIException ExConnect = null;
        if (!HubConnected() && !HubConnectToService(ref ExConnect, Guid.Empty, true))
          throw (ExConnect);

        var TraceRequest = GRPCContracts.TraceRequest.CreateTraceRequest(Request);
        var ResponseEx = await m_Client.MFTTraceRequestAsync(TraceRequest);
        m_Connector.HubLastMsgTime = System.DateTime.UtcNow;
        if (ResponseEx.EventSeverity == LandaRia.SPIBase.EventSeverity.None)
        {
          return null;
        }
        return ResponseEx.CreateMELRADEXException(SPIBaseSource.cSPI);
      }
      catch (Exception ex)
      {
        return HubCallFailed(ex);
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(RoutineIdx);
      }
    }
    #endregion

    /// <summary>
    /// A failed hub call's error. A communications failure has marked the hub not connected
    /// (SaveCommunicationsException), so the next call reconnects, and is signalled as a lost
    /// connection through the connector.
    /// </summary>
    private LandaRia.SPIException HubCallFailed(Exception ex)
    {
      // Called with the default TimeoutSeconds of 0, so timeout text never quotes a duration.
      LandaRia.SPIException ExConnect = SaveCommunicationsException(ex, m_ConnectorSet.clsSPIComConfig.ServiceName_HubService);
      // Only communications failures are signalled to the connector; other errors are just
      // returned.
      if (IsCommunicationsException(ExConnect))
        m_Connector.SignalConnectionLost(ExConnect, null);
      return ExConnect;
    }


    /// <summary>
    /// Asynchronous counterpart of HubConnectToService.
    /// </summary>
    /// <param name="AgentConfigId">
    /// The agent configuration id to use. If blank, any available agent is accessed using
    /// the normal retry logic.
    /// </param>
    /// <returns>
    /// The error that kept the connect from completing, or null once connected.
    /// </returns>
    public async System.Threading.Tasks.Task<LandaRia.SPIException> HubConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts=true)
    {
      // Task.Delay(0) has completed, so the connect runs on the caller's thread, as the locks it
      // takes require.
      await System.Threading.Tasks.Task.Delay(0);
      LandaRia.SPIException ExConnect = null;
      HubConnectToService(ref ExConnect, AgentConfigId, RetryTimeouts);
      return ExConnect;
    }

    public async System.Threading.Tasks.Task<JalmeDor.MFTServiceStatus> HubGetServiceStatusAsync(bool SkipConnect, bool RetryTimeouts, JalmeDor.MFTServiceStatus.Status_Flags ClientFlags)
    {
      // Runs the synchronous status call on the caller's thread; anything it throws is stored in
      // the returned task, not thrown from this call.
      await System.Threading.Tasks.Task.Delay(0);
      return HubGetServiceStatus(SkipConnect, RetryTimeouts, ClientFlags);
    }

    public async System.Threading.Tasks.Task<JalmeDor.MFTHubResponse> HubRequestAsync(JalmeDor.MFTHubRequest Request)
    {
      int RoutineIdx = 0;
      // Built up front so the request id and connector id are echoed on both success and failure.
      JalmeDor.MFTHubResponse ClientResponse = new JalmeDor.MFTHubResponse()
        { RequestId = Request.RequestId, RequesterConnectorId = m_Connector.ConnectorId };
      try
      {
        RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".HubRequestAsync", EnterExitTraceLevels.Detail);
        LandaRia.SPIException ExConnect = null;
        if (!HubConnected() && !HubConnectToService(ref ExConnect, Guid.Empty, true))
          throw (ExConnect);

        var HubRequest = GRPCContracts.HubRequest.CreateHubRequest(Request);
        var ResponseEx = await m_Client.MFTHubRequestAsync(HubRequest);
        m_Connector.HubLastMsgTime = System.DateTime.UtcNow;
        // The hub's reply carries its message; a severity of warning or above makes it a warning.
        ClientResponse.Message = ResponseEx.Message;
        ClientResponse.IsWarning = ResponseEx.EventSeverity >= LandaRia.SPIBase.EventSeverity.Warning;
        return ClientResponse;
      }
      catch (Exception ex)
      {
        // As in HubRequest, a failure comes back in the response's message as a warning.
        ClientResponse.Message = LandaRia.SPIException.SPI_ExceptionMessage(HubCallFailed(ex));
        ClientResponse.IsWarning = true;
        return ClientResponse;
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(RoutineIdx);
      }
    }

    #region ISPICommunicator 
    /// <summary>
    /// Each journal, status and file-I/O member of the interface in this region throws
    /// NotSupportedException, so only hub operations work through this communicator.
    /// </summary>
    public System.Threading.Tasks.Task<bool> JrnlQueueQueryJournalAsync(JalmeDor.RequestMonitor MonitorRequest)
    {
      throw new NotSupportedException();
    }

    System.Threading.Tasks.Task<BraleLix.SPIConnector.ConnectToServiceResponse> BraleLix.ISPICommunicator.JrnlConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<JalmeDor.JrnlServiceStatus> JrnlGetServiceStatusAsync(bool SkipConnect = false, bool RetryTimeouts = true)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<LandaRia.SPIException> JrnlTraceRequestAsync(JalmeDor.RequestTrace Request)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> JrnlTraceStartStopAsync(bool ForService, JalmeDor.RequestTrace.RequestTypes RequestType)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> JrnlMonitorEventsAsync(JalmeDor.ResponseMonitorEvents Events)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> JrnlQueueMonRequestAsync(JalmeDor.RequestMonitor MonRequest)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> JrnlResponseAsync(JalmeDor.ResponseToRequest Response)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> JrnlSendLockListAsync(JalmeDor.LockList JobLockList)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<BraleLix.SPIConnector.ConnectToServiceResponse> JrnlTestConnectionAsync(Guid AgentConfigId)
    {
      throw new NotSupportedException();
    }

    public bool StatusConnected()
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<BraleLix.SPIConnector.ConnectToServiceResponse> StatusConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts = true, bool AutoPubSubscribe = true)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<SPIComConfigLib.DBAgentConfig> StatusGetConfigDBAsync(JalmeDor.CommandRequest.GetConfigurationOptions Options)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<JalmeDor.StatusServiceStatus> StatusGetServiceStatusAsync(JalmeDor.StatusServiceStatus.Status_Flags ClientFlags)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> StatusMergeConfigAsync(string ConnectionDB, string JobDisplayId, int Options)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> StatusPublishAsync(JalmeDor.PublisherInfo PublisherInfo)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> StatusSendCommandAsync(JalmeDor.CommandRequest CommandRequest)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<LandaRia.SPIException> StatusTraceRequestAsync(JalmeDor.RequestTrace Request)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> StatusSubscribeAsync(JalmeDor.SubscribeRequest SubscribeRequest)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<BraleLix.SPIConnector.ConnectToServiceResponse> FileIOConnectToServiceAsync(Guid AgentConfigId, Guid JobId, string JobDisplayId = "", bool RetryTimeouts = true, bool TestConnect = false, bool FromHubService = false)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<JalmeDor.IOServiceStatus> GetIOServiceStatusAsync(bool RetryTimeouts = true, bool SkipConnect = false)
    {
      throw new NotSupportedException();
    }

    public bool FileIOConnected()
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<JalmeDor.FileTaskRequest> FileIOFileTaskRequestAsync(JalmeDor.FileTaskRequest Request, bool ResponseExpected, bool AllowAsync = true, int TimeOut = 2147483647, bool FromHubService = false)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> FileIOPingCopyBlockTaskAsync(Guid TaskId, Guid JobId, Guid SourceId)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<bool> FileIOResponseAsync(JalmeDor.FileTaskRequest Request)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<JalmeDor.BrowseRequest> FileIOBrowseAsync(JalmeDor.BrowseRequest Request)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<LandaRia.SPIException> FileIOTestOutboundConnectionAsync(string DestComputerName, Guid DestConfigId, SPIStdEnumLib.MFTEnums.TestConnection_Options Options)
    {
      throw new NotSupportedException();
    }

    public System.Threading.Tasks.Task<LandaRia.SPIException> StatusRestartServicesAsync()
    {
      throw new NotSupportedException();
    }
    #endregion
  }
}
