using System;
using System.Text;
using LandaRia;
using MFTConnectorLib;
using SPIComConfigLib;
using SPIComServiceSetLib;

namespace MFTFileStatus
{
    /// <summary>
    /// Start-up of the program: reads the command line and creates the connection configuration,
    /// the service set, the hub connector set and the shared dialogs.
    /// </summary>
    internal class AppInitializeMFTStatus
    {
        private const string ModuleName = "AppInitializeMFTStatus";

        /// <summary>Returns false when the program should close (bad command line or /?).</summary>
        public bool AppInit()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".AppInit");
                string HubName = "";
                if (!ProcessCommandLine(ref HubName))
                    return false;

                SPIComConfig ComConfig = new SPIComConfig(SPIBaseSource.cSPI, SPIBase.ProductIds.MFT);
                ComConfig.InitServiceConfig();
                Globals.ServiceSet = new ComServiceSet(SPIBaseSource.cSPI, ComConfig);
                Globals.ConnectorSet = new MFTConnectorSet(SPIBaseSource.cSPI, ComConfig, Globals.ServiceSet.JobId, Globals.g_WPFThemes);
                // The job dialogs of MFTUIDialogsLib show with this program's theme.
                new MFTUIDialogsLib.MFTUIDialogs(SPIBaseSource.cSPI, Globals.g_WPFThemes);
                if (HubName.Length > 0)
                {
                    Globals.g_HubFromInit = new HubStatus(Globals.ConnectorSet.FindOrCreateMFTConnector(HubName));
                }
                return true;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                Globals.g_WPFThemes.DebugNotify(ex);
                return false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Operands: /T trace, /TW wrapped trace, /TTB and /TTH trace detail, /P trace folder,
        /// /D debug mode, /H hub to show, /E started from an endpoint, /L open the actions log.
        /// </summary>
        private bool ProcessCommandLine(ref string HubName)
        {
            int RoutineIdx = 0;
            StringBuilder Msg = new StringBuilder();
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessCommandLine");
                string[] Args = Environment.GetCommandLineArgs();
                for (int I = 1; I < Args.Length; ++I)
                {
                    string Operand = Args[I].Trim();
                    string OpCode = SPIBase.Left(Operand, 2).ToUpper();
                    string OpValue = Operand.Length > 2 ? Operand.Substring(2).Trim('"') : "";
                    switch (OpCode)
                    {
                        case "/T":
                            if (OpValue.ToUpper() == "TB")
                                SPIBaseSource.cSPI.cSPILog.DetailLevel = 1792;
                            else if (OpValue.ToUpper() == "TH")
                                SPIBaseSource.cSPI.cSPILog.DetailLevel = 1536;
                            else if (OpValue.ToUpper() == "W")
                                SPIBaseSource.cSPI.cSPILog.LogStart(maxRecordCount: 1000);
                            else
                                SPIBaseSource.cSPI.cSPILog.LogStart();
                            break;
                        case "/P":
                            SPIBaseSource.cSPI.cSPILog.LogFolder = SPIBaseSource.cSPI.SPI_BackslashAtEnd(OpValue);
                            break;
                        case "/D":
                            SPIBaseSource.cSPI.DebugMode = true;
                            break;
                        case "/H":
                            HubName = OpValue;
                            break;
                        case "/E":
                            Globals.g_FromEndpoint = true;
                            break;
                        case "/L":
                            Globals.g_StartupLogQuery = new QueryDB.ActionsQueriesRow();
                            break;
                        case "/?":
                            Globals.g_WPFThemes.DisplayAlert("/T  /TW  /TTB  /TTH  /P<trace folder>  /D  /H<hub>  /E  /L");
                            return false;
                        default:
                            Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(2841), Operand));
                            break;
                    }
                }
                if (Msg.Length > 0)
                {
                    Globals.g_WPFThemes.DisplayAlert(Msg.ToString());
                    return false;
                }
                return true;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
    }
}
