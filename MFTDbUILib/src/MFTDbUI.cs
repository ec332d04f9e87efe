/*
 * Shows the WPF dialogs that open or create the hub database and that create, update and move
 * history databases. The constructor stores the tracing object, the theme and the hub in static
 * fields, so it must run before any other member is used. The static fields are shared by all
 * instances, and the last constructor call sets them. Every method pairs SPIEnter with an SPIExit
 * in its finally block. The history dialogs first check IsAnyHubBusy, then set the "HistoryUpdate"
 * control value to this machine's name while the dialog is open, and clear that value again in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SPIWPFLib;
using LandaRia;
using static LandaRia.SPIBase;
using static SPIBaseSource;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using WelreRix;
using SPIStdBaseWLib;
using MFTDbHubLib;
using System.Data.Entity;

namespace MFTDbUILib
{
    /// <summary>
    /// This is the primary class you would call from a WPF application
    /// to display a dialog box for opening, creating or selecting
    /// a MFT or MFT History database.
    /// </summary>
    public class MFTDbUI
    {
        private static string ModuleName = "MFTDbUI";
        internal static WPFTheme g_WPFThemes;

        // Constructor
        public MFTDbUI(SPIBase clsSPI, WPFTheme WPFThemes, MFTDbHub clsMFTDbHub)
        {
            // This assigns the shared cSPI that every method here uses for tracing, including the
            // static DisplayHelpTopic. It has to happen before SPIEnter below is called.
            cSPI = clsSPI;
            g_WPFThemes = WPFThemes;
            // It starts at 0 so that the finally block still has a value to pass to SPIExit if
            // SPIEnter throws.
            int RoutineIdx = 0;

            // Trace Entry
            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".new");
                g_MFTDBHub = clsMFTDbHub;
                cSPI.TraceDLLVersion();
            }

            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        // Display the online help when user presses F1
        internal static void DisplayHelpTopic(string HelpTopicId = "")
        {
            int RoutineIdx = 0;

            // Trace Entry
            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".DisplayHelpTopic");

                // If no ID is specified, use default
                if (string.IsNullOrEmpty(HelpTopicId)) HelpTopicId = "1";

                // Build the language specific path to the MFT help file.
                string LangId = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                // A UI culture of French gives AppPath + "fr\MFT.fr.chm". If that file is missing,
                // the plain AppPath + "MFT.chm" is used instead.
                string ChmPath = SPIBaseSource.AppPath + LangId + "\\MFT." + LangId + ".chm";
                if (!File.Exists(ChmPath)) ChmPath = SPIBaseSource.AppPath + "MFT.chm";

                // Specify the current folder for the help system.
                Environment.CurrentDirectory = cSPI.SPI_GetDirFromPath(ChmPath);

                // Display the help system.
                Help.ShowHelp(new System.Windows.Forms.Form(), ChmPath, HelpNavigator.TopicId, HelpTopicId);
            }

            catch (Exception ex)
            {
                // Help errors are not rethrown. They are reported only when the theme has been set
                // by the constructor.
                if(g_WPFThemes != null) g_WPFThemes.DebugNotify(ex);
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        // Display the dialog for opening or creating the hub database
        // and initialize the hub database that was selected.
        public async Task<MFTDbUI.OpenDatabaseResponse> DisplayOpenDatabaseDialogAsync(MFTDbUI.OpenDatabaseOptions Options, Window ParentWindow = null )
        {
            // Task.Delay(0) returns an already completed task, so execution continues
            // synchronously up to the first real await.
            await Task.Delay(0);
            int RoutineIdx = 0;
            MFTDbUI.OpenDatabaseResponse Response = new MFTDbUI.OpenDatabaseResponse();

            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".DisplayOpenDatabaseDialogAsync");

                string InstanceName = "";
                string CalledFrom = "";
                bool CreateDB = false;
                // The loop shows the dialog again after a failed initialization. It ends only on
                // cancellation, on a successful open, or on an exception caught below.
                while (true)
                {
                    // These are cleared on each pass before the dialog fills them through ref.
                    // CreateDB is not cleared, so its value carries over between passes.
                    InstanceName = "";
                    CalledFrom = "";
                    OpenDatabaseWindow newOpenDatabaseWindow = new OpenDatabaseWindow();
                    if (ParentWindow != null)
                    {
                        newOpenDatabaseWindow.Owner = ParentWindow;
                        newOpenDatabaseWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                    else
                    {
                        newOpenDatabaseWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    }
                    MftDBConfig.DBConfigRow ConfigRow = newOpenDatabaseWindow.OpenOrCreateDatabase(ref InstanceName, ref CalledFrom, ref CreateDB, g_MFTDBHub);

                    // Return an exception if the user canceled the dialog.
                    if (newOpenDatabaseWindow.DialogResult == false)
                    {
                        Response.MELRADEXEx = new SPIException(cSPI, null, ExErrNum: 0, "Database open dialog was canceled. ",
                            EventSeverity.Warning, EventCategory.UserInput);
                        return Response;
                    }

                    // The chosen configuration row is copied field by field into an MRU item,
                    // which is the form the hub initialization accepts.
                    MFTDbHubLib.DbMRUItem ItemToUse = new MFTDbHubLib.DbMRUItem()
                    {
                        DatabaseName = ConfigRow.DatabaseName,
                        DBConfigId = ConfigRow.DBConfigId,
                        HubId = ConfigRow.HubId,
                        HubName = ConfigRow.HubName,
                        LastAccess = ConfigRow.LastAccess,
                        Register1 = ConfigRow.Register1,
                        Register2 = ConfigRow.Register2,
                        SQLInstanceName = ConfigRow.SQLInstanceName,
                        SqlOnlyForHub = ConfigRow.SqlOnlyForHub
                    };

                    // A newly created database is opened too, so that it joins the configuration
                    // file and the MRU list as a chosen one does.
                    {
                        MFTDbHubLib.MFTDbHub.InitializeHubDBOptions AnsFlags = 0;
                        // With this flag set, the hub record already stored in the database is
                        // replaced.
                        AnsFlags |= MFTDbHubLib.MFTDbHub.InitializeHubDBOptions.ReplaceExistingHubRecord;
                        MFTDbHubLib.MFTDbHub.InitializeHubDBResponse response = await g_MFTDBHub.InitializeHubDBAsync(AnsFlags, ItemToUse);
                        // On failure the error is shown and the dialog reopens. The error stored
                        // in Response is overwritten later by a success (cleared) or a cancel
                        // (replaced).
                        if (response.MELRADEXEx != null)
                        {
                            Response.MELRADEXEx = response.MELRADEXEx;
                            g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(response.MELRADEXEx), null, null, WindowStartupLocation.CenterOwner, null, 400);
                            continue;
                        }
                    }

                    Response.MELRADEXEx = null;
                    Response.HubDBOpened = true;
                    // The configuration is saved only when the caller sets UpdateMRUList. With
                    // None, the database is opened but nothing is saved.
                    if ((Options & MFTDbUI.OpenDatabaseOptions.UpdateMRUList) != 0)
                    {
                        g_MFTDBHub.SaveMFTDbConfig();
                    }
                    return Response;
                }
            }

            // Return the exception that was captured when something went wrong.
            catch (Exception ex)
            {
                // Any exception, including one from IsAnyHubBusy or the dialog, is wrapped and
                // returned rather than thrown.
                Response.MELRADEXEx = new SPIException(cSPI, ex);
                return Response;
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        // Create a MFTDbHistory database.
        // Returns a response that holds the exception when the dialog did not succeed.
        public MFTDbUI.OpenDatabaseResponse DisplayCreateHistoryDialog(
            MFTDbUI.OpenDatabaseOptions Options, Window ParentWindow = null )
        {

            int RoutineIdx = 0;
            // Default return value for exceptions during execution
            MFTDbUI.OpenDatabaseResponse Response = new MFTDbUI.OpenDatabaseResponse();

            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".DisplayCreateHistoryDialog");
                // A busy hub, or a user who declines to confirm it is stopped, ends the call with
                // a warning before any dialog is shown.
                if(IsAnyHubBusy() == true)
                {
                    Response.MELRADEXEx = new SPIException(cSPI, null, ExErrNum: 0, "A Hub service is active. ", EventSeverity.Warning, EventCategory.UserInput);
                    return Response;
                }
                // This marks the history update as in progress under the local machine's
                // upper-case name. The result is discarded.
                _ = cSPI.ExecuteAsyncFunction<bool>(() => g_MFTDBHub.ControlValueSetAsync("HistoryUpdate", MachineName.LocalMachine.ComputerNameUpper));

                // Prepare to display the create history dialog box.
                CreateHistoryDBWindow newCreateHistoryDBWindow = new CreateHistoryDBWindow();
                if (ParentWindow != null)
                {
                    newCreateHistoryDBWindow.Owner = ParentWindow;
                    newCreateHistoryDBWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    newCreateHistoryDBWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                // Call a dialog routine with the window as parameter
                CreateHistoryDBWindow.OpenOrCreateHistoryResponse dialogResponse =
                    newCreateHistoryDBWindow.CreateHistoryDatabase();

                // Return an exception if the user canceled the dialog.
                if (newCreateHistoryDBWindow.DialogResult == false)
                {
                    Response.MELRADEXEx = new SPIException(cSPI, null, ExErrNum: 0, "Database open dialog was canceled. ",
                        EventSeverity.Warning, EventCategory.UserInput);
                    return Response;
                }
                // The dialog's own error is passed through, where null means success. HubDBOpened
                // stays false for history creation.
                Response.MELRADEXEx = dialogResponse.MELRADEXEx;
                return Response;
            }

            // Return the exception that was captured when something went wrong.
            catch (Exception ex)
            {
                Response.MELRADEXEx = new SPIException(cSPI, ex);
                return Response;
            }

            finally
            {
                // The finally block runs on every path, including the early busy return, so
                // "HistoryUpdate" is always reset to an empty string.
                _ = cSPI.ExecuteAsyncFunction<bool>(()=> g_MFTDBHub.ControlValueSetAsync("HistoryUpdate", ""));
                cSPI.SPIExit(RoutineIdx);
            }
        }
        // Display the dialog for updating the history database.
        public MFTDbUI.OpenDatabaseResponse DisplayUpdateHistoryDialog(Window ParentWindow = null)
        {
            int RoutineIdx = 0;
            MFTDbUI.OpenDatabaseResponse Response = new MFTDbUI.OpenDatabaseResponse();

            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".DisplayUpdateHistoryDialog");

                if (IsAnyHubBusy() == true)
                {
                    Response.MELRADEXEx = new SPIException(cSPI, null, ExErrNum: 0, "A Hub service is active. ", EventSeverity.Warning, EventCategory.UserInput);
                    return Response;
                }
                _ = cSPI.ExecuteAsyncFunction<bool>(() => g_MFTDBHub.ControlValueSetAsync("HistoryUpdate", MachineName.LocalMachine.ComputerNameUpper));

                // Prepare to display the update history dialog box.
                UpdateDBHistoryWindow newUpdateDBHistoryWindow = new UpdateDBHistoryWindow();
                if (ParentWindow != null)
                {
                    newUpdateDBHistoryWindow.Owner = ParentWindow;
                    newUpdateDBHistoryWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    newUpdateDBHistoryWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // Display the dialog.
                newUpdateDBHistoryWindow.ShowDialog();

                // Return an exception if the user canceled the dialog.
                if (newUpdateDBHistoryWindow.DialogResult == false)
                {
                    Response.MELRADEXEx = new SPIException(cSPI, null, ExErrNum: 0, 
                        "Dialog was canceled. ",
                        EventSeverity.Warning, EventCategory.UserInput);
                    return Response;
                }
                // A response with no exception means the dialog closed without an explicit cancel.
                return Response;
            }

            // Return the exception that was captured when something went wrong.
            catch (Exception ex)
            {
                Response.MELRADEXEx = new SPIException(cSPI, ex);
                return Response;
            }

            finally
            {
                _ = cSPI.ExecuteAsyncFunction<bool>(() => g_MFTDBHub.ControlValueSetAsync("HistoryUpdate", ""));
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Apart from tracing, this returns a new response with no exception and HubDBOpened left
        /// false.
        /// </summary>
        public async Task<MFTDbUI.OpenDatabaseResponse> ManageHistoryDatabasesAsync(MFTDbHub cMFTDbHub)
        {
            await Task.Delay(0);

            MFTDbUI.OpenDatabaseResponse Response = new MFTDbUI.OpenDatabaseResponse();
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".ManageHistoryDatabasesAsync");
                return Response;
            }
            catch (System.Exception ex)
            {
                Response.MELRADEXEx = new SPIException(cSPI, ex);
                return Response;
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// It returns true only when the dialog closes with an explicit true result. A busy hub, a
        /// cancel or an exception all give false.
        /// </summary>
        public bool DisplayMoveHistoryDialog(Window ParentWindow)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".DisplayMoveHistoryDialog");

                if (IsAnyHubBusy() == true)
                {
                    return false;
                }

                _ = cSPI.ExecuteAsyncFunction<bool>(() => g_MFTDBHub.ControlValueSetAsync("HistoryUpdate", MachineName.LocalMachine.ComputerNameUpper));
                // "NeedHistoryCleanup" is set here but, unlike "HistoryUpdate", it is not reset in
                // finally.
                _ = cSPI.ExecuteAsyncFunction<bool>(() => g_MFTDBHub.ControlValueSetAsync("NeedHistoryCleanup", true));

                // Display a dialog box to select job/jobgroup 
                HistoryForJobsWindow wnd = new HistoryForJobsWindow();
                wnd.Owner = ParentWindow;
                wnd.ShowDialog();

                // A null DialogResult maps to false.
                return wnd.DialogResult.GetValueOrDefault();
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, ParentWindow);
                return false;
            }
            finally
            {
                _ = cSPI.ExecuteAsyncFunction<bool>(()=>g_MFTDBHub.ControlValueSetAsync("HistoryUpdate", ""));
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// This is the hub shared by all instances and by the static help method. It is assigned in
        /// the constructor.
        /// </summary>
        internal static MFTDbHub g_MFTDBHub = null;

        // Returns true if a Hub service is marked as active and the user
        // does not confirm that it is stopped.
        public bool IsAnyHubBusy()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".IsAnyHubBusy");

                MFTDbHubLib.MFTEntitiesWrapper MFTEntitiesWrapper;
                // The using block disposes the wrapper and its context even when the prompt or the
                // update throws.
                using (MFTEntitiesWrapper = g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = MFTEntitiesWrapper.MFTEntities;
                    // This collects the server name of every HubControls row that is flagged both
                    // active and a hub.
                    List<string> BusyList = EntityHelper.ExecuteLinqQuery(() =>
                        EntitiesContext.HubControls
                            .Where(h => h.IsActive == true && h.IsHub == true)
                            .Select(h => h.ServerName)
                            .ToList(),
                        "BusyHubs");

                    // When no row matches, the method returns false without prompting the user.
                    if (BusyList.Count == 0) return false;
                    // Two busy servers give "SRV1, SRV2" in the message.
                    string BusyHubs = string.Join(", ", BusyList);

                    string MsgText = $"A MFT Hub service appears to be running on {BusyHubs}. " +
                        "The operation you are attempting cannot be performed if any Hub service is active. " +
                        Environment.NewLine + Environment.NewLine +
                        "Is the MFT Hub service stopped on the listed machines?" +
                        " If you reply 'yes', the busy status will be reset in the database. ";
                    bool Ans = g_WPFThemes.DisplayConfirm(MsgText, null, null, WindowStartupLocation.CenterOwner, default, 400);
                    if (Ans == true)
                    {
                        // The reset clears IsActive on every hub row, not only on the rows listed,
                        // and then reports not busy.
                        g_MFTDBHub.ExecuteSqlCommand(EntitiesContext, "Update HubControls Set IsActive=0 Where IsHub=1 ");
                        return false;
                    }
                }
                // This is reached only when the user declined the confirmation.
                return true;
            }
            catch (Exception ex)
            {
                // The error is attached for tracing and rethrown, so callers' catch blocks turn it
                // into their own failure result.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// A null MELRADEXEx means success. HubDBOpened is set true only by a successful
        /// open-database dialog.
        /// </summary>
        public class OpenDatabaseResponse
        {
            public SPIException MELRADEXEx { get; set; }
            public bool HubDBOpened { get; set; }
        }

        /// <summary>
        /// Bit flags, tested with a bitwise AND. UpdateMRUList is the only option that changes
        /// behaviour.
        /// </summary>
        [Flags]
        public enum OpenDatabaseOptions : int
        {
            None = 0,
            UpdateMRUList = 1,
        }
    }
}
