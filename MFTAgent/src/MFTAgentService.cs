/*
 * Hosts the agent as a .NET service process. The constructor builds the shared SPIBaseSource.cSPI
 * object, starts its log with a large buffer, creates the cSPIW wrapper and hooks unobserved task
 * exceptions, so every later method depends on that work having succeeded. OnStart parses the
 * start arguments into trace fields, which decide whether and how logging restarts, and then runs
 * StartupThread on a long-running task. OnStop and OnShutdown both raise the terminate flag,
 * dispose and null the cleanup fields, log the live threads, and finally dispose and null cSPI;
 * both do nothing when the common base is not initialized. m_AlreadyStopping is shared by OnStop
 * and ProcessDBSevereError, so once a stop begins the external program is not started.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;

using LandaRia;
using SPIStdLib = global::LandaRia.SPIBase;
using SPIStdWLib = global::SPIStdBaseWLib.SPIBaseW;

using SPIConfigLib = global::SPIComConfigLib.ServiceConfig;

using SPIIOHelper    = global::VelvaTec.IOHelper;
using SPIStatusSvc   = global::SPIStatusLib.SPIStatus;
using SPIFileIOLib   = global::GalveZo.FileIOService;
using SPIJrnlLib     = global::SPIFileJrnlLib.SPIFileJrnl;
using SPIHubHelperLib= global::MFTHubLib.MFTHub;

using SPIServiceSetLib = global::SPIComServiceSetLib.ComServiceSet;
using SPIRequestLib    = global::JalmeDor.RequestTrace;

using SPIServiceItemLib= global::SPIComServiceSetLib.ComServiceItem;

using SPIBusLib = global::MELRADEXServiceBusLib.ServiceBus;
using static JalmeDor.RequestTrace;
using SPIHubDBHelperLib= global::MFTDbHubLib.MFTDbHub;
using SPIHubRequest    = global::JalmeDor.MFTTraceRequest;

using static LandaRia.SPIBase;
using static LandaRia.SPIException;

using static SPIStdEnumLib.MFTEnums;

using static SPIStdEnumLib.SPIEnums;

namespace MFTAgent
{
    public partial class MFTAgentService : ServiceBase
    {
        //VARIABLES
        private const string ModuleName = "MFTAgentService";

        private SPIConfigLib m_Config;

        /// <summary>
        /// Disposed and then set to null by both ProcessOnStop and ProcessOnShutdown, so when both
        /// run, the second pass finds null and skips them.
        /// </summary>
        SPIJrnlLib  m_FileJrnl = null;          //FOR CLEANUP
        SPIFileIOLib m_FileIOService = null;      //FOR CLEANUP
        SPIStatusSvc m_StatusService = null;      //FOR CLEANUP
        SPIHubHelperLib m_HubService = null;      //FOR CLEANUP

        SPIServiceSetLib m_ServiceSet = null;     //FOR CLEANUP
        SPIBusLib m_ServiceBus = null;            //FOR CLEANUP

        /// <summary>
        /// Built in the constructor right after cSPI and used to write Windows event log entries;
        /// it stays null if the constructor fails before that point.
        /// </summary>
        SPIStdWLib cSPIW = null;

        /// <summary>
        /// Set only from /T sub-operands. After parsing, any TraceStart value starts the log with a
        /// zero buffer; otherwise any TraceStartWrap value starts it with a buffer of 1000.
        /// </summary>
        SPIRequestLib.RequestTypes  m_TraceIOServices;          //TRACE MESSAGES
        SPIRequestLib.RequestTypes  m_TraceJrnlServices;        //TRACE MESSAGES
        SPIRequestLib.RequestTypes  m_TraceStatusServices;      //TRACE MESSAGES

        /// <summary>
        /// Flags are OR'ed in and never cleared, so several /T operands add up. For example, /TD
        /// /TS sets both LogDBCmds and LogS3Ops.
        /// </summary>
        LogDetailLevels  m_TraceRequestFlags;       //TRACE MESSAGES

        SPIHubRequest.RequestTypes  m_TraceHubServices;           //TRACE MESSAGES
        /// <summary>
        /// Set to true only when ProcessCommandLine starts the log because of a trace request.
        /// </summary>
        bool m_KeepTraceStart = false;

        /// <summary>
        /// Set by OnStop and by the first ProcessDBSevereError call, and never cleared, so the
        /// external program starts at most once and never after a stop has begun.
        /// </summary>
        bool m_AlreadyStopping = false;     //FOR HANDLING OnStop()

        //PROCESSING
        protected override void OnStart(string[] args)
        {
            // OnStart only delegates; failures are handled inside ProcessOnStart.
            ProcessOnStart(args);
        }
        private void ProcessOnStart(string[] args)
        {
            // Starts at zero so the SPIExit call in finally still gets a value when SPIEnter never
            // ran.
            int Lvl = 0;
            try
            {
                //INITIALIZE
                SPIBaseSource.cSPI.LogTaskId = ModuleName;
                // Asks the service control manager for 8 more seconds, so a slow start is not
                // treated as hung.
                RequestAdditionalTime(8000);

                //SET MAIN THREAD NAME
                if ((Thread.CurrentThread.Name ?? "").Length == 0) Thread.CurrentThread.Name = "Service Thread";

                //PROCESS
                Lvl = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessOnStart", SPIBase.EnterExitTraceLevels.Low);   //SPIEnter/Exit

                //PROCESS COMMAND LINE
                var CommandLine = string.Join(" ", args);
                // The return value is not checked. Operand errors are written to the event log
                // inside the call, and startup goes on with whatever settings were parsed.
                ProcessCommandLine(CommandLine);   //PARSE AND SAVE (TO VARIABLES)

                //REPORT SERVICE EVENTS TO THE EVENT LOG
                AutoLog = true;

                //START THREAD
                SPIBaseSource.cSPI.StartNewTask(() =>
                {
                    //RUN TO INITIALIZE
                    StartupThread();

                }, TaskCreationOptions.LongRunning);

            }
            catch (Exception Excep)
            {
                // Any failure while setting up or launching the startup task is recorded and then
                // stops the service.
                SPIBaseSource.SPI_AssertErrAttach(Excep);         //SAVE EXCEPTION

                //STOP
                Stop();
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Lvl);                               //SPIEnter/Exit
            }
        }
        /// <summary>
        /// Starts SelbeVex.exe from the application folder with /N naming the service and /W300. It
        /// adds /D in debug mode, and /T /P with the log folder when the log is active and open so
        /// both programs share one log. Example: debug off and log folder F gives the arguments
        /// /N"SPIMFTService" /W300 /T /P"F" followed by a trailing space.
        /// </summary>
        private void ProcessDBSevereError(string ErrorMessage)
        {
            int Lvl = 0;
            // Saved because this method overwrites LogTaskId with ModuleName, and the caller's
            // value is restored in finally.
            string SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;
            try
            {
                //INITIALIZE
                SPIBaseSource.cSPI.LogTaskId = ModuleName;

                //PROCESS
                Lvl = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessDBSevereError", SPIBase.EnterExitTraceLevels.Low);   //SPIEnter/Exit

                //HANDLE SITUATION WHERE WE HAVE ALREADY ASKED TO STOP DUE TO OUR THREAD ERROR
                if (m_AlreadyStopping == true)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("SelbeVex has already been started. ", true, true);
                    // Returning from inside the try still runs finally, so SPIExit and the
                    // LogTaskId restore happen.
                    return;
                }

                // Set before the process is built, so any later call returns early even if this
                // launch fails.
                m_AlreadyStopping = true;  //INIT

                //BUILD COMMAND FOR SelbeVex
                string TargetProgram = null;
                string CmdParams = "";

                //SPECIFY THE PROGRAM
                if (SPIBaseSource.cSPI.DebugMode)
                {
                    SPIBaseSource.cSPI.DebugMode = false;   //TURN OFF
                    TargetProgram = SPIBaseSource.AppPath + "SelbeVex.exe";
                    // Passes debug mode on to the launched program; the program path is the same
                    // in both branches.
                    CmdParams += "/D ";
                    SPIBaseSource.cSPI.DebugMode = true;    //TURN BACK ON
                } else
                    TargetProgram = SPIBaseSource.AppPath + "SelbeVex.exe";

                //SPECIFY REQUIRED PARAMETERS
                CmdParams += @"/N""SPIMFTService"" ";

                //SPECIFY WAIT PARAMETER
                CmdParams += "/W300 ";

                //SPECIFY OPTIONAL DEBUG LOGGING FEATURE
                //NOTE: PASSING THE TRACE PARM /T AND FOLDER PARAMETER /P - TO SHARE SAME CMD LOG
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive && SPIBaseSource.cSPI.cSPILog.LogIsOpen())
                    CmdParams += @"/T /P""" + SPIBaseSource.cSPI.cSPILog.LogFolder + @""" ";

                //KICKOFF SelbeVex
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = TargetProgram;
                    p.StartInfo.Arguments = CmdParams;
                    // The program is started directly rather than through the shell.
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                    //LOG COMMAND TO START SelbeVex
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Start Process: " + p.StartInfo.FileName + " " + p.StartInfo.Arguments, true, true);

                    // The using block disposes only this Process object; the started program keeps
                    // running, and this method does not wait for it.
                    p.Start();
                }
            }
            catch (Exception Excep)
            {
                // Failures here, such as the executable being missing, are recorded and not
                // rethrown.
                SPIBaseSource.SPI_AssertErrAttach(Excep);   //SAVE EXCEPTION
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Lvl);                               //SPIEnter/Exit

                // Restored last, after SPIExit has logged under ModuleName.
                SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
            }
        }
        protected override void OnStop()
        {
            // Skips all cleanup when the common base was never set up, because ProcessOnStop
            // dereferences SPIBaseSource.cSPI without checks.
            if (SPIBaseSource.IsSPICommonInitialized == false) return;

            // Set before cleanup so a ProcessDBSevereError call during the stop does not launch
            // the external program.
            m_AlreadyStopping = true;

            ProcessOnStop();
        }
        private void ProcessOnStop()
        {
            int Lvl = 0;
            try
            {
                //INITIALIZE
                SPIBaseSource.cSPI.LogTaskId = ModuleName;

                //PROCESS
                Lvl = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessOnStop", SPIBase.EnterExitTraceLevels.Low);   //SPIEnter/Exit

                // Raised before any component is disposed.
                SPIBaseSource.cSPI.SPI_TerminateProgram = true;

                // Asks for 30 more seconds, because the disposals below can take time.
                RequestAdditionalTime(30000);

                // Set before cleanup, so an exception during disposal does not change the reported
                // exit code.
                ExitCode = 0;  //SET SUCCESS

                //DESCOPE
                if (m_HubService != null) { m_HubService.Dispose(); m_HubService = null; }
                // Disposal order here is hub, journal, file I/O, status, bus, then service set. If
                // one Dispose throws, the rest are skipped and the exception is only recorded.
                if (m_FileJrnl != null) { m_FileJrnl.Dispose(); m_FileJrnl = null; }
                if (m_FileIOService != null) { m_FileIOService.Dispose(); m_FileIOService = null; }
                if (m_StatusService != null) { m_StatusService.Dispose(); m_StatusService = null; }
                if (m_ServiceBus != null) { m_ServiceBus.Dispose(); m_ServiceBus = null; }

                if (m_ServiceSet != null) { m_ServiceSet.Dispose(); m_ServiceSet = null; }
            }
            catch (Exception Excep)
            {
                // Reset in case a failing Dispose left another task id set.
                SPIBaseSource.cSPI.LogTaskId = ModuleName;

                SPIBaseSource.SPI_AssertErrAttach(Excep);     //SAVE EXCEPTION
            }
            finally
            {
                SPIBaseSource.cSPI.LogTaskId = ModuleName;

                // Runs while cSPI still exists, because it logs through cSPI.
                TraceThreads();      //DIAGNOSTICS

                SPIBaseSource.cSPI.SPIExit(Lvl);                               //SPIEnter/Exit

                //DESCOPE MAIN CLASS
                SPIBaseSource.cSPI.Dispose();
                // Done last, so every earlier step in finally can still use cSPI.
                SPIBaseSource.cSPI = null;
            }
        }
        /// <summary>
        /// Splits the arguments into space-delimited tokens. Each token's first two characters,
        /// upper-cased, pick the operand, and the characters after them form the sub-operand. For
        /// example, /TJSW sets journal tracing to TraceStartWrap. The method returns true only when
        /// no operand error was collected and no exception was thrown. Errors are gathered while
        /// parsing and written to the event log after the log has been started.
        /// </summary>
        private bool ProcessCommandLine(string CmdOperands)
        {
            // Stays false unless the end of the try is reached with no collected errors.
            bool RetCode = false;       //ASSUME ERRORS

            //INITIALIZE
            string TargetVal, TargetOperand, TargetSubOperand;
            // Empty means /P has not been seen yet; a second non-empty /P is reported as an error.
            string LogFolderPath = "";
            // Collects every operand error so that all of them are reported together, and parsing
            // goes on past a bad operand.
            StringBuilder OpErrors = new StringBuilder(512);

            // Keeps the untouched command line for logging, because CmdOperands is consumed while
            // tokens are parsed.
            int Lvl = 0; string CO_Verify = CmdOperands;                 //SPIEnter/Exit

            try
            {
                //PROCESS
                Lvl = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessCommandLine", SPIBase.EnterExitTraceLevels.Low);   //SPIEnter/Exit

                //HANDLE QUOTED PROGRAM NAME
                if ((CmdOperands ?? "").Length > 0 && CmdOperands.StartsWith(@""""))
                {
                    // If there is no closing quote, IndexOf returns -1, Substring(0) keeps the
                    // whole string, and parsing starts at the quote.
                    var Pos = CmdOperands.IndexOf('"', 1);                  //FIND ENDING QUOTE MARK
                    CmdOperands = CmdOperands.Substring(Pos+1);             //GET REST OF COMMAND LINE
                }

                //PARSE AND PROCESS COMMAND LINE
                while ((CmdOperands ?? "").Length > 0) //WHILE THERE ARE CMD LINE OPERANDS TO PARSE...
                {
                    //PULL DELIMITED STRING
                    TargetVal = System.Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref CmdOperands, " ")).Trim(' ');

                    //PARSE THE OPERANDS
                    if (TargetVal.Length != 0)
                    {
                        //GET OPERAND'S TARGET VALUE...E.G. '/E' PORTION
                        TargetOperand = Left(TargetVal, 2).ToUpper();

                        //GET OPERAND'S TARGET SUB VALUE...E.G. '/EL' PORTION
                        if (TargetVal.Length > 2)
                        {
                            // The sub-operand keeps its case here; /T upper-cases it when
                            // matching, while /P and /Z use it as given.
                            var TargetSubOperandTemp = LandaRia.SPIBase.Mid(TargetVal, 3);
                            TargetSubOperand = System.Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref TargetSubOperandTemp, " ")).Trim(' ');
                        }
                        else
                            TargetSubOperand = "";

                        //PROCESS GIVEN OPERANDS
                        switch (TargetOperand)
                        {
                            // Trace sub-operands: each service can be set to TraceStart or to the
                            // wrapped TraceStartWrap, and the other sub-operands add detail flags.
                            // A later operand for the same service overwrites an earlier one.
                            case "/T":
                                switch (TargetSubOperand.ToUpper())
                                {
                                    //HANDLE JOURNAL SERVICES
                                    case "JS":
                                        m_TraceJrnlServices = RequestTypes.TraceStart;
                                        break;
                                    case "JSW":
                                        m_TraceJrnlServices = RequestTypes.TraceStartWrap;
                                        break;
                                    // Adds only a flag and does not change m_TraceJrnlServices, so
                                    // it does not by itself start the log.
                                    case "JJ":
                                        //FORCE JSON DETAIL LOG ENTRY EVEN IF NOT STANDALONE
                                        m_TraceRequestFlags |= LogDetailLevels.LogTraceJsonAll;
                                        break;

                                    //HANDLE IO SERVICES
                                    case "IS":
                                        m_TraceIOServices = RequestTypes.TraceStart;
                                        break;
                                    case "ISW":
                                        m_TraceIOServices = RequestTypes.TraceStartWrap;
                                        break;
                                    case "IJ":
                                        //FORCE JSON DETAIL LOG ENTRY EVEN IF NOT STANDALONE
                                        m_TraceRequestFlags |= LogDetailLevels.LogTraceJsonIO;
                                        break;

                                    //HANDLE STATUS SERVICES
                                    case "SS":
                                        m_TraceStatusServices = RequestTypes.TraceStart;
                                        break;
                                    case "SSW":
                                        m_TraceStatusServices = RequestTypes.TraceStartWrap;
                                        break;

                                    //HANDLE HUB SERVICES
                                    case "H":
                                        m_TraceHubServices = SPIHubRequest.RequestTypes.TraceStart;
                                        break;
                                    case "HW":
                                        m_TraceHubServices = SPIHubRequest.RequestTypes.TraceStartWrap;
                                        break;

                                    //HANDLE ALL SERVICES
                                    case "A":
                                    // An empty sub-operand, that is a bare /T, behaves the same as
                                    // /TA.
                                    case "":
                                        //trace all without data - also when /T was requested without specifying a filter
                                        m_TraceJrnlServices = RequestTypes.TraceStart;

                                        m_TraceIOServices = RequestTypes.TraceStart;

                                        m_TraceStatusServices = RequestTypes.TraceStart;

                                        m_TraceHubServices = SPIHubRequest.RequestTypes.TraceStart;

                                        m_TraceRequestFlags |= LogDetailLevels.LogTraceJsonAll | LogDetailLevels.LogTraceJsonIO;
                                        break;
                                    // Same as /TA, except that every service uses TraceStartWrap.
                                    case "AW":
                                        //trace all as data
                                        m_TraceJrnlServices = RequestTypes.TraceStartWrap;

                                        m_TraceIOServices = RequestTypes.TraceStartWrap;

                                        m_TraceStatusServices = RequestTypes.TraceStartWrap;

                                        m_TraceHubServices = SPIHubRequest.RequestTypes.TraceStartWrap;

                                        m_TraceRequestFlags |= LogDetailLevels.LogTraceJsonAll | LogDetailLevels.LogTraceJsonIO;
                                        break;

                                    //HANDLE MEMORY TRACE OPERAND
                                    case "M":
                                        // Memory statistics begin right away, during parsing, and
                                        // not after the log decision below.
                                        SPIBaseSource.cSPI.cSPILog.MemoryStatsStart();
                                        m_TraceRequestFlags |= LogDetailLevels.LogMemBeg;
                                        break;

                                    //HANDLE DATABASE COMMAND TRACE
                                    case "D":
                                        m_TraceRequestFlags |= LogDetailLevels.LogDBCmds;
                                        break;

                                    //S3 TRACE
                                    case "S":
                                        m_TraceRequestFlags |= LogDetailLevels.LogS3Ops;
                                        break;

                                    //TRACK SERVER SERVICES
                                    case "TB":
                                        // TB covers journal control, status and hub servers; TH
                                        // leaves out hub; TS is status only.
                                        m_TraceRequestFlags |= LogDetailLevels.LogJrnlCntrlSvr | LogDetailLevels.LogStatusSvr | LogDetailLevels.LogHubSvr;
                                        break;

                                    case "TH":
                                        m_TraceRequestFlags |= LogDetailLevels.LogJrnlCntrlSvr | LogDetailLevels.LogStatusSvr;
                                        break;

                                    case "TS":
                                        m_TraceRequestFlags |= LogDetailLevels.LogStatusSvr;
                                        break;

                                    //HANDLE UNRECOGNIZED TRACE SUB-OPERAND
                                    default:
                                        // Message 2825 is formatted with the operand and the
                                        // unknown sub-operand, for example /T and XYZ.
                                        OpErrors.Append(string.Format(SPIBaseSource.SPI_Msg(2825), TargetOperand, TargetSubOperand) + System.Environment.NewLine);
                                        break;
                                }
                                break;

                            //HANDLE LOGFILE LOCATION RELATED PARAMETER
                            case "/P":
                                // A /P with an empty folder leaves the path empty, so a later /P
                                // is still accepted.
                                if ((LogFolderPath ?? "").Length > 0)
                                {
                                    OpErrors.Append(string.Format(SPIBaseSource.SPI_Msg(2838), TargetOperand));
                                    OpErrors.Append(System.Environment.NewLine);
                                }
                                else
                                    LogFolderPath = TargetSubOperand;  //SAVE FOR LATER
                                break;

                            //HANDLE DEBUG OPERAND
                            case "/D":
                                // Turns on debug mode, which ProcessDBSevereError later passes on
                                // as /D.
                                SPIBaseSource.cSPI.DebugMode = true;
                                break;

                            //HANDLE CULTURE OPERAND
                            case "/Z":
                                // Only five-character names such as en-US are tried. An unknown
                                // five-character name makes CreateSpecificCulture throw; the outer
                                // catch then ends all parsing, the remaining operands are ignored,
                                // and no trace log is started.
                                if (TargetSubOperand.Length == 5)
                                {
                                    var cuinfo = System.Globalization.CultureInfo.CreateSpecificCulture(TargetSubOperand);
                                    // Sets the process-wide defaults, not only this thread's
                                    // culture.
                                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cuinfo;
                                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = cuinfo;
                                }
                                else
                                {
                                    OpErrors.AppendFormat("Invalid /Z operand: {0}", TargetSubOperand);
                                    OpErrors.Append(System.Environment.NewLine);
                                }
                                break;


                            //HANDLE UNRECOGNIZED OPERAND
                            default:
                                {
                                    // Message 2841 is formatted with the whole token, not just its
                                    // first two characters.
                                    OpErrors.Append(string.Format(SPIBaseSource.SPI_Msg(2841), TargetVal));
                                    OpErrors.Append(System.Environment.NewLine);
                                }
                                break;
                        }
                    }
                } //while(CmdOperands.Length > 0)

                //HANDLE LOG - CHECK SPECIFIED FOLDER FOR TRACE
                if ((LogFolderPath ?? "").Length > 0)
                    SPIBaseSource.cSPI.cSPILog.LogFolder = LogFolderPath;

                //CONDITIONALLY - START LOGGING
                if (m_TraceIOServices == RequestTypes.TraceStart || m_TraceJrnlServices == RequestTypes.TraceStart || m_TraceStatusServices == RequestTypes.TraceStart || m_TraceHubServices == SPIHubRequest.RequestTypes.TraceStart)
                {
                    // TraceStart has priority: if any service asked for it, a zero buffer is used
                    // even when others asked for the wrapped form.
                    SPIBaseSource.cSPI.cSPILog.LogStart(createFile: true, AppendToFile: true, 0);
                    m_KeepTraceStart = true;
                }
                else if (m_TraceIOServices == RequestTypes.TraceStartWrap || m_TraceJrnlServices == RequestTypes.TraceStartWrap || m_TraceStatusServices == RequestTypes.TraceStartWrap || m_TraceHubServices == SPIHubRequest.RequestTypes.TraceStartWrap)
                {
                    // Reached only when no service asked for TraceStart but at least one asked for
                    // TraceStartWrap.
                    SPIBaseSource.cSPI.cSPILog.LogStart(createFile: true, AppendToFile: true, 1000);   //HUGE BUFFER
                    m_KeepTraceStart = true;
                }

                //LOG COMMAND LINE
                SPIBaseSource.cSPI.cSPILog.InsertMsg("Command Line: " + CO_Verify, true, true);

                //ENTER RUNTIME ERRORS AFTER STARTING LOG
                if (OpErrors.Length > 0)
                {
                    //LOG ERROR AND EXIT
                    cSPIW.SPI_LogEvent(OpErrors.ToString(), System.Diagnostics.EventLogEntryType.Error);
                }
                else
                    RetCode = true;     //INDICATE SUCCESS
            }
            catch (Exception Excep)
            {
                // An exception ends parsing, is recorded, and its text goes to the event log;
                // RetCode stays false.
                SPIBaseSource.SPI_AssertErrAttach(Excep);     //SAVE EXCEPTION

                //LOG ERROR AND EXIT
                cSPIW.SPI_LogEvent(SPIBaseSource.cSPI.SPIErr_LastException.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }

            // Placed after the try/catch rather than in a finally, so it runs only if the catch
            // itself does not throw.
            SPIBaseSource.cSPI.SPIExit(Lvl);                               //SPIEnter/Exit

            //EXIT
            return RetCode;
        }

        /// <summary>
        /// Called only because the constructor sets CanShutdown.
        /// </summary>
        protected override void OnShutdown()
        {
            // The base call runs first, before the check for an initialized common base.
            base.OnShutdown();

            if (SPIBaseSource.IsSPICommonInitialized == false) return;

            ProcessOnShutdown();
        }
        private void ProcessOnShutdown()
        {
            int Lvl = 0;
            try
            {
                //INITIALIZE
                SPIBaseSource.cSPI.LogTaskId = ModuleName;

                //PROCESS
                Lvl = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessOnShutdown", SPIBase.EnterExitTraceLevels.Low);   //SPIEnter/Exit

                // Raised before any component is disposed, as in ProcessOnStop.
                SPIBaseSource.cSPI.SPI_TerminateProgram = true;

                //DESCOPE
                if (m_HubService != null) { m_HubService.Dispose(); m_HubService = null; }
                // Unlike ProcessOnStop, file I/O is disposed here before the journal.
                if (m_FileIOService != null) { m_FileIOService.Dispose(); m_FileIOService = null; }
                if (m_FileJrnl != null) { m_FileJrnl.Dispose(); m_FileJrnl = null; }
                if (m_StatusService != null) { m_StatusService.Dispose(); m_StatusService = null; }
                if (m_ServiceBus != null) { m_ServiceBus.Dispose(); m_ServiceBus = null; }

                if (m_ServiceSet != null) { m_ServiceSet.Dispose(); m_ServiceSet = null; }
            }
            catch (Exception Excep)
            {
                SPIBaseSource.SPI_AssertErrAttach(Excep);     //SAVE EXCEPTION
            }
            finally
            {
                // Logs the threads while cSPI still exists, before SPIExit and disposal.
                TraceThreads();      //DIAGNOSTICS

                SPIBaseSource.cSPI.SPIExit(Lvl);                               //SPIEnter/Exit

                //DESCOPE MAIN CLASS
                SPIBaseSource.cSPI.Dispose();
                // Nulled last, after every use of cSPI in this finally.
                SPIBaseSource.cSPI = null;
            }

        }

        /// <summary>
        /// Writes one log entry listing each OS thread of the process with its id, state, wait
        /// reason and ToString text. It runs only when the base is initialized and the log is
        /// active, and any error is ignored so stop and shutdown go on.
        /// </summary>
        private void TraceThreads()
        {
            // DIAGNOSTICS: get currently running threads
            if (SPIBaseSource.IsSPICommonInitialized && SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                try
                {
                    var ActiveThreads = new StringBuilder(4096);
                    ActiveThreads.Append("Active Threads: ");
                    foreach (ProcessThread pt in Process.GetCurrentProcess().Threads)
                    {
                        ActiveThreads.Append(System.Environment.NewLine);
                        // The n0 format adds group separators, for example 12345 becomes 12,345
                        // under en-US.
                        ActiveThreads.AppendFormat("Id={0:n0}", pt.Id);
                        ActiveThreads.AppendFormat(", ThreadState={0}", pt.ThreadState);
                        ActiveThreads.AppendFormat(", WaitReason={0}", pt.WaitReason);
                        ActiveThreads.AppendFormat(", ToString={0}", pt.ToString());
                    }

                    SPIBaseSource.cSPI.cSPILog.InsertMsg(ActiveThreads.ToString(), true, true);
                }
                catch (Exception)
                {
                    //IGNORE ERRORS TRACING THREADS
                }
            }
        }

    /// <summary>
    /// Runs before OnStart. The order matters: ServiceName is set in InitializeComponent, the
    /// static AsyncLocal switch is set before cSPI exists, cSPI is created, logging starts, and
    /// only then are cSPIW and the IOHelper links built on top of cSPI.
    /// </summary>
    public MFTAgentService()
    {
        InitializeComponent();

        //INITIALIZE
        int Lvl = 0;
        try
        {
            // Static switch, set before the base object below is constructed.
            SPIStdLib.s_UseAsyncLocal = true; //Use AsyncLocal

            string ProgramName = "SureSync MFT";
            ProductIds ProductId = ProductIds.SureMFT | ProductIds.SureSync;
            // The assembly file version is passed in the build-date argument position.
            string FinalizeBuildDate = SPIBaseSource.SPI_AssemblyFileVersion();

            SPIBaseSource.cSPI = new SPIStdLib(ProgramName, ProductId, SPIBaseSource.SPI_ProductVersion(),
                                  FinalizeBuildDate, false, SPIProgramIds.MFTAgent);            //SPIBASE

            SPIBaseSource.cSPI.LogTaskId = ModuleName;

            //TURN ON TRACE
            SPIBaseSource.cSPI.cSPILog.StartFileNameWithDate = false;
            SPIBaseSource.cSPI.cSPILog.LogFileNamePrefix = ModuleName;
            // Starts logging with the large buffer even without /T, so the constructor and OnStart
            // are traced; ProcessCommandLine may start it again with other settings.
            SPIBaseSource.cSPI.cSPILog.LogStart(createFile: true, AppendToFile: true, 1000);  //HUGE BUFFER

            // Entered only after logging starts, so this SPIEnter is itself traced.
            Lvl = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".New", SPIBase.EnterExitTraceLevels.Low);   //SPIEnter/Exit
            // Must follow the creation of cSPI, because it wraps that object; IOHelper then
            // receives both objects.
            cSPIW = new SPIStdWLib(SPIBaseSource.cSPI);

            //CROSS-SET INTERNAL REFERENCES
            SPIIOHelper.SetSPIBase(SPIBaseSource.cSPI, cSPIW);

            // Without this flag, OnShutdown would not be called at system shutdown.
            CanShutdown = true;     //RECEIVE SHUTDOWN NOTIFICATION

            //HANDLE UNOBSERVED TASK EXCEPTIONS
            TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(HandleUnobserveredTaskExceptions);
        }
        catch (Exception Excep)
        {
            // A constructor failure is only recorded; the service object is still handed to
            // ServiceBase.Run.
            SPIBaseSource.SPI_AssertErrAttach(Excep);     //SAVE EXCEPTION
        }
        finally
        {
            SPIBaseSource.cSPI.SPIExit(Lvl);                               //SPIEnter/Exit
        }
    }
        /// <summary>
        /// Logs task exceptions that nothing observed as event log warnings and dumps the wrapped
        /// traces for all tasks. Any error inside is ignored so the handler itself never throws.
        /// </summary>
        private void HandleUnobserveredTaskExceptions(object sender, UnobservedTaskExceptionEventArgs args)
        {
            try
            {
                // Marked observed first, so the exception counts as handled even if the logging
                // below fails.
                args.SetObserved();
                if (SPIBaseSource.IsSPICommonInitialized == true)
                {
                    // The null-conditional call covers the case where the constructor failed
                    // before cSPIW was created.
                    cSPIW?.SPI_LogEvent("UnobservedTaskException" + SPIException.SPI_ExceptionMessage(args.Exception), EventLogEntryType.Warning);

                    SPIBaseSource.cSPI.DumpWrapTracesForAllTasks();
                }
            }
            catch (Exception)
            {
                //IGNORE ERRORS
            }
        }

        /// <summary>
        /// Finds or creates the service item for the named hub with the local-hub flag, then
        /// connects status, journal and file I/O services in that order. A failed connection is
        /// only logged when logging is active, and the next one is still tried. If m_ServiceSet is
        /// null, the exception is recorded and nothing connects.
        /// </summary>
        private void ConnectToEndpointHub(string HubServerName)
        {
            int Lvl = 0;
            try
            {
                Lvl = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ConnectToEndpointHub", SPIBase.EnterExitTraceLevels.Low);                //SPIEnter/Exit

                //GET ACCESS TO THE LOCAL ENDPOINT HUB
                SPIServiceItemLib cServiceItem = m_ServiceSet.FindOrCreateServiceItem(HubServerName, "", AgentConfig_Flags.AC_Flag_LocalHub);
                SPIException excep = null;

                //NOTE: Attempt to connect all because junction/file may be handled by EP Hub
                cServiceItem.AttemptDirectConnect = true;

                //HANDLE CONNECTING TO STATUS SERVICE
                cServiceItem.StatusConnectToService(ref excep);
                // A connection error is reported through excep rather than thrown, and it is
                // logged only when the log is active.
                if (excep != null && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Error Connecting StatusService: {0}", excep), true, true);

                //HANDLE CONNECTING TO JOURNAL SERVICE
                cServiceItem.JrnlConnectToService(ref excep);
                if (excep != null && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Error Connecting JournalService: {0}", excep), true, true);

                //HANDLE CONNECTING TO FILE I/O SERVICE
                cServiceItem.FileIOConnectToService(ref excep);
                if (excep != null && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Error Connecting to FileIOService: {0}", excep), true, true);

            }
            catch (Exception Excep)
            {
                SPIBaseSource.SPI_AssertErrAttach(Excep);     //SAVE EXCEPTION
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Lvl);                               //SPIEnter/Exit
            }

        }
    }
}
