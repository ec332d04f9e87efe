using System;
using BraleLix;
using JalmeDor;
using LandaRia;

namespace SPICommunicatorgRPCLib
{
  /// <summary>
  /// The communicator set of the gRPC transport. gRPC has no discovery announcements and carries
  /// no file I/O requests, so the set holds only the connector set the factory gives it.
  /// </summary>
  public class SPICommunicatorSetgRPC : ISPICommunicatorSet, IDisposable
  {
    private string ModuleName = "SPICommunicatorSetgRPC";
    private MELRADEXConnectorSet m_ConnectorSet;

    public SPICommunicatorSetgRPC(SPIBase clsSPI, MELRADEXConnectorSet ConnectorSet)
    {
      SPIBaseSource.cSPI = clsSPI;
      int indent = 0;
      try
      {
        indent = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".new", SPIBase.EnterExitTraceLevels.Basic);
        m_ConnectorSet = ConnectorSet;
      }
      catch (Exception ex) { SPIBaseSource.SPI_AssertErrAttach(ex); throw; }
      finally { SPIBaseSource.cSPI.SPIExit(indent); }
    }

    public void ListenForAnnouncements()
    {
    }

    public bool SaveFileIOResponse(FileTaskRequest Response)
    {
      return false;
    }

    public void Dispose()
    {
      m_ConnectorSet = null;
    }
  }
}
