/*
 * Startup sequence for the status viewer. AppInit first has ProcessCommandLine turn the process
 * command line into tracing and debug settings, and stops there if it reports a problem. It then
 * builds the status monitor for the local computer, loads the configured hub connections into that
 * monitor's service set, and finally creates the connector set from the same configuration and job
 * id. All results are stored in SyncStatusGlobals, so g_cStatusMon and ConnectorSet stay null
 * until AppInit has got that far. Each routine passes the index returned by SPIEnter to SPIExit in
 * a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using MFTConnectorLib;
using ObleRen;
using static SPIWPFLib.WPFScreen;

namespace MFTEntStatus
{
    class AppInitialize
    {
        const string ModuleName = "AppInitialize";

        /// <summary>
        /// Returns true only when the command line was accepted and the monitor, the loaded service
        /// set and the connector set were all set up without an exception. Any exception is passed
        /// to SPI_AssertErrAttach and DebugNotify, and the method returns false instead of
        /// rethrowing.
        /// </summary>
        public bool AppInit()
        {
            bool returnValue = false;
            // RoutineIdx starts at 0, so SPIExit in the finally block still gets a value if
            // SPIEnter throws before assigning it.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("AppInitialize.AppInit");
                if (ProcessCommandLine() == false)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Command line not valid", flushNeeded: true);
                    // The goto leaves the try block, so the finally block still calls SPIExit, and
                    // returnValue stays false.
                    goto HandleExit;
                }

                // The monitor has to exist before the next line, because ConfigPath is read from
                // its ServiceSet. Assigning it through the g_cStatusMon property also attaches the
                // StatusListChanged and PropertyChanged handlers in SyncStatusGlobals.
                SyncStatusGlobals.g_cStatusMon = new ObleRen.StatusMon(SPIBaseSource.cSPI, 
                    SPIStdBaseWLib.MachineName.LocalMachine.ComputerName);

                bool configFileExists = File.Exists(SyncStatusGlobals.g_cStatusMon.ServiceSet.clsSPIComConfig.ConfigPath);

                // DatabaseLoadFromXML catches its own exceptions. A failure there shows an alert
                // or a debug notice, and AppInit still goes on to create the connector set and
                // return true.
                DatabaseLoadFromXML(configFileExists);

                // The connector set gets the same configuration object and job id as the monitor's
                // service set, plus the shared theme. Because of that, this line must come after
                // the monitor is assigned.
                SyncStatusGlobals.ConnectorSet = new MFTConnectorLib.MFTConnectorSet(SPIBaseSource.cSPI,
                    SyncStatusGlobals.g_cStatusMon.ServiceSet.clsSPIComConfig,
                    SyncStatusGlobals.g_cStatusMon.ServiceSet.JobId,
                    SyncStatusGlobals.g_WPFThemes);

                returnValue = true;
            }
            catch (Exception er)
            {
                SPIBaseSource.SPI_AssertErrAttach(er);
                SyncStatusGlobals.g_WPFThemes.DebugNotify(er);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

            HandleExit:
            return returnValue;
        }

        /// <summary>
        /// Creates a service item for each configured computer through CreateClientsFromDB, then
        /// checks whether any services exist. No exception leaves this method: an SPIException has
        /// its message shown in a centered alert, and any other exception goes to DebugNotify.
        /// </summary>
        private void DatabaseLoadFromXML(bool ConfigFileExists)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("AppInitialize.DatabaseLoadFromXML");

                SyncStatusGlobals.CreateClientsFromDB();

                // A count of zero means no hub connections are configured. The alert is advisory
                // only and does not stop startup.
                if (SyncStatusGlobals.g_cStatusMon.ServiceSet.Count == 0)
                {
                    SyncStatusGlobals.g_WPFThemes.DisplayAlert(
                        "You do not have any connections defined to any SureSync MFT Hubs. Before you can view status " +
                        "you need to use the Hubs button on the Ribbon Bar to define a connection to each MFT Hub. ", 
                        showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
                }

            }
            catch (LandaRia.SPIException er)
            {
                SyncStatusGlobals.g_WPFThemes.DisplayAlert(LandaRia.SPIException.SPI_ExceptionMessage(er),
                    showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
            }
            catch (Exception er)
            {
                SyncStatusGlobals.g_WPFThemes.DebugNotify(er);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

        }

        /// <summary>
        /// Reads the space-separated operands of Environment.CommandLine one at a time and collects
        /// a message for each bad or unknown one in msg. If msg has any text, it is shown and the
        /// method returns false. /? also returns false, right after showing its help text.
        /// Otherwise the registry UI-trace settings are merged in, the trace log is started if
        /// requested, and the method returns true.
        /// </summary>
        private bool ProcessCommandLine()
        {
            const string ModuleName = "ProcessCommandLine";

            bool returnValue = false;
            int RoutineIdx = 0;
            string CmdLine = null;
            // CmdLine2 keeps the whole command line, because parsing consumes CmdLine through ref.
            // That full text is written to the log once the trace log starts.
            string CmdLine2 = null;
            string Operand = null;
            string OpValue = null;
            string OpCode = null;
            string TraceFolder = "";
            bool TraceLogIsOn = false;
            bool showMemoryStats = false;
            System.Text.StringBuilder msg = new System.Text.StringBuilder(512);

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("AppInitialize.ProcessCommandLine");

                CmdLine = System.Environment.CommandLine;
                CmdLine2 = CmdLine;
                // This first token is the program path, which Environment.CommandLine always puts
                // first. It is taken off CmdLine and then overwritten by the loop without being
                // examined. For example, "app.exe /TW /D" leaves "/TW /D" to be logged and parsed.
                Operand = Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref CmdLine, " ")).Trim(' ');
                SPIBaseSource.cSPI.cSPILog.InsertMsg("CmdOperands = " + CmdLine);

                // The loop ends once CmdLine has been consumed down to empty. Empty tokens, such
                // as those from doubled spaces, are skipped.
                while ((CmdLine ?? "").Length != 0)
                {
                    Operand = Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref CmdLine, " ")).Trim(' ');
                    if ((Operand ?? "").Length != 0)
                    {
                        // Each operand is split into a two-character code and a value. For
                        // example, "/TW" becomes code "/T" with value "W", "/tth" becomes code
                        // "/T" with value "th", and "/PC:\Logs" becomes code "/P" with value
                        // "C:\Logs".
                        OpCode = (LandaRia.SPIBase.Left(Operand, 2) ?? "").ToUpper();
                        if ((Operand ?? "").Length > 2)
                        {
                            string argVal = LandaRia.SPIBase.Mid(Operand, 3);
                            OpValue = Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref argVal, " ")).Trim(' ');
                        }
                        else
                        {
                            OpValue = "";
                        }
                        // Codes are matched in upper case, so "/t" and "/T" behave the same. The
                        // code alone picks the case, so a value after /G or /D is accepted and not
                        // looked at.
                        switch (OpCode)
                        {
                            // Builds the usage text, using tab characters between each switch and
                            // its description, and shows it in an alert. It then jumps to
                            // HandleExit with returnValue false, so later operands are never
                            // parsed and startup stops.
                            case "/?":
                                msg.Append(string.Format(SPIBaseSource.SPI_Msg(2810), SPIBaseSource.cSPI.SPI_ProgramName));
                                msg.Append("\r\n");
                                msg.Append(SPIBaseSource.SPI_Msg(2831));
                                msg.Append(SPIBaseSource.SPI_Msg(2811));
                                msg.Append(SPIBaseSource.SPI_Msg(2812));
                                msg.Append(SPIBaseSource.SPI_Msg(2813));
                                msg.Append(SPIBaseSource.SPI_Msg(2814));
                                msg.Append("\r\n");
                                msg.Append("\r\n");
                                msg.Append("/?");
                                msg.Append((char)9);
                                msg.Append(SPIBaseSource.SPI_Msg(2815));
                                msg.Append("\r\n");
                                msg.Append((char)9);
                                msg.Append(SPIBaseSource.SPI_Msg(2816));
                                msg.Append("\r\n");
                                msg.Append("/T"); // trace
                                msg.Append((char)9);
                                msg.Append(SPIBaseSource.SPI_Msg(3426));
                                msg.Append("\r\n");
                                msg.Append("/TW");
                                msg.Append((char)9);
                                msg.Append(SPIBaseSource.SPI_Msg(3427));
                                msg.Append("\r\n");
                                msg.Append(SPIBaseSource.SPI_Msg(3428));
                                msg.Append("\r\n");
                                msg.Append((char)9);
                                msg.Append(SPIBaseSource.SPI_Msg(2822));
                                msg.Append("\r\n");
                                msg.Append("\r\n");
                                msg.Append("/G");
                                msg.Append((char)9);
                                msg.Append(SPIBaseSource.SPI_Msg(5543));
                                msg.Append("\r\n");
                                SyncStatusGlobals.g_WPFThemes.DisplayAlert(msg.ToString(),
                                    showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
                                goto HandleExit;

                            // The /T family works as follows. "/TW" turns on wrap tracing. "/TM"
                            // asks for memory statistics. "/TTB" and "/TTH" set the log detail
                            // level directly. A bare "/T" asks for the full trace log. Any other
                            // suffix adds a message to msg, which makes the method fail.
                            case "/T":
                                if ((OpValue ?? "").ToUpper() == "W")
                                {
                                    SyncStatusGlobals.WrapTracingOn = true;
                                }
                                else if ((OpValue ?? "").ToUpper() == "M")
                                {
                                    // This only records the request. Memory statistics start at
                                    // the end, and only if a log has actually become active.
                                    showMemoryStats = true;
                                }
                                else if ((OpValue ?? "").ToUpper() == "TB")
                                {
                                    SPIBaseSource.cSPI.cSPILog.DetailLevel = 1792;
                                }
                                else if ((OpValue ?? "").ToUpper() == "TH")
                                {
                                    SPIBaseSource.cSPI.cSPILog.DetailLevel = 1536;
                                }
                                else if ((OpValue ?? "").Length == 0)
                                {
                                    TraceLogIsOn = true;
                                }
                                else
                                {
                                    msg.Append(string.Format(SPIBaseSource.SPI_Msg(2825), OpCode, OpValue));
                                    msg.Append("\r\n");
                                }
                                break;
                            case "/G":
                                // Deletes the grid settings XML stored in the shared data folder
                                // for this product version. If the file is missing, nothing
                                // happens and no message is added.
                                string gridSettingsFile = SPIBaseSource.cSPI.SharedDataFolderForProductVersion + "MFTEntStatusGrid.xml";
                                if (File.Exists(gridSettingsFile))
                                {
                                    File.Delete(gridSettingsFile);
                                }
                                break;
                            case "/P":
                                // /P may set the trace folder only once. A second non-empty /P
                                // adds a message, which fails startup, and the first folder is
                                // kept. An empty /P value leaves TraceFolder empty, so a later /P
                                // is still accepted.
                                if ((TraceFolder ?? "").Length > 0)
                                {
                                    msg.Append(string.Format(SPIBaseSource.SPI_Msg(2838), OpCode)); // has been used once already
                                    msg.Append("\r\n");
                                }
                                else
                                {
                                    TraceFolder = OpValue;
                                }

                                break;
                            case "/D":
                                SPIBaseSource.cSPI.DebugMode = true;
                                break;
                            default:
                                // Any operand whose code matches none of the cases gets a message
                                // in msg. Because any text in msg makes the method show it and
                                // return false, an unknown operand stops startup.
                                msg.Append(string.Format(SPIBaseSource.SPI_Msg(2841), Operand)); // is not recognized as a command line operand and is ignored
                                msg.Append("\r\n");
                                break;
                        }
                    }
                }

                // All collected messages are shown together in one alert. Returning false makes
                // AppInit log "Command line not valid" and return false as well.
                if (msg.Length > 0)
                {
                    SyncStatusGlobals.g_WPFThemes.DisplayAlert(msg.ToString(),
                        showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
                    returnValue = false;
                    goto HandleExit;
                }

                // OpenSubKey returns null if the key is missing. In that case the values are read
                // as empty and the defaults apply.
                using (RegistryKey subKey = Registry.CurrentUser.OpenSubKey(SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\MFTDesktop"))
                {
                    // Convert.ToString turns a missing value, or a missing key (subKey null), into
                    // an empty string. The log folder is therefore set from the registry first,
                    // and a /P folder applied further down overrides it.
                    string uiTraceFolder = Convert.ToString(subKey?.GetValue("UITraceFolder")) ?? "";
                    SPIBaseSource.cSPI.cSPILog.LogFolder = uiTraceFolder;
                    bool traceUserInterface = false;
                    // bool.TryParse leaves false for a missing value or non-boolean text, and it
                    // accepts "true" in any letter case.
                    bool.TryParse(Convert.ToString(subKey?.GetValue("TraceUserInterface")), out traceUserInterface);
                    if (traceUserInterface == true)
                    {
                        bool traceUserInterfaceWrap = false;
                        bool.TryParse(Convert.ToString(subKey?.GetValue("UITraceWrap")), out traceUserInterfaceWrap);
                        // The registry wrap setting only applies when /T has not already asked for
                        // a full log. For example, UITraceWrap true combined with /T leaves wrap
                        // mode as /T set it, and the full log starts.
                        if (traceUserInterfaceWrap == true && TraceLogIsOn == false)
                        {
                            SyncStatusGlobals.WrapTracingOn = true;
                        }
                        TraceLogIsOn = true;
                    }
                }
                ;
                // A command-line folder wins over the registry folder, and a trailing backslash is
                // added to it.
                if ((TraceFolder ?? "").Length > 0)
                {
                    SPIBaseSource.cSPI.cSPILog.LogFolder = SPIBaseSource.cSPI.SPI_BackslashAtEnd(TraceFolder);
                }
                // The full log takes precedence over wrap mode. If both were requested, only
                // LogStart without a record limit runs. Wrap mode on its own starts the log capped
                // at 1000 records.
                if (TraceLogIsOn == true)
                {
                    SPIBaseSource.cSPI.cSPILog.LogStart();
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("CmdOperands = " + CmdLine2);
                }
                else if (SyncStatusGlobals.WrapTracingOn)
                {
                    SPIBaseSource.cSPI.cSPILog.LogStart(maxRecordCount: 1000);
                }

                // Memory statistics need an active log. For example, "/TM" with no trace requested
                // on the command line or in the registry does nothing here.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive && showMemoryStats)
                {
                    SPIBaseSource.cSPI.cSPILog.MemoryStatsStart();
                }

                returnValue = true;
            }
            catch (Exception er)
            {
                SPIBaseSource.SPI_AssertErrAttach(er);
                SyncStatusGlobals.g_WPFThemes.DebugNotify(er);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

            HandleExit:
            return returnValue;
        }
    }
}
