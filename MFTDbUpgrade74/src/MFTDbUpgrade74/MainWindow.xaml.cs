/*
 * Runs a one-time, resumable conversion of an MFT hub database from version 73 to version 74,
 * driven from a WPF window with Start and Stop buttons. btnStart_Click opens the database and
 * refuses one that is already converted or has a busy hub, then records a start time and awaits
 * ConvertDatabase73to74. That method runs ConvertPrepare and then ConvertPart1 to ConvertPart4 in
 * that order, passing one ConvertParameters object through all of them. Progress is kept in the
 * stored control value UpgradeCheckpoint: -1 marks a section that cannot be repeated, and the
 * positive values mark steps already finished, so a later run skips them. Stop only sets
 * CancelProcessing, which the parts check between steps, and a background TimerUpdate loop
 * refreshes the elapsed time for as long as m_Stopwatch runs.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Windows;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reflection;
using System.Diagnostics;
using MFTDbHubLib;

namespace MFTDbUpgrade74
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Prefix joined with each method name for the SPIEnter and SPIExit trace calls in this
        /// window.
        /// </summary>
        private string ModuleName = "MainWindow";
        /// <summary>
        /// Dialog helper used for every confirmation, alert and DebugNotify in this window; created
        /// in the constructor, so it exists before any button can be clicked.
        /// </summary>
        private SPIWPFLib.WPFTheme g_WPFThemes;
        /// <summary>
        /// Created fresh by btnStart_Click on each run and then used by every part and every id
        /// helper, so none of them may be called before Start has built it.
        /// </summary>
        private MFTDbHubLib.MFTDbHub g_cMFTDb;
        /// <summary>
        /// Measures the run for the Duration text, and also controls how long TimerUpdate lives:
        /// its loop stops once this stopwatch is no longer running.
        /// </summary>
        Stopwatch m_Stopwatch = new Stopwatch();
        /// <summary>
        /// Text placed before the duration in lblElapsed; the parts fill it with an estimated
        /// finish time, and it is cleared when the conversion ends.
        /// </summary>
        private string m_EstimatedCompletionMsg = "";
        /// <summary>
        /// This field and the three below hold the status text last written to the log, so
        /// DisplayStatusAsync adds a log entry only when something has changed.
        /// </summary>
        private string m_PriorMessage = "";
        private string m_PriorEstimate = "";
        private string m_PriorProgress = "";
        private string m_PriorDetailMsg = "";
        /// <summary>
        /// True while idle, so Stop closes the window. btnStart_Click sets it false for a run, Stop
        /// sets it true to ask for cancellation, and the finally block sets it true again.
        /// </summary>
        private bool CancelProcessing = true;
        /// <summary>
        /// In-memory copy of the stored UpgradeCheckpoint; each change is followed by
        /// ControlValueSet so that both values match. Its default of 0.0 is also the default passed
        /// when reading the stored value, so a database with no stored checkpoint takes the full
        /// path from the start.
        /// </summary>
        private double m_UpgradeCheckpoint;

        public MainWindow()
        {
            // The shared tracing object is built and its log started before InitializeComponent,
            // so tracing done while the window is created already has a log to write to.
            SPIBaseSource.cSPI = new LandaRia.SPIBase("SureSync MFT", LandaRia.SPIBase.ProductIds.SureSyncMFT,
                SPIBaseSource.SPI_ProductVersion(), SPIBaseSource.SPI_AssemblyFileVersion(), true);
            // The log folder is redirected only when that folder already exists; otherwise the log
            // library keeps its own default folder.
            if (System.IO.Directory.Exists(@"c:\Traces"))
            {
                SPIBaseSource.cSPI.cSPILog.LogFolder = @"c:\Traces";
            }
            SPIBaseSource.cSPI.cSPILog.LogFileNamePrefix = "MFTDbUpgrade74";
            SPIBaseSource.cSPI.cSPILog.LogStart(true);
            InitializeComponent();
            // The theme helper is built last because it needs both the tracing object and the
            // running WPF Application.
            g_WPFThemes = new SPIWPFLib.WPFTheme(SPIBaseSource.cSPI, System.Windows.Application.Current, "");
        }

        /*************************************************/
        /* WINDOWS EVENT HANDLERS                        */
        /*************************************************/
        private async void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Starts at 0 so that SPIExit in the finally block still gets a value if SPIEnter
            // throws.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".btnStart_Click");
                lblMessage.Text = "";

                // Returning here, like every return below, still passes through the finally block,
                // which re-enables Start and puts CancelProcessing back to true.
                if (!g_WPFThemes.DisplayConfirm("This will convert your MFT database for your new MFT version. This process takes a significant amount of time, depending on the volume of data in your database and your database disk performance. It may take from 3 to 10 minutes for each 1 million files processed." + Environment.NewLine +
                    "A database backup is recommended before your start this process. " + Environment.NewLine +
                    Environment.NewLine + "Do you want to continue? "))
                    return;

                // From here on, Stop requests cancellation instead of closing the window.
                CancelProcessing = false;
                btnStart.IsEnabled = false;
                btnStop.IsEnabled = true;
                m_EstimatedCompletionMsg = "";
                lblMessage.Text = "Opening database...";
                lblProgress.Text = "";
                lblDetailMsg.Text = "";
                m_PriorMessage = "";
                m_PriorProgress = "";
                m_PriorDetailMsg = "";
                // Awaiting here lets the cleared labels and "Opening database..." appear before
                // the slow work of opening the database begins.
                await DisplayStatusAsync();

                SPIComConfigLib.SPIComConfig cConfigs = new SPIComConfigLib.SPIComConfig(SPIBaseSource.cSPI);
                // This hub object is kept in g_cMFTDb and reused by all the parts and by the id
                // helpers.
                g_cMFTDb = new MFTDbHubLib.MFTDbHub(SPIBaseSource.cSPI, cConfigs, g_WPFThemes);
                // The version 73 database this program converts opens only with AcceptPriorVersion,
                // which leaves it at 73 for the conversion below.
                LandaRia.SPIException cExcept = (await g_cMFTDb.InitializeHubDBAsync(MFTDbHub.InitializeHubDBOptions.AcceptPriorVersion)).MELRADEXEx;

                // A non-null MELRADEXEx result means the database could not be opened, even with
                // prior versions accepted; nothing has been changed yet.
                if (cExcept != null)
                {
                    lblMessage.Text = "Processing Aborted. ";
                    g_WPFThemes.DisplayAlert("Cannot process this database. " +
                        LandaRia.SPIException.SPI_ExceptionMessage(cExcept));
                    return;
                }

                // This context is used only for the checks and for writing the start time; each
                // part opens its own context later.
                using (MFTEntitiesWrapper EntitiesWrapper = g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // Version 74 is written only after all four parts have returned, so a partly
                    // converted database still passes this check and can be resumed. The opening
                    // above lifts a converted database past 74, so 74 and later count as converted.
                    if (g_cMFTDb.ControlValueGet("MftDBVersion", 0) >= 74)
                    {
                        lblMessage.Text = "Processing Aborted. ";
                        g_WPFThemes.DisplayAlert("Your database has already been converted. ");
                        return;
                    }

                    // Yields true when at least one HubControls row has IsActive set; with no such
                    // row, FirstOrDefault gives false.
                    if ((from h in EntitiesContext.HubControls where h.IsActive == true select h.IsActive == true).FirstOrDefault())
                    {
                        if (g_WPFThemes.DisplayConfirm("Your Hub service must be stopped before running this program but it appears to be busy. " + Environment.NewLine + "Do you want to reset the busy status? "))
                        {
                            // Clears the busy flag on every active hub row, not only on this hub's
                            // row.
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "Update HubControls Set IsActive=0 Where IsActive=1 ");
                        }
                        else
                        {
                            lblMessage.Text = "Processing Aborted. ";
                            return;
                        }
                    }

                    // DBDateZero is both the default when no value is stored and the marker that
                    // no run is active.
                    DateTime UpgradeStartTime = LandaRia.SPIBase.DBDateZero;
                    UpgradeStartTime = g_cMFTDb.ControlValueGet("UpgradeStartTime", UpgradeStartTime);
                    // Reads the stored checkpoint, using the field's current value (0.0 on a first
                    // run) as the default; the parts use this value to decide which steps still
                    // need to run.
                    m_UpgradeCheckpoint = g_cMFTDb.ControlValueGet("UpgradeCheckpoint", m_UpgradeCheckpoint);

                    // UpgradeStartTime is set before conversion and reset to DBDateZero by
                    // ConvertDatabase73to74 unless it stopped at a negative checkpoint. A non-zero value therefore means an
                    // earlier run is still active or ended without reaching that reset.
                    if (UpgradeStartTime != LandaRia.SPIBase.DBDateZero)
                    {
                        // A negative checkpoint means a run stopped inside a section that cannot
                        // be repeated, so resuming is refused outright rather than offered.
                        if (m_UpgradeCheckpoint < 0.0)
                        {
                            g_WPFThemes.DisplayAlert("The conversion program is already running or aborted in a manner that cannot be restarted. ");
                            lblMessage.Text = "Processing Aborted. ";
                            return;
                        }
                        if (!g_WPFThemes.DisplayConfirm("This conversion program appears to already be running or was aborted previously. Are you resuming the conversion? "))
                        {
                            lblMessage.Text = "Processing Aborted. ";
                            return;
                        }
                    }
                    // The stopwatch must already be running when TimerUpdate starts below, or its
                    // loop would end at once.
                    m_Stopwatch.Start();

                    UpgradeStartTime = DateTime.UtcNow;
                    // Records this run as active. ConvertDatabase73to74 puts DBDateZero back,
                    // unless it stops at a negative checkpoint.
                    g_cMFTDb.ControlValueSet("UpgradeStartTime", UpgradeStartTime);
                } // End Of Using EntitiesContext 

                // Deliberately not awaited. The loop runs on its own long-running thread until the
                // stopwatch stops, either just after a successful conversion or in the finally
                // block.
                Task.Factory.StartNew(() => TimerUpdate(), TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent);
                // Failures come back as a returned SPIException rather than a thrown one; that
                // includes cancellation, because the parts signal it by throwing an exception.
                LandaRia.SPIException cRetExcept = await ConvertDatabase73to74();
                if (cRetExcept != null)
                {
                    g_WPFThemes.DisplayAlert(LandaRia.SPIException.SPI_ExceptionMessage(cRetExcept) +
                        Environment.NewLine + "Contact BravaDor for assistance. ");
                    lblMessage.Text = "Processing Aborted. ";
                    return;
                }
                m_Stopwatch.Stop();
                // By now version 74 has been stored, so a later Start stops at the version check
                // before it ever reads this reset checkpoint.
                m_UpgradeCheckpoint = 0;
                g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);
                lblMessage.Text = "Processing completed. ";
                g_WPFThemes.DisplayAlert("Your database conversion is complete. You need to start the Hub service now to start using the updated database. ");
            }
            catch (Exception cExcept)
            {
                // Reached only for errors raised here, outside ConvertDatabase73to74, such as a
                // failure while opening the database or while running the checks.
                lblMessage.Text = "Processing Aborted. ";
                g_WPFThemes.DebugNotify(cExcept, this);
            }
            finally
            {
                // Stopping the stopwatch also ends the TimerUpdate loop within about a second.
                m_Stopwatch.Stop();
                IsEnabled = true;
                m_EstimatedCompletionMsg = "";
                // Puts the Stop button back into its close-the-window role.
                CancelProcessing = true;
                btnStart.IsEnabled = true;
                btnStop.IsEnabled = false;
                // A final status refresh shows the cleared estimate and the final duration, and
                // logs them if they changed.
                await DisplayStatusAsync();
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        } // End of Windows event handler button_click

        /// <summary>
        /// Stop has two roles. When no conversion is running it closes the window; during a run it
        /// only raises the cancel flag, which the running part checks at its next cancel check.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".btnStop_Click");
                if (CancelProcessing)
                {
                    Close();
                    return;
                }
                // Nothing is interrupted at this point. ConvertPart3 asks the user to confirm,
                // while the other parts throw "Processing canceled by user" at their next check.
                CancelProcessing = true;
                return;
            }
            catch (Exception cExcept)
            {
                g_WPFThemes.DebugNotify(cExcept, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        } // End of Windows event handler button_click

        /// <summary>
        /// Shows the estimate and elapsed time in lblElapsed and, when logging is on, writes one
        /// log entry holding all four status texts, but only if one of them differs from what was
        /// last logged. The await on Task.Delay(1) on the UI thread gives the dispatcher a chance
        /// to draw label changes made before the call, ahead of the next long database call. Always
        /// returns true.
        /// </summary>
        private async Task<bool> DisplayStatusAsync()
        {
            // m_EstimatedCompletionMsg is either empty or ends in a comma, so the text reads as
            // the estimate followed by " Duration: " and the formatted elapsed seconds.
            lblElapsed.Text = string.Format(m_EstimatedCompletionMsg + " Duration: " + SPIBaseSource.cSPI.SPI_FormatDuration(m_Stopwatch.Elapsed.TotalSeconds, false, true));

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                string cLogString = "";
                // A change in any one of the four texts triggers a log entry, and all four prior
                // values are then updated together.
                if (m_EstimatedCompletionMsg != m_PriorEstimate || lblMessage.Text != m_PriorMessage || lblProgress.Text != m_PriorProgress
                        || lblDetailMsg.Text != m_PriorDetailMsg)
                {
                    m_PriorEstimate = m_EstimatedCompletionMsg;
                    m_PriorMessage = lblMessage.Text;
                    m_PriorProgress = lblProgress.Text;
                    m_PriorDetailMsg = lblDetailMsg.Text;
                    cLogString += lblElapsed.Text;
                    cLogString += Environment.NewLine;
                    cLogString += lblMessage.Text;
                    cLogString += Environment.NewLine;
                    cLogString += m_PriorProgress;
                    cLogString += Environment.NewLine;
                    cLogString += m_PriorDetailMsg;
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(cLogString, true);
                } // End of Logging changes only
            } // End of If Log is Active
            await Task.Delay(1);
            return true;
        }

        /// <summary>
        /// Synchronous version used by TimerUpdate, through the Dispatcher, once per second. It
        /// updates only the elapsed label and never logs, so the ticks do not fill the log.
        /// </summary>
        private bool DisplayStatus()
        {
            lblElapsed.Text = string.Format(m_EstimatedCompletionMsg + " Duration: " + SPIBaseSource.cSPI.SPI_FormatDuration(m_Stopwatch.Elapsed.TotalSeconds, false, true));
            return true;
        } // End Of DisplayStatus

        /// <summary>
        /// One RootPaths row as read by ConvertPrepare; each property matches a column alias in
        /// that query. PathUpper is used for every prefix comparison. A FileId of 0 or more marks a
        /// root on an MFT volume, and a negative FileId marks any other root. RootGroupId is set in
        /// memory by ConvertPart1, or read back from RootPaths on a resumed run.
        /// </summary>
        private class ConvertDatabase73to74RootInfo
        {
            public Guid RootPathId { get; set; }
            public string Path { get; set; }
            public string PathUpper { get; set; }
            public int VolumeId { get; set; }
            public string ServerName { get; set; }
            public string VolumePath { get; set; }
            /// <summary>
            /// Set to true by ConvertPart1 for a root that joins the group opened by an earlier
            /// root; it is always read as false from the database.
            /// </summary>
            public bool IsOverlapping { get; set; }
            public long FileId { get; set; }   // Moved here from RootPaths to allow updating in database faster
            public int RootGroupId { get; set; }   // Moved here from RootPaths to allow updating in database faster
        }

        /// <summary>
        /// Working state handed by reference from ConvertPrepare through all four parts; the
        /// counters add up across parts to drive the progress lines and the estimates.
        /// </summary>
        private class ConvertParameters
        {
            /// <summary>
            /// The order produced by ConvertPrepare matters: ConvertPart1 forms groups from it, and
            /// ConvertPart3 and ConvertPart4 take the first matching root in it.
            /// </summary>
            public List<ConvertDatabase73to74RootInfo> RootsList;
            /// <summary>
            /// Totals counted once in ConvertPrepare; the two Updated fields below count rows
            /// changed so far against them.
            /// </summary>
            public int TotalDefnToUpdate;
            public int TotalFileStatesToUpdate;
            public int DefnsUpdated;
            public int FileStatesUpdated;
            public double DurForFileIdDefinitionsIndex;
            /// <summary>
            /// Estimated minutes for the FileStates index work, set in ConvertPart1 and added into
            /// the finish-time estimates.
            /// </summary>
            public double DurForFileStatesIndex;
            /// <summary>
            /// Volumes with more than one conflicting MFT root; ConvertPart1 skips them during the
            /// bulk update and ConvertPart2 handles them record by record.
            /// </summary>
            public HashSet<int> VolumeIdsWithMultipleRoots = new HashSet<int>();
            /// <summary>
            /// Starting rates for the estimates. JobFilesPerMinute is replaced by the measured rate
            /// after each minute of the bulk update in ConvertPart1.
            /// </summary>
            public int StatesPerMinute = 1670000;
            public int JobFilesPerMinute = 114000;
        }

        /// <summary>
        /// Runs the preparation and the four parts in a fixed order; each part checks
        /// m_UpgradeCheckpoint to see whether it still has work. Version 74 is written only after
        /// the last part returns. Any exception, including a cancel, is turned into a returned
        /// SPIException with Abort severity instead of being rethrown.
        /// </summary>
        private async Task<LandaRia.SPIException> ConvertDatabase73to74()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);
                // Counter for the "part N of 4" label only; it is increased just before each later
                // part starts.
                int CurrentPart = 1;
                const int NumParts = 4;
                ConvertParameters Params = new ConvertParameters();

                lblMessage.Text = string.Format("Upgrade database executing part {0:n0} of {1:n0}. ", CurrentPart, NumParts);
                await DisplayStatusAsync();

                // Must run before every part, because all of them read RootsList and the totals it
                // fills in.
                await ConvertPrepare(Params);

                await ConvertPart1(Params);
                lblMessage.Text = string.Format("Upgrade database executing part {0:n0} of {1:n0}", ++CurrentPart, NumParts);
                lblDetailMsg.Text = "Initializing new FileStates for each Root Path...";
                await DisplayStatusAsync();

                await ConvertPart2(Params);
                lblMessage.Text = string.Format("Upgrade database executing part {0:n0} of {1:n0}", ++CurrentPart, NumParts);
                lblDetailMsg.Text = "";

                await ConvertPart3(Params);
                lblMessage.Text = string.Format("Upgrade database executing part {0:n0} of {1:n0}", ++CurrentPart, NumParts);

                await ConvertPart4(Params);
                m_EstimatedCompletionMsg = "";
                lblDetailMsg.Text = "";
                await DisplayStatusAsync();

                // Both values are written only on success; after a failure the finally block alone
                // decides what happens to the start time.
                g_cMFTDb.ControlValueSet("MftDBVersion", 74);
                g_cMFTDb.ControlValueSet("UpgradeStartTime", LandaRia.SPIBase.DBDateZero);
                return null;
            }
            catch (Exception cExcept)
            {
                SPIBaseSource.SPI_AssertErrAttach(cExcept);
                return new LandaRia.SPIException(SPIBaseSource.cSPI, cExcept, 0, "Database Conversion Failed. ",
                    LandaRia.SPIBase.EventSeverity.Abort, LandaRia.SPIBase.EventCategory.Database); 
            }
            finally
            {
                // A run that stopped at a resumable checkpoint is cleared, so a later start sees
                // no active run. A negative checkpoint keeps the start time, so a later start
                // refuses to continue.
                if (m_UpgradeCheckpoint >= 0.0)
                    g_cMFTDb.ControlValueSet("UpgradeStartTime", LandaRia.SPIBase.DBDateZero);
                // Clears the estimate on both success and failure, so no stale finish time stays
                // on screen.
                m_EstimatedCompletionMsg = "";
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        } // End Of ConvertDatabase73to74

        /// <summary>
        /// Fills Params.RootsList (roots on MFT volumes first, then by volume and path, so nested roots
        /// follow each other) and the record totals. A resumed run reads back the RootGroupId that
        /// part 1 stored in RootPaths.
        /// </summary>
        private async Task<bool> ConvertPrepare(ConvertParameters Params)
        {
            // Starts at 0 so that SPIExit in finally has a value even if SPIEnter throws.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ConvertPrepare");
                using (MFTDbHubLib.MFTEntitiesWrapper EntitiesWrapper = g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    // EF's CommandTimeout is in seconds, so 120000 allows each statement about 33
                    // hours.
                    EntitiesContext.Database.CommandTimeout = 120000; // Long commands possible
                    lblDetailMsg.Text = "Reading Root Paths...";
                    await DisplayStatusAsync();
                    // The RootGroupId column exists only once part 1 has passed checkpoint 1.5.
                    string RootGroupColumn = (m_UpgradeCheckpoint >= 1.5) ? "isnull(rp.RootGroupId, 0)" : "0";
                    // The ORDER BY puts MFT roots (FileId >= 0) first, then sorts by VolumeId and
                    // by upper path. Ascending path order places a root such as \DATA\SUB\
                    // directly after \DATA\ on the same volume, which the grouping in ConvertPart1
                    // relies on. ServerName and VolumePath become empty strings when the left
                    // joins find no row.
                    Params.RootsList = await g_cMFTDb.SqlQueryAsync<ConvertDatabase73to74RootInfo>(EntitiesContext,
                        "Select rp.RootPathId, rp.Path, upper(rp.Path) as PathUpper, rp.VolumeId, isnull(s.ServerName, '') as ServerName, " +
                        "isnull(v.VolumePath, '') as VolumePath, cast(0 as bit) as IsOverlapping, rp.FileId, " + RootGroupColumn + " as RootGroupId " +
                        "from RootPaths as rp left join Volumes as v on v.VolumeId = rp.VolumeId left join Servers as s on s.ServerId = v.ServerId " +
                        "order by case when rp.FileId >= 0 then 0 else 1 end, rp.VolumeId, upper(rp.Path) ");
                    lblDetailMsg.Text = "Counting files to convert...";
                    await DisplayStatusAsync();
                    // Counted over all rows, including rows a resumed run has already updated; the
                    // resume branch of ConvertPart1 recounts the finished rows separately.
                    Params.TotalDefnToUpdate = (await g_cMFTDb.SqlQueryAsync<int>(EntitiesContext, "Select count(*) from FileIdDefinitions ")).FirstOrDefault();
                    Params.TotalFileStatesToUpdate = (await g_cMFTDb.SqlQueryAsync<int>(EntitiesContext, "Select count(*) from FileStates ")).FirstOrDefault();
                }
                return true;
            }
            catch (Exception cExcept)
            {
                SPIBaseSource.SPI_AssertErrAttach(cExcept);
                // The error details are attached to the trace and the exception is rethrown, so
                // ConvertDatabase73to74 turns it into its returned failure.
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        } // End Of ConvertPrepare

        /// <summary>
        /// Light row read by ConvertPart3 in batches of definitions that have no group yet.
        /// RootGroupId arrives null and is filled in memory with a group id, or -1, before the
        /// batch update is written.
        /// </summary>
        private class FileIdInfo
        {
            public long FileId { get; set; }
            public long? ParentFolderId { get; set; }
            public string FullPathUpper { get; set; }
            public bool IsFolder { get; set; }
            public int VolumeId { get; set; }
            public int? RootGroupId { get; set; }
        }

        /// <summary>
        /// Adds the new schema, builds the RootGroups and RootCheckpoints rows, and sets
        /// RootGroupId in bulk for volumes that have a single MFT root group. Each step runs only
        /// when the stored checkpoint shows it has not finished, and it records the next checkpoint
        /// when it is done.
        /// </summary>
        private async Task<bool> ConvertPart1(ConvertParameters Params)
        {   // This step must set:
            //  Params.RootsList[i].RootGroupId
            //  Params.RootsList[i].IsOverlapping
            int RoutineIdx = 0;
            try
            {
                // Starts at 0 so that SPIExit in finally has a value even if SPIEnter throws.
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ConvertPart1");
                using (MFTDbHubLib.MFTEntitiesWrapper EntitiesWrapper = g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    EntitiesContext.Database.CommandTimeout = 120000; // Long commands possible

                    // A checkpoint below 2 means this part has not finished. At 2 or above, only
                    // the else branch runs, and it just recounts the rows already converted.
                    if (m_UpgradeCheckpoint < 2.0)                // Initial run
                    {
                        // The schema changes below cannot be run twice, because adding a column or
                        // creating a table that already exists fails in SQL Server. The checkpoint
                        // is therefore set to -1 while they run, and a stop anywhere in this block
                        // makes the run impossible to resume.
                        if (m_UpgradeCheckpoint <= 1.0)
                        {
                            m_UpgradeCheckpoint = -1;
                            g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);
                            // FIRST: We need to make the server/drive groupings we need for our new concept. A server/drive is a "RootGroup"
                            //      The process will use the RootPathId to represent a RootGroup until the last part of this function.
                            //      Limitations of this migration.  The root paths are not listed in a well defined order that you can recreate.
                            //      It is likely that there will be overlapping roots between local and remote and some of these will
                            //      be embedded inside each other
                            int RootGroupId = 0;
                            // These start empty so that the first root normally opens group 1.
                            int OldVolumeId = 0;
                            string OldPathUpper = "";
                            StringBuilder sb = new StringBuilder();
                            // We depend on the RootsList always having the LocalMounting RootPathId'd sorted first
                            foreach (ConvertDatabase73to74RootInfo root in Params.RootsList)
                            {
                                sb.Append(Environment.NewLine);
                                // Worked example on volume 3, with roots \DATA\, \DATA\SUB\ and
                                // \OTHER\ in list order. \DATA\ opens group 1. \DATA\SUB\ starts
                                // with \DATA\, so it is marked overlapping and joins group 1.
                                // \OTHER\ matches neither way, so it opens group 2.
                                if (root.VolumeId == OldVolumeId && (root.PathUpper.StartsWith(OldPathUpper) || OldPathUpper.StartsWith(root.PathUpper)))
                                {
                                    root.IsOverlapping = true;
                                    root.RootGroupId = RootGroupId;
                                    sb.AppendFormat("Overlapped RootGroupId={0:n0}, VolumeId={1:n0}, RootPathId={2}, Path=[{3}]{4}{5}, FileId={6:n0}", 
                                        RootGroupId, root.VolumeId, root.RootPathId, root.ServerName, root.VolumePath, root.Path, root.FileId);
                                    // OldPathUpper is not moved forward here, so each later root
                                    // is compared only with the first root of the current group.
                                    continue;   // This root is already grouped into the prior previously
                                }
                                OldVolumeId = root.VolumeId;
                                OldPathUpper = root.PathUpper;

                                // Group ids run 1, 2, 3 and so on in list order; non-MFT roots
                                // come last in the list and get numbers too, but only in memory.
                                ++RootGroupId;
                                // This root is the start of a new root Group
                                root.RootGroupId = RootGroupId;
                                sb.AppendFormat("RootGroupId={0:n0}, VolumeId={1:n0}, RootPathId={2}, Path=[{3}]{4}{5}, FileId={6:n0}", 
                                    RootGroupId, root.VolumeId, root.RootPathId, root.ServerName, root.VolumePath, root.Path, root.FileId);
                            } // End of Foreach root

                            // The whole grouping is logged as one entry, one line per root.
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(sb.ToString(), true);
                            }

                            // Now we can start making changes to our records
                            lblDetailMsg.Text = "Adding column to FileStates table. ";
                            await DisplayStatusAsync();
                            await DisplayStatusAsync();
                            // FileStates gets its RootGroupId column first, because the temporary
                            // index at checkpoint 1.6 is built on this column.
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE FileStates ADD RootGroupId int NULL ");

                            // It does not seen to be possible to specify a FK to a table defined later in the same statement batch.
                            lblDetailMsg.Text = "Adding new tables...";
                            await DisplayStatusAsync();
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "CREATE TABLE [dbo].[RootGroups]([RootGroupId][int] NOT NULL,[VolumeId] [int] NOT NULL,[Flags] [int] NOT NULL,[AlterHubId] [smallint] NOT NULL,[AlterDate] [smalldatetime] NOT NULL,[AlterUser] [nvarchar] (255) NOT NULL,CONSTRAINT[PK_RootGroups] PRIMARY KEY CLUSTERED ([RootGroupId] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY]");
                            await DisplayStatusAsync();
                            // Deleting or renumbering a volume cascades to its RootGroups rows.
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE [dbo].[RootGroups]  WITH CHECK ADD  CONSTRAINT [FK_RootGroups_Volumes] FOREIGN KEY([VolumeId]) REFERENCES[dbo].[Volumes]([VolumeId]) ON UPDATE CASCADE ON DELETE CASCADE ");
                            await DisplayStatusAsync();

                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "CREATE TABLE [dbo].[HistoryDatabases]([DbId][int] NOT NULL,[DBServer][nvarchar](255) NOT NULL,[DBDatabase][nvarchar](255) NOT NULL,[DBFailoverServer][nvarchar](255) NOT NULL,[DBReg1][nvarchar](255) NOT NULL,[DBReg2][nvarchar](255) NOT NULL,[Flags][int] NOT NULL,[AlterHubId][smallint] NOT NULL,[AlterDate][smalldatetime] NOT NULL,[AlterUser][nvarchar](255) NOT NULL,CONSTRAINT[PK_DbId] PRIMARY KEY CLUSTERED ([DbId] ASC)WITH(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY]) ON[PRIMARY]");
                            await DisplayStatusAsync();
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "CREATE TABLE [dbo].[RootCheckpoints]([RootGroupId] [int] NOT NULL,[RootPathId] [uniqueidentifier] NOT NULL,[JournalId] [bigint] NOT NULL,[USNCheckpoint] [bigint] NOT NULL,[FileStateInstanceId] [bigint] NOT NULL,[LastJournalEventTime] [datetime] NOT NULL,[Flags] [int] NOT NULL, CONSTRAINT [PK_RootGroupId_RootPathId] PRIMARY KEY CLUSTERED ([RootGroupId] ASC,[RootPathId] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY]");

                            lblDetailMsg.Text = "Adding column to HubControls table. ";
                            await DisplayStatusAsync();
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE HubControls ADD FileInstanceIdNext bigint NULL, FileInstanceIdLast bigint NULL ");
                            await DisplayStatusAsync();
                            // Continues numbering from the highest LastFileInstanceId of any
                            // volume checkpoint. For example, a maximum of 5000 gives 5001; with
                            // no checkpoint rows, FirstOrDefault gives 0 and the result is 1.
                            long NewFileInstanceId = EntitiesContext.VolumeCheckpoints.OrderByDescending(ck => ck.LastFileInstanceId).Select(ck => ck.LastFileInstanceId).FirstOrDefault() + 1;
                            // Stores the new starting point on the HubId 0 row, from which
                            // GetNewFileInstanceIdRange claims ranges.
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "Update HubControls Set FileInstanceIdNext=@P0, FileInstanceIdLast=@P0 where HubId=0 ", NewFileInstanceId);
                            await DisplayStatusAsync();
                            // Setting Next to 1 and Last to 0 leaves every other hub with an empty
                            // range, so its first call to GetNewFileInstanceId claims a range from
                            // the HubId 0 row.
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "Update HubControls Set FileInstanceIdNext=1, FileInstanceIdLast=0 where HubId<>0 ");

                            lblDetailMsg.Text = "Adding column to RootPaths table. ";
                            await DisplayStatusAsync();
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE RootPaths ADD RootGroupId int NULL ");
                            await DisplayStatusAsync();
                            // Every root starts at 0; the loop below replaces the value for MFT
                            // roots only, so other roots keep 0 in RootPaths.
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "Update RootPaths Set RootGroupId = 0 ");

                            lblDetailMsg.Text = "Adding column to QueuedFolderScans table. ";
                            await DisplayStatusAsync();
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE QueuedFolderScans ADD RootGroupId int NULL ");
                            await DisplayStatusAsync();
                            // Scans start at 0; ConvertPart4 maps them to a group and deletes
                            // those still left at 0.
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "Update QueuedFolderScans Set RootGroupId=0 ");

                            lblDetailMsg.Text = "Updating RootsPaths table. ";
                            await DisplayStatusAsync();
                            foreach (ConvertDatabase73to74RootInfo root in Params.RootsList)
                            {   // Rootpaths with external volumes have a FileId=-1 which is not a valid FileId, but we use it to mean
                                // don't count. We could not change the column yet because it could not be null until after we set all 
                                // local volumes. We use RootGroupId == -1 for these.
                                if (root.FileId >= 0)
                                {
                                    await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "Update RootPaths Set RootGroupId=@P0 Where RootPathId=@P1 ", 
                                        root.RootGroupId, root.RootPathId);
                                }
                            }

                            lblDetailMsg.Text = "Adding new column to FileIdDefinitions table. ";
                            await DisplayStatusAsync();
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE FileIdDefinitions ADD RootGroupId int NULL ");

                            // Checkpoint 1.5 also tells ConvertPrepare that RootPaths now has a
                            // RootGroupId column it can read.
                            m_UpgradeCheckpoint = 1.5;
                            g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);
                        } // End of If Checkpoint = 1

                        // Each cancel check sits between finished steps. The stored checkpoint
                        // keeps the last positive value, so a later Start can resume from there.
                        if (CancelProcessing) throw new ApplicationException("Processing canceled by user. ");

                        if (m_UpgradeCheckpoint == 1.5)
                        {
                            lblDetailMsg.Text = "Creating new index for FileIdDefinitions. ";
                            await DisplayStatusAsync();
                            // Clearing any index or statistics left by an earlier attempt lets a
                            // rerun at checkpoint 1.5 create the index again. An error from the
                            // first drop is attached to the trace, an error from the second is
                            // ignored, and neither one stops the step.
                            try 
                            {
                                await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext,
                                    "Drop Index if exists [dbo].[FileIdDefinitions].[IX_RootGroupId_FullPathKey] ");
                            }
                            catch (Exception cExcept)
                            {
                                SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, 0, 0, cExcept, "");
                            }
                            try
                            {
                                await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext,
                                    "Drop statistics [dbo].[FileIdDefinitions].[IX_RootGroupId_FullPathKey] ");
                            }
                            catch {   }
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_RootGroupId_FullPathKey] ON [dbo].[FileIdDefinitions] ([RootGroupId] ASC,[FullPathKey] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
                            m_UpgradeCheckpoint = 1.6;
                            g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);
                        }

                        if (CancelProcessing) throw new ApplicationException("Processing canceled by user. ");

                        if (m_UpgradeCheckpoint == 1.6)
                        {
                            lblDetailMsg.Text = "Creating temporary index for FileStates. ";
                            await DisplayStatusAsync();
                            // Temporary index that speeds up the RootGroupId updates on
                            // FileStates; ConvertPart4 drops it again.
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_TempRootGroupId] ON [dbo].[FileStates] ([RootGroupId] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");

                            m_UpgradeCheckpoint = 1.7;
                            g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);
                        }

                        if (CancelProcessing) throw new ApplicationException("Processing canceled by user. ");

                        // Integer division happens before the multiplication. For example,
                        // 2,500,000 states gives 2 × 0.143 = 0.286 minutes, and anything under
                        // 1,000,000 gives 0. The value is set even when the step below is skipped,
                        // because the estimates in ConvertPart3 use it too.
                        Params.DurForFileStatesIndex = Params.TotalFileStatesToUpdate / 1000000 * 0.143;        // Estimated duration for 1M record database
                        if (m_UpgradeCheckpoint == 1.7)
                        {
                            // Initialize new tables first (dependent on old tables)
                            lblDetailMsg.Text = "Initializing new tables...";
                            await DisplayStatusAsync();
                            // The set holds RootGroupId values, so each group gets exactly one
                            // RootGroups row, which takes its VolumeId from the group's first MFT
                            // root in list order.
                            HashSet<int> VolumeIdsInRootGroups = new HashSet<int>();
                            foreach (ConvertDatabase73to74RootInfo root in Params.RootsList)
                            {
                                if (root.FileId >= 0 && !VolumeIdsInRootGroups.Contains(root.RootGroupId))
                                {
                                    RootGroup NewRootGroup;
                                    VolumeIdsInRootGroups.Add(root.RootGroupId);
                                    NewRootGroup = new RootGroup
                                    {
                                        RootGroupId = root.RootGroupId,
                                        AlterDate = DateTime.Now,
                                        AlterHubId = g_cMFTDb.HubId,
                                        AlterUser = "system",
                                        Flags = 0,
                                        VolumeId = root.VolumeId
                                    };
                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Adding: " + NewRootGroup);
                                    }
                                    // Rows are only queued in the context here; nothing is written
                                    // until SaveChangesAsync below.
                                    EntitiesContext.RootGroups.Add(NewRootGroup);
                                } // End of If RootGroupId assigned
                            } // End of For all MFT roots

                            await DisplayStatusAsync();
                            // All volume checkpoints are read once, without tracking, and then
                            // matched to roots in memory.
                            var VolumeCheckpoints = (from ck in EntitiesContext.VolumeCheckpoints.AsNoTracking() select ck).ToList();
                            foreach (ConvertDatabase73to74RootInfo root in Params.RootsList)
                            {
                                if (root.FileId >= 0)   // MFT volumes are marked with a FileId >= 0
                                {
                                    // An MFT root with no VolumeCheckpoints row for its RootPathId
                                    // gets no RootCheckpoints row.
                                    VolumeCheckpoint VolChkpoint = (from ck in VolumeCheckpoints
                                                                    where ck.RootPathId == root.RootPathId
                                                                    select ck).FirstOrDefault();
                                    if (VolChkpoint != null)
                                    {
                                        RootCheckpoint NewRootChkpoint = new RootCheckpoint
                                        {
                                            RootGroupId = root.RootGroupId,
                                            FileStateInstanceId = VolChkpoint.FileStateInstanceId,
                                            Flags = 0,
                                            JournalId = VolChkpoint.JournalId,
                                            LastJournalEventTime = VolChkpoint.LastJournalEventTime,
                                            RootPathId = VolChkpoint.RootPathId,
                                            USNCheckpoint = VolChkpoint.USNCheckpoint
                                        };
                                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                        {
                                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Adding: " + NewRootChkpoint);
                                        }
                                        EntitiesContext.RootCheckpoints.Add(NewRootChkpoint);
                                    } // End of If RootGroupId assigned
                                } // End of If for all MFT roots
                            } // End of For all MFT roots
                            // One save writes the RootGroups and RootCheckpoints rows together,
                            // before checkpoint 1.8 is recorded.
                            await g_cMFTDb.SaveChangesAsync(EntitiesContext);

                            m_UpgradeCheckpoint = 1.8;
                            g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);
                        } // End of If initialize new tables

                        if (CancelProcessing) throw new ApplicationException("Processing canceled by user. ");

                        if (m_UpgradeCheckpoint == 1.8)
                        {
                            HashSet<int> VolumeIdsProcessed = new HashSet<int>();
                            DateTime StartTimeForUpdates = DateTime.UtcNow;
                            // The processing rate is measured again once a minute, not after every
                            // root.
                            DateTime TimeForNextEstimate = DateTime.UtcNow.AddMinutes(1.0);
                            int NumRootsProcessed = 0;

                            foreach (ConvertDatabase73to74RootInfo root in Params.RootsList)
                            {
                                // The counter covers every root in the list, including non-MFT
                                // roots, so the "N of M" text matches RootsList.Count.
                                ++NumRootsProcessed;
                                lblDetailMsg.Text = string.Format("Updating {0:n0} of {1:n0} Root Paths for file references. ",
                                                                    NumRootsProcessed, Params.RootsList.Count);
                                await DisplayStatusAsync();
                                if (root.FileId >= 0)
                                {   // Process only MFT volumes
                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Processing VolumeId={0:n0}", root.VolumeId));
                                    }
                                    // Each volume is handled at most once, when its first MFT root
                                    // in list order comes up.
                                    if (VolumeIdsProcessed.Contains(root.VolumeId))
                                    {   // We never process a root for a volume more than once. Volume with multiple roots are resolved using VolumeIdsWithMultipleRoots
                                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                        {
                                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                                                "Volume already processed for [{0}]{1}{2}, RootPathId={3}, RootGroupId={4:n0}",
                                                    root.ServerName, root.VolumePath, root.Path, root.RootPathId, root.RootGroupId));
                                        }
                                        continue;  // Skip this RootId because it has already been processed and the tables were updated when it was processed.
                                    }
                                    VolumeIdsProcessed.Add(root.VolumeId);  // This VolumeId is now processed

                                    // If no other roots exist then we can apply all FileIdDefinition records as we have no conflicts.
                                    if (Params.RootsList.Where(rp => rp.VolumeId == root.VolumeId && rp.FileId >= 0 && rp.RootPathId != root.RootPathId && rp.RootGroupId != root.RootGroupId).Count() > 0)
                                    {
                                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                        {
                                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                                                "Conflicting roots [{0}]{1}{2}, RootPathId={3}, RootGroupId={4:n0}",
                                                 root.ServerName, root.VolumePath, root.Path, root.RootPathId, root.RootGroupId));
                                        }
                                        // A deferred volume gets no update here. Its rows keep a
                                        // null RootGroupId for ConvertPart2 and ConvertPart3 to
                                        // assign.
                                        if (!Params.VolumeIdsWithMultipleRoots.Contains(root.VolumeId))
                                            Params.VolumeIdsWithMultipleRoots.Add(root.VolumeId);
                                        continue;  // This root will be processed below in the second stage for each file
                                    }

                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                                            "Setting RootGroupId for [{0}]{1}{2}, RootPathId={3}, RootGroupId={4:n0}",
                                            root.ServerName, root.VolumePath, root.Path, root.RootPathId, root.RootGroupId));
                                    }

                                    // Since it is safe for this volume with only one root, we can just update the two tables based on VolumeId and not worry about files shared across roots.
                                    lblDetailMsg.Text = string.Format("Updating {0:n0} of {1:n0} Root Paths for file references. ",
                                                                                                    NumRootsProcessed, Params.RootsList.Count) 
                                        + Environment.NewLine + string.Format("Initializing FileIdDefinitions for Root [{0}]{1}{2}", root.ServerName, root.VolumePath, root.Path);
                                    await DisplayStatusAsync();
                                    // With only one group on the volume, every definition on that
                                    // volume can take the group in a single statement, and the
                                    // returned count is added to the progress total.
                                    Params.DefnsUpdated += await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext,
                                        "Update FileIdDefinitions Set RootGroupId=@P0 Where VolumeId=@P1 ",
                                        root.RootGroupId, root.VolumeId);

                                    lblDetailMsg.Text = string.Format("Updating {0:n0} of {1:n0} Root Paths for file references. ",
                                                                                NumRootsProcessed, Params.RootsList.Count) 
                                        + Environment.NewLine + string.Format("Initializing FileStates for Root [{0}]{1}{2}", root.ServerName, root.VolumePath, root.Path);
                                    lblProgress.Text = string.Format("Processed {0:n0} of {1:n0} file definitions. ", Params.DefnsUpdated, Params.TotalDefnToUpdate) + Environment.NewLine +
                                                        string.Format("Processed {0:n0} of {1:n0} file states. ", Params.FileStatesUpdated, Params.TotalFileStatesToUpdate);
                                    await DisplayStatusAsync();
                                    Params.FileStatesUpdated += await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext,
                                        "Update FileStates Set RootGroupId=@P0 Where VolumeId=@P1 ",
                                        root.RootGroupId, root.VolumeId);

                                    // Projected Completion estimates
                                    if (DateTime.UtcNow >= TimeForNextEstimate)
                                    {
                                        TimeForNextEstimate = DateTime.UtcNow.AddMinutes(1.0);
                                        double AvgMinutes = (DateTime.UtcNow - StartTimeForUpdates).TotalMinutes;
                                        Params.JobFilesPerMinute = (int)(Params.DefnsUpdated / AvgMinutes);
                                    }
                                    // Example with the starting rates: 2,280,000 definitions left
                                    // ÷ 114,000 = 20; 3,340,000 states left ÷ 1,670,000 = 2
                                    // (integer division); an index estimate of 0.429; plus 5
                                    // minutes gives 27.429 minutes from now.
                                    DateTime CompletionTime = DateTime.Now.AddMinutes(((Params.TotalDefnToUpdate - Params.DefnsUpdated) / Params.JobFilesPerMinute)
                                        + Params.DurForFileStatesIndex + ((Params.TotalFileStatesToUpdate - Params.FileStatesUpdated) / Params.StatesPerMinute) + 5.0);
                                    m_EstimatedCompletionMsg = string.Format("Estimated Completion: {0:T},", CompletionTime);
                                    lblProgress.Text = string.Format("Processed {0:n0} of {1:n0} file definitions. ", Params.DefnsUpdated, Params.TotalDefnToUpdate) + Environment.NewLine +
                                                        string.Format("Processed {0:n0} of {1:n0} file states. ", Params.FileStatesUpdated, Params.TotalFileStatesToUpdate);
                                    await DisplayStatusAsync();
                                } // End of If volume is a RootId for an MFT volume
                            } // End of Foreach RootValue in the list

                            // After doing what we could in bulk, now we update when the roots share volumes.
                            m_UpgradeCheckpoint = 2;
                            g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);                        
                        } // End of If Step 1 of Part 2

                        if (CancelProcessing) throw new ApplicationException("Processing canceled by user. ");
                    }  // End of If Part 2 (step 1 and 2) 
                    else
                    {
                        // On a resumed run past this part, the counts of already finished rows are
                        // rebuilt so that progress and estimates start from the right place. Rows
                        // marked -1 are left out, since they are waiting to be removed.
                        lblDetailMsg.Text = "Computing files already processed...";
                        await DisplayStatusAsync();
                        var NumProcessed = await g_cMFTDb.SqlQueryAsync<int>(EntitiesContext, "Select count(*) from FileIdDefinitions Where RootGroupId is not null and RootGroupId <> -1 ");
                        // An empty result leaves the counter at its earlier value.
                        if (NumProcessed.Count > 0)
                        {
                            Params.DefnsUpdated = NumProcessed[0];
                        }
                        lblDetailMsg.Text = "Computing file states already processed...";
                        await DisplayStatusAsync();
                        NumProcessed = await g_cMFTDb.SqlQueryAsync<int>(EntitiesContext, "Select count(*) from FileStates Where RootGroupId is not null and RootGroupId <> -1 ");
                        if (NumProcessed.Count > 0)
                        {
                            Params.FileStatesUpdated = NumProcessed[0];
                        }
                    } // End of Else do partial conversion

                    return true;
                }  // End Of EntitiesContext
            }
            catch (Exception cExcept)
            {
                SPIBaseSource.SPI_AssertErrAttach(cExcept);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        } // End Of ConvertPart1

        /// <summary>
        /// For volumes held by more than one root group, each group is given its own copy of the
        /// folder chain above its root. This is done by copying definitions and states that already
        /// belong to another group, and then pointing the children of the original folder at the
        /// copy.
        /// </summary>
        private async Task<bool> ConvertPart2(ConvertParameters Params)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ConvertPart2");
                if (m_UpgradeCheckpoint == 2)
                {
                    // New ids and copied rows cannot be undone if the step is repeated, so the
                    // checkpoint stays at -1 until every deferred volume is done.
                    m_UpgradeCheckpoint = -1;
                    g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);
                    using (MFTDbHubLib.MFTEntitiesWrapper EntitiesWrapper = g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                        EntitiesContext.Database.CommandTimeout = 120000; // Long commands possible

                        HashSet<Guid> RootPathsProcessed = new HashSet<Guid>();

                        // Get the RootList sorted better for processing (the roots of volumes with multiple roots, by VolumeId and then by descending path)
                        var VolumeIdsInRootGroups = from rp in Params.RootsList
                                                    where Params.VolumeIdsWithMultipleRoots.Contains(rp.VolumeId) && rp.FileId >= 0
                                                    orderby rp.VolumeId
                                                    select rp;
                        List<ConvertDatabase73to74RootInfo> SortedRootsList = VolumeIdsInRootGroups.ThenByDescending(rp => rp.PathUpper).ToList();
                        foreach (ConvertDatabase73to74RootInfo root in SortedRootsList)
                        {   // Process all the roots that have FileId IS NOT -1
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Processing RootPathId={0}, VolumeId={1:n0}, RootGroupId={2}, Path=[{3}]{4}{5} ", 
                                        root.RootPathId, root.VolumeId, root.RootGroupId, root.ServerName, root.VolumePath, root.Path));
                            }
                            // Roots of a group that has already been handled through another root
                            // are skipped.
                            if (RootPathsProcessed.Contains(root.RootPathId))
                            {
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Root was already processed.");
                                }
                                continue;
                            }
                            RootPathsProcessed.Add(root.RootPathId);

                            List<FileIdDefinitionConvert> ParentFolders = new List<FileIdDefinitionConvert>();
                            // The chain comes back starting with the root's own folder, followed
                            // by its parent, and so on up to a folder with no parent.
                            GetRootParents(EntitiesContext, ParentFolders, root.FileId);
                            List<FileIdDefinitionConvert> FilesToCopy = new List<FileIdDefinitionConvert>();
                            foreach (FileIdDefinitionConvert ParentRecord in ParentFolders)
                            {
                                // Folders already in this group need no change; folders with no
                                // group are simply claimed; folders owned by another group must be
                                // copied.
                                if (ParentRecord.RootGroupId == root.RootGroupId)
                                    continue;   // This parent folder has already been assigned to this RootPathId
                                if (ParentRecord.RootGroupId == null)
                                {   // No RootGroupId assigned to this folder avail
                                    ParentRecord.RootGroupId = root.RootGroupId;
                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Updating: " + ParentRecord.ToString());
                                    }
                                    // The definition and all of its states move to this group at
                                    // once, keyed by FileId.
                                    await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext,
                                        "Update FileIdDefinitions Set RootGroupId=@P0 Where FileId=@P1 ", root.RootGroupId, ParentRecord.FileId);
                                    await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext,
                                        "Update FileStates Set RootGroupId=@P0 Where FileId=@P1 ", root.RootGroupId, ParentRecord.FileId);
                                }
                                else
                                {   // The parent record has already been sent to this volume and will have a different FileId
                                    FilesToCopy.Add(ParentRecord);
                                }
                            }
                            // When nothing needed copying, the other roots of this group are
                            // marked as done, because they share the same chain.
                            if (FilesToCopy.Count == 0)
                            {   // This RootPathId has no independent folders in the path, so we are done
                                foreach (ConvertDatabase73to74RootInfo rp in SortedRootsList.Where(rp => rp.RootPathId != root.RootPathId && rp.RootGroupId == root.RootGroupId).ToList())
                                {
                                    RootPathsProcessed.Add(rp.RootPathId);
                                }
                                continue;
                            }
                            // Go in reverse chrono order
                            long ExistingFileId = FilesToCopy[0].FileId;
                            long NewParentFolderFileId = 0;
                            long? ParentFolderId = null;
                            // Copies are made from the top of the chain downward, so each copy can
                            // use the copy made just before it as its parent; the first copy has
                            // no parent.
                            for(int ParentNdx = FilesToCopy.Count - 1; ParentNdx >= 0; --ParentNdx)
                            {
                                FileIdDefinitionConvert FileDefn = FilesToCopy[ParentNdx];      // Solidify for Lambda use below
                                MFTDbHubLib.FileIdDefinition NewFileIdRecord = new MFTDbHubLib.FileIdDefinition
                                {
                                    FileId = GetNewFileId(EntitiesContext),
                                    Flags = FileDefn.Flags,
                                    FullPath = FileDefn.FullPath,
                                    FullPathKey = FileDefn.FullPathKey,
                                    FullPathUpper = FileDefn.FullPathUpper,
                                    IsFolder = FileDefn.IsFolder,
                                    ParentFolderId = ParentFolderId,
                                    RootGroupId = root.RootGroupId,
                                    VolumeId = FileDefn.VolumeId
                                };
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Adding: " + NewFileIdRecord);
                                }
                                EntitiesContext.FileIdDefinitions.Add(NewFileIdRecord);
                                NewParentFolderFileId = NewFileIdRecord.FileId;

                                // The states of the original definition are read with a direct
                                // query, and each one is copied under the new FileId with a fresh
                                // FileInstanceId.
                                var ExistingStates = g_cMFTDb.SqlQuery<FileStateConvert>(EntitiesContext, "Select * from FileStates Where FileId=@P0 ", FileDefn.FileId);
                                foreach (var StateConvert in ExistingStates)
                                {
                                    MFTDbHubLib.FileState NewState = StateConvert.Clone();
                                    NewState.FileId = NewFileIdRecord.FileId;
                                    NewState.ParentFolderId = NewFileIdRecord.ParentFolderId.GetValueOrDefault();
                                    NewState.FileInstanceId = GetNewFileInstanceId(EntitiesContext);
                                    NewState.RootGroupId = root.RootGroupId;
                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Adding: " + NewState);
                                    }
                                    EntitiesContext.FileStates.Add(NewState);
                                }

                                // We also need to fix the RootPath for this root is pointing to updated record
                                foreach (MFTDbHubLib.RootPath rp in EntitiesContext.RootPaths
                                        .Where(rp => rp.Path.ToUpper() == NewFileIdRecord.FullPathUpper + "\\" && rp.VolumeId == root.VolumeId)
                                        .ToList())
                                {
                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Changing root FileId from {0:n0} to {1:n0} for {2}, RootPathId={3}", 
                                            rp.FileId, NewFileIdRecord.FileId, rp.Path, rp.RootPathId));
                                    }
                                    rp.FileId = NewFileIdRecord.FileId;
                                }
                                ParentFolderId = NewFileIdRecord.FileId;    // This is ParentFolderId for next record

                                // Save what we have done before proceeding. We use EF here so that it is batched in with other statments given their large volume
                                await g_cMFTDb.SaveChangesAsync(EntitiesContext);
                            } // End of For all parents to duplicate
                            // Now update all the file references to the original FileId in this root and all subfolders to point to the new FileId
                            // The ParentFolders records were duplicated above and any current file with the same FileId are entirely within this volume
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext,
                                "Update FileIdDefinitions Set ParentFolderId=@P0 Where ParentFolderId=@P1 ", NewParentFolderFileId, ExistingFileId);
                            await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext,
                                "Update FileStates Set ParentFolderId=@P0 Where ParentFolderId=@P1 ", NewParentFolderFileId, ExistingFileId);

                            // Other roots in the same group share the copied chain, so they are
                            // marked as done.
                            foreach (ConvertDatabase73to74RootInfo rp in SortedRootsList.Where(rp => rp.RootPathId != root.RootPathId && rp.RootGroupId == root.RootGroupId).ToList())
                            {
                                RootPathsProcessed.Add(rp.RootPathId);
                            }

                            await g_cMFTDb.SaveChangesAsync(EntitiesContext);
                        } // End of foreach root of volume id has roots as CHILDREN
                    } // End of EntitiesContext

                    // The checkpoint moves to 3 before the cancel check, so a stop at this point
                    // resumes in ConvertPart3.
                    m_UpgradeCheckpoint = 3;
                    g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);
                    if (CancelProcessing) throw new ApplicationException("Processing canceled by user. ");
                } // End of If Part 2

                return true;
            }
            catch (Exception cExcept)
            {
                SPIBaseSource.SPI_AssertErrAttach(cExcept);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Adds the definition for FileId and then all of its ancestors to ParentFolders, one query
        /// per level, until it reaches a record whose ParentFolderId is null. Every FileId in the
        /// chain must exist, because the first query result is read by index.
        /// </summary>
        private void GetRootParents(MftEntities EntitiesContext, List<FileIdDefinitionConvert> ParentFolders, long FileId)
        {   // Recursive Routine
            FileIdDefinitionConvert FileIdRecord = g_cMFTDb.SqlQuery<FileIdDefinitionConvert>(
                                            EntitiesContext, "Select * from FileIdDefinitions Where FileId=@P0 ", FileId)[0];
            ParentFolders.Add(FileIdRecord);
            if (FileIdRecord.ParentFolderId != null)
            {
                GetRootParents(EntitiesContext, ParentFolders, FileIdRecord.ParentFolderId.Value);
            }
        }

        /// <summary>
        /// Assigns a group to every definition that is still without one, in batches of 2000, by
        /// matching its path against the MFT roots on its volume. Definitions and their states are
        /// updated together, and anything that has no matching root is marked -1.
        /// </summary>
        private async Task<bool> ConvertPart3(ConvertParameters Params)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ConvertPart3");
                // These counts cover only this part's share, so the estimate depends on the rate
                // measured here.
                int Step3FilesToProcess = Params.TotalDefnToUpdate - Params.DefnsUpdated;
                int Step3FilesProcessed = 0;
                int Step3StatesToProcess = Params.TotalFileStatesToUpdate - Params.FileStatesUpdated;
                int Step3StatesProcessed = 0;
                // Projected Completion estimates
                double RecordsProcessedPerMinute = 300000;

                if (m_UpgradeCheckpoint == 3)
                {
                    // Paginate the update batches, because a large batch can deadlock the MFTEntitiesWrapper.
                    const int TakeCount = 2000;
                    // We start by finding all the FileIdDefinition records that are not entered yet and take them in bunches. We then lookup the virtual path to locate the one we should associate with it, and then update
                    // first the SQL statement, and then we update the data context for the update so far.
                    Dictionary<Guid, ConvertDatabase73to74RootInfo> RootDictionary = (from rp in Params.RootsList where rp.FileId >= 0 select rp).ToDictionary(x => x.RootPathId, y => y);
                    DateTime StartTimeForUpdates = DateTime.UtcNow;
                    DateTime TimeForNextEstimate = DateTime.UtcNow.AddMinutes(1.0);
                    bool MoreToProcess = true;
                    // Every record fetched leaves the batch with a non-null group (a real id or
                    // -1), so the next query returns new rows and the loop moves forward.
                    while (MoreToProcess)
                    {
                        if (DateTime.UtcNow >= TimeForNextEstimate)
                        {
                            TimeForNextEstimate = DateTime.UtcNow.AddMinutes(1.0);
                            double AvgMinutes = (DateTime.UtcNow - StartTimeForUpdates).TotalMinutes;
                            RecordsProcessedPerMinute = Step3FilesProcessed / AvgMinutes;
                        }
                        // Example: 900,000 definitions left ÷ 300,000 = 3; 2,000,000 states left ÷
                        // 1,670,000 = 1 (integer division); an index estimate of 0.286; plus 2
                        // gives 6.286 minutes.
                        DateTime CompletionTime = DateTime.Now.AddMinutes((Step3FilesToProcess - Step3FilesProcessed) / RecordsProcessedPerMinute
                            + (Step3StatesToProcess - Step3StatesProcessed) / Params.StatesPerMinute + Params.DurForFileStatesIndex + 2.0);
                        m_EstimatedCompletionMsg = string.Format("Estimated Completion: {0:T},", CompletionTime);
                        lblDetailMsg.Text = "";
                        await DisplayStatusAsync();

                        // A new context per batch means a cancel leaves every earlier batch
                        // already stored.
                        using (MFTDbHubLib.MFTEntitiesWrapper EntitiesWrapper = g_cMFTDb.CreateMftEntitiesWrapper())
                        {
                            MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                            EntitiesContext.Database.CommandTimeout = 120000; // Long commands possible

                            List<FileIdInfo> FileIdRecords = await g_cMFTDb.SqlQueryAsync<FileIdInfo>(EntitiesContext,
                                string.Format("Select top {0} FileId, ParentFolderId, FullPathUpper, IsFolder, VolumeId, RootGroupId ", TakeCount) +
                                    "from FileIdDefinitions with(index(IX_RootGroupId_FullPathKey)) Where RootGroupId is null ");
                            // A batch smaller than 2000 is the last one. If exactly 2000 rows
                            // remain, one extra pass finds none, and that pass updates nothing.
                            MoreToProcess = (FileIdRecords.Count == TakeCount);

                            foreach (FileIdInfo IdRecord in FileIdRecords)
                            {   // isolate the string we need to find the root across
                                // Here cancelling needs a confirmation; if the user declines, the
                                // flag is cleared and processing carries on.
                                if (CancelProcessing)
                                {   // Cancel requested, so confirm it
                                    if (g_WPFThemes.DisplayConfirm("Are you sure you want to cancel process? The database will not be in a state that can be used. You can resume processing if you start again, but estimates will not be accurate. "))
                                    {
                                        throw new ApplicationException("Processing canceled by user. ");
                                    }
                                    CancelProcessing = false;
                                }
                                string FolderPathUpper = IdRecord.FullPathUpper;
                                // Example: folder \DATAX becomes \DATAX\ and does not match the
                                // root \DATA\, while folder \DATA becomes \DATA\ and does match
                                // it.
                                if (IdRecord.IsFolder)
                                    FolderPathUpper += "\\";  // We want to match wheter the last character is a path separator to prevent overlaps on partial directory names.
                                // The first match in list order wins, which for nested roots on
                                // one volume is the shorter, outer path. When nothing matches,
                                // FirstOrDefault gives Guid.Empty.
                                Guid RootLocalPathId = Params.RootsList.Where(rp => rp.VolumeId == IdRecord.VolumeId && rp.FileId >= 0 && FolderPathUpper.StartsWith(rp.PathUpper)).Select(rp => rp.RootPathId).FirstOrDefault();
                                if (RootLocalPathId == Guid.Empty)
                                {
                                    // -1 marks a definition that lies under no MFT root;
                                    // ConvertPart4 deletes these.
                                    IdRecord.RootGroupId = -1;
                                }
                                else
                                {
                                    IdRecord.RootGroupId = RootDictionary[RootLocalPathId].RootGroupId;
                                }
                            } // End of For each filestate to update.

                            // Grouping by the assigned id lets each group be written with one
                            // UPDATE for definitions and one for states.
                            var UpdateGroups = FileIdRecords.GroupBy(fd => fd.RootGroupId).Select(GroupList => GroupList).ToList();
                            foreach (var GroupItem in UpdateGroups)
                            {
                                StringBuilder FileIdList = new StringBuilder(4096);
                                foreach (FileIdInfo FileIdRecord in GroupItem)
                                {
                                    FileIdList.Append(FileIdRecord.FileId.ToString());
                                    FileIdList.Append(',');
                                }
                                // Remove trailing separator
                                --FileIdList.Length;
                                // The IN list is built only from numeric FileId values; the group
                                // id is passed as a parameter.
                                int DefnsChanged = await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext,
                                    "Update FileIdDefinitions Set RootGroupId=@P0 " +
                                        string.Format("Where FileId in ({0}) ", FileIdList.ToString()), GroupItem.Key);
                                Step3FilesProcessed += DefnsChanged;
                                Params.DefnsUpdated += DefnsChanged;
                                lblProgress.Text = string.Format("Processed {0:n0} of {1:n0} file definitions. ", Params.DefnsUpdated, Params.TotalDefnToUpdate) + Environment.NewLine +
                                                    string.Format("Processed {0:n0} of {1:n0} file states. ", Params.FileStatesUpdated, Params.TotalFileStatesToUpdate);

                                // States are matched by FileId, so they take the same group as
                                // their definition.
                                int StatesChanged = await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext,
                                    "Update FileStates Set RootGroupId=@P0 " +
                                        string.Format("Where FileId in ({0}) ", FileIdList.ToString()), GroupItem.Key);
                                Step3StatesProcessed += StatesChanged;
                                Params.FileStatesUpdated += StatesChanged;

                                lblProgress.Text = string.Format("Processed {0:n0} of {1:n0} file definitions. ", Params.DefnsUpdated, Params.TotalDefnToUpdate) + Environment.NewLine +
                                                    string.Format("Processed {0:n0} of {1:n0} file states. ", Params.FileStatesUpdated, Params.TotalFileStatesToUpdate);
                            } // End of Foreach RootGroupId group
                        } // End of Using EntitiesContext - Put into each one so it will be partial if we cancel in the middle. FileState updates can take 15 minutes each
                    } // End of While not done

                    // Checkpoint 4 is set before the cancel check, so this part's work counts as
                    // finished either way.
                    m_UpgradeCheckpoint = 4;
                    g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);
                    if (CancelProcessing) throw new ApplicationException("Processing canceled by user. ");
                }  // End of If part 3
                else
                {
                    // When this part was already finished on an earlier run, all definitions count
                    // as processed for the progress lines.
                    Params.DefnsUpdated = Params.TotalDefnToUpdate;
                }
                return true;
            }
            catch (Exception cExcept)
            {
                SPIBaseSource.SPI_AssertErrAttach(cExcept);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Removes rows left without a group or marked -1, replaces indexes for the new access
        /// patterns, and maps queued folder scans onto root groups. It runs on every call and sets
        /// the checkpoint to -1 first, so a failure anywhere in it leaves a run that cannot be
        /// resumed.
        /// </summary>
        private async Task<bool> ConvertPart4(ConvertParameters Params)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ConvertPart4");
                m_UpgradeCheckpoint = -1;
                g_cMFTDb.ControlValueSet("UpgradeCheckpoint", m_UpgradeCheckpoint);

                using (MFTDbHubLib.MFTEntitiesWrapper EntitiesWrapper = g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    EntitiesContext.Database.CommandTimeout = 120000; // Long commands possible

                    DateTime StartTime = DateTime.Now;
                    // Integer division again: for example, 3,500,000 states gives 3 × 0.143 + 2 =
                    // 2.429 minutes from now.
                    DateTime Completion = StartTime.AddMinutes(Params.TotalFileStatesToUpdate / 1000000 * 0.143 + 2);
                    m_EstimatedCompletionMsg = string.Format("Estimated Completion: {0:T},", Completion);
                    lblProgress.Text = string.Format("Processed {0:n0} of {1:n0} file definitions. ", Params.DefnsUpdated, Params.TotalDefnToUpdate) + Environment.NewLine +
                                        string.Format("Processed {0:n0} of {1:n0} file states. ", Params.FileStatesUpdated, Params.TotalFileStatesToUpdate);
                    lblDetailMsg.Text = "Removing obsolete records. ";
                    await DisplayStatusAsync();

                    // Since this could potentially remove many recors over time, we loop through these till there none left to remove
                    int TotalObsoleteFilesDeleted = 0;
                    int TotalObsoleteStatesDeleted = 0;
                    // States are deleted before definitions, so no state is left behind pointing
                    // at a definition that was removed in the same pass.
                    TotalObsoleteStatesDeleted += await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "delete FileStates Where RootGroupId is null ");
                    TotalObsoleteFilesDeleted += await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "delete FileIdDefinitions Where RootGroupId is null ");
                    // -----------------------------------------------------------------------------------------------
                    // Then remove any records that could not be assigned. Root records are missing locally assigned virtual paths in the FileId system, so they have to be removed. No sense marking them as deleted.
                    lblDetailMsg.Text = string.Format(string.Format("Removed {0:n0} obsolete files, {1:n0} states. ", TotalObsoleteFilesDeleted, TotalObsoleteStatesDeleted));
                    await DisplayStatusAsync();

                    // The volume scan system no longer stores the volume path on the server, but use RootGroups instead so we can scan immediately. This works well for Server/Drive concept.
                    // -----------------------------------------------------------------------------------------------
                    // Remove Root/Share references. They shouldn't exist.  The VolumeId based record will show the volumes.
                    // -----------------------------------------------------------------
                    List<int> VolumeIdList = await g_cMFTDb.SqlQueryAsync<int>(EntitiesContext, "Select distinct VolumeId from FileIdDefinitions Where RootGroupId=-1 ");
                    int VolNum = 0;
                    foreach (int VolumeId in VolumeIdList)
                    {
                        ++VolNum;
                        // All states of this volume that are marked -1 are deleted in one
                        // statement, before its definitions.
                        TotalObsoleteStatesDeleted += await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "delete FileStates Where VolumeId=@P0 and RootGroupId=-1 ", VolumeId);
                        lblDetailMsg.Text = string.Format("Removing obsolete records for volume {0:n0} of {1:n0}", VolNum, VolumeIdList.Count) + Environment.NewLine + 
                            string.Format(string.Format("Removed {0:n0} obsolete files, {1:n0} states. ", TotalObsoleteFilesDeleted, TotalObsoleteStatesDeleted));
                        await DisplayStatusAsync();

                        while (true)
                        {
                            if (CancelProcessing) throw new ApplicationException("Processing canceled by user. ");
                            // Picks up to 2000 definitions marked -1 that no other definition
                            // names as its parent. Deleting these leaves makes their parents the
                            // next leaves, so the chains are removed from the bottom up.
                            var FileIdsToDelete = await g_cMFTDb.SqlQueryAsync<long>(EntitiesContext, "Select top 2000 fd2.FileId from FileIdDefinitions as fd2 left join FileIdDefinitions as fd3 on fd3.ParentFolderId = fd2.FileId where fd2.VolumeId=@P0 and fd2.RootGroupId=-1 and fd3.FileId is null ", VolumeId);
                            if (FileIdsToDelete.Count == 0)
                                break;

                            StringBuilder FileIdList = new StringBuilder(4096);
                            foreach (var FileId in FileIdsToDelete)
                            {
                                FileIdList.AppendFormat("{0},", FileId);
                            }
                            // Remove trailing separator
                            --FileIdList.Length;

                            int NumChanged = await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "delete FileIdDefinitions Where FileId in (" + FileIdList.ToString() + ") ");
                            TotalObsoleteFilesDeleted += NumChanged;
                            lblDetailMsg.Text = string.Format("Removing obsolete records for volume {0:n0} of {1:n0}", VolNum, VolumeIdList.Count) + Environment.NewLine +
                                                string.Format(string.Format("Removed {0:n0} obsolete files, {1:n0} states. ", TotalObsoleteFilesDeleted, TotalObsoleteStatesDeleted));
                            await DisplayStatusAsync();
                            // The loop ends when no leaves are found, or when a delete removes
                            // nothing.
                            if (NumChanged == 0)
                                break;
                        } // End of While there are more virtual children on roots

                    } // End of Foreach volume id of a RootPath

                    lblDetailMsg.Text = "Removing obsolete records. ";
                    await DisplayStatusAsync();
                    // Catches any state marked -1 that is left after the per-volume passes.
                    TotalObsoleteStatesDeleted += await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "delete FileStates Where RootGroupId=-1 ");
                    lblDetailMsg.Text = string.Format("Removing obsolete records for volume {0:n0} of {1:n0}", VolNum, VolumeIdList.Count) + Environment.NewLine +
                                        string.Format(string.Format("Removed {0:n0} obsolete files, {1:n0} states. ", TotalObsoleteFilesDeleted, TotalObsoleteStatesDeleted));
                    await DisplayStatusAsync();

                    while (true)
                    {
                        if (CancelProcessing) throw new ApplicationException("Processing canceled by user. ");
                        // The same leaf-first deletion, now across all volumes, for definitions
                        // marked -1 that are still left.
                        var FileIdsToDelete = await g_cMFTDb.SqlQueryAsync<long>(EntitiesContext, "Select top 2000 fd2.FileId from FileIdDefinitions as fd2 left join FileIdDefinitions as fd3 on fd3.ParentFolderId = fd2.FileId where fd2.RootGroupId=-1 and fd3.FileId is null ");
                        if (FileIdsToDelete.Count == 0)
                            break;

                        StringBuilder FileIdList = new StringBuilder(4096);
                        foreach (var FileId in FileIdsToDelete)
                        {
                            FileIdList.AppendFormat("{0},", FileId);
                        }
                        // Remove trailing separator
                        --FileIdList.Length;

                        int NumChanged = await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "delete FileIdDefinitions Where FileId in (" + FileIdList.ToString() + ") ");
                        TotalObsoleteFilesDeleted += NumChanged;
                        lblDetailMsg.Text = string.Format("Removing obsolete records for volume {0:n0} of {1:n0}", VolNum, VolumeIdList.Count) + Environment.NewLine +
                                            string.Format(string.Format("Removed {0:n0} obsolete files, {1:n0} states. ", TotalObsoleteFilesDeleted, TotalObsoleteStatesDeleted));
                        await DisplayStatusAsync();
                        if (NumChanged == 0)
                            break;
                    } // End of While there are more virtual children on roots

                    // The three drops run in order within one try, so a failure stops the drops
                    // after it; any exception is ignored and the step moves on.
                    try
                    {   // Drop these so we can index on it later when it is created, and so we have a better index for these queries.
                        await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_VolumeId_FileInstanceId] ON [dbo].[FileStates] ");
                        await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_TempRootGroupId] ON [dbo].[FileStates] ");
                        await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_VolumeId_FullPathKey] ON [dbo].[FileIdDefinitions]");
                    }
                    catch { }

                    lblDetailMsg.Text = "Adding new index for FileStates. ";
                    await DisplayStatusAsync();
                    try
                    {   // Add it back for new access patterns
                        // The new index is unique on RootGroupId and FileInstanceId; if building
                        // it fails, the error is ignored and the part continues.
                        await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "CREATE UNIQUE NONCLUSTERED INDEX [IX_RootGroupId_FileInstanceId] ON [dbo].[FileStates] ([RootGroupId] ASC,[FileInstanceId] ASC) INCLUDE([Flags]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
                    }
                    catch { }

                    // Fix Folders Scan System
                    // -----------------------------------------------------------------------------------------------
                    StartTime = DateTime.Now;
                    // A flat two-minute estimate is used for the scan queue work.
                    Completion = StartTime.AddMinutes(2);
                    m_EstimatedCompletionMsg = string.Format("Estimated Completion: {0:T},", Completion);
                    lblDetailMsg.Text = "Updating QueuedFolderScans...";
                    await DisplayStatusAsync();
                    // Fix the QueuedFolderScans Records to relate to a RootGroup instead so they are unmounted when needed.
                    foreach (var ScanItem in WelreRix.EntityHelper.ExecuteLinqQuery<List<MFTDbHubLib.QueuedFolderScan>>(
                                                                                () => (from m in EntitiesContext.QueuedFolderScans select m).ToList(), "FolderScanList"))
                    {
                        // Takes the first root in list order on the same volume whose upper path
                        // is a prefix of VolScanPath; this list also includes non-MFT roots.
                        ConvertDatabase73to74RootInfo RootInfo = Params.RootsList.Where(rp => rp.VolumeId == ScanItem.VolumeId && ScanItem.VolScanPath.StartsWith(rp.PathUpper)).FirstOrDefault();
                        if (RootInfo != null)
                        {
                            // Scans with no matching root keep the 0 written in ConvertPart1.
                            ScanItem.RootGroupId = RootInfo.RootGroupId;
                        }
                    }
                    await DisplayStatusAsync();
                    await g_cMFTDb.SaveChangesAsync(EntitiesContext);
                    // Since we don't keep the UNC path for the remote location, we cannot do more here
                    await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "Delete QueuedFolderScans Where RootGroupId=0 ");

                    lblDetailMsg.Text = "Creating new indexes for QueuedFolderScans. ";
                    await DisplayStatusAsync();
                    // Each old index is dropped and its replacement created in order; a failure
                    // stops the rest, and the error is attached to the trace but not rethrown, so
                    // the part still returns true.
                    try {
                        await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_VolumeId_VolScanPathKey] ON [dbo].[QueuedFolderScans]");
                        await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_RootGroupId_VolScanPathKey] ON [dbo].[QueuedFolderScans] ([RootGroupId] ASC,[VolScanPathKey] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]");

                        await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_Priority_WhenToScan] ON [dbo].[QueuedFolderScans]");
                        await g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_RootGroupId_Priority_WhenToScan] ON [dbo].[QueuedFolderScans] ([RootGroupId] ASC,[Priority] DESC,[WhenToScan] ASC) INCLUDE([BusyHubId]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]");
                    } catch(Exception cExcept) {
                        SPIBaseSource.SPI_AssertErrAttach(cExcept);
                    }
                }  // End Of EntitiesContext
                return true;   
            }
            catch (Exception cExcept)
            {
                SPIBaseSource.SPI_AssertErrAttach(cExcept);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Hands out the next FileId from this hub's claimed range and writes the new position back
        /// after every call. Example: with FileIdNext 7 and FileIdLast 7, it returns 7 and stores
        /// FileIdNext 8; the following call sees 8 &gt; 7 and claims a new range first.
        /// </summary>
        private long GetNewFileId(MftEntities EntitiesContext)
        {   // This is a non-concurrent emulation of the GetNewHubFileId EDMX function
            // The row is read without tracking on every call, so each call sees the value written
            // by the call before it; this hub's row must exist.
            HubControl HubControl = EntitiesContext.HubControls.AsNoTracking().Where(h => h.HubId == g_cMFTDb.HubId).FirstOrDefault();
            if (HubControl.FileIdNext > HubControl.FileIdLast)
                GetNewFileIdRange(EntitiesContext, HubControl);
            long NewFileId = HubControl.FileIdNext;
            ++HubControl.FileIdNext;
            // Both ends of the range are written, so a range just claimed by GetNewFileIdRange is
            // stored along with the new FileIdNext.
            g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Update HubControls Set FileIdNext= @P0, FileIdLast=@P1 Where HubId=@P2 ", HubControl.FileIdNext, HubControl.FileIdLast, g_cMFTDb.HubId);
            return NewFileId;
        }

        /// <summary> Get a FileId range when the Hub's current range is exhausted.</summary>
        /// <remarks>This routine passes over concurrency as it is not required by the calling logic.</remarks>
        /// <param name="HubControl"></param>
        private void GetNewFileIdRange(MftEntities EntitiesContext, HubControl HubControl)
        {   // Goal is to grab 1,000 contiguous values from the master control record. Since only one record can only be in the Hub range, we can always use that record
            // Claims 1000 FileIds from the HubId 0 row using a compare-and-update loop, and stores
            // the new range on the HubControl object it was given.
            int RowsAffected = 0;
            long NewFileIdNext = 0;
            long NewFileIdLast = 0;
            do
            {     // Get the Master record FileId ranges
                // The master row is read again, untracked, on every attempt, so a retry works from
                // its current value.
                HubControl MstRecord = WelreRix.EntityHelper.ExecuteLinqQuery<HubControl>(
                                                    () => EntitiesContext.HubControls.AsNoTracking().Where(m => m.HubId == 0).FirstOrDefault(), "MasterRanageRecord");
                NewFileIdNext = MstRecord.FileIdNext;
                NewFileIdLast = NewFileIdNext + (long)1000 - 1;  // Don't know what batch size we will need. 
                // Example: if the master's FileIdNext is 40000, this hub gets 40000 to 40999 and
                // the master moves to 41000, but only if its value is still 40000. Otherwise no
                // row changes and the loop tries again.
                RowsAffected = g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Update HubControls Set FileIdNext=@P0, AlterDate=GETUTCDATE() Where HubId=0 and FileIdNext=@P1 ", NewFileIdLast + 1, NewFileIdNext);  // Only update if FileIdNext is still the same value
            } while (RowsAffected <= 0);    // We don't care if it is concurrent in this case.

            // Only the in-memory object changes here; GetNewFileId writes the range to this hub's
            // row.
            HubControl.FileIdNext = NewFileIdNext;
            HubControl.FileIdLast = NewFileIdLast;
        } // End Of GetNewFileIdRange

        /// <summary>
        /// Works like GetNewFileId, but for FileInstanceId. It uses the columns that ConvertPart1
        /// added to HubControls, so it can run only after checkpoint 1.5.
        /// </summary>
        internal long GetNewFileInstanceId(MftEntities EntitiesContext)
        {   // This is a non-concurrent emulation of the GetNewHubFileInstanceID EDMX function
            // Read untracked on every call so that the value written by the previous call is seen.
            HubControl HubControl = EntitiesContext.HubControls.AsNoTracking().Where(h => h.HubId == g_cMFTDb.HubId).FirstOrDefault();
            // Hubs other than HubId 0 start with Next 1 and Last 0, so their first call always
            // claims a range.
            if (HubControl.FileInstanceIdNext > HubControl.FileInstanceIdLast)
                GetNewFileInstanceIdRange(EntitiesContext, HubControl);
            long NewFileInstanceId = HubControl.FileInstanceIdNext;

            ++HubControl.FileInstanceIdNext;
            // The position and the limit are written back together after every id handed out.
            g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Update HubControls Set FileInstanceIdNext= @P0, FileInstanceIdLast=@P1 Where HubId=@P2 ", HubControl.FileInstanceIdNext, HubControl.FileInstanceIdLast, g_cMFTDb.HubId);
            return NewFileInstanceId;
        }

        /// <summary> Get a FileInstanceId range when the Hub's current range is exhausted.</summary>
        /// <remarks>This routine passes over concurrency as it is not required by the calling logic.</remarks>
        /// <param name="HubControl"></param>
        private void GetNewFileInstanceIdRange(MftEntities EntitiesContext, HubControl HubControl)
        {   // Goal is to grab 1,000 contiguous values from the master control record. Since only one record can only be in the Hub range, we can always use that record
            // Claims 1000 FileInstanceIds from the HubId 0 row with the same compare-and-update
            // loop that GetNewFileIdRange uses.
            int RowsAffected = 0;
            long NewFileInstanceIdNext = 0;
            long NewFileInstanceIdLast = 0;
            do
            {     // Get the Master record FileInstanceId ranges
                HubControl MstRecord = WelreRix.EntityHelper.ExecuteLinqQuery<HubControl>(
                                                    () => EntitiesContext.HubControls.AsNoTracking().Where(m => m.HubId == 0).FirstOrDefault(), "MasterRanageRecord");
                // Example: the master's FileInstanceIdNext of 5001 gives this hub 5001 to 6000 and
                // moves the master to 6001.
                NewFileInstanceIdNext = MstRecord.FileInstanceIdNext;
                NewFileInstanceIdLast = NewFileInstanceIdNext + (long)1000 - 1;  // Don't know what batch size we will need. 
                // When another writer has changed the master first, no row matches, RowsAffected
                // is 0, and the loop reads again.
                RowsAffected = g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Update HubControls Set FileInstanceIdNext=@P0, AlterDate=GETUTCDATE() Where HubId=0 and FileInstanceIdNext=@P1 ", NewFileInstanceIdLast + 1, NewFileInstanceIdNext);  // Only update if FileId/FileInstanceID is still the same value
            } while (RowsAffected <= 0);    // We don't care if it is concurrent in this case.

            // The caller, GetNewFileInstanceId, writes the new range to this hub's row.
            HubControl.FileInstanceIdNext = NewFileInstanceIdNext;
            HubControl.FileInstanceIdLast = NewFileInstanceIdLast;
        } // End Of GetNewFileInstanceIdRange

        /// <summary>This executes every second to update the operations window in realtime. </summary>
        /// <remarks>
        /// Do not use this method directly. It is triggered on a thread that calls this every second to see and update the dialog.
        /// This routine DOES NOT display errors to the user, because it is executed in a non-EDT.
        /// </remarks>
        /// <returns>None</returns>
        private void TimerUpdate()
        {
            // Starts at 0 so that SPIExit in finally has a value even if SPIEnter throws.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".TimerUpdate");
                // Checked after each one-second sleep, so the loop ends at most about a second
                // after the stopwatch stops.
                while (m_Stopwatch.IsRunning)
                {
                    System.Threading.Thread.Sleep(1000);
                    // BeginInvoke queues DisplayStatus on the UI thread and does not wait for it,
                    // so a busy UI thread never holds this loop up.
                    Dispatcher.BeginInvoke(new Action(() => DisplayStatus()));
                } // end of display while
            } // end of try
            catch (Exception cExcept)
            {
                // Errors are only attached to the trace; nothing is shown to the user from this
                // background thread.
                SPIBaseSource.SPI_AssertErrAttach(cExcept);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        } // End Of TimerUpdate
    } // end of MainWindow class
} // end of namespace MFTDbUpgrade74
