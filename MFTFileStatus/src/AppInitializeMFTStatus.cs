using System;
using System.Text;
using LandaRia;
using MFTConnectorLib;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIStdEnumLib;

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
                string HubAccessName = "";
                string HubConnection = "";
                if (!ProcessCommandLine(ref HubName, ref HubAccessName, ref HubConnection))
                    return false;

                SPIComConfig ComConfig = new SPIComConfig(SPIBaseSource.cSPI, SPIBase.ProductIds.MFT);
                ComConfig.InitServiceConfig();
                Globals.ServiceSet = new ComServiceSet(SPIBaseSource.cSPI, ComConfig);
                Globals.ConnectorSet = new MFTConnectorSet(SPIBaseSource.cSPI, ComConfig, Globals.ServiceSet.JobId, Globals.g_WPFThemes);
                // The job dialogs of MFTUIDialogsLib show with this program's theme.
                new MFTUIDialogsLib.MFTUIDialogs(SPIBaseSource.cSPI, Globals.g_WPFThemes);
                if (HubName.Length > 0)
                {
                    // The desktop passes its hub's connection as <binding>!<encryption>!<port>!<unused>.
                    string[] Connection = HubConnection.Split('!');
                    if (Connection.Length >= 3)
                        ComConfig.AddConnection(HubName, HubAccessName, MFTEnums.AgentConfig_Flags.None, (MFTEnums.BindingTypes)Convert.ToInt32(Connection[0]),
                            (MFTEnums.EncryptionTypes)Convert.ToInt32(Connection[1]), Convert.ToInt32(Connection[2]));
                    Globals.g_HubFromInit = new HubStatus(Globals.ConnectorSet.FindOrCreateMFTConnector(HubName, HubAccessName));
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
        /// /D debug mode, /H or /8 hub to show, /9 its access name, /5 its connection, /L open the
        /// actions log, /E or /G open the actions log of a job run or a job group (as the desktop
        /// starts this program for File Status and Display Job Log).
        /// </summary>
        private bool ProcessCommandLine(ref string HubName, ref string HubAccessName, ref string HubConnection)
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
                        case "/8":
                            HubName = OpValue;
                            break;
                        case "/9":
                            HubAccessName = OpValue;
                            break;
                        case "/5":
                            HubConnection = OpValue;
                            break;
                        case "/E":
                            Globals.g_StartupLogQuery = new QueryDB.ActionsQueriesRow() { ExecId = Convert.ToInt64(OpValue), NumDays = 0 };
                            break;
                        case "/G":
                            Globals.g_StartupLogQuery = new QueryDB.ActionsQueriesRow() { GroupId = new Guid(OpValue), NumDays = 0 };
                            break;
                        case "/L":
                            Globals.g_StartupLogQuery = new QueryDB.ActionsQueriesRow();
                            break;
                        case "/?":
                            Globals.g_WPFThemes.DisplayAlert("/T  /TW  /TTB  /TTH  /P<trace folder>  /D  /H<hub>  /8<hub>  /9<access name>  /5<binding>!<encryption>!<port>!  /E<run id>  /G<job group id>  /L");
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
