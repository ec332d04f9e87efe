/*
 * Stops a set of Windows services on one machine, copies new or changed files from an update
 * folder into an installed folder, and then brings the services back. Main first has
 * ProcessCommandLine fill the static fields. It then declines to run beside another live copy in
 * the same session, calls ServiceStop, copies, and waits out any /W delay. When ServiceStop
 * actually stopped a service, Main does not start the services itself but relaunches this program
 * with the same arguments; the new copy usually finds the services already Stopped and so calls
 * ServiceStart. Each method pairs SPIEnter with an SPIExit in its finally block.
 */
using LandaRia;
using SPIStdBaseWLib;
using SPIWPFLib;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace SelbeVex
{
   /// <summary>
   /// All state lives in static fields that ProcessCommandLine writes once and that Main,
   /// ServiceStop and ServiceStart then read.
   /// </summary>
   internal static class SelbeVex
   {
      /// <summary>
      /// Used as the log file name prefix and in log messages.
      /// </summary>
      private const string ModuleName = "SelbeVex";
      /// <summary>
      /// Machine whose services are controlled; /C sets it, and it defaults to the local computer
      /// name.
      /// </summary>
      private static string paramComputerName;
      /// <summary>
      /// Root of the update files from /U, with one trailing backslash removed; when it is empty,
      /// no copying happens.
      /// </summary>
      private static string paramUpdatePath;
      /// <summary>
      /// Root of the installed files from /D with a value; it is checked only when /U is also
      /// given.
      /// </summary>
      private static string paramDestPath;
      /// <summary>
      /// Names from /N split on ';'; after a successful ProcessCommandLine it is never null, and
      /// empty entries are skipped by both service loops.
      /// </summary>
      private static string[] ServiceNames;
      /// <summary>
      /// Seconds to sleep after copying, from /W; zero or negative means no delay.
      /// </summary>
      private static int DelaySeconds;
      /// <summary>
      /// Set only by ServiceStop when a service it asked to stop reached Stopped; Main uses it to
      /// choose between relaunching and calling ServiceStart.
      /// </summary>
      private static bool ServicesWereStopped;

      /// <summary>
      /// Runs the whole sequence; an exception anywhere after SPIEnter is recorded and ends in a
      /// ServiceStart attempt, and SPIExit runs on every path.
      /// </summary>
      public static void Main()
      {
         int iMelradexRet = 0;
         int lFileCopyCount = 0;
         const string sOwner = "MELRADEX";
         SPIBase.ProductIds lProductId = SPIBase.ProductIds.SPIBase;
         string sAssemblyFileVersion = SPIBaseSource.SPI_AssemblyFileVersion();

         // Perform Constructor
         SPIBaseSource.cSPI = new(sOwner, lProductId, SPIBaseSource.SPI_ProductVersion(), sAssemblyFileVersion, false, 0);
         // Set here, ahead of the LogStart calls that ProcessCommandLine may make.
         SPIBaseSource.cSPI.cSPILog.LogFileNamePrefix = ModuleName;

         try
         {
            // Perform Enter Procedure
            iMelradexRet = SPIBaseSource.cSPI.SPIEnter("SelbeVex.Main");

            // False for /? help or for any parameter error; returning here runs only the finally
            // block and touches no service.
            if (!ProcessCommandLine())
               return;

            // Is this process already running? 
            {
               Process process = Process.GetCurrentProcess();
               // Each other process with this name is waited on in turn, so several of them can
               // add up to ten seconds each before the check completes.
               foreach (var runningProcess in Process.GetProcessesByName(process.ProcessName))
               {
                  // Only a copy in the same session that does not exit within ten seconds counts as
                  // a duplicate, so instances in other sessions do not block this one, nor does the
                  // parent that relaunched this process and is exiting.
                  if (runningProcess.Id != process.Id && runningProcess.SessionId == process.SessionId && !runningProcess.WaitForExit(10000))
                  {
                     if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"{ModuleName} is already running with ProcessId={runningProcess.Id}", true, true);
                     // Returning before ServiceStop leaves the services exactly as the other copy
                     // has them.
                     return;
                  }
               }
            }

            // On false the run ends without ServiceStart, so any services that did stop stay
            // stopped.
            if (!ServiceStop())
            {
               // Unable to stop the service
               using SPIBaseW oMELRADEXBaseW = new(SPIBaseSource.cSPI);
               _ = oMELRADEXBaseW.SPI_LogEvent("Unable to stop service. Processing has been terminated. ", EventLogEntryType.Error);
               // ESCAPE TRY - Process may not continue until the service can be stopped
               return;
            }

            // By now ProcessCommandLine has stripped trailing backslashes and confirmed that both
            // folders exist.
            if (!string.IsNullOrEmpty(paramUpdatePath))
            {
               const int lCountdownSeconds = 30;
               // Get a list of all files previously installed
               DirectoryInfo diDest = new(paramDestPath);
               // Both file lists are taken once, before any copy, so files that appear later in
               // either folder are not seen.
               FileInfo[] afiDest = diDest.GetFiles("*.*", System.IO.SearchOption.AllDirectories);

               // Get a list of all available updated files 
               DirectoryInfo diSource = new(paramUpdatePath);
               FileInfo[] afiSource = diSource.GetFiles("*.*", System.IO.SearchOption.AllDirectories);

               string sDestName;
               bool bNotFound, bCopyFile = false, bRetry = false;
               // One deadline for the whole pass: 30 seconds of retrying in total, shared by every
               // file rather than granted to each.
               DateTime dCountdownStart = DateTime.UtcNow.AddSeconds(lCountdownSeconds);
               foreach (FileInfo fiSource in afiSource)
               {
                  // Prepare an expected output file name
                  sDestName = paramDestPath + fiSource.FullName.Substring(paramUpdatePath.Length);
                  bNotFound = true;
                  foreach (FileInfo fiDest in afiDest)
                  {
                     // Paths are compared case-insensitively by lowercasing both, with a linear
                     // scan, so the cost is source count times destination count.
                     if (fiDest.FullName.ToLower() == sDestName.ToLower())
                     {
                        bNotFound = false;
                        // Any time difference, older or newer, causes a copy; an equal write time
                        // skips the file whatever its content.
                        if (fiDest.LastWriteTimeUtc != fiSource.LastWriteTimeUtc)
                           bCopyFile = true;
                        else
                           bCopyFile = false;

                        break;
                     }
                  }

                  // A file new in the update is always copied.
                  if (bNotFound)
                  {
                     bCopyFile = true;
                  }

                  if (bCopyFile)
                  {
                     // Each retry repeats the attribute clear, the folder creation and the copy
                     // from the start.
                     do
                     {
                        bRetry = false;
                        try
                        {
                           // Clear read-only attribute if it's set 
                           if (File.Exists(sDestName))
                              File.SetAttributes(sDestName, File.GetAttributes(sDestName) & ~FileAttributes.ReadOnly);

                           // A subfolder new in the update is created in the destination first
                           Directory.CreateDirectory(Path.GetDirectoryName(sDestName));

                           // Do the copy
                           File.Copy(fiSource.FullName, sDestName, true);
                           // Counts only copies that completed; the count feeds the dialog text.
                           lFileCopyCount++;
                        }
                        catch (Exception ex)
                        {
                           SPIBaseSource.SPI_AssertErrAttach(ex);

                           // A locked file is retried once a second until the shared deadline; the
                           // rethrow leaves the copy loop, skips the /W delay, and reaches the
                           // outer catch, which starts the services again, with some files
                           // already replaced.
                           if (DateTime.UtcNow >= dCountdownStart)
                           {
                              // 30 seconds of retrying have passed
                              // Just let the exception error out
                              throw;
                           }
                           else
                              bRetry = true;

                           Thread.Sleep(1000);  // 1 second
                        }
                     }
                     while (bRetry);
                  }
               }

               // The dialog appears only when NoUserInterface is false, which /V sets.
               if (!SPIBaseSource.cSPI.NoUserInterface)
               {
                  // Display a dialog
                  _ = DisplayAlert($"{lFileCopyCount} files copied. ");
               }
            }

            // The delay applies even when no files were copied, and it always precedes the
            // relaunch or the restart of the services.
            if (DelaySeconds > 0)
               Thread.Sleep(DelaySeconds * 1000);

            // The relaunched copy waits up to ten seconds for this process in its duplicate check,
            // then normally finds the services Stopped, leaves ServicesWereStopped false, and so
            // reaches ServiceStart.
            if (ServicesWereStopped)
            {
               // Re-start the process using the current commandline parameter string
               string sCmdLine = Environment.CommandLine;
               // As in the parsing loop, the call takes the program path token off sCmdLine, which
               // leaves the original argument string for the child.
               string sFileName = Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref sCmdLine, " ")).Trim(' ');

               using Process proc = new();
               proc.StartInfo.FileName = sFileName;
               proc.StartInfo.Arguments = sCmdLine;
               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                  SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Starting Process: " + proc.StartInfo.FileName + " " + proc.StartInfo.Arguments), true, true);
              // The child is not waited on; this process returns and exits after SPIExit.
              proc.Start();
            }
            else
            {
               // Reached when ServiceStop stopped nothing, for example when every service was
               // already Stopped or no names were given.
               if (!ServiceStart())
               {
                  // Unable to start the service
                  using SPIBaseW oMELRADEXBaseW = new(SPIBaseSource.cSPI);
                  _ = oMELRADEXBaseW.SPI_LogEvent("Unable to start service. ", EventLogEntryType.Error);
               }
            }
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            // A failed update must not leave the stopped services down
            _ = ServiceStart();
         }
         finally
         {
            // Perform exit procedure
            SPIBaseSource.cSPI.SPIExit(iMelradexRet);
         }
      }  //  end of main

      /// <summary>
      /// Reads each argument token into the static fields, starts logging, applies defaults and
      /// validates the folders; returns true only when no error text accumulated, and rethrows
      /// unexpected exceptions after recording them.
      /// </summary>
      private static bool ProcessCommandLine()
      {
         bool bReturn = false;
         int iMelradexRet = 0;
         string sCommandLine;
         string sFileName;
         string sParameter;
         string sParameterValue;
         string sErrMsg = "";
         bool bLogThreadEnabled = false;
         bool bLogSynchronous = false;
         string sLogFolder = "";
         try
         {
            // Enter
            iMelradexRet = SPIBaseSource.cSPI.SPIEnter("SelbeVex.ProcessCommandLine");

            // Process Command Line Parameters
            sCommandLine = Environment.CommandLine;
            // The first token is the program path and is discarded; sFileName is then reused for
            // each argument token.
            sFileName = Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref sCommandLine, " ")).Trim(' ');
            while ((sCommandLine ?? "").Length > 0)
            {
               sFileName = Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref sCommandLine, " ")).Trim(' ');

               if ((sFileName ?? "").Length > 0)
               {
                  // The key is the first two characters in upper case, so "/w15" gives "/W" with
                  // value "15" and "/T" gives "/T" with an empty value.
                  sParameter = (LandaRia.SPIBase.Left(sFileName, 2) ?? "").ToUpper();
                  if ((sFileName ?? "").Length > 2)
                  {
                     string sParsePart = LandaRia.SPIBase.Mid(sFileName, 3);
                     // The value stops at the first space within the rest of the token.
                     sParameterValue = Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref sParsePart, " ")).Trim(' ');
                  }
                  else
                  {
                     sParameterValue = "";
                  }

                  switch (sParameter)
                  {
                     // Help forces the interface on so the dialog shows, then returns false so
                     // Main ends without touching services.
                     case "/?":
                        SPIBaseSource.cSPI.NoUserInterface = false;

                        sErrMsg = $"{string.Format(SPIBaseSource.SPI_Msg(2810), SPIBaseSource.cSPI.SPI_ProgramName)}{Environment.NewLine}";

                        sErrMsg += SPIBaseSource.SPI_Msg(2831);
                        sErrMsg += SPIBaseSource.SPI_Msg(2811);
                        sErrMsg += SPIBaseSource.SPI_Msg(2812);

                        sErrMsg += SPIBaseSource.SPI_Msg(2813);

                        sErrMsg += SPIBaseSource.SPI_Msg(2814) + Environment.NewLine + Environment.NewLine;

                        sErrMsg += "/?\t" + SPIBaseSource.SPI_Msg(2815) + Environment.NewLine;
                        sErrMsg += "\t" + SPIBaseSource.SPI_Msg(2816) + Environment.NewLine;
                        sErrMsg += "/V\t" + SPIBaseSource.SPI_Msg(3786) + Environment.NewLine;
                        sErrMsg += "/C\"ComputerName\"";
                        sErrMsg += "\t" + SPIBaseSource.SPI_Msg(3787) + Environment.NewLine;
                        sErrMsg += "\t\t" + SPIBaseSource.SPI_Msg(3788) + Environment.NewLine;
                        sErrMsg += "/N\"ServiceNames\"";
                        sErrMsg += "\t" + SPIBaseSource.SPI_Msg(3811) + Environment.NewLine;
                        sErrMsg += "\t\t" + SPIBaseSource.SPI_Msg(3790) + Environment.NewLine;
                        sErrMsg += SPIBaseSource.SPI_Msg(3791);
                        sErrMsg += "\t" + SPIBaseSource.SPI_Msg(3792) + Environment.NewLine;
                        sErrMsg += "\t\t" + SPIBaseSource.SPI_Msg(3793) + Environment.NewLine;
                        sErrMsg += "\t\t" + SPIBaseSource.SPI_Msg(3794) + Environment.NewLine;
                        sErrMsg += SPIBaseSource.SPI_Msg(3795);
                        sErrMsg += "\t" + SPIBaseSource.SPI_Msg(3796) + Environment.NewLine;
                        sErrMsg += "\t\t" + SPIBaseSource.SPI_Msg(3797) + Environment.NewLine;

                        DisplayAlert(sErrMsg);

                        return bReturn;
                     // "/TW" starts synchronous logging at once, before LogFolder is set, and
                     // again after the loop; a bare "/T" only marks threaded logging, which starts
                     // after LogFolder is set.
                     case "/T":
                        if (sParameterValue.ToUpper() == "W")
                        {
                           bLogSynchronous = true;
                           SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 1000);
                        }
                        else if (sParameterValue.Length == 0)
                            bLogThreadEnabled = true;
                        else
                            sErrMsg += string.Format(SPIBaseSource.SPI_Msg(2825), sParameter, sParameterValue) + Environment.NewLine;
                        break;
                     // The first non-empty /P wins and a later one is an error; an empty /P leaves
                     // the folder empty, so a later /P is still accepted.
                     case "/P":
                        if ((sLogFolder ?? "").Length > 0)
                           sErrMsg += string.Format(SPIBaseSource.SPI_Msg(2838), sParameter) + Environment.NewLine;
                        else
                           sLogFolder = sParameterValue;
                        break;
                     case "/V":
                        if (sParameterValue.Length == 0)
                           SPIBaseSource.cSPI.NoUserInterface = false;
                        else
                           sErrMsg += $"{string.Format(SPIBaseSource.SPI_Msg(2825), sParameter, sParameterValue)}{Environment.NewLine}";
                        break;
                     // A failed parse writes 0 into DelaySeconds and adds an error, which stops
                     // the run; a negative number parses and simply skips the delay.
                     case "/W":
                        if (!int.TryParse(sParameterValue, out DelaySeconds))
                        {
                           sErrMsg += $"Invalid delay value for /W: {sParameterValue}{Environment.NewLine}";
                        }
                        break;
                     // The same first-wins rule as /P, checked against the static field.
                     case "/C":
                        if ((paramComputerName ?? "").Length > 0)
                           sErrMsg += $"{string.Format(SPIBaseSource.SPI_Msg(2838), sParameter)}{Environment.NewLine}";
                        else
                           paramComputerName = sParameterValue;
                        break;
                     // Repeats are detected by ServiceNames being non-null, so even an empty /N
                     // counts, since "".Split(';') yields one empty entry.
                     case "/N":
                        if (ServiceNames != null)
                            sErrMsg += $"{string.Format(SPIBaseSource.SPI_Msg(2838), sParameter)}{Environment.NewLine}";
                        else
                        {
                            // One fixed alias value expands to a built-in list of three names.
                            if (sParameterValue.ToLower() == "spiagent6")
                            {
                                 sParameterValue = "SureSyncScheduler;MELRADEXAgent6;MelradexVssSvc";
                            }
                            // "A;;B" yields "A", "" and "B"; the empty entry is skipped later.
                            ServiceNames = sParameterValue.Split(';');
                        }
                        break;
                     case "/U":
                        if ((paramUpdatePath ?? "").Length > 0)
                           sErrMsg += $"{string.Format(SPIBaseSource.SPI_Msg(2838), sParameter)}{Environment.NewLine}";
                        else
                           paramUpdatePath = sParameterValue;
                        break;
                     // A bare /D turns on DebugMode, which ServiceStart passes on to each service;
                     // /D with a value sets the destination folder instead.
                     case "/D":
                        if ((sParameterValue ?? "").Length == 0)
                           SPIBaseSource.cSPI.DebugMode = true;
                        else
                        {
                           if ((paramDestPath ?? "").Length > 0)
                              sErrMsg += $"{string.Format(SPIBaseSource.SPI_Msg(2838), sParameter)}{Environment.NewLine}";
                           else
                              paramDestPath = sParameterValue;
                        }
                        break;
                     default:
                        // The message names the whole token, not just its two-letter key.
                        sErrMsg += $"{string.Format(SPIBaseSource.SPI_Msg(2841), sFileName)}{Environment.NewLine}";
                        break;
                  }

               }

            }

            // Start Logging
            SPIBaseSource.cSPI.cSPILog.LogFolder = sLogFolder;
            // Synchronous logging takes precedence when both "/T" and "/TW" appear.
            if (bLogSynchronous)
               SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 1000);
            else if (bLogThreadEnabled)
               SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 0);

            // Apply defaults for parameters not entered 
            if ((paramComputerName ?? "").Length == 0)
            {
               paramComputerName = SystemInformation.ComputerName;
            }
            // An empty array makes both service loops do nothing, so ServicesWereStopped stays
            // false and Main calls a ServiceStart that starts nothing.
            if (ServiceNames == null)
            {
                ServiceNames = new string[]{};
            }

            if ((paramUpdatePath ?? "").Length > 0)
            {
               // Only one trailing backslash is removed, so a value of "\" becomes empty and is
               // reported as an error.
               if (paramUpdatePath.EndsWith("\\"))
                  paramUpdatePath = paramUpdatePath.Substring(0, paramUpdatePath.Length - 1);  // removes last char of string

               if (paramUpdatePath.Length == 0)
               {
                  sErrMsg += SPIBaseSource.SPI_Msg(3799) + Environment.NewLine;
               }
               else
               {
                  if (!Directory.Exists(paramUpdatePath))
                  {
                     sErrMsg += SPIBaseSource.SPI_Msg(3800) + "\r\n";
                  }
               }

               // The destination is validated only when /U is present.
               if ((paramDestPath ?? "").EndsWith("\\"))
                  paramDestPath = paramDestPath.Substring(0, paramDestPath.Length - 1);  // removes last char of string

               if ((paramDestPath ?? "").Length == 0)
               {
                  sErrMsg += SPIBaseSource.SPI_Msg(3801) + Environment.NewLine;
               }
               else
               {
                  if (!Directory.Exists(paramDestPath))
                  {
                     sErrMsg += SPIBaseSource.SPI_Msg(3802) + "\r\n";
                  }
               }
            }

            // All accumulated errors go out in a single event-log entry.
            if (sErrMsg.Length > 0)
            {
               // Log the error information

               using (SPIBaseW oMELRADEXBaseW = new(SPIBaseSource.cSPI))
               {
                  _ = oMELRADEXBaseW.SPI_LogEvent(sErrMsg, System.Diagnostics.EventLogEntryType.Error);
               }
               return bReturn;
            }

            // Let the processing continue
            bReturn = true;

            return bReturn;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            // Exit 
            SPIBaseSource.cSPI.SPIExit(iMelradexRet);
         }
      } // End of ProcessCommandLine

      /// <summary>
      /// Shows Msg in the WPF alert dialog; kept in its own method so that Main and
      /// ProcessCommandLine still compile where WPF is absent (Mono) and fail only when a dialog is shown.
      /// </summary>
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      private static bool DisplayAlert(string Msg)
      {
         return new WPFTheme(SPIBaseSource.cSPI, System.Windows.Application.Current).DisplayAlert(Msg);
      }

      /// <summary>
      /// Brings each listed service to Running, sharing one controller that is re-pointed per name.
      /// The result turns false only for a service in a state other than Paused, Running or
      /// Stopped, or when the outer try fails. A service that never reaches Running is logged by
      /// the per-service catch and leaves the result true.
      /// </summary>
      public static bool ServiceStart()
      {
         bool bReturn = false;
         int iMelradexRet = 0;

         bReturn = true;
         try
         {
            // Enter
            iMelradexRet = SPIBaseSource.cSPI.SPIEnter("SelbeVex.ServiceStart");

            using (var ctl = new System.ServiceProcess.ServiceController())
            {
               foreach (string sName in ServiceNames)
               {
                  if (string.IsNullOrEmpty(sName))
                     continue;

                  try
                  {
                     ctl.MachineName = SelbeVex.paramComputerName;
                     ctl.ServiceName = sName;
                     ctl.Refresh();

                     if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Initial Service Status={0} for {1} on {2}", ctl.Status, ctl.ServiceName, ctl.MachineName), true, true);

                     // Continue is issued without waiting for the service to leave Paused.
                     if (ctl.Status == System.ServiceProcess.ServiceControllerStatus.Paused)
                     {
                        ctl.Continue();
                     }
                     else if (ctl.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                     {
                        // Already running
                     }
                     else if (ctl.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                     {
                        // It's not in any state that is useful to Start
                        // So report that with a message and end
                        bReturn = false;

                        using SPIBaseW oMELRADEXBaseW = new(SPIBaseSource.cSPI);
                        _ = oMELRADEXBaseW.SPI_LogEvent($"The {sName} service is not in a state that can execute a Start command. ", EventLogEntryType.Error);
                     }
                     else
                     {
                        // We have a service that is .Stopped
                        // Attempt to start it
                        DateTime dTimeout = DateTime.UtcNow.AddMinutes(5);
                        // If this starting value lies in the past, the first poll issues Start;
                        // the later gap grows by ten seconds each time, so attempts fall near 0.5,
                        // 10.5, 30.5, 60.5, 100.5, 150.5, 210.5 and 280.5 seconds, eight within
                        // the five-minute limit.
                        DateTime dRetryWait = SPIBase.DBDateZero;
                        int lRetryWaitSeconds = 0;
                        bool bStarted = false;
                        // The loop sleeps before its first status check, so even the first Start
                        // waits half a second.
                        do
                        {
                           // After trying to start the service, we're going to wait a bit
                           // checking if the status has changed
                           Thread.Sleep(500);
                           ctl.Refresh();
                           if (ctl.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                           {
                              // The service has been started
                              bStarted = true;
                              break;
                           }

                           if (DateTime.UtcNow >= dRetryWait)
                           {
                              // Report the Start command
                              if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                 SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Attempting start of {0} on {1}, Status={2}", ctl.ServiceName, ctl.MachineName, ctl.Status), true, true);

                              // A service that is already StartPending is not sent another Start;
                              // the schedule still advances.
                              if (ctl.Status != System.ServiceProcess.ServiceControllerStatus.StartPending)
                              {
                                 // DebugMode, from a bare /D, is passed as a start argument to the
                                 // service.
                                 if (SPIBaseSource.cSPI.DebugMode)
                                 {
                                    string[] arrDebugLog = { "/D" };
                                    ctl.Start(arrDebugLog);
                                 }
                                 else
                                 {
                                    ctl.Start();
                                 }
                              }

                              // Wait ten seconds longer before each further attempt
                              lRetryWaitSeconds += 10;

                              dRetryWait = DateTime.UtcNow.AddSeconds(lRetryWaitSeconds);
                           }
                        }
                        while (DateTime.UtcNow <= dTimeout);

                        // The throw reaches the per-service catch below, so the remaining names
                        // are still processed.
                        if (!bStarted)
                           throw new Exception(string.Format(SPIBaseSource.SPI_Msg(3803), sName));
                     }
                  }
                  catch (Exception ex)
                  {
                     // Failures are recorded and the loop moves on to the next service.
                     SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, 0, 0, ex);
                  }
               }
            }

            return bReturn;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            return false;
         }
         finally
         {
            // Exit
            SPIBaseSource.cSPI.SPIExit(iMelradexRet);
         }
      }  // End of ServiceStart

      /// <summary>
      /// Stops each listed service and waits up to three minutes for each; returns false when a
      /// service refuses Stop requests or is not Stopped in time, while other errors are logged
      /// per service and leave the result true.
      /// </summary>
      public static bool ServiceStop()
      {
         bool bReturn = false;
         int iMelradexRet = 0;

         bReturn = true;

         try
         {
            // Enter
            iMelradexRet = SPIBaseSource.cSPI.SPIEnter("SelbeVex.ServiceStop");

            // One controller serves every name; MachineName and ServiceName are reassigned and
            // refreshed for each.
            using (System.ServiceProcess.ServiceController ctl = new())
            {
               foreach (string sName in ServiceNames)
               {
                  if (string.IsNullOrEmpty(sName))
                     continue;

                  try
                  {
                     ctl.MachineName = paramComputerName;
                     ctl.ServiceName = sName;
                     ctl.Refresh();

                     if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Initial Service Status={0} for {1} on {2}", ctl.Status, ctl.ServiceName, ctl.MachineName), true, true);

                     // An already Stopped service does not set ServicesWereStopped, so a run in
                     // which everything is already down ends in ServiceStart rather than a
                     // relaunch.
                     if (ctl.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                     {
                        // Nothing to stop
                     }
                     else if (!ctl.CanStop)
                     {
                        // The service is not configured to accept a Stop request
                        using (SPIBaseW oMELRADEXBaseW = new(SPIBaseSource.cSPI))
                        {
                           _ = oMELRADEXBaseW.SPI_LogEvent(string.Format("The {0} service on {1} is not configured to allow a user Stop. ", sName, paramComputerName), System.Diagnostics.EventLogEntryType.Error);
                        }

                        bReturn = false;
                     }
                     else
                     {
                        // Setup to wait 3 minutes
                        DateTime dTimeout = DateTime.UtcNow.AddMinutes(3);
                        // If this starting value lies in the past, the first poll sends Stop;
                        // after that, the status is re-checked every 500 ms and Stop is resent
                        // every ten seconds while the service is not StopPending.
                        DateTime dRetryWait = SPIBase.DBDateZero;
                        while (true)
                        {
                           ctl.Refresh();
                           if (ctl.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                           {
                              // The one place that sets the flag; it is never cleared within this
                              // run.
                              ServicesWereStopped = true;
                              break;
                           }

                           if (DateTime.UtcNow >= dRetryWait)
                           {
                              if (ctl.Status != System.ServiceProcess.ServiceControllerStatus.StopPending)
                              {
                                 // Report the Stop command
                                 if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Attempting stop of {0} on {1}", ctl.ServiceName, ctl.MachineName), true, true);

                                 ctl.Stop();
                              }
                              else
                              {
                                 // The service is already stopping, report its status
                                 if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Service Status={0} for {1} on {2}", ctl.Status, ctl.ServiceName, ctl.MachineName), true, true);
                              }

                              dRetryWait = DateTime.UtcNow.AddSeconds(10);
                           }

                           if (DateTime.UtcNow > dTimeout)
                           {
                              // A service that is still not Stopped after three minutes fails
                              // the result and is reported through the per-service catch, so
                              // processing continues with the next name.
                              bReturn = false;
                              throw new Exception(string.Format(SPIBaseSource.SPI_Msg(3806), sName));
                           }

                           Thread.Sleep(500);
                        }
                     }
                  }
                  catch (Exception ex)
                  {
                     SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, 0, 0, ex);
                  }

               }
            }

            // A single five-second pause follows the loop, even when no service was listed or all
            // were already stopped.
            Thread.Sleep(5000);

            return bReturn;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            return false;
         }
         finally
         {
            // Exit
            SPIBaseSource.cSPI.SPIExit(iMelradexRet);
         }
      }  // End of ServiceStop

   }  //  end of module
}
