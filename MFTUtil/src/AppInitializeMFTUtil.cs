/*
 * Initializes the utility at startup. AppInit creates the shared crypto object in Globals, then
 * parses the process command line, and returns true only when parsing produced no messages.
 * ProcessCommandLine walks the blank-separated operands, splits each into a two-character keyword
 * and a value, and records trace and culture settings as it goes. After the loop it sets the log
 * folder and starts a wrap trace or a plain trace. Help text, warnings and errors are gathered in
 * one buffer and shown together, and their presence alone makes initialization fail.
 */
using SPICryptoLib;
using LandaRia;
using SPIWPFLib;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace MFTUtil
{
    public class AppInitializeMFTUtil
    {
        private const string ModuleName = "AppInitializeMFTUtil";

        private bool m_TraceAgent = true;
        private bool m_paramTraceWrap;
        private string m_paramSQLDB = "";
        private string m_paramSQLServer = "";


        public bool AppInit()
        {
            var OK = false;
            // Ser stays zero until SPIEnter returns, so if the enter call itself throws, the
            // finally block passes 0 to SPIExit.
            var Ser = 0;
            OK = false;
            try
            {
                Ser = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".AppInit");

                // The crypto object is assigned before the command line is read, and it stays
                // assigned whether parsing succeeds or not.
                Globals.g_cCrypto = new SPICrypto(SPIBaseSource.cSPI);

                // The result depends on ProcessCommandLine alone; an exception here is attached to
                // the SPI error object and AppInit returns false.
                if (ProcessCommandLine())
                    OK = true;
            }
            catch (Exception err)
            {
                SPIBaseSource.SPI_AssertErrAttach(err);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Ser);
            }

            return OK;
        }


        /// <summary>
        /// Process command line operands and set flags, or call routines as appropriate.
        /// </summary>
        private bool ProcessCommandLine()
        {
            bool bResult = false;
            string Cmd = null;
            string e = null;
            string OperandKeyword = null;
            string OperandVal = null;
            bool TraceFlag = false;
            string paramTraceDir = "";
            // Collects help text, warnings and errors from every operand; if the buffer is not
            // empty at the end, the method returns false.
            StringBuilder Msg = new StringBuilder(512);
            int s = 0;
            bResult = false;
            try
            {
                s = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessCommandLine");

                Cmd = Environment.CommandLine;
                // The first token of Environment.CommandLine is the program path, so it is parsed
                // off and discarded; Cmd keeps only the operands, and that is what gets logged.
                e = System.Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref Cmd, " ")).Trim(' ');
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("CmdOperands: " + Cmd, true, true);

                // Each pass removes one blank-delimited token from Cmd by reference, so the loop
                // ends when the line is used up; empty tokens from repeated spaces are skipped.
                while (Cmd != "")
                {
                    e = System.Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref Cmd, " ")).Trim(' ');
                    if (e != "")
                    {
                        // Only the first two characters form the keyword, uppercased, so /t and /T
                        // match. For /TW the keyword is /T and the value is W; for /Pc:\Logs the
                        // keyword is /P and the value is c:\Logs.
                        OperandKeyword = SPIBase.Left(e, 2).ToUpper();
                        if (e.Length > 2)
                        {
                            string tempMid = SPIBase.Mid(e, 3);
                            // Everything after the two keyword characters goes through the same
                            // delimited-string parser, and the first token it yields becomes the
                            // value.
                            OperandVal = System.Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref tempMid, " ")).Trim(' ');
                        }
                        else
                            OperandVal = "";
                        switch (OperandKeyword)
                        {
                            // Help only appends text to the buffer, and parsing continues with the
                            // remaining operands. The non-empty buffer is shown at the end and
                            // makes the method return false.
                            case "/?":
                                {
                                    Msg.Append(SPIBaseSource.cSPI.SPI_ProgramName + " operands");
                                    Msg.Append("\r\n");
                                    Msg.Append("Operands are identified by case insensitive keywords, separated by blanks. ");
                                    Msg.Append("Values for a keyword must follow immediately with no space. ");
                                    Msg.Append("If a value associated with a keyword contains a blank, enclose the value in double quote marks. ");
                                    Msg.Append("Nested double quote marks must be doubled. ");
                                    Msg.Append("Operands may appear in any sequence. ");
                                    Msg.Append("\r\n");
                                    Msg.Append("\r\n");

                                    Msg.Append("/?");
                                    Msg.Append("\t");
                                    Msg.Append("Display the operands allowed by this program. ");
                                    Msg.Append("\r\n");
                                    Msg.Append("\t");
                                    Msg.Append("If specified, all other operands are ignored. ");
                                    Msg.Append("\r\n");

                                    Msg.Append("/T");
                                    Msg.Append("\t");
                                    Msg.Append("Start a trace of the user interface. ");
                                    Msg.Append("\r\n");

                                    Msg.Append("/TA");
                                    Msg.Append("\t");
                                    Msg.Append("Trace Communications Service I/O");
                                    Msg.Append("This also sets the /T option. ");
                                    Msg.Append("\r\n");

                                    Msg.Append("/TM");
                                    Msg.Append("\t");
                                    Msg.Append("Trace memory usage, if any trace is active. ");
                                    Msg.Append("\r\n");

                                    Msg.Append("/TW");
                                    Msg.Append("\t");
                                    Msg.Append("Start a wrap trace of the user interface. ");
                                    Msg.Append("\r\n");

                                    Msg.Append("/P\"Path of trace folder\" to receive any traces generated by the user interface. ");
                                    Msg.Append("This defaults to the application folder. ");
                                    Msg.Append("The presence of this operand does not start a trace. ");
                                    Msg.Append("\r\n");
                                    Msg.Append("\r\n");

                                    break;
                                }
                            // /Z takes a culture name such as /Zfr-FR and sets the UI culture of
                            // the current thread. An unknown name adds a message instead, which
                            // makes initialization fail.
                            case "/Z":
                                {
                                    try
                                    {
                                        CultureInfo ci = new CultureInfo(OperandVal);
                                        Thread.CurrentThread.CurrentUICulture = ci;
                                    }
                                    catch (Exception err)
                                    {
                                        Msg.Append($"Unable to set culture to {OperandVal}. ");
                                        Msg.Append(SPIException.SPI_ExceptionMessage(err));
                                    }
                                    break;
                                }
                            case "/T":
                                {
                                    // The value is compared case-insensitively, so /Tw and /TW
                                    // both select a wrap trace; a longer value such as /TAB
                                    // reaches the final else and is reported.
                                    if (OperandVal.ToUpper() == "W")
                                    {
                                        m_paramTraceWrap = true;
                                    }
                                    else if (OperandVal.ToUpper() == "A")
                                    {
                                        // /TA turns on the plain trace as well as the agent flag.
                                        m_TraceAgent = true;
                                        TraceFlag = true;
                                    }
                                    else if (OperandVal.ToUpper() == "M")
                                        SPIBaseSource.cSPI.cSPILog.MemoryStatsStart();
                                    else if (OperandVal.Length == 0)
                                        TraceFlag = true;
                                    else
                                    {
                                        Msg.Append($"{OperandKeyword} keyword does not recognize value specified: {OperandVal}");
                                        Msg.Append("\r\n");
                                    }
                                    break;
                                }
                            case "/P":
                                {
                                    // A second /P is reported only when the first one gave a
                                    // non-empty path; /P with no value leaves the folder empty, so
                                    // a later /P is still accepted.
                                    if (paramTraceDir.Length > 0)
                                    {
                                        Msg.Append($"Duplicate operand specification: {OperandKeyword}");
                                        Msg.Append("\r\n");
                                    }
                                    else
                                        paramTraceDir = OperandVal;
                                    break;
                                }
                            // Any other keyword, including a single-letter operand such as /X, is
                            // reported with the full operand text.
                            default:
                                {
                                    Msg.Append($"Keyword was not recognized: {e}");
                                    Msg.Append("\r\n");
                                    break;
                                }
                        }
                    }
                }

                // The log folder is assigned even when no /P appeared, in which case it is set to
                // the empty string.
                SPIBaseSource.cSPI.cSPILog.LogFolder = paramTraceDir;
                // Wrap takes precedence, so /TW and /T together start only the wrap form; the wrap
                // form passes 1000 where a plain trace passes 0.
                if (m_paramTraceWrap)
                    SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 1000);
                else if (TraceFlag)
                    SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 0);


                // Messages are shown through the theme's debug notifier with no exception and no
                // owner control; any message, even help output, leaves bResult false.
                if (Msg.Length > 0)
                    Globals.g_WPFThemes.DebugNotify((Exception)null, (ContentControl)null, Msg.ToString());
                else
                    bResult = true;
            }
            catch (Exception err)
            {
                // An exception during parsing is attached to the SPI error object and shown to the
                // user, and the method returns false.
                SPIBaseSource.SPI_AssertErrAttach(err);
                Globals.g_WPFThemes.DebugNotify(err);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(s);
            }
            return bResult;
        }

    }
}
