/*
 * Lets the user pick a folder and writes three tab-separated text files there describing agent
 * computers, their inbound listening ports and their outbound connections, read from the MFT
 * database. Clicking Export checks the folder path and creates the folder if needed, then runs
 * ExportAgentComputers, ExportAgentListening and ExportAgentOutbound in that order. Each export
 * writes its own file and returns a one-line count, and the three lines are shown together in one
 * alert. The BusyMessage and ProgressMessage properties raise PropertyChanged for bindings once
 * the Loaded handler sets DataContext to the window.
 */
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static SPIBaseSource;
using LandaRia;
using SPIWPFLib;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    public partial class ExportAgentsWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for BusyMessage; it starts as "Loading ..." so a binding shows that text
        /// before anything else assigns it.
        /// </summary>
        private string m_BusyMessage = "Loading ...";
        private string m_ProgressMessage = "";
        /// <summary>
        /// Bindable text that can be set from any thread; the setter moves the update onto the
        /// window's dispatcher before PropertyChanged is raised.
        /// </summary>
        public string BusyMessage
        {
            get
            {
                return m_BusyMessage;
            }
            set
            {
                // Dispatcher.Invoke is synchronous, so a worker thread setting this property waits
                // until the UI thread has stored the value and notified listeners.
                if (System.Threading.Thread.CurrentThread != Dispatcher.Thread)
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => { SetBusyMessage(value); }));
                else
                    SetBusyMessage(value);
            }
        }

        /// <summary>
        /// Works like BusyMessage, but the stored value is normalised by SetProgressMessage so that
        /// bindings never see null.
        /// </summary>
        public string ProgressMessage
        {
            get
            {
                return m_ProgressMessage;
            }
            set
            {
                // Same thread check as BusyMessage: calls from other threads are marshalled to the
                // dispatcher and block until they finish.
                if (System.Threading.Thread.CurrentThread != Dispatcher.Thread)
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => { SetProgressMessage(value); }));
                else
                    SetProgressMessage(value);
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Runs on the UI thread only, reached through the ProgressMessage setter, so
        /// PropertyChanged is always raised on the dispatcher thread.
        /// </summary>
        private void SetProgressMessage(string msg)
        {
            // Null and empty input both store "", so reading ProgressMessage after setting it to
            // null returns an empty string.
            if ((msg ?? "") == "")
                m_ProgressMessage = ""; 
            else
                m_ProgressMessage = msg;
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ProgressMessage"));
        }

        /// <summary>
        /// Unlike SetProgressMessage this stores the value unchanged, null included, and then
        /// raises PropertyChanged for BusyMessage.
        /// </summary>
        private void SetBusyMessage(string msg)
        {
            m_BusyMessage = msg;
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("BusyMessage"));
        }

        private const string ModuleName = "ExportAgentsWindow";

        /// <summary>
        /// InitializeComponent must run before SubscribeToEvents, because the handlers are attached
        /// to buttons that the XAML creates.
        /// </summary>
        public ExportAgentsWindow()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private bool EventsSubscribed = false;
        /// <summary>
        /// Attaches the button, Loaded and SizeChanged handlers in code rather than in markup.
        /// </summary>
        private void SubscribeToEvents()
        {
            // The flag makes a second call do nothing, so each handler is attached once and a
            // click never runs its handler twice.
            if (EventsSubscribed) { return; }
            EventsSubscribed = true;
            btnBrowse.Click += new RoutedEventHandler(btnBrowse_Click);
            btnCancel.Click += new RoutedEventHandler(btnCancel_Click);
            Loaded += new RoutedEventHandler(ExportAgentsWindow_Loaded);
            SizeChanged += new SizeChangedEventHandler(ExportAgentsWindow_SizeChanged);
            btnExport.Click += new RoutedEventHandler(btnExport_Click);
        }




        /// <summary>
        /// Opens a WinForms folder picker that starts at the folder already typed in the text box;
        /// the box changes only when the user confirms with OK.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            int traceLevel = 0;
            try
            {
                traceLevel = cSPI.SPIEnter("ExportAgentsWindow.cmdBrowse_Click");

                // The using block disposes the WinForms dialog once it closes, whichever button
                // the user pressed.
                using (System.Windows.Forms.FolderBrowserDialog frmSelectFolder = new System.Windows.Forms.FolderBrowserDialog())
                {
                    frmSelectFolder.RootFolder = System.Environment.SpecialFolder.MyComputer;
                    // Seeds the dialog with whatever is typed in the box, so browsing starts from
                    // the current choice.
                    frmSelectFolder.SelectedPath = txtExportFolder.Text;
                    frmSelectFolder.Description = "Select an export folder to receive your export. ";
                    frmSelectFolder.ShowNewFolderButton = true;
                    // On Cancel the text box keeps its old value; on OK it takes the chosen path
                    // and gets focus.
                    if (frmSelectFolder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        txtExportFolder.Text = frmSelectFolder.SelectedPath;
                        txtExportFolder.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, (ContentControl)this);
            }
            finally
            {
                cSPI.SPIExit(traceLevel);
            }
        }

        /// <summary>
        /// Closes the window without exporting anything.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        /// <summary>
        /// Finishes setup once the window is loaded: copies the main window's icon, applies the
        /// theme, sets up bindings and keeps the window on screen.
        /// </summary>
        private void ExportAgentsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int traceLevel = 0;
            try
            {
                traceLevel = cSPI.SPIEnter("ExportAgentsWindow.ExportAgentsForm_Loaded");

                // Reads Globals.g_MainWindow, so this window expects the main window to exist
                // before it is shown.
                Icon = Globals.g_MainWindow.Icon;
                Globals.g_WPFThemes.SetWindowToTheme((Control)this);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                // With the window as its own DataContext, XAML bindings resolve BusyMessage and
                // ProgressMessage against this instance.
                DataContext = this;
                // Moves or resizes the window so it fits on the screen;
                // ExportAgentsWindow_SizeChanged calls the same helper each time the size changes.
                WPFScreen.FitOntoScreen(this);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, (ContentControl)this);
            }
            finally
            {
                cSPI.SPIExit(traceLevel);
            }
        }

        /// <summary>
        /// Opens the fixed help topic for this window when the Help command runs.
        /// </summary>
        private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Globals.DisplayHelpTopic("612");
        }

        /// <summary>
        /// Passes the resize event to the same screen-fitting helper that runs in Loaded, so later
        /// growth also stays on screen.
        /// </summary>
        private void ExportAgentsWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            WPFScreen.FitOntoScreen(this, e);
        }

        /// <summary>
        /// Checks the folder, creates it if needed, runs the three exports in order, shows their
        /// counts in one alert and closes the window. Any failure goes to DebugNotify and leaves
        /// the window open.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            int traceLevel = 0;
            try
            {
                traceLevel = cSPI.SPIEnter("ExportAgentsWindow.btnExport_Click");
                btnExport.Focus();
                // Only spaces are trimmed, not tabs. The export methods add file names straight
                // after this string, so it must end with a separator; the backslash helper is
                // applied before any check for that reason.
                string outDir = cSPI.SPI_BackslashAtEnd((txtExportFolder.Text ?? "").Trim(' '));
                // Strings shorter than three characters, such as a blank box, are rejected; a
                // drive root like C:\ has exactly three and passes.
                if (outDir.Length < 3)
                {
                    Globals.g_WPFThemes.DisplayAlert("Please specify an output folder. ", null, null, WindowStartupLocation.CenterOwner, null, 400);
                    txtExportFolder.Focus();
                    return;
                }
                // GetInvalidPathChars covers only characters that can never appear in a path; a
                // path that passes this check can still fail when the folder is created.
                if (outDir.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                {
                    Globals.g_WPFThemes.DisplayAlert("Your folder path contains invalid characters. ", null, null, WindowStartupLocation.CenterOwner, null, 400);
                    txtExportFolder.Focus();
                    return;
                }

                // Creating the folder here means the StreamWriters below never have to create
                // directories themselves.
                if (!Directory.Exists(outDir))
                {
                    try
                    {
                        // CreateDirectory also creates any missing parent folders, so a deep path
                        // that does not yet exist works in one step.
                        Directory.CreateDirectory(outDir);
                    }
                    catch (Exception ex)
                    {
                        // Failures creating the folder are reported with the exception's message
                        // and stop the export before any file is written.
                        Globals.g_WPFThemes.DisplayAlert("Unable to create the requested export folder: " + outDir + ". " + ex.Message, null, null, WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }
                }

                // Puts the normalised path back in the box, so the user sees the trimmed form with
                // its trailing separator.
                txtExportFolder.Text = outDir;


                // The exports run one after another on the UI thread. If a later one throws, the
                // files already written stay on disk, no summary is shown, and the exception
                // reaches the catch below.
                string summ = ExportAgentComputers(outDir);
                summ += "\r\n" + ExportAgentListening(outDir);
                summ += "\r\n" + ExportAgentOutbound(outDir);
                // The alert text is the three count lines joined by CRLF, one line per file.
                Globals.g_WPFThemes.DisplayAlert(summ, null, null, WindowStartupLocation.CenterOwner, null, 400);
                // The window closes only after the user dismisses the summary, and only when all
                // three exports succeeded.
                this.Close();
            }
            catch (Exception ex)
            {
                // Exceptions rethrown by the export methods end up here, so the user is told and
                // the window stays open for another try.
                Globals.g_WPFThemes.DebugNotify(ex, (ContentControl)this);
            }
            finally
            {
                cSPI.SPIExit(traceLevel);
            }
        }

        /// <summary>
        /// Writes AgentComputers.txt with one header row and one row per agent computer, then
        /// returns a summary of how many rows were written. Exceptions are attached and rethrown
        /// for the caller to handle.
        /// </summary>
        private string ExportAgentComputers(string ExportFolder)
        {
            string retval = null;
            int traceLevel = 0;
            retval = "";
            try
            {
                traceLevel = cSPI.SPIEnter("ExportAgentsWindow.ExportAgentComputers");

                // ExportFolder must already end with a separator, because the file name is added
                // with no separator of its own.
                string agtFile = ExportFolder + "AgentComputers.txt";
                int processCount = 0;
                // Passing false for append overwrites any file of the same name from an earlier
                // export.
                using (StreamWriter sw = new StreamWriter(agtFile, false))
                {
                    // One StringBuilder is reused for the header and for every row; it is cleared
                    // before each row is built.
                    StringBuilder sb = new StringBuilder(2048);
                    sb.Append("Computer Name");
                    sb.Append('\t');
                    sb.Append("Login Name");
                    sb.Append('\t');
                    sb.Append("Password"); // left empty
                    sb.Append('\t');
                    sb.Append("Discover");
                    sb.Append('\t');
                    sb.Append("IsHub");
                    sb.Append('\t');
                    sb.Append("Hub Creates Connection");
                    sb.Append('\t');
                    sb.Append("AltLock");
                    sb.Append('\t');
                    sb.Append("History Retention");
                    sb.Append('\t');
                    sb.Append("Max Data Rate To Machine");
                    sb.Append('\t');
                    sb.Append("Max Data Rate From Machine");
                    sb.Append('\t');
                    sb.Append("MaxDynLoad");
                    sb.Append('\t');
                    sb.Append("MaxCopies");
                    sb.Append('\t');
                    sb.Append("MaxDiskBusy");
                    sb.Append('\t');
                    sb.Append("BlockSizeK");
                    sb.Append('\t');
                    sb.Append("Priority Adj");
                    sb.Append('\t');
                    sb.Append("Timeout");
                    sb.Append('\t');
                    sb.Append("Compress");
                    sb.Append('\t');
                    sb.Append("ValidateIP");
                    sb.Append('\t');
                    sb.Append("TraceIO");
                    sb.Append('\t');
                    sb.Append("TraceIOJobs");
                    sb.Append('\t');
                    sb.Append("TraceIOWrap");
                    sb.Append('\t');
                    sb.Append("TraceJrnl");
                    sb.Append('\t');
                    sb.Append("TraceJrnlJobs");
                    sb.Append('\t');
                    sb.Append("TraceJrnlWrap");
                    sb.Append('\t');
                    sb.Append("TraceStatus");
                    sb.Append('\t');
                    sb.Append("TraceStatusWrap");
                    sb.Append('\t');
                    sb.Append("TraceFolder");
                    sb.Append('\t');
                    sb.Append("Verify");
                    sb.Append('\t');
                    sb.Append("AgentVersion");
                    // The header has 29 tab-separated names, and every data row below writes 29
                    // fields in the same order.
                    sw.WriteLine(sb.ToString());

                    // The wrapper is opened with ReadCommitted isolation and disposed when the
                    // loop ends, so rows are read while it is still open.
                    using (MFTDbHubLib.MFTEntitiesWrapper rpt = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0))
                    {
                        // Filtering happens in the query, so ServerId 0 and servers on the current
                        // hub are never fetched. With no orderby, rows come out in whatever order
                        // the database returns them.
                        IQueryable<MFTDbHubLib.Server> agents = from s in rpt.MFTEntities.Servers.AsNoTracking() where s.StorageType == 0 && (s.ProductUse & 4) != 0 && s.ServerId != 0 && s.HubId != Globals.g_DBHubId select s;
                        foreach (var ServerItem in agents)
                        {
                            sb.Clear();
                            sb.Append(ServerItem.ServerName);
                            sb.Append('\t');
                            // The Login Name column holds AgentReg1 after it is passed through the
                            // symmetric TranslateFrom helper, not the raw stored value.
                            sb.Append(SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(ServerItem.AgentReg1));
                            sb.Append('\t');
                            sb.Append(""); // password left empty
                            sb.Append('\t');
                            // Each true/false column is written by StringBuilder.Append(bool) as
                            // "True" or "False", taken from one bit of ServiceConfigFlags or
                            // Flags.
                            sb.Append(((ServerItem.ServiceConfigFlags & 64) != 0));
                            sb.Append('\t');
                            // IsHub comes from HubId being nonzero, not from a flag bit.
                            sb.Append((ServerItem.HubId != 0));
                            sb.Append('\t');
                            // This column is inverted: it is True when bit 0x1000000 is clear.
                            sb.Append((ServerItem.ServiceConfigFlags & 0x1000000) == 0);
                            sb.Append('\t');
                            sb.Append((ServerItem.ServiceConfigFlags & 0x2000000) != 0);
                            sb.Append('\t');
                            sb.Append(ServerItem.HistoryRetention.ToString());
                            sb.Append('\t');
                            // Multiplying by 8 and dividing by 1000 rescales the stored rate; for
                            // example, a stored 1250 is written as 10.
                            sb.Append((ServerItem.DestLimitBytesPerMS * 8f) / 1000f);
                            sb.Append('\t');
                            sb.Append((ServerItem.SystemLimitBytesPerMS * 8f) / 1000f);
                            sb.Append('\t');
                            // Stored fractions are written as percentages, so 0.75 becomes 75.
                            // Floats are formatted with the current culture, so the decimal
                            // separator can vary between machines.
                            sb.Append(ServerItem.SystemLimitPercentOfNet * 100f);
                            sb.Append('\t');
                            sb.Append(ServerItem.MaxFileCopies);
                            sb.Append('\t');
                            // Same fraction-to-percent scaling as MaxDynLoad.
                            sb.Append(ServerItem.MaxDiskBusy * 100f);
                            sb.Append('\t');
                            sb.Append(ServerItem.MaxBlockSizeK);
                            sb.Append('\t');
                            sb.Append(ServerItem.PriorityAdjust);
                            sb.Append('\t');
                            sb.Append(ServerItem.TimeoutSeconds);
                            sb.Append('\t');
                            // Compress comes from bit 0x4000 of Flags, unlike the trace columns,
                            // which use ServiceConfigFlags.
                            sb.Append((ServerItem.Flags & 0x4000) != 0);
                            sb.Append('\t');
                            // The ValidateIP column is filled from SendIPAddress as stored, with
                            // no bit test.
                            sb.Append(ServerItem.SendIPAddress);
                            sb.Append('\t');
                            sb.Append((ServerItem.ServiceConfigFlags & 1) != 0);
                            sb.Append('\t');
                            sb.Append((ServerItem.ServiceConfigFlags & 0x100000) != 0);
                            sb.Append('\t');
                            sb.Append((ServerItem.ServiceConfigFlags & 2) != 0);
                            sb.Append('\t');
                            sb.Append((ServerItem.ServiceConfigFlags & 4) != 0);
                            sb.Append('\t');
                            sb.Append((ServerItem.ServiceConfigFlags & 0x200000) != 0);
                            sb.Append('\t');
                            sb.Append((ServerItem.ServiceConfigFlags & 8) != 0);
                            sb.Append('\t');
                            sb.Append((ServerItem.ServiceConfigFlags & 16) != 0);
                            sb.Append('\t');
                            sb.Append((ServerItem.ServiceConfigFlags & 32) != 0);
                            sb.Append('\t');
                            sb.Append(ServerItem.AgentTracePath);
                            sb.Append('\t');
                            sb.Append('\t'); // verify (not stored)
                            sb.Append(ServerItem.ServiceVersion);
                            sw.WriteLine(sb.ToString());
                            processCount++;
                        }
                    }
                }
                // The n0 format adds digit grouping with no decimals, so 1234 rows is reported as
                // "1,234" under an English culture.
                retval = string.Format("{0:n0} computer configurations exported. ", processCount);
            }
            catch (Exception ex)
            {
                // The error is attached through SPIBaseSource and then rethrown unchanged; the
                // finally block still calls SPIExit first.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cSPI.SPIExit(traceLevel);
            }
            return retval;
        }

        /// <summary>
        /// Writes AgentListening.txt with one row per listening configuration of each agent, then
        /// returns the row count as a summary line.
        /// </summary>
        private string ExportAgentListening(string ExportFolder)
        {
            string retval = null;
            int traceLevel = 0;
            retval = "";
            try
            {
                traceLevel = cSPI.SPIEnter("ExportAgentsWindow.ExportAgentListening");

                string agtFile = ExportFolder + "AgentListening.txt";
                int processCount = 0;
                // Overwrites any earlier AgentListening.txt in the folder.
                using (StreamWriter sw = new StreamWriter(agtFile, false))
                {
                    StringBuilder sb = new StringBuilder(2048);
                    sb.Append("Computer Name");
                    sb.Append('\t');
                    sb.Append("Listen Port");
                    sb.Append('\t');
                    sb.Append("Encryption");
                    sb.Append('\t');
                    sb.Append("For Config");
                    sb.Append('\t');
                    sb.Append("Not Default");
                    sb.Append('\t');
                    sb.Append("Announce");
                    sb.Append('\t');
                    sb.Append("Default Access Name");
                    sw.WriteLine(sb.ToString());

                    // The reads below are separate queries, each run inside this wrapper and each
                    // materialised with ToList before the loop uses it.
                    using (MFTDbHubLib.MFTEntitiesWrapper rpt = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0))
                    {
                        // This query, unlike the one in ExportAgentComputers, orders by ServerName
                        // and does not exclude ServerId 0 or the current hub; the check inside the
                        // loop drops those servers.
                        var servers = WelreRix.EntityHelper.ExecuteLinqQuery(() => (from s in rpt.MFTEntities.Servers.AsNoTracking() where s.StorageType == 0 && (s.ProductUse & 4) != 0 orderby s.ServerName select s).ToList(), "AgentList");
                        foreach (var ServerItem in servers)
                        {
                            // Same exclusion as the computers export, so the two files list the
                            // same servers.
                            if (ServerItem.ServerId != 0 && ServerItem.HubId != Globals.g_DBHubId)
                            {
                                // Runs one extra query per agent, so with N agents the method
                                // makes N+1 database calls.
                                var conns = WelreRix.EntityHelper.ExecuteLinqQuery(() => (from s in rpt.MFTEntities.AgentConfigs.AsNoTracking() where s.AgentId == ServerItem.ServerId select s).ToList(), "AgentConfigList");
                                foreach (var conn in conns)
                                {
                                    sb.Clear();
                                    sb.Append(ServerItem.ServerName);
                                    sb.Append('\t');
                                    sb.Append(conn.PortNumber);
                                    sb.Append('\t');
                                    // The encryption type is written through its ToString, not as
                                    // a number, so the column holds whatever text that type
                                    // produces.
                                    sb.Append(conn.EncryptionType.ToString());
                                    sb.Append('\t');
                                    // Three flag bits become the For Config, Not Default and
                                    // Announce columns in header order.
                                    sb.Append((conn.Flags & 0x40) != 0);
                                    sb.Append('\t');
                                    sb.Append((conn.Flags & 0x80) != 0);
                                    sb.Append('\t');
                                    sb.Append((conn.Flags & 1) != 0);
                                    sb.Append('\t');
                                    sb.Append(conn.ListenAccessName);
                                    sw.WriteLine(sb.ToString());
                                    processCount++;
                                }
                            }
                        }
                    }
                }
                // Counts configuration rows, not servers, so an agent with two listening ports
                // adds 2.
                retval = string.Format("{0:n0} inbound listening connections exported. ", processCount);
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cSPI.SPIExit(traceLevel);
            }
            return retval;
        }

        /// <summary>
        /// Writes AgentOutbound.txt with one row per outbound connection from each agent, naming
        /// the destination server and the port and encryption of the destination's listening
        /// configuration, then returns the row count.
        /// </summary>
        private string ExportAgentOutbound(string ExportFolder)
        {
            string retval = null;
            int traceLevel = 0;
            retval = "";
            try
            {
                traceLevel = cSPI.SPIEnter("ExportAgentsWindow.ExportAgentOutbound");

                string agtFile = ExportFolder + "AgentOutbound.txt";
                int processCount = 0;
                using (StreamWriter sw = new StreamWriter(agtFile, false))
                {
                    StringBuilder sb = new StringBuilder(2048);
                    sb.Append("Computer Name");
                    sb.Append('\t');
                    sb.Append("Destination Computer Name");
                    sb.Append('\t');
                    sb.Append("Destination Port");
                    sb.Append('\t');
                    sb.Append("Destination Encryption");
                    sb.Append('\t');
                    sb.Append("Access Name");
                    sb.Append('\t');
                    sb.Append("MaxDataRate");
                    sb.Append('\t');
                    sb.Append("MaxDynLoad");
                    sb.Append('\t');
                    sb.Append("Timeout Seconds");
                    sb.Append('\t');
                    sb.Append("Priority");
                    sb.Append('\t');
                    sb.Append("Compress");
                    sw.WriteLine(sb.ToString());

                    using (MFTDbHubLib.MFTEntitiesWrapper rpt = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0))
                    {
                        var servers = WelreRix.EntityHelper.ExecuteLinqQuery(() => (from s in rpt.MFTEntities.Servers.AsNoTracking() where s.StorageType == 0 && (s.ProductUse & 4) != 0 orderby s.ServerName select s).ToList(), "AgentList");
                        foreach (var ServerItem in servers)
                        {
                            if (ServerItem.ServerId != 0 && ServerItem.HubId != Globals.g_DBHubId)
                            {
                                // Fetches every connection whose source is this agent; connections
                                // whose destination or config cannot be resolved are dropped
                                // further down.
                                var conns = WelreRix.EntityHelper.ExecuteLinqQuery(() => (from s in rpt.MFTEntities.AgentConnections.AsNoTracking() where s.SourceAgentId == ServerItem.ServerId select s).ToList(), "AgentConnectionList");
                                foreach (var Conn in conns)
                                {
                                    // Makes one more query per connection to load the destination
                                    // server, so database calls grow with the number of
                                    // connections.
                                    var destAgt = WelreRix.EntityHelper.ExecuteLinqQuery(() => (from s in rpt.MFTEntities.Servers.AsNoTracking() where s.ServerId == Conn.DestAgentId select s).FirstOrDefault(), "DestMachine");
                                    // A connection whose destination server no longer exists is
                                    // skipped with no row written and no message.
                                    if (destAgt != null)
                                    {
                                        // Finds the destination's config through its AgentConfigs
                                        // collection, matched on the connection's AgentConfigId;
                                        // the destination's own filters, such as hub, are not
                                        // checked.
                                        var destConfig = (from c in destAgt.AgentConfigs.Where(c => c.AgentConfigId == Conn.AgentConfigId) select c).FirstOrDefault();
                                        // If that config is missing, the connection is skipped as
                                        // well and is left out of the count.
                                        if (destConfig != null)
                                        {
                                            sb.Clear();
                                            sb.Append(ServerItem.ServerName);
                                            sb.Append('\t');
                                            sb.Append(destAgt.ServerName);
                                            sb.Append('\t');
                                            sb.Append(destConfig.PortNumber);
                                            sb.Append('\t');
                                            sb.Append(destConfig.EncryptionType.ToString());
                                            sb.Append('\t');
                                            sb.Append(Conn.AccessName);
                                            sb.Append('\t');
                                            // Same rate scaling as the computers export, so a
                                            // stored 1250 is written as 10.
                                            sb.Append((Conn.LimitBytesPerMS * 8f) / 1000f);
                                            sb.Append('\t');
                                            // Fraction to percent, for example 0.5 becomes 50.
                                            sb.Append(Conn.LimitPercentOfNet * 100f);
                                            sb.Append('\t');
                                            sb.Append(Conn.TimeoutSeconds);
                                            sb.Append('\t');
                                            sb.Append(Conn.Priority);
                                            sb.Append('\t');
                                            // Any nonzero Compression value is written as True.
                                            sb.Append(Conn.Compression != 0);
                                            sw.WriteLine(sb.ToString());
                                            processCount++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Counts only rows actually written, so skipped connections are not included in
                // the total.
                retval = string.Format("{0:n0} outbound connections exported. ", processCount);
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cSPI.SPIExit(traceLevel);
            }
            return retval;
        }
    }
}
