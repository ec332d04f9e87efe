/*
 * Converts an older job database into the MFT database from a WPF window, and exposes busy and
 * progress text that the window binds to through INotifyPropertyChanged. The constructor sets up
 * the shared logging and theme objects in Globals before the XAML is built. ConvertV8Database
 * reads a few anchor rows from the target database, runs the ConvertV8* steps, which share their
 * results through the m_Migrated* fields, and then adds each collected batch to one entity context
 * and saves it. BusyTaskMessage and BusyProgressMessage can be set from any thread; they move onto
 * the window's dispatcher before touching controls or raising change events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

using System.Windows;
using System.Windows.Controls;


using System.Reflection;

using LandaRia;
using SPIStdBaseWLib;
using SPIWPFLib;
using IxlaLia;

using Telerik.Windows.Controls;
using SPIStdEnumLib;

using MFTDbHubLib;
using System.Runtime.CompilerServices;
using MFTCommonLib;
using SPICryptoLib;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.Runtime;
using MFTObjSecurityLib;

namespace MFTUtil
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Used as the prefix of the trace names passed to SPIEnter.
        /// </summary>
        private const string ModuleName = "MainWindow";
        /// <summary>
        /// Bit tested against Server.Flags; a migrated server with this bit set keeps its full name
        /// during the host-suffix trimming in ConvertV8Database.
        /// </summary>
        private const int HubServerFlag = 64;

        private int m_RecCount;
        /// <summary>
        /// Source database version; ConvertV8Database trims host suffixes from server names only
        /// when this is below 70.
        /// </summary>
        private int m_SourceDBVersion;
        private Dictionary<JobFolderTypes, MFTDbHubLib.DesktopFolder> m_DefaultDesktopFolderList;
        private bool m_CheckedDisabledServersIsChecked;
        private bool UpgradeTranslations_DisplayedWarning;
        private bool EventsSubscribed;

        private string m_WelcomeMessage = "";
        private string m_ProgressMessage = "";
        private int m_MaxV8SourceDBVersionSupported = 84;
        private string m_TruncatedText = "";
        private SPIBaseSource.EventSeverity m_V7DefaultAlertThreshold = SPIBaseSource.EventSeverity.Warning;

        /// <summary>
        /// These in-memory collections hold the entities built by the conversion steps; nothing in
        /// them reaches the database until the save phase of ConvertV8Database adds each non-empty
        /// one to the context.
        /// </summary>
        private Dictionary<int, MFTDbHubLib.Server> m_MigratedServers = new Dictionary<int, MFTDbHubLib.Server>();
        private Dictionary<string, MFTDbHubLib.AgentConfig> m_MigratedV8AgentConfigs = new Dictionary<string, MFTDbHubLib.AgentConfig>();
        private Dictionary<Guid, MFTDbHubLib.AgentConfig> m_MigratedV9AgentConfigs = new Dictionary<Guid, MFTDbHubLib.AgentConfig>();
        private List<MFTDbHubLib.AgentConfig> m_GeneratedV8Configs = new List<MFTDbHubLib.AgentConfig>();
        private List<MFTDbHubLib.AgentAdapter> m_ConvertedAgentAdapters = new List<MFTDbHubLib.AgentAdapter>();
        private Dictionary<string, MFTDbHubLib.AgentConnection> m_MigratedV8AgentConnections = new Dictionary<string, MFTDbHubLib.AgentConnection>();
        private List<MFTDbHubLib.AgentConnection> m_MigratedV9AgentConnections = new List<MFTDbHubLib.AgentConnection>();
        private Dictionary<int, MFTDbHubLib.ArchiveRule> m_MigratedV8ArchiveRules = new Dictionary<int, MFTDbHubLib.ArchiveRule>();
        private Dictionary<Guid, MFTDbHubLib.ArchiveRule> m_MigratedV9ArchiveRules = new Dictionary<Guid, MFTDbHubLib.ArchiveRule>();
        private List<MFTDbHubLib.ArchiveRuleInterval> m_MigratedArchiveRuleIntervals = new List<MFTDbHubLib.ArchiveRuleInterval>();
        private Dictionary<string, MFTDbHubLib.SmtpProfile> m_MigratedSmtpProfiles = new Dictionary<string, MFTDbHubLib.SmtpProfile>();
        private Dictionary<Guid, MFTDbHubLib.SmtpProfile> m_MigratedV8V9SmtpProfiles = new Dictionary<Guid, MFTDbHubLib.SmtpProfile>();
        private Dictionary<string, MFTDbHubLib.AlertDefn> m_MigratedAlertDefns = new Dictionary<string, MFTDbHubLib.AlertDefn>();
        private Dictionary<Guid, MFTDbHubLib.AlertDefn> m_MigratedV8V9AlertDefns = new Dictionary<Guid, MFTDbHubLib.AlertDefn>();
        private Dictionary<int, MFTDbHubLib.FtpProfile> m_MigratedFtpProfiles = new Dictionary<int, MFTDbHubLib.FtpProfile>();
        private Dictionary<int, MFTDbHubLib.Schedule> m_MigratedSchedules = new Dictionary<int, MFTDbHubLib.Schedule>();
        private Dictionary<string, MFTDbHubLib.SPI_Control> m_MigratedControlRows = new Dictionary<string, MFTDbHubLib.SPI_Control>();
        private Dictionary<int, Dictionary<JobFolderTypes, MFTDbHubLib.DesktopFolder>> m_MigratedDesktopFolders = new Dictionary<int, Dictionary<JobFolderTypes, MFTDbHubLib.DesktopFolder>>();
        private Dictionary<int, MFTDbHubLib.DesktopFolder> m_DesktopFoldersFromSchedules = new Dictionary<int, MFTDbHubLib.DesktopFolder>();
        private Dictionary<int, MFTDbHubLib.RuleSet> m_MigratedRelationRoots = new Dictionary<int, MFTDbHubLib.RuleSet>();
        private Dictionary<int, MFTDbHubLib.Interval> m_MigratedIntervals = new Dictionary<int, MFTDbHubLib.Interval>();
        private Dictionary<int, MFTDbHubLib.IntervalSet> m_MigratedIntervalSets = new Dictionary<int, MFTDbHubLib.IntervalSet>();
        private List<MFTDbHubLib.IntervalSizeFilter> m_MigratedIntervalSizeFilters = new List<MFTDbHubLib.IntervalSizeFilter>();
        private Dictionary<string, MFTDbHubLib.RootPath> m_MigratedV8RootPaths = new Dictionary<string, MFTDbHubLib.RootPath>();
        private Dictionary<string, MFTDbHubLib.RootPath> m_MigratedV8BackupRootPaths = new Dictionary<string, MFTDbHubLib.RootPath>();
        private Dictionary<Guid, MFTDbHubLib.RootPath> m_MigratedV9RootPaths = new Dictionary<Guid, MFTDbHubLib.RootPath>();
        private Dictionary<long, MFTDbHubLib.Volume> m_MigratedVolumes = new Dictionary<long, MFTDbHubLib.Volume>();
        private Dictionary<string, MFTDbHubLib.Rule> m_MigratedRelationRules = new Dictionary<string, MFTDbHubLib.Rule>();
        private List<MFTDbHubLib.RulePath> m_MigratedRulePaths = new List<MFTDbHubLib.RulePath>();
        private List<MFTDbHubLib.Security> m_MigratedSecurity = new List<MFTDbHubLib.Security>();
        private int ConvertV8RootPaths_NextStorageAcctId = -1;
        private int ConvertV9RootPaths_NextStorageAcctId = -1;
        private List<int> m_SkippedRelations = new List<int>();
        private string m_SureSyncDBName = "";

        public MainWindow()
        {
            // Stays 0 if SPIEnter never returns, and is still passed to SPIExit in the finally
            // block.
            int UTEnter = 0;

            const String PRODUCTNAME = "SureSync MFT";
            const SPIBaseSource.ProductIds PRODUCTID = LandaRia.SPIBase.ProductIds.MFT;
            String SPI_AssemblyFileVersion = SPIBaseSource.SPI_AssemblyFileVersion();

            // The shared SPIBase instance must exist before anything else here, because the log
            // setup and SPIEnter below both go through SPIBaseSource.cSPI.
            SPIBaseSource.cSPI = new LandaRia.SPIBase(PRODUCTNAME, PRODUCTID,
                                                           SPIBaseSource.SPI_ProductVersion(),
                                                           SPI_AssemblyFileVersion,
                                                           true,
                                                           LandaRia.SPIBase.SPIProgramIds.MFTUtil);
            // Log file names get no date prefix and begin with the product trace prefix followed
            // by MFTUtil. Logging starts before the traced section so the constructor's own enter
            // and exit lines are captured.
            SPIBaseSource.cSPI.cSPILog.StartFileNameWithDate = false;
            SPIBaseSource.cSPI.cSPILog.LogFileNamePrefix = String.Concat(SPIBaseSource.cSPI.ProductTracePrefix, "MFTUtil");
            SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 1000);

            // Log MainWindow constructor Enter & Exit
            try
            {
                UTEnter = SPIBaseSource.cSPI.SPIEnter(String.Concat(ModuleName, ".", MethodBase.GetCurrentMethod().Name), SPIBaseSource.EnterExitTraceLevels.ExternalPublicMethod);

                // The window-side helper wraps the same SPIBase instance, and the IO helper
                // receives both, so all three log through one object.
                Globals.g_cSPIW = new SPIStdBaseWLib.SPIBaseW(SPIBaseSource.cSPI);

                VelvaTec.IOHelper.SetSPIBase(SPIBaseSource.cSPI, Globals.g_cSPIW);

                Globals.g_WPFThemes = new WPFTheme(SPIBaseSource.cSPI, System.Windows.Application.Current);

                // InitializeComponent builds the XAML controls; BusyIndicator, cmdClose and
                // cmdCancel, which the property setters below use, exist only after it.
                InitializeComponent();

                // Published only after the controls are built, so code that reaches the window
                // through Globals sees a complete one.
                Globals.g_MainWindow = this;
            }
            catch (Exception ex)
            {
                // The exception is attached to the log and rethrown, so a failed setup aborts
                // construction of the window; the finally block still writes the exit trace.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(UTEnter);
            }

            // Runs outside the traced block, after the window is fully built.
            SubscribeToEvents();
        } // MainWindow()

        public bool CancelRequested { get; set; }
        public string SureSyncDBName
        {
            get
            {
                return m_SureSyncDBName;
            }
            set
            {
                // Change events fire only on a real change, so bindings are not refreshed when the
                // same value is assigned again.
                if(value != m_SureSyncDBName)
                {
                    m_SureSyncDBName = value;

                    WindowPropertyChanged("SureSyncDBName");
                }
            }
        }
  
        public string MFTHubName
        {
            get
            {
                // Returns the display name of the first MRU entry, or an empty string when no
                // database object exists or its list is empty.
                if (Globals.g_cMFTDb == null || Globals.g_cMFTDb.DbMRUList.Count == 0)
                    return "";

                return Globals.g_cMFTDb.DbMRUList[0].DisplayName;
            }
        }

        public string ElapsedMessage
        {
            get
            {
                // Text appears only once a copy start time later than the base zero date has been
                // set; a start 90 seconds ago gives "Elapsed " followed by that 90-second span as
                // RoundSeconds renders it.
                if (Globals.g_DBCopyStart > LandaRia.SPIBase.DBDateZero)
                {
                    return String.Format("Elapsed {0}", LandaRia.SPIBase.RoundSeconds(DateTime.UtcNow - Globals.g_DBCopyStart, 1));
                }

                return "";
            }
        }

        private void Copy_ResetCounter()
        {
            // Setting BusyProgressMessage through the property, not the field, raises the change
            // events when the text was not already empty.
            m_RecCount = 0;
            BusyProgressMessage = "";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for bindings; does nothing when no handler is attached.
        /// </summary>
        private void WindowPropertyChanged(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        string _BusyTaskMessage;

        public string BusyTaskMessage
        {
            get { return _BusyTaskMessage; }
            set
            {
                if (value != _BusyTaskMessage)
                {
                    // When called from a worker thread, the same assignment is queued on the
                    // dispatcher and this call returns, so the field and the controls are only
                    // changed on the UI thread.
                    if(!Dispatcher.CheckAccess())
                    {
                        Dispatcher.BeginInvoke((Action)(() => BusyTaskMessage = value));
                        return;
                    }

                    _BusyTaskMessage = value;

                    // Let's get feedback showing something is running
                    bool State = (_BusyTaskMessage ?? string.Empty).Length > 0;

                    // Any non-empty text means busy. The indicator and buttons change only when
                    // that state flips; going from "Saving..." to "Copying..." just updates the
                    // text.
                    if (State != BusyIndicator.IsBusy)
                    {
                        BusyProgressMessage = "";

                        if (!State) // Toggle back to empty
                        {
                            BusyProgressMessage = "";

                            // On leaving the busy state the Close button returns and Cancel is
                            // hidden; entering the busy state leaves both buttons as they are.
                            cmdClose.Visibility = System.Windows.Visibility.Visible;
                            cmdCancel.Visibility = System.Windows.Visibility.Collapsed;
                        }

                        BusyIndicator.IsBusy = State;
                    }

                    WindowPropertyChanged("BusyTaskMessage");
                }
            }
        }

        String _BusyProgressMessage = "";

        public string BusyProgressMessage
        {
            get { return _BusyProgressMessage; }
            set
            {
                // Assignments are ignored until the common base is initialized, since the logging
                // below needs cSPI; until then the value keeps its old text.
                if ((_BusyProgressMessage != value) &&
                    SPIBaseSource.IsSPICommonInitialized)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        // Only non-empty progress text is written to the log, so clearing the
                        // message leaves no entry.
                        if ((value ?? string.Empty).Length > 0)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Concat("BusyProgressMessage=", value), true, true);
                        }
                    }

                    _BusyProgressMessage = value;

                    // On the UI thread both the progress and the elapsed text are refreshed; from
                    // another thread only the progress change is queued.
                    if (Dispatcher.CheckAccess())
                    {
                        WindowPropertyChanged("BusyProgressMessage");
                        WindowPropertyChanged("ElapsedMessage");
                    }
                    else
                    {
                        Dispatcher.InvokeAsync(new Action(() => this.WindowPropertyChanged("BusyProgressMessage")));
                    }
                }
            }
        }

        /// <summary>
        /// Clears old default-group folders, reads the anchor rows, runs the conversion steps in a
        /// fixed order, then saves every collected batch. Exceptions are logged and not rethrown;
        /// the finally block always tells the user whether the run succeeded.
        /// </summary>
        private void ConvertV8Database()
        {
            int UTEnter = 0;
            // Set only after the last save; any early return or exception before that point leads
            // to the failure alert.
            bool WasSuccessful = false;

            try
            {
                UTEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + "ConvertV8Database", SPIBaseSource.EnterExitTraceLevels.ExternalPublicMethod);

                SetStatusMessage("Database conversion started.");

                // First short-lived context: removes existing desktop folders named "(Default
                // Group)" before the folders are converted.
                using (MFTEntitiesWrapper w = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities E = w.MFTEntities;

                    Globals.g_cMFTDb.ExecuteSqlCommand(E, "Delete DesktopFolders Where FolderName=@P0",
                                                       new object[] { "(Default Group)" });
                }

                bool NewDatabase = false;
                // Opens the source database through the ADO.NET helper, passing an empty name
                // argument.
                Globals.cAdoNet.OpenDatabase("", ref NewDatabase);

                // Create internal dictionary for DesktopFolder entries
                this.ConvertV8DesktopFolders();

                // Second context reads the rows that the conversion steps later find through
                // Globals.
                using (MFTEntitiesWrapper wM = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EM = wM.MFTEntities;

                    // Special schedule used for manual start jobs
                    Globals.g_ManualStartSchedule = EM.Schedules.Where(fn => fn.RunTime == 0).FirstOrDefault();

                    // The hub's Server row is the one whose HubId matches the HubId of the open
                    // MFT database.
                    Globals.g_Hubserver = EM.Servers.Where(fn => fn.HubId == Globals.g_cMFTDb.HubId).FirstOrDefault();

                    // This HubId is in the MFT DB, but if the MFT DB does not have a Server entity that
                    // points to the Hub, we do not know what ServerId to use, so stop the conversion
                    if (Globals.g_Hubserver == null)
                    {
                        // Returning here still runs the finally block, so the failure alert
                        // follows this one.
                        Globals.g_WPFThemes.DisplayAlert("Could not find the Server entity for the Hub.  Database conversion canceled.");

                        return;
                    }

                    // Takes the first interval set with a non-empty id, in whatever order the
                    // query returns rows; when none exists g_AlwaysOnIntervalSetId keeps its
                    // earlier value.
                    IntervalSet AlwaysOnInterval = EM.IntervalSets.Where(fn => fn.IntervalSetId != System.Guid.Empty).FirstOrDefault();

                    if (AlwaysOnInterval != null)
                    {
                        Globals.g_AlwaysOnIntervalSetId = AlwaysOnInterval.IntervalSetId;
                    }
                }

                // The steps run in this fixed order after the anchors above are set in Globals;
                // the save phase below reads the collections they fill.
                this.ConvertV8Servers();

                this.ConvertV8AgentConfigs();

                this.ConvertV8AgentAdapters();

                this.ConvertV8AgentConnections();

                this.ConvertV8ArchiveRules();
                this.ConvertV8ArchiveRuleIntervals();

                this.ConvertV8SmtpProfiles();

                this.ConvertV8AlertDefns();

                this.ConvertV8FtpProfiles();

                this.ConvertV8MonitorIntervals();

                this.ConvertV8Schedules();

                this.ConvertV8RelationRoots();

                this.ConvertV8RootPaths();

                this.ConvertV8Rules();

                this.ConvertV8RootSecurity();

                this.ConvertV8ControlTable();

                // A non-empty task message turns the busy indicator on if it was off.
                BusyTaskMessage = "Saving MFT database records...";
                BusyProgressMessage = "";

                // All batches go through one context. Each block adds a non-empty collection and
                // calls SaveChanges before the next block, so the order below is the order in
                // which rows are written.
                using (MFTEntitiesWrapper wSLast = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities ES = wSLast.MFTEntities;

                    if (m_MigratedDesktopFolders.Count() != 0)
                    {
                        // Each inner dictionary holds at most one folder per JobFolderTypes value
                        // for its outer key.
                        foreach (Dictionary<JobFolderTypes, DesktopFolder> ServerGroupFolders in m_MigratedDesktopFolders.Values)
                        {
                            ES.DesktopFolders.AddRange(ServerGroupFolders.Values);
                        }

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedSchedules.Count() != 0)
                    {
                        // The manual-start schedule was read from the MFT database at the start,
                        // so any entry with its ScheduleId is left out rather than inserted again.
                        // When g_ManualStartSchedule was not found above, no entry is left out.
                        var SchedulesToSave = m_MigratedSchedules.Values.Where(s => Globals.g_ManualStartSchedule == null || s.ScheduleId != Globals.g_ManualStartSchedule.ScheduleId).ToList();

                        // When the manual-start schedule was the only one collected, nothing is
                        // added and no save is made.
                        if (SchedulesToSave.Count > 0)
                        {
                            ES.Schedules.AddRange(SchedulesToSave);
                            Globals.g_cMFTDb.SaveChanges(ES);
                        }
                    }

                    if (m_MigratedIntervalSets.Count() != 0)
                    {
                        ES.IntervalSets.AddRange(m_MigratedIntervalSets.Values);
                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedIntervals.Count() != 0)
                    {
                        ES.Intervals.AddRange(m_MigratedIntervals.Values);
                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedIntervalSizeFilters.Count() != 0)
                    {
                        ES.IntervalSizeFilters.AddRange(m_MigratedIntervalSizeFilters);
                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_DesktopFoldersFromSchedules.Count() != 0)
                    {
                        ES.DesktopFolders.AddRange(m_DesktopFoldersFromSchedules.Values);
                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedServers.Count() != 0)
                    {
                        if (m_SourceDBVersion < 70)
                        {
                            // s is the host name's suffix after the computer name, upper-cased;
                            // for host PC1.AB.CD with computer name PC1 it is ".AB.CD", and for a
                            // bare host name it is empty, which makes the test below skip every
                            // server.
                            string s = System.Net.Dns.GetHostEntry("localhost").HostName.Substring(MachineName.LocalMachine.ComputerName.Length).ToUpperInvariant();

                            foreach (var Svr in m_MigratedServers.Values)
                            {
                                // In V7, the Distribution servers stored the "fully qualified" machine name as the
                                // Server name, where V8 uses the MachineName as the Server name
                                if (s.Length > 0 && Svr.ServerName.ToUpperInvariant().EndsWith(s))
                                {
                                    // Servers with the hub flag set keep their full name.
                                    if ((Svr.Flags & HubServerFlag) == 0)
                                    {
                                        // Truncate the current Svr name instead

                                        string ConvertedName = Svr.ServerName.Substring(0, Svr.ServerName.Length - s.Length);

                                        // This workaround can be defeated by duplicate servers
                                        if (m_MigratedServers.Values.Where(Other => Other.ServerName.ToUpperInvariant() == ConvertedName.ToUpperInvariant()).Select(Other => true).FirstOrDefault())
                                        {
                                            string MsgW = String.Concat(  string.Format("The Server Name='{0}' cannot be used. ", Svr.ServerName)
                                                                        , "You must use the unqualified computer name, which is already defined and conflicts. "
                                                                        , "You must replace the server reference to this machine when the conversion is complete. ");

                                            this.SetStatusMessage(MsgW);

                                            Globals.g_WPFThemes.DisplayAlert(MsgW);
                                        }
                                        else
                                        {
                                            Svr.ServerName = ConvertedName;
                                        }
                                    }
                                }
                            }
                        }

                        ES.Servers.AddRange(m_MigratedServers.Values);
                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedV8AgentConfigs.Count() != 0)
                    {
                        ES.AgentConfigs.AddRange(m_MigratedV8AgentConfigs.Values);

                        // Generated configs are added only when at least one migrated config
                        // exists.
                        if (m_GeneratedV8Configs.Count() != 0)
                        {
                            ES.AgentConfigs.AddRange(m_GeneratedV8Configs);
                        }

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_ConvertedAgentAdapters.Count() != 0)
                    {
                        ES.AgentAdapters.AddRange(m_ConvertedAgentAdapters);
                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedV8AgentConnections.Count() != 0)
                    {
                        ES.AgentConnections.AddRange(m_MigratedV8AgentConnections.Values);
                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedV8ArchiveRules.Count() != 0)
                    {
                        ES.ArchiveRules.AddRange(m_MigratedV8ArchiveRules.Values);
                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedArchiveRuleIntervals.Count() != 0)
                    {
                        ES.ArchiveRuleIntervals.AddRange(m_MigratedArchiveRuleIntervals);

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedSmtpProfiles.Count() != 0)
                    {
                        ES.SmtpProfiles.AddRange(m_MigratedSmtpProfiles.Values);
                    }

                    if (m_MigratedV8V9SmtpProfiles.Count() != 0)
                    {
                        ES.SmtpProfiles.AddRange(m_MigratedV8V9SmtpProfiles.Values);
                    }

                    // Called whether or not either profile collection had entries; both
                    // collections go out in one save.
                    Globals.g_cMFTDb.SaveChanges(ES);

                    if (m_MigratedAlertDefns.Count() != 0)
                    {
                        ES.AlertDefns.AddRange(m_MigratedAlertDefns.Values);
                    }

                    if (m_MigratedV8V9AlertDefns.Count() != 0)
                    {
                        ES.AlertDefns.AddRange(m_MigratedV8V9AlertDefns.Values);
                    }

                    // Same single save for both alert definition collections, even when both are
                    // empty.
                    Globals.g_cMFTDb.SaveChanges(ES);

                    if (m_MigratedFtpProfiles.Count() != 0)
                    {
                        ES.FtpProfiles.AddRange(m_MigratedFtpProfiles.Values);

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedRelationRoots.Count() != 0)
                    {
                        ES.RuleSets.AddRange(m_MigratedRelationRoots.Values);

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedVolumes.Count() != 0)
                    {
                        ES.Volumes.AddRange(m_MigratedVolumes.Values);

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedV8RootPaths.Count() != 0)
                    {
                        ES.RootPaths.AddRange(m_MigratedV8RootPaths.Values);

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedV8BackupRootPaths.Count() != 0)
                    {
                        ES.RootPaths.AddRange(m_MigratedV8BackupRootPaths.Values);

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedRelationRules.Count() != 0)
                    {
                        ES.Rules.AddRange(m_MigratedRelationRules.Values);

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedRulePaths.Count() != 0)
                    {
                        ES.RulePaths.AddRange(m_MigratedRulePaths);

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedSecurity.Count() != 0)
                    {
                        ES.Securities.AddRange(m_MigratedSecurity);

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }

                    if (m_MigratedControlRows.Count() != 0)
                    {
                        ES.SPI_Controls.AddRange(m_MigratedControlRows.Values);

                        Globals.g_cMFTDb.SaveChanges(ES);
                    }
                }

                SetStatusMessage("Database conversion Complete.");

                WasSuccessful = true;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so callers see no error; the user learns
                // of it only through the failure alert.
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                // Clearing the task message turns off the busy indicator and brings back the Close
                // button.
                BusyTaskMessage = "";

                if (WasSuccessful)
                {
                    Globals.g_WPFThemes.DisplayAlert("Your SureSync MFT database upgrade completed.");
                }
                else
                {
                    Globals.g_WPFThemes.DisplayAlert("Your upgrade failed. The MFT database that was created is empty. ");
                }

                // The exit trace is written last, on every path including the early return.
                SPIBaseSource.cSPI.SPIExit(UTEnter);
            }
        } // ConvertV8Database()
    } // MainWindow class
} // MFTUtil namespace
