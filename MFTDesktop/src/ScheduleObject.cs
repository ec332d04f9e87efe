/*
 * Wraps one Schedule database entity as an editable WPF view model. SetOriginalValues copies the
 * entity's columns into private fields: seconds-after-midnight integers become DateTime values,
 * bits of Flags become booleans, and the stored recurrence string becomes a RecurrencePattern.
 * Setters change those fields and raise change notifications. ApplyUpdates walks the names in
 * m_ChangedHash, writes the matching fields back into entity columns, saves in one context, then
 * reloads the fields and notifies security, the hub and the desktop tree. RecurrenceType and the
 * frequency fields are kept in step in both directions, CreateWithWizard builds and saves a new
 * entity through RunWizard, and DeleteItem unlinks or refuses depending on what still uses the
 * schedule.
 */
using MFTDbHubLib;

using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using SPIEnums = SPIStdEnumLib.SPIEnums;
using MFTEnums = SPIStdEnumLib.MFTEnums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls.ScheduleView;
using Telerik.Windows.Controls.ScheduleView.ICalendar;
using Hub = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types;

namespace MFTDesktop
{
    /// <summary>
    /// Custom Schedule object that boxes-in a Schedule Entity..
    /// </summary>
    public class ScheduleObject : MFTObject
    {
        #region Enums
        /// <summary>
        /// Object representing logging level
        /// </summary>
        public class LoggingLevel
        {
            /// <summary>
            /// Logging Level
            /// </summary>
            public int Level { get; set; }

            /// <summary>
            /// String to display for this level
            /// </summary>
            public string DisplayText { get; set; }
        }

        /// <summary>
        /// Filter on File Size enum
        /// </summary>
        public class FilterSizeOptions
        {
            /// <summary>
            /// Description
            /// </summary>
            public string Description { get; set; }
            /// <summary>
            /// Value
            /// </summary>
            public int Value { get; set; }
        }
        #endregion enums

        private const string ModuleName = "ScheduleObject";
        #region Fields
        /// <summary>
        /// The schedule row that every field is loaded from and written back to. It is null when
        /// the constructor gets no entity, or after RefreshScheduleEntity finds the row gone.
        /// RefreshSchedule and LoadSecurity check for null, but most other members dereference it
        /// directly, so they need a loaded or newly created entity.
        /// </summary>
        private MFTDbHubLib.Schedule m_ScheduleEntity = null;
        private string m_ScheduleName = "";
        private string m_Description = "";
        private int m_EventLogLevel = 0;
        /// <summary>
        /// Filled lazily by the LoggingLevels getter. Level is the value a binding stores and
        /// DisplayText is what the list shows.
        /// </summary>
        private ObservableCollection<LoggingLevel> m_LoggingLevels = new ObservableCollection<LoggingLevel>();
        /// <summary>
        /// Filled lazily by the ScriptLevels getter with seven fixed entries, in display order.
        /// </summary>
        private ObservableCollection<LoggingLevel> m_ScriptLevels = new ObservableCollection<LoggingLevel>();
        /// <summary>
        /// Set only while CreateWithWizard's dialog is open. RunWizard passes it as the owner of
        /// its error alerts, and CreateWithWizard's finally block clears it again.
        /// </summary>
        private WizardWindow m_WizardWindow = null;

        // schedule limits fields
        private float _ScheduleMegabitsPerSecond;
        /// <summary>
        /// Held as a fraction of the network, not a percent. ScheduleLimitPercent multiplies and
        /// divides by 100 around this field, so 0.25 here shows as 25 in the UI.
        /// </summary>
        private float _ScheduleLimitPercentOfNet;

        // Daily Interval Scheduling
        private DateTime m_RunTime;  //stored as RunTime
        private DateTime m_TermTime;  //stored as TermTime
        private bool m_DailyTerm;       // stored as Flag

        /// <summary>
        /// Mirrors the SchedOptCancelCollectionAtScheduleEnd bit of the entity's Flags.
        /// SetOriginalValues reads the bit, and ApplyUpdates sets or clears it when this property
        /// changed.
        /// </summary>
        private bool m_CancelCopiesAtIntervalEnd; // stored as Flag

        //Filter By Size
        private float m_FilterFileSize;
        /// <summary>
        /// Selected filter option. 0 means all files, 1 means at least FilterFileSize KB, -1 means
        /// smaller than that, 2 means non-empty files and -2 means zero-byte files, matching
        /// FilterSizeOptionsCollection. Together with m_FilterFileSize it encodes into the single
        /// signed FilterFileSize column.
        /// </summary>
        private int m_FilterSizeOptionsValue;

        private ObservableCollection<FilterSizeOptions> _FilterSizeOptionisCollection = new ObservableCollection<FilterSizeOptions>();

        //Local Script Values
        private string m_LocalScriptOnStart = "";
        private string m_LocalScriptOnFinish = "";
        /// <summary>
        /// Wait before the finish script runs, kept as a DateTime whose time of day holds the
        /// seconds. A stored wait of 0 is read as wait-for-finish rather than as a time.
        /// </summary>
        private DateTime m_LocalScriptWait;
        private bool m_LocalScriptWaitForFinish;
        /// <summary>
        /// Loaded as the inverse of m_LocalScriptWaitForFinish. ApplyUpdates has no case for this
        /// name, so only the wait-for-finish flag and the wait time reach the entity.
        /// </summary>
        private bool m_LocalScriptWaitByTime;
        /// <summary>
        /// Written to the entity through Convert.ToInt16, so values outside -32768..32767 make
        /// ApplyUpdates throw an OverflowException.
        /// </summary>
        private int m_LocalScriptOnFinishMaxError;

        //Remote Script Values
        private string m_RemoteScriptOnStart = "";
        /// <summary>
        /// The remote script fields mirror the local ones above field for field. They are loaded
        /// and saved by the same rules into the Remote* columns.
        /// </summary>
        private string m_RemoteScriptOnFinish = "";
        private DateTime m_RemoteScriptWait;
        private bool m_RemoteScriptWaitForFinish;
        private bool m_RemoteScriptWaitByTime;
        private int m_RemoteScriptOnFinishMaxError;

        //***********Schedule Interval
        private RecurrencePattern m_RecurrencePattern = null;
        /// <summary>
        /// Raw text of the entity's Recurrence column. SetOriginalValues parses it into
        /// m_RecurrencePattern. ApplyUpdates writes the column from a freshly serialised pattern,
        /// not from this string.
        /// </summary>
        private string m_RecurrencePatternString = "";

        /// <summary>
        /// UI-facing recurrence choice. SetRecurrenceTypeFromFrequency derives it from the
        /// frequency fields below, and its setter pushes its own meaning back into them through
        /// SetRecurrenceFrequencyFromType.
        /// </summary>
        private RecurrenceType m_RecurrenceType = RecurrenceType.Daily;
        private RecurrenceFrequency m_RecurrenceFrequency = RecurrenceFrequency.Daily;
        private int m_RecurrenceInterval = 1;
        private RecurrenceDays m_RecurrenceDaysMask = RecurrenceDays.EveryDay;
        /// <summary>
        /// Null or 0 means no ordinal. ApplyUpdates turns 0 into a null DayOrdinal, and
        /// SetRecurrenceTypeFromFrequency treats only non-null, non-zero values as the Nth monthly
        /// type. A negative value reads back as WeekOfMonth.Last.
        /// </summary>
        private int? m_RecurrenceDayOrdinal = null;
        /// <summary>
        /// Null or empty when no day of the month is chosen. RecurrenceDayOfMonth reads element 0
        /// and falls back to 1.
        /// </summary>
        private int[] m_RecurrenceDaysOfMonth = null;
        /// <summary>
        /// 0 means no month, and ApplyUpdates then leaves the pattern's MonthOfYear null. Any other
        /// value is the month number, 1 for January, matching the keys of NamesOfMonths.
        /// </summary>
        private int m_RecurrenceMonthOfYear = 0; //int month of year
        private bool m_YearlyNth;

        //*************

        // MonthlyInterval
        private Dictionary<int, string> m_NamesOfMonths = new Dictionary<int, string>();

        //Nth Calendar Settings
        private System.Collections.Generic.List<Telerik.Windows.Controls.ScheduleView.NameValueItem<Telerik.Windows.Controls.ScheduleView.RecurrenceDays>> m_NthRecurrenceDays = new System.Collections.Generic.List<Telerik.Windows.Controls.ScheduleView.NameValueItem<Telerik.Windows.Controls.ScheduleView.RecurrenceDays>>();
        /// <summary>
        /// Built once with the five week-of-month choices, all unselected. The current choice is
        /// carried by RecurrenceWeekOfMonth, not by the items' selection.
        /// </summary>
        private System.Collections.Generic.List<Telerik.Windows.Controls.ScheduleView.NameValueItem<Telerik.Windows.Controls.ScheduleView.WeekOfMonth>> m_WeekOfMonths = new System.Collections.Generic.List<Telerik.Windows.Controls.ScheduleView.NameValueItem<Telerik.Windows.Controls.ScheduleView.WeekOfMonth>>();

        // WeeklyInterval
        private System.Collections.Generic.List<Telerik.Windows.Controls.ScheduleView.NameValueItem<Telerik.Windows.Controls.ScheduleView.RecurrenceDays>> m_WeekDays = new System.Collections.Generic.List<Telerik.Windows.Controls.ScheduleView.NameValueItem<Telerik.Windows.Controls.ScheduleView.RecurrenceDays>>();



        // Repeat Interval values
        private DateTime m_RepeatInterval; //Stored as seconds after midnight
        private DateTime m_RepeatUntil;   //stored as seconds after midnight

        /// <summary>
        /// One collection instance is kept for the life of the object so that bindings stay
        /// attached. The ScheduleReferences getter clears and refills it on each read.
        /// </summary>
        private ObservableCollection<ScheduleReference> m_ScheduleReferences = new ObservableCollection<ScheduleReference>();


        /// <summary>
        /// Mirrors the SchedOptScheduleHeld bit of Flags. It drives the tree icon, the " (Held)"
        /// suffix in TreeNodeText and the text of NextExText.
        /// </summary>
        private bool m_ScheduleHeld;
        #endregion Fields

        #region Constructor
        /// <summary>
        /// Stores the entity as given, picks the icon, and loads the fields, security and tabs
        /// through RefreshSchedule. With a null entity the field values and permissions are not
        /// loaded. Exceptions are reported through DebugNotify and not rethrown, so a failing load
        /// still yields an object.
        /// </summary>
        public ScheduleObject(MFTDbHubLib.Schedule ScheduleEntity = null)
        {
            try
            {
                m_ScheduleEntity = ScheduleEntity;
                SetObjectImageName();
                RefreshSchedule();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        #endregion constructor

        #region Properties
        /// <summary>
        /// Text for the schedule's tree node: the name, with " (Held)" appended when held, so a
        /// held schedule named Nightly shows as "Nightly (Held)". ObjectName raises TreeNodeText
        /// when the name changes.
        /// </summary>
        public override string TreeNodeText
        {
            get
            {
                string retval = null;
                retval = this.ObjectName;
                if (this.ScheduleHeld == true)
                {
                    retval += " (Held)";
                }

                return retval;
            }
        }
        /// <summary>
        /// Reads the inherit bit straight from the entity's Flags, so it reflects the last loaded
        /// or saved state. The editable value is m_SecurityIsInherited, which SetOriginalValues
        /// fills from the same bit.
        /// </summary>
        public bool InheritSecurity
        {
            get
            {
                return ((m_ScheduleEntity.Flags & (int)MFTEnums.SyncScheduleSettingFlags.SchedOptSecurityInherited) != 0);
            }
        }


        /// <summary>
        /// Creates a new MftDbLib.MftEntities and uses it to refresh from database the current m_ScheduleEntity
        /// </summary>
        public void RefreshScheduleEntity()
        {
            // Uses a short-lived context and AsNoTracking, so the reloaded entity comes back
            // detached and ApplyUpdates can attach it later. The current entity's ScheduleId is
            // the lookup key, so an entity must be present before the call.
            using (MFTEntitiesWrapper cWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
            {
                MFTDbHubLib.MftEntities ec = cWrapper.MFTEntities;

                // If the row no longer exists, FirstOrDefault yields null and m_ScheduleEntity
                // becomes null, which RefreshSchedule tolerates.
                this.m_ScheduleEntity = EntityHelper.ExecuteLinqQuery<MFTDbHubLib.Schedule>(() => ec.Schedules.AsNoTracking().Where(s => s.ScheduleId == this.m_ScheduleEntity.ScheduleId).FirstOrDefault(), "m_ScheduleEntity");
            }

            // Passing true makes the reloaded fields raise change events, so bound controls show
            // the database values.
            RefreshSchedule(true);
        }

        /// <summary>
        /// Shared by the constructor and RefreshScheduleEntity. Fields are loaded first because
        /// LoadSecurity and the permission lookup below read SecurityIsInherited, and
        /// SetOriginalValues is what loads the inherit bit into m_SecurityIsInherited.
        /// </summary>
        private void RefreshSchedule(bool RaiseChangeEvents = false)
        {
            SetObjectImageName();


            // If schedule is deleted we can't do anything... should be cleaned up in tree by now.. but has a reference somewhere
            if (m_ScheduleEntity != null)
            {
                SetOriginalValues(IsNewItem: false, RaiseChangeEvents: RaiseChangeEvents);
            }
            LoadSecurity();
            
            if (m_ScheduleEntity != null)
            {
                // The Manual Start schedule, recognised by its well-known id, keeps its name
                // read-only.
                NameIsReadOnly = (m_ScheduleEntity.ScheduleId == MFTEnums.ManualStartScheduleId);

                // Rights are resolved against the site-wide schedule root when security is
                // inherited, and otherwise against the Pair root type keyed by this ScheduleId.
                MFTEnums.DesktopRootNodeTypes curRootType = MFTEnums.DesktopRootNodeTypes.Pair;

                if (this.SecurityIsInherited == true)
                {
                    curRootType = MFTEnums.DesktopRootNodeTypes.SiteGlobalSchedule;
                }
                if (m_ScheduleEntity != null)
                {
                    this.Permissions = Globals.g_ObjSecurity.EffectiveRights(System.Guid.Empty, System.Guid.Empty, curRootType, 0, System.Guid.Empty, m_ScheduleEntity.ScheduleId, Globals.CurUserSecurityGroups);

                    // if user does not have edit permissions... do not allow edit of security settings.
                    this.InheritSecurityIsEnabled = ((this.Permissions & MFTEnums.SecurityPermissionTypes.Edit) != 0);
                }
            }

            // Rebuilds the tab list last, so the list reflects AsWizard as it stands at this
            // point.
            SetUIProperties();
        }




        /// <summary>
        /// Schedule id of master mftdb object
        /// </summary>
        public System.Guid ScheduleId
        {
            get
            {
                return this.m_ScheduleEntity.ScheduleId;
            }
        }
        /// <summary>
        /// Update restrictions:
        /// Cannot update manual start schedule that has a well-known id.
        /// </summary>
        public override bool CanUpdate
        {
            get
            {
                return base.CanUpdate
                        && m_ScheduleEntity.ScheduleId != MFTEnums.ManualStartScheduleId;
            }
        }
        /// <summary>
        /// Each read calls LoadReferences, which opens a context and runs three queries: folders,
        /// jobs and root paths. Binding to this property therefore costs a database round trip per
        /// read.
        /// </summary>
        public ObservableCollection<ScheduleReference> ScheduleReferences
        {
            get
            {
                m_ScheduleReferences.Clear();
                foreach (ScheduleReference scheduleReference in LoadReferences())
                {
                    m_ScheduleReferences.Add(scheduleReference);
                }
                return m_ScheduleReferences;
            }
        }
        /// <summary>
        /// Description property
        /// </summary>
        public string Description
        {
            get { return m_Description; }
            set
            {
                // Null becomes empty and leading and trailing spaces are trimmed before comparing.
                // Only the space character is trimmed, not tabs, so typing " x " over "x" raises
                // no change.
                if ((value ?? string.Empty).Trim(' ') != m_Description)
                {
                    m_Description = (value ?? string.Empty).Trim(' ');
                    this.OnPropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// Edited in megabits per second, while the entity stores bytes per millisecond.
        /// ApplyUpdates multiplies by 1000 and divides by 8, so 8 is saved as 1000.
        /// SetOriginalValues divides back: 1000 * 8 / 1000 gives 8.
        /// </summary>
        public float ScheduleMegabitsPerSecond
        {
            get { return _ScheduleMegabitsPerSecond; }
            set
            {
                if (value != _ScheduleMegabitsPerSecond)
                {
                    _ScheduleMegabitsPerSecond = value;
                    this.OnPropertyChanged("ScheduleMegabitsPerSecond");
                }
            }
        }

        /// <summary>
        /// Percent view of ScheduleLimitPercentOfNet for the UI: setting 25 stores 0.25, and
        /// reading returns the fraction times 100. It raises both names because ApplyUpdates
        /// switches on "ScheduleLimitPercentOfNet". Unlike the other setters it raises even when
        /// the value is unchanged.
        /// </summary>
        public float ScheduleLimitPercent
        {
            get { return this.ScheduleLimitPercentOfNet * 100; }
            set
            {
                this._ScheduleLimitPercentOfNet = value / 100;
                this.OnPropertyChanged("ScheduleLimitPercent");
                this.OnPropertyChanged("ScheduleLimitPercentOfNet");
            }
        }

        /// <summary>
        /// Fraction form, so 0.5 is half the network. ApplyUpdates copies it to the entity
        /// unchanged.
        /// </summary>
        public float ScheduleLimitPercentOfNet
        {
            get { return _ScheduleLimitPercentOfNet; }
            set
            {
                if (value != _ScheduleLimitPercentOfNet)
                {
                    _ScheduleLimitPercentOfNet = value;
                    this.OnPropertyChanged("ScheduleLimitPercent");
                    this.OnPropertyChanged("ScheduleLimitPercentOfNet");

                }
            }
        }


        /// <summary>
        /// Daily Interval Term time, converted from time to int
        /// </summary>
        public DateTime TermTime
        {
            get { return m_TermTime; }
            set
            {
                if (value != m_TermTime)
                {
                    m_TermTime = value;
                    this.OnPropertyChanged("TermTime");
                    this.OnPropertyChanged("HasTerminateSet", true);
                }
            }
        }

        /// <summary>
        /// flag to tell schedule to stop on day day when term time is hit.
        /// </summary>
        public bool DailyTerm
        {
            get { return m_DailyTerm; }
            set
            {
                if (value != m_DailyTerm)
                {
                    m_DailyTerm = value;
                    this.OnPropertyChanged("DailyTerm");
                }
            }
        }

        public bool CancelCopiesAtIntervalEnd
        {
            get { return m_CancelCopiesAtIntervalEnd; }
            set
            {
                if (value != m_CancelCopiesAtIntervalEnd)
                {
                    m_CancelCopiesAtIntervalEnd = value;
                    this.OnPropertyChanged("CancelCopiesAtIntervalEnd");
                }
            }
        }
        /// <summary>
        /// File Size to filter by
        /// <remarks>
        /// entered as a float representing Kbytes
        /// </remarks>
        /// </summary>
        public float FilterFileSize
        {
            get { return m_FilterFileSize; }
            set
            {
                if (value != m_FilterFileSize)
                {
                    m_FilterFileSize = value;
                    this.OnPropertyChanged("FilterFileSize");
                }
            }
        }
        /// <summary>
        /// Value for options enumerator. -2, -1, 0, 1, 2
        /// <remarks>
        /// default is 0 all files
        /// </remarks>
        /// </summary>
        public int FilterSizeOptionsValue
        {
            get { return m_FilterSizeOptionsValue; }
            set
            {
                if (value != m_FilterSizeOptionsValue)
                {
                    m_FilterSizeOptionsValue = value;
                    // Picking "(All Files)" (0) also zeroes the size through the FilterFileSize
                    // property, so that change is raised too. FilterSizeVisibility is raised
                    // because the size box shows only for options 1 and -1.
                    if (m_FilterSizeOptionsValue == 0)
                    {
                        this.FilterFileSize = 0f;
                    }
                    this.OnPropertyChanged("FilterSizeOptionsValue");
                    this.OnPropertyChanged("FilterSizeVisibility", true);

                }
            }
        }
        public ObservableCollection<FilterSizeOptions> FilterSizeOptionsCollection
        {
            get
            {
                // Built once, in display order. The Value of each entry is the code used by
                // FilterSizeOptionsValue and encoded into the FilterFileSize column by
                // ApplyUpdates.
                if (_FilterSizeOptionisCollection.Count == 0)
                {
                    //Create Enum Objects
                    FilterSizeOptions filterSizeOptions = new FilterSizeOptions();
                    filterSizeOptions.Value = 0;
                    filterSizeOptions.Description = "(All Files)";

                    _FilterSizeOptionisCollection.Add(filterSizeOptions);


                    filterSizeOptions = new FilterSizeOptions();
                    filterSizeOptions.Value = 1;
                    filterSizeOptions.Description = "equal to or larger than";

                    _FilterSizeOptionisCollection.Add(filterSizeOptions);


                    filterSizeOptions = new FilterSizeOptions();
                    filterSizeOptions.Value = -1;
                    filterSizeOptions.Description = "smaller than";

                    _FilterSizeOptionisCollection.Add(filterSizeOptions);

                    filterSizeOptions = new FilterSizeOptions();
                    filterSizeOptions.Value = 2;
                    filterSizeOptions.Description = "files greater than zero bytes";

                    _FilterSizeOptionisCollection.Add(filterSizeOptions);

                    filterSizeOptions = new FilterSizeOptions();
                    filterSizeOptions.Value = -2;
                    filterSizeOptions.Description = "only zero byte files";
                    _FilterSizeOptionisCollection.Add(filterSizeOptions);
                }


                return _FilterSizeOptionisCollection;
            }

        }
        /// <summary>
        /// This determines whether the textbox is shown to enter in a value.
        /// Visible only for the "equal to or larger than" (1) and "smaller than" (-1) options.
        /// </summary>
        public Visibility FilterSizeVisibility
        {
            get
            {
                Visibility retval = Visibility.Visible;
                //All values that indicate true
                if (this.FilterSizeOptionsValue == 1 ||
                    this.FilterSizeOptionsValue == -1)
                {
                    retval = Visibility.Visible;
                }
                else
                {
                    retval = Visibility.Collapsed;
                }

                return retval;
            }


        }


        #region Scripting Properties
        /// <summary>
        /// Local Script to run on start of Schedule. filename with script extension.
        /// </summary>
        public string LocalScriptOnStart
        {
            get { return m_LocalScriptOnStart; }
            set
            {
                // Spaces are trimmed and null becomes empty before comparing, as in Description.
                // The other three script-name setters follow the same rule.
                if (m_LocalScriptOnStart != (value ?? string.Empty).Trim(' '))
                {
                    m_LocalScriptOnStart = (value ?? string.Empty).Trim(' ');

                    this.OnPropertyChanged("LocalScriptOnStart");
                }
            }
        }
        /// <summary>
        /// Local Script to run on finish
        /// </summary>
        public string LocalScriptOnFinish
        {
            get { return m_LocalScriptOnFinish; }
            set
            {
                if (m_LocalScriptOnFinish != (value ?? string.Empty).Trim(' '))
                {
                    m_LocalScriptOnFinish = (value ?? string.Empty).Trim(' ');

                    this.OnPropertyChanged("LocalScriptOnFinish");
                }
            }
        }
        /// <summary>
        /// Converted DateTime Day.
        /// 0 represents 12:00:00 am
        /// </summary>
        public DateTime LocalScriptWait
        {
            get { return m_LocalScriptWait; }
            set
            {
                if (m_LocalScriptWait != value)
                {
                    m_LocalScriptWait = value;

                    this.OnPropertyChanged("LocalScriptWait");
                }
            }
        }
        /// <summary>
        /// Flag line in LocalScriptWait set to 0
        /// </summary>
        public bool LocalScriptWaitForFinish
        {
            // The wait-for-finish and wait-by-time flags are separate fields. SetOriginalValues
            // loads them as inverses of each other, but neither setter touches the other field.
            get { return m_LocalScriptWaitForFinish; }
            set
            {
                if (m_LocalScriptWaitForFinish != value)
                {
                    m_LocalScriptWaitForFinish = value;
                    this.OnPropertyChanged("LocalScriptWaitForFinish");
                }
            }
        }
        /// <summary>
        /// Flag based off of LocalScriptWaitForFinish.  Inverse Value
        /// </summary>
        public bool LocalScriptWaitByTime
        {
            get { return m_LocalScriptWaitByTime; }
            set
            {
                if (m_LocalScriptWaitByTime != value)
                {
                    m_LocalScriptWaitByTime = value;
                    this.OnPropertyChanged("LocalScriptWaitByTime");
                }
            }
        }

        
        /// <summary>
        /// Max Error for local onfinish script
        /// </summary>
        public int LocalScriptOnFinishMaxError
        {
            get { return m_LocalScriptOnFinishMaxError; }
            set
            {
                if (m_LocalScriptOnFinishMaxError != value)
                {
                    m_LocalScriptOnFinishMaxError = value;
                    this.OnPropertyChanged("LocalScriptOnFinishMaxError");
                }
            }
        }

       
        /// <summary>
        /// Remote Script to run on start of Schedule. filename with script extension.
        /// </summary>
        public string RemoteScriptOnStart
        {
            get { return m_RemoteScriptOnStart; }
            set
            {
                if (m_RemoteScriptOnStart != (value ?? string.Empty).Trim(' '))
                {
                    m_RemoteScriptOnStart = (value ?? string.Empty).Trim(' ');

                    this.OnPropertyChanged("RemoteScriptOnStart");
                }
            }
        }
        /// <summary>
        /// Remote Script to run on finish
        /// </summary>
        public string RemoteScriptOnFinish
        {
            get { return m_RemoteScriptOnFinish; }
            set
            {
                if (m_RemoteScriptOnFinish != (value ?? string.Empty).Trim(' '))
                {
                    m_RemoteScriptOnFinish = (value ?? string.Empty).Trim(' ');

                    this.OnPropertyChanged("RemoteScriptOnFinish");
                }
            }
        }
        /// <summary>
        /// Converted DateTime Day.
        /// 0 represents 12:00:00 am
        /// </summary>
        public DateTime RemoteScriptWait
        {
            get { return m_RemoteScriptWait; }
            set
            {
                if (m_RemoteScriptWait != value)
                {
                    m_RemoteScriptWait = value;

                    this.OnPropertyChanged("RemoteScriptWait");
                }
            }
        }
        /// <summary>
        /// Flag line in RemoteScriptWait set to 0
        /// </summary>
        public bool RemoteScriptWaitForFinish
        {
            get { return m_RemoteScriptWaitForFinish; }
            set
            {
                if (m_RemoteScriptWaitForFinish != value)
                {
                    m_RemoteScriptWaitForFinish = value;
                    this.OnPropertyChanged("RemoteScriptWaitForFinish");
                }
            }
        }
        /// <summary>
        /// Flag based off of RemoteScriptWaitForFinish.  Inverse Value
        /// </summary>
        public bool RemoteScriptWaitByTime
        {
            get { return m_RemoteScriptWaitByTime; }
            set
            {
                if (m_RemoteScriptWaitByTime != value)
                {
                    m_RemoteScriptWaitByTime = value;
                    this.OnPropertyChanged("RemoteScriptWaitByTime");
                }
            }
        }
        /// <summary>
        /// Max Error for Remote onfinish script
        /// </summary>
        public int RemoteScriptOnFinishMaxError
        {
            get { return m_RemoteScriptOnFinishMaxError; }
            set
            {
                if (m_RemoteScriptOnFinishMaxError != value)
                {
                    m_RemoteScriptOnFinishMaxError = value;
                    this.OnPropertyChanged("RemoteScriptOnFinishMaxError");
                }
            }
        }

        #endregion Scripting Properties

        #region Recurrence Interval Properties

       

        /// <summary>
        /// Daily start time of the schedule, stored as seconds after midnight.
        /// </summary>
        public DateTime RunTime
        {
            // Time of day the schedule starts. It raises NextEx and NextExText so the tooltip
            // refreshes. ApplyUpdates saves TimeOfDay.TotalSeconds, so 01:30 becomes 5400.
            get { return m_RunTime; }
            set
            {
                if (m_RunTime != value)
                {
                    m_RunTime = value;
                    OnPropertyChanged("RunTime");
                    OnPropertyChanged("NextEx", true);
                    OnPropertyChanged("NextExText", true);

                }
            }
        }
        /// <summary>
        /// Black mark on schedule means ignore scheudle ALWAYS
        /// </summary>
        public bool ScheduleHeld
        {
            // Changing this does not update ObjectImageName. The icon is chosen by
            // SetObjectImageName, which runs on load, on refresh and after ApplyUpdates.
            get { return m_ScheduleHeld; }
            set
            {
                if(value != m_ScheduleHeld)
                {
                    m_ScheduleHeld = value;
                    this.OnPropertyChanged("ScheduleHeld");
                    this.OnPropertyChanged("NextExText", true);
                }
            }
        }
        /// <summary>
        /// Recurrence Pattern to be Stored.
        /// This will be constructed from the RecurrenceFrequency property mostly.
        /// </summary>
        public RecurrencePattern RecurrencePattern
        {
            // Read-only. The pattern object is replaced by SetOriginalValues or CreateNewSchedule,
            // and ApplyUpdates edits it in place just before serialising it.
            get { return m_RecurrencePattern; }
        }
        /// <summary>
        /// Saved Recurrence Patter String representing the recurrence settings.
        /// Used in SPIDesktop to switch Recurrence Control to the correct UI
        /// </summary>
        public string RecurrencePatternString
        {
            get { return m_RecurrencePatternString; }
            set
            {
                if (value != m_RecurrencePatternString)
                {
                    m_RecurrencePatternString = value;
                    this.OnPropertyChanged("RecurrencePatternString");
                }
            }
        }
        /// <summary>
        /// Collection of Weekdays with NameValueItems and flags representing the selected days of the week
        /// </summary>
        public List<NameValueItem<RecurrenceDays>> WeekDays
        {
            get
            {
                // Built on first read from the current RecurrenceDaysMask, one item per day from
                // Sunday to Saturday. Each item is subscribed to WeekDayPropertyUpdated, so
                // ticking a box edits the mask. RecurrenceFrequencyChange clears the list, so the
                // next read rebuilds it from the reset mask.
                if (m_WeekDays.Count == 0)
                {
                    m_WeekDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Sunday, "Sunday", (RecurrenceDaysMask & RecurrenceDays.Sunday) != 0));
                    m_WeekDays.Last().PropertyChanged += this.WeekDayPropertyUpdated;

                    m_WeekDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Monday, "Monday", (RecurrenceDaysMask & RecurrenceDays.Monday) != 0));
                    m_WeekDays.Last().PropertyChanged += this.WeekDayPropertyUpdated;

                    m_WeekDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Tuesday, "Tuesday", (RecurrenceDaysMask & RecurrenceDays.Tuesday) != 0));
                    m_WeekDays.Last().PropertyChanged += this.WeekDayPropertyUpdated;

                    m_WeekDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Wednesday, "Wednesday", (RecurrenceDaysMask & RecurrenceDays.Wednesday) != 0));
                    m_WeekDays.Last().PropertyChanged += this.WeekDayPropertyUpdated;

                    m_WeekDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Thursday, "Thursday", (RecurrenceDaysMask & RecurrenceDays.Thursday) != 0));
                    m_WeekDays.Last().PropertyChanged += this.WeekDayPropertyUpdated;

                    m_WeekDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Friday, "Friday", (RecurrenceDaysMask & RecurrenceDays.Friday) != 0));
                    m_WeekDays.Last().PropertyChanged += this.WeekDayPropertyUpdated;

                    m_WeekDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Saturday, "Saturday", (RecurrenceDaysMask & RecurrenceDays.Saturday) != 0));
                    m_WeekDays.Last().PropertyChanged += this.WeekDayPropertyUpdated;
                }
                return m_WeekDays;
            }
        }
        public List<NameValueItem<WeekOfMonth>> WeekOfMonths
        {
            get
            {
                if (m_WeekOfMonths.Count == 0)
                {
                    m_WeekOfMonths.Add(new NameValueItem<WeekOfMonth>(WeekOfMonth.First, "first", false));
                    m_WeekOfMonths.Add(new NameValueItem<WeekOfMonth>(WeekOfMonth.Second, "second", false));
                    m_WeekOfMonths.Add(new NameValueItem<WeekOfMonth>(WeekOfMonth.Third, "third", false));
                    m_WeekOfMonths.Add(new NameValueItem<WeekOfMonth>(WeekOfMonth.Fourth, "fourth", false));
                    m_WeekOfMonths.Add(new NameValueItem<WeekOfMonth>(WeekOfMonth.Last, "last", false));

                }
                return m_WeekOfMonths;
            }
        }

        public List<NameValueItem<RecurrenceDays>> NthRecurrenceDays
        {
            get
            {
                // Built once from m_RecurrencePattern's mask, not from RecurrenceDaysMask, so the
                // pattern must already be set by SetOriginalValues or CreateNewSchedule. The list
                // is never rebuilt, so later mask edits do not change which items are selected.
                // The group entries (every day, week days, weekend days) come before the single
                // days.
                if (m_NthRecurrenceDays.Count == 0)
                {
                    m_NthRecurrenceDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.EveryDay, "every day", (m_RecurrencePattern.DaysOfWeekMask & RecurrenceDays.EveryDay) != 0));
                    m_NthRecurrenceDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.WeekDays, "week days", (m_RecurrencePattern.DaysOfWeekMask & RecurrenceDays.WeekDays) != 0));
                    m_NthRecurrenceDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.WeekendDays, "weekend days", (m_RecurrencePattern.DaysOfWeekMask & RecurrenceDays.WeekendDays) != 0));
                    m_NthRecurrenceDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Sunday, "Sunday", (m_RecurrencePattern.DaysOfWeekMask & RecurrenceDays.Sunday) != 0));
                    m_NthRecurrenceDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Monday, "Monday", (m_RecurrencePattern.DaysOfWeekMask & RecurrenceDays.Monday) != 0));
                    m_NthRecurrenceDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Tuesday, "Tuesday", (m_RecurrencePattern.DaysOfWeekMask & RecurrenceDays.Tuesday) != 0));
                    m_NthRecurrenceDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Wednesday, "Wednesday", (m_RecurrencePattern.DaysOfWeekMask & RecurrenceDays.Wednesday) != 0));
                    m_NthRecurrenceDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Thursday, "Thursday", (m_RecurrencePattern.DaysOfWeekMask & RecurrenceDays.Thursday) != 0));
                    m_NthRecurrenceDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Friday, "Friday", (m_RecurrencePattern.DaysOfWeekMask & RecurrenceDays.Friday) != 0));
                    m_NthRecurrenceDays.Add(new NameValueItem<RecurrenceDays>(RecurrenceDays.Saturday, "Saturday", (m_RecurrencePattern.DaysOfWeekMask & RecurrenceDays.Saturday) != 0));
                }


                return m_NthRecurrenceDays;
            }
        }

        /// <summary>
        /// Monthly/Yearly Dictionary of names of Months where integer is the ordinal of the month
        /// </summary>
        public Dictionary<int, string> NamesOfMonths
        {
            get
            {
                // Filled once. Each key is the month number held in RecurrenceMonthOfYear, from 1
                // for January to 12 for December.
                if (m_NamesOfMonths.Count == 0)
                {
                    m_NamesOfMonths.Add(1, "January");
                    m_NamesOfMonths.Add(2, "February");
                    m_NamesOfMonths.Add(3, "March");
                    m_NamesOfMonths.Add(4, "April");
                    m_NamesOfMonths.Add(5, "May");
                    m_NamesOfMonths.Add(6, "June");
                    m_NamesOfMonths.Add(7, "July");
                    m_NamesOfMonths.Add(8, "August");
                    m_NamesOfMonths.Add(9, "September");
                    m_NamesOfMonths.Add(10, "October");
                    m_NamesOfMonths.Add(11, "November");
                    m_NamesOfMonths.Add(12, "December");



                }


                return m_NamesOfMonths;
            }
        }


        /// <summary>
        /// Getter derived from the selected RecurrenceFrequency enum.
        /// Setter into RecurrenceFrequency which sets the other ui related information.
        /// </summary>
        public RecurrenceType RecurrenceType
        {
            get { return m_RecurrenceType; }
            set
            {
                // The frequency fields are rewritten through SetRecurrenceFrequencyFromType before
                // RecurrenceType is raised, so listeners see a consistent set of values.
                if (value != this.m_RecurrenceType)
                {
                    m_RecurrenceType = value;
                    SetRecurrenceFrequencyFromType();
                    OnPropertyChanged("RecurrenceType");
                }
            }
        }
        /// <summary>
        /// Day, Week, Month, Year, Custom.
        /// Should match up with the selected radio button in the UI copy
        /// </summary>
        public RecurrenceFrequency RecurrenceFrequency
        {
            get { return m_RecurrenceFrequency; }
            set
            {
                if (value != m_RecurrenceFrequency)
                {
                    // RecurrenceFrequencyChange resets the interval, masks, ordinal, month and day
                    // lists through their setters before the new frequency is stored. A caller
                    // that wants specific values must set them after the frequency, as
                    // SetRecurrenceFrequencyFromType does.
                    RecurrenceFrequencyChange();
                    m_RecurrenceFrequency = value;
                    OnPropertyChanged("RecurrenceFrequency");
                }
            }
        }
        /// <summary>
        /// Interval of Effect.
        /// Weekly:  Every X number of weeks
        /// DayCount:  Every X Number of Days
        /// </summary>
        public int RecurrenceInterval
        {
            get { return m_RecurrenceInterval; }
            set
            {
                if (value != m_RecurrenceInterval)
                {
                    m_RecurrenceInterval = value;
                    OnPropertyChanged("RecurrenceInterval");
                }
            }
        }
        /// <summary>
        /// Day flag mask for Weekly recurrence
        /// </summary>
        public RecurrenceDays RecurrenceDaysMask
        {
            get { return m_RecurrenceDaysMask; }
            set
            {
                if (value != m_RecurrenceDaysMask)
                {
                    m_RecurrenceDaysMask = value;
                    OnPropertyChanged("RecurrenceDaysMask");
                }
            }
        }
        /// <summary>
        /// First, Second, Third, Fourth, Last.
        /// </summary>
        public int? RecurrenceDayOrdinal
        {
            get { return m_RecurrenceDayOrdinal; }
            set
            {
                // Stores only a real change. Null to null and equal values are ignored. Null to a
                // value, a value to null, or a different value are stored and raised.
                if (m_RecurrenceDayOrdinal != value && (value.HasValue == false ||
                   (value.HasValue && m_RecurrenceDayOrdinal.HasValue == false) ||
                   (value.HasValue && m_RecurrenceDayOrdinal.HasValue && (value.Value != m_RecurrenceDayOrdinal.Value))))
                {
                    m_RecurrenceDayOrdinal = value;
                    OnPropertyChanged("RecurrenceDayOrdinal");
                }
            }
        }
        /// <summary>
        /// Getter for the WeekOfMonth to Control UI list
        /// Setter to set the RecurrenceDayOridinal.  Raise Change on RecurrenceWeekofMonth
        /// </summary>
        public WeekOfMonth RecurrenceWeekOfMonth
        {
            get
            {
                // Maps the ordinal to the UI's WeekOfMonth. No ordinal gives None, a negative
                // ordinal gives Last, and any other value is cast directly to the enum.
                WeekOfMonth retval = WeekOfMonth.None;
                if (RecurrenceDayOrdinal.HasValue)
                {
                    if (RecurrenceDayOrdinal < 0)
                    {
                        retval = WeekOfMonth.Last;
                    }
                    else
                    {
                        retval = (WeekOfMonth)RecurrenceDayOrdinal.Value;
                    }
                }
                return retval;
            }
            set
            {
                // Writes through RecurrenceDayOrdinal, so that setter's change check and event
                // also run. The cast stores the enum's integer value as the ordinal.
                if (RecurrenceDayOrdinal == null || ((int)value != RecurrenceDayOrdinal))
                {
                    this.RecurrenceDayOrdinal = (int)value;
                    OnPropertyChanged("RecurrenceWeekOfMonth", true);
                }
            }
        }

        /// <summary>
        /// Getter for the RecurrenceDaysOfMonth to Control UI list for Nth recurrence
        /// Setter to set the NthRecurrenceDay.  Raise change on NthRecurrenceDay..
        /// </summary>
        public RecurrenceDays NthRecurrenceDay
        {
            // Another name for m_RecurrenceDaysMask, used by the Nth-day list. Setting it goes
            // through RecurrenceDaysMask, so that name is raised as well.
            get { return m_RecurrenceDaysMask; }
            set
            {
                if (m_RecurrenceDaysMask != value)
                {
                    this.RecurrenceDaysMask = value;
                    OnPropertyChanged("NthRecurrenceDay", true);
                }
            }
        }
        /// <summary>
        /// Days of the month for the recurrence pattern.
        /// </summary>
        public int[] RecurrenceDaysOfMonth
        {
            get { return m_RecurrenceDaysOfMonth; }
            set
            {
                // There is no equality check here, so every assignment raises both names, even the
                // same array or null again. RecurrenceDayOfMonth is raised because it reads
                // element 0 of this array.
                m_RecurrenceDaysOfMonth = value;
                OnPropertyChanged("RecurrenceDaysOfMonth");
                OnPropertyChanged("RecurrenceDayOfMonth", true);
            }
        }
        /// <summary>
        /// The day of the month the Monthly and Yearly types run on, held as the one day of
        /// RecurrenceDaysOfMonth. Setting it sets a new one-day array through that setter.
        /// </summary>
        public int RecurrenceDayOfMonth
        {
            // A missing or empty array reads as day 1, so the Monthly and Yearly UI has a day to
            // show. Setting 15 replaces the array with { 15 }.
            get { return (m_RecurrenceDaysOfMonth != null && m_RecurrenceDaysOfMonth.Length > 0) ? m_RecurrenceDaysOfMonth[0] : 1; }
            set { RecurrenceDaysOfMonth = new int[] { value }; }
        }
        /// <summary>
        /// Month of year selected
        /// Starting with January = 1
        /// </summary>
        public int RecurrenceMonthOfYear
        {
            get { return m_RecurrenceMonthOfYear; }
            set
            {
                if (value != m_RecurrenceMonthOfYear)
                {
                    m_RecurrenceMonthOfYear = value;
                    OnPropertyChanged("RecurrenceMonthOfYear");
                }
            }
        }
        /// <summary>
        /// Custom Recurrence Nth of Month switch
        /// </summary>
        public bool YearlyNth
        {
            get { return m_YearlyNth; }
            set
            {
                if (value != m_YearlyNth)
                {
                    m_YearlyNth = value;
                    OnPropertyChanged("YearlyNth");
                }
            }
        }

        #endregion Recurrence Interval Properties

        #region Repeat Properties
        /// <summary>
        /// Term time in daily intervals for recurring schedules
        /// </summary>
        public DateTime RepeatInterval
        {
            get { return m_RepeatInterval; }
            set
            {
                if (value != m_RepeatInterval)
                {
                    m_RepeatInterval = value;
                    // Validation runs after the field is updated, so it checks the new value. The
                    // RepeatUntil setter follows the same order.
                    this.ValidateRepeatInterval();
                    OnPropertyChanged("RepeatInterval");
                }
            }
        }
        /// <summary>
        /// Repeat Until time
        /// </summary>
        public DateTime RepeatUntil
        {
            get { return m_RepeatUntil; }
            set
            {
                if (value != m_RepeatUntil)
                {
                    m_RepeatUntil = value;
                    this.ValidateRepeatInterval();
                    OnPropertyChanged("RepeatUntil");
                }
            }
        }
        #endregion Repeat Properties

        /// <summary>
        /// Available Levels of script logging
        /// </summary>
        public ObservableCollection<LoggingLevel> ScriptLevels
        {
            get
            {
                // Seven fixed levels in display order. Level is the stored value, and the list
                // runs from 90 down to -70.
                if (m_ScriptLevels.Count == 0)
                {
                    LoggingLevel level = new LoggingLevel();
                    level.Level = 90;
                    level.DisplayText = "1 - Always, even if any errors";

                    m_ScriptLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = 50;
                    level.DisplayText = "2 - On successful completion, even if Warnings or Exceptions";
                    m_ScriptLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = 30;
                    level.DisplayText = "3 - On successful completion, even if Exceptions";
                    m_ScriptLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = 20;
                    level.DisplayText = "4 - On successful completion, only if no Warnings or Exceptions";
                    m_ScriptLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = -30;
                    level.DisplayText = "5 - Only if Warning or Exception occurred";
                    m_ScriptLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = -50;
                    level.DisplayText = "6 - Only if a Warning or Severe Error occurred";
                    m_ScriptLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = -70;
                    level.DisplayText = "7 - Only if a Severe Error occurred";
                    m_ScriptLevels.Add(level);
                }
                return m_ScriptLevels;
            }

        }

        /// <summary>
        /// Available logging levels for user to choose.
        /// </summary>
        public ObservableCollection<LoggingLevel> LoggingLevels
        {
            get
            {
                LoggingLevel level = null;
                // Built once. 0 is the "(Use Default)" entry, and the remaining levels run from 90
                // down to 6.
                if (m_LoggingLevels.Count == 0)
                {
                    level = new LoggingLevel();
                    level.Level = 0;
                    level.DisplayText = "(Use Default)";
                    m_LoggingLevels.Add(level);


                    level = new LoggingLevel();
                    level.Level = 90;
                    level.DisplayText = "1 - Application Failures Only";
                    m_LoggingLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = 70;
                    level.DisplayText = "2 - Job Failures and Severe Errors";
                    m_LoggingLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = 50;
                    level.DisplayText = "3 - Warnings, Job Failures, and Severe Errors";
                    m_LoggingLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = 30;
                    level.DisplayText = "4 - All Exceptions, Warnings, and Errors";
                    m_LoggingLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = 20;
                    level.DisplayText = "5 - Job Summaries and All Errors";
                    m_LoggingLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = 10;
                    level.DisplayText = "6 - All Details and Errors";
                    m_LoggingLevels.Add(level);

                    level = new LoggingLevel();
                    level.Level = 6; // Trace - DebugInfo
                    level.DisplayText = "7 - Trace, Details and Errors";
                    m_LoggingLevels.Add(level);

                }
                return m_LoggingLevels;
            }


        }

        /// <summary>
        /// Next scheduled extime
        /// New DateTime(0)..no scheduled time or DateTime value of next scheduled execution time
        /// </summary>
        public DateTime NextEx
        {
            get
            {
                // Computed by MFTCommon from m_ScheduleEntity as last loaded or saved. Unsaved
                // edits held in the fields are not part of the input.
                return MFTCommonLib.MFTCommon.NextScheduledExTime(this.m_ScheduleEntity, SPIBaseSource.cSPI);
            }
        }
        /// <summary>
        /// Information for tooltip on tree.
        /// </summary>
        public string NextExText
        {
            get
            {
                // The held state takes priority over the Manual Start check, which takes priority
                // over the computed time. The time uses the "g" format: short date plus short time
                // in the current culture.
                string retval = null;
                if (this.ScheduleHeld == true)
                {
                    retval = "Schedule is Held.";
                }
                else if (m_ScheduleEntity.ScheduleId == MFTEnums.ManualStartScheduleId)
                {
                    retval = "Runs when manually started";
                }
                else
                {
                    retval = string.Format("Next execution scheduled for {0:g}", this.NextEx);
                }

                return retval;
            }
        }

        #endregion properties

        #region Public Methods

        /// <summary>
        /// Saves the edited fields to the entity and the database in one context, then reloads and
        /// notifies. Validation errors end the method early with an alert and nothing saved, though
        /// the finally block still raises HasChanges. Any exception after validation is reported
        /// and rethrown, so callers see save failures.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int hTrx = 0;
            // Several changed keys share one recurrence write. This flag makes the pattern compile
            // and serialise only once per call.
            bool RecurCompiled = false;
            try
            {
                hTrx = SPIBaseSource.cSPI.SPIEnter("ScheduleObject.ApplyUpdates", SPIBase.EnterExitTraceLevels.DebugInfo);

                // validate the schedule... if error... leave
                this.ValidateByTab(PropTabItem.UIPropertyTabs.None);
                // ValidateByTab with None runs the General-tab name checks before anything is
                // attached to the context.
                if (this.HasErrors == true)
                {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: " + Environment.NewLine + "{0}", this.Error));
                    this.RaisePropChngOnChangedPropertyErrors();
                    return;
                }

                using (MFTEntitiesWrapper cWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MFTDbHubLib.MftEntities ec = cWrapper.MFTEntities;
                    // A wizard-created entity is new, so it is added for insert. An existing
                    // entity is attached, so the column writes below become updates.
                    if (this.AsWizard == false)
                    {
                        ec.Schedules.Attach(m_ScheduleEntity);
                    }
                    else
                    {
                        ec.Schedules.Add(m_ScheduleEntity);
                    }

                    // Only properties whose names are in m_ChangedHash are copied. Keys come in
                    // whatever order the hash enumerates, so no case may rely on running after
                    // another.
                    foreach (string StrChgTyp in m_ChangedHash.Keys.Cast<string>())
                    {
                        switch (StrChgTyp)
                        {
                            case "ObjectName":
                                m_ScheduleEntity.ScheduleName = m_ScheduleName;
                                break;
                            case "Description":
                                m_ScheduleEntity.Description = m_Description;
                                break;
                            case "RunTime":
                                // Only the time of day is stored, as whole seconds: 08:15 becomes
                                // 29700.
                                m_ScheduleEntity.RunTime = Convert.ToInt32(this.m_RunTime.TimeOfDay.TotalSeconds);
                                break;

                            case "TermTime":
                            // TermTime is persisted only while DailyTerm is set. Clearing
                            // DailyTerm stores 0 regardless of the chosen time. DailyTerm itself
                            // is the SchedOptDayTerm flag read in SetOriginalValues.
                            case "DailyTerm": // both use the same thing.
                                if (m_DailyTerm == true)
                                {
                                    m_ScheduleEntity.TermTime = Convert.ToInt32(this.m_TermTime.TimeOfDay.TotalSeconds);
                                    m_ScheduleEntity.Flags |= (int)MFTEnums.SyncScheduleSettingFlags.SchedOptDayTerm;
                                }
                                else
                                {
                                    m_ScheduleEntity.TermTime = 0;
                                    m_ScheduleEntity.Flags &= ~(int)MFTEnums.SyncScheduleSettingFlags.SchedOptDayTerm;
                                }
                                break;


                            case "CancelCopiesAtIntervalEnd":
                                if (this.m_CancelCopiesAtIntervalEnd == true)
                                {
                                    m_ScheduleEntity.Flags |= (int)MFTEnums.SyncScheduleSettingFlags.SchedOptCancelCollectionAtScheduleEnd;
                                }
                                else
                                {
                                    m_ScheduleEntity.Flags &= ~(int)MFTEnums.SyncScheduleSettingFlags.SchedOptCancelCollectionAtScheduleEnd;
                                }
                                break;

                            case "FilterSizeOptionsValue":
                            case "FilterFileSize":
                                // Encodes option and size into one signed number: 0 for all files,
                                // 1 for non-empty files, -1 for zero-byte files, and otherwise the
                                // size in bytes signed by the option.
                                if (m_FilterSizeOptionsValue == 0) // no file size
                                {
                                    m_ScheduleEntity.FilterFileSize = 0;
                                }
                                else if (m_FilterSizeOptionsValue == 2) //greater than zero
                                {
                                    m_ScheduleEntity.FilterFileSize = 1;
                                }
                                else if (m_FilterSizeOptionsValue == -2) // zero byte files
                                {
                                    m_ScheduleEntity.FilterFileSize = -1;
                                }
                                else // files just remember is stored as bytes, needs to be multipled by 1024
                                {
                                    // 10 KB with "equal to or larger than" (1) stores 10240, and
                                    // with "smaller than" (-1) it stores -10240. SetOriginalValues
                                    // reverses this with Math.Abs divided by 1024 and Math.Sign.
                                    m_ScheduleEntity.FilterFileSize = m_FilterFileSize * 1024 * m_FilterSizeOptionsValue;
                                }

                                break;

                            case "LocalScriptOnStart":
                                m_ScheduleEntity.LocalScriptOnStart = this.m_LocalScriptOnStart;
                                break;
                            case "LocalScriptOnFinish":
                                m_ScheduleEntity.LocalScriptOnFinish = this.m_LocalScriptOnFinish;
                                break;
                            case "LocalScriptWait":
                                // Convert.ToInt16 rounds the seconds and throws OverflowException
                                // above 32767 seconds, about nine hours. The exception reaches the
                                // catch below, where it is reported and rethrown.
                                m_ScheduleEntity.LocalScriptWait = Convert.ToInt16(this.m_LocalScriptWait.TimeOfDay.TotalSeconds);
                                break;
                            case "LocalScriptWaitForFinish":
                                // Waiting for the script to finish is encoded as a wait of 0; a
                                // switch to a timed wait stores the wait time. If the flag is set
                                // and LocalScriptWait also appears in m_ChangedHash, whichever key
                                // is enumerated last wins.
                                m_ScheduleEntity.LocalScriptWait = this.m_LocalScriptWaitForFinish ? (short)0 : Convert.ToInt16(this.m_LocalScriptWait.TimeOfDay.TotalSeconds);
                                break;

                            case "LocalScriptOnFinishMaxError":
                                // Narrowed to Int16 for the column. Values outside the Int16 range
                                // throw.
                                m_ScheduleEntity.LocalScriptOnFinishMaxError = Convert.ToInt16(this.m_LocalScriptOnFinishMaxError);
                                break;

                            case "RemoteScriptOnStart":
                                m_ScheduleEntity.RemoteScriptOnStart = this.m_RemoteScriptOnStart;
                                break;
                            case "RemoteScriptOnFinish":
                                m_ScheduleEntity.RemoteScriptOnFinish = this.m_RemoteScriptOnFinish;
                                break;
                            case "RemoteScriptWait":
                                m_ScheduleEntity.RemoteScriptWait = Convert.ToInt16(this.m_RemoteScriptWait.TimeOfDay.TotalSeconds);
                                break;
                            case "RemoteScriptWaitForFinish":
                                // Same encoding as the local script: waiting for finish saves 0,
                                // and a timed wait saves its seconds.
                                m_ScheduleEntity.RemoteScriptWait = this.m_RemoteScriptWaitForFinish ? (short)0 : Convert.ToInt16(this.m_RemoteScriptWait.TimeOfDay.TotalSeconds);
                                break;
                            case "RemoteScriptOnFinishMaxError":
                                m_ScheduleEntity.RemoteScriptOnFinishMaxError = Convert.ToInt16(this.m_RemoteScriptOnFinishMaxError);
                                break;

                            case "SecurityIsInherited":
                                // Writes the edited inherit value into the
                                // SchedOptSecurityInherited bit and leaves the other flag bits as
                                // they are.
                                if (this.m_SecurityIsInherited == true)
                                {
                                    m_ScheduleEntity.Flags |= (int)MFTEnums.SyncScheduleSettingFlags.SchedOptSecurityInherited;
                                }
                                else
                                {
                                    m_ScheduleEntity.Flags &= ~(int)MFTEnums.SyncScheduleSettingFlags.SchedOptSecurityInherited;
                                }
                                break;

                            case "RepeatUntil":
                            case "RecurrenceType":
                            case "RepeatInterval":
                            case "RecurrenceInterval":
                            case "RecurrenceDaysMask":
                            case "RecurrenceFrequency":
                            case "RecurrenceDaysOfMonth":
                            case "RecurrenceMonthOfYear":
                            case "RecurrenceDayOrdinal":
                            case "RecurrencePatternString": //recompile recurrence values if any of the schedule properties are changed.

                                // Copies every recurrence field into m_RecurrencePattern, not only
                                // the changed one. Any change in this group therefore rewrites the
                                // whole pattern, along with RepeatInterval and RepeatUntil.
                                if (RecurCompiled == false)
                                {
                                    m_RecurrencePattern.Interval = m_RecurrenceInterval;
                                    m_RecurrencePattern.Frequency = m_RecurrenceFrequency;
                                    m_RecurrencePattern.DaysOfWeekMask = m_RecurrenceDaysMask;
                                    m_RecurrencePattern.DaysOfMonth = m_RecurrenceDaysOfMonth;
                                    // DayOrdinal is reset first. An ordinal of 0 stands for every
                                    // and is kept as null; any other value, negative ones
                                    // included, is stored as is.
                                    m_RecurrencePattern.DayOrdinal = null;
                                    if (m_RecurrenceDayOrdinal != null)
                                    {
                                        if (m_RecurrenceDayOrdinal == 0) //Every
                                        {
                                            m_RecurrencePattern.DayOrdinal = null;
                                        }
                                        else
                                        {
                                            m_RecurrencePattern.DayOrdinal = m_RecurrenceDayOrdinal;
                                        }
                                    }

                                    // A month of 0 becomes null, so non-yearly patterns carry no
                                    // month.
                                    m_RecurrencePattern.MonthOfYear = null;
                                    if (m_RecurrenceMonthOfYear != 0)
                                    {
                                        m_RecurrencePattern.MonthOfYear = m_RecurrenceMonthOfYear;
                                    }

                                    m_ScheduleEntity.RepeatInterval = Convert.ToInt32(m_RepeatInterval.TimeOfDay.TotalSeconds);
                                    m_ScheduleEntity.RepeatUntil = Convert.ToInt32(m_RepeatUntil.TimeOfDay.TotalSeconds);
                                    // The entity's Recurrence string is replaced by the serialised
                                    // pattern. RecurrencePatternString only acts as a trigger for
                                    // this block.
                                    m_ScheduleEntity.Recurrence = RecurrencePatternHelper.RecurrencePatternToString(m_RecurrencePattern);

                                    RecurCompiled = true;
                                }
                                break;

                            case "ScheduleHeld":
                                if (this.m_ScheduleHeld == true)
                                {
                                    m_ScheduleEntity.Flags |= (int)MFTEnums.SyncScheduleSettingFlags.SchedOptScheduleHeld;
                                }
                                else
                                {
                                    m_ScheduleEntity.Flags &= ~(int)MFTEnums.SyncScheduleSettingFlags.SchedOptScheduleHeld;
                                }
                                break;

                            case "ScheduleMegabitsPerSecond":
                                m_ScheduleEntity.ScheduleLimitBytesPerMS = this.ScheduleMegabitsPerSecond * 1000 / 8;
                                break;
                            case "ScheduleLimitPercentOfNet":
                                m_ScheduleEntity.ScheduleLimitPercentOfNet = this.ScheduleLimitPercentOfNet;
                                break;

                         }
                    }


                    //Finally update the alter and time info
                    m_ScheduleEntity.AlterDate = DateTime.UtcNow;
                    // The audit fields are set on every save that passes validation, even when no
                    // listed property changed.
                    m_ScheduleEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                    m_ScheduleEntity.AlterHubId = Globals.g_DBHubId;


                    // handle security changes
                    if (this.SecurityItemsHasChanges == true)
                    {
                        // Deleted items are applied first, then only the remaining items that have
                        // changes. Both go into the same context, so one SaveChanges commits the
                        // schedule and its security together.
                        foreach (SecurityItem securityItem in this.m_DeletedSecurityItems)
                        {
                            securityItem.ApplyUpdates(ec);
                        }
                        foreach (SecurityItem securityItem in this.m_SecurityItems)
                        {
                            if (securityItem.HasChanges == true)
                            {
                                securityItem.ApplyUpdates(ec);
                            }
                        }
                    }

                    // Writes everything attached or added to ec in this using block. If it throws,
                    // m_ChangedHash keeps its entries, because it is cleared only afterwards.
                    Globals.g_cMFTDb.SaveChanges(ec);

                } //complete database transactions


                // Checked again after the save but before LoadSecurity rebuilds the lists, so it
                // still sees the pending changes.
                if (this.SecurityItemsHasChanges == true)
                {
                    SecurityItem.SignalSecurityChange();
                }

                // The order matters. The change list and errors are cleared, then
                // SetOriginalValues reloads the fields from the updated entity as the new
                // originals. Then the global security table is refreshed before LoadSecurity
                // rebuilds this object's lists from it.
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues();
                Globals.RefreshSecurityTable();
                LoadSecurity(); // load any new items.

                //This triggers a collection of properties to be set. and ui updated.
                SetObjectImageName();
                // Tells the hub about the change by schedule id with a fresh change id, then
                // redraws the tree node and the schedule lists.
                Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = Hub.Schedule,
                    KeyGUID = m_ScheduleEntity.ScheduleId
                });

                // updata the MFTNode in the tree
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.Schedule);
                Globals.g_MFTDesktopRoots.UpdateScheduleDisplayObjects();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                // Runs on every exit, including the validation return and a rethrown exception.
                OnPropertyChanged("HasChanges", true);
                SPIBaseSource.cSPI.SPIExit(hTrx);
            }

        }


        /// <summary>
        /// Discards edits by clearing the change list and errors, then reloads every field from the
        /// unchanged entity with change events raised so bound controls revert. The security lists
        /// are rebuilt too. Exceptions are reported, not rethrown.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {

                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues(RaiseChangeEvents: true);


                this.LoadSecurity();

       
                OnPropertyChanged("HasChanges", true);
                // FilterSizeVisibility depends on the reloaded option value, but SetOriginalValues
                // assigns that field directly, so the visibility is raised here.
                OnPropertyChanged("FilterSizeVisibility", true);

            }
            catch (Exception ex)
            {

                Globals.g_WPFThemes.DebugNotify(ex);
            }


        }
        /// <summary>
        /// Creates a schedule through a modal wizard. It returns true when the dialog returns true,
        /// after ApplyUpdates and the tree insert have run. Any other dialog result returns false
        /// and writes nothing. Exceptions, including a save that ApplyUpdates rethrows, are
        /// reported and give false.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool retval = false;
            int hTrx = 0;

            retval = false;
            try
            {
                hTrx = SPIBaseSource.cSPI.SPIEnter("ScheduleObject.CreateWithWizard", SPIBase.EnterExitTraceLevels.DebugInfo);
                // AsWizard must be true before SetUIProperties, which then builds only the General
                // and Scheduling tabs. It must stay true through ApplyUpdates, so the entity is
                // added rather than attached.
                this.AsWizard = true;

                SetUIProperties();
                // The new entity must exist before SetOriginalValues copies it into the fields.
                this.CreateNewSchedule();
                SetOriginalValues();

                this.BindingObject = this;

                WizardNavigation navigation = new WizardNavigation();

                navigation.NextOperation = WizardNavigation.Direction.Start;

                WizardFormTitle = "Create Schedule";
                m_WizardWindow = new WizardWindow(ref navigation, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                if (m_WizardWindow.ShowDialog() == true)
                {
   
                    this.ApplyUpdates();
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.Schedule);
                    retval = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                // Restores normal mode and rebuilds the full tab set, whether the wizard finished,
                // was cancelled or failed.
                this.AsWizard = false;
                this.m_WizardWindow = null;
                this.SetUIProperties();
                SPIBaseSource.cSPI.SPIExit(hTrx);
            }


            return retval;
        }

        /// <summary>
        /// Deletes the schedule only after checks and a confirmation, and the Manual Start schedule
        /// is refused. Blocking users are checked in stages: enabled root paths, then enabled jobs,
        /// then non-category job groups. Only the first non-empty stage is reported. Otherwise the
        /// confirm text lists what will be unlinked. It returns true once SaveChanges succeeds;
        /// errors are reported and give false.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool retval = false;
            int hTrx = 0;
            retval = false;
            try
            {

                hTrx = SPIBaseSource.cSPI.SPIEnter("ScheduleObject.DeleteItem", SPIBase.EnterExitTraceLevels.DebugInfo);
                //Cannot delete Manual Start Schedule
                if (m_ScheduleEntity.ScheduleId == MFTEnums.ManualStartScheduleId)
                {
                    Globals.g_WPFThemes.DisplayAlert("You cannot delete the system defined 'Manual Start' schedule. ");
                }
                else
                {
                    using (MFTEntitiesWrapper cWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                    {
                        MFTDbHubLib.MftEntities ec = cWrapper.MFTEntities;

                        //[RootPath] [RuleSet] [DesktopFolder]
                        List<MFTDbHubLib.RootPath> rootPathsToDisable = new List<MFTDbHubLib.RootPath>();
                        List<MFTDbHubLib.RootPath> rootPathsToUnlink = new List<MFTDbHubLib.RootPath>();
                        // Root paths with the 4194304 flag bit set are left out of both lists, so
                        // they neither block the delete nor get unlinked. Enabled paths block, and
                        // disabled ones are unlinked.
                        foreach (MFTDbHubLib.RootPath rp in EntityHelper.ExecuteLinqQuery<List<MFTDbHubLib.RootPath>>(() => ec.RootPaths.Where(r => r.ScheduleId == m_ScheduleEntity.ScheduleId && (r.Flags & 4194304) == 0).ToList(), "RootList"))
                        {
                            if (rp.IsEnabled == true)
                            {
                                rootPathsToDisable.Add(rp);
                            }
                            else
                            {
                                rootPathsToUnlink.Add(rp);
                            }
                        }
                        string AlertText = "";
                        // A non-empty blocking list stops the delete with an alert. Each path
                        // appears as "[server] volume path", with the server part shown only when
                        // known.
                        if (rootPathsToDisable.Count() > 0)
                        {
                            AlertText = "The following Root Paths must be disabled before deleting this Schedule:" + Environment.NewLine;
                            foreach (MFTDbHubLib.RootPath rp in rootPathsToDisable)
                            {
                                string VolumePath = "";
                                string ServerName = "";
                                if (rp.Volume != null)
                                {
                                    VolumePath = rp.Volume.VolumePath;
                                    if (rp.Volume.Server != null)
                                    {
                                        ServerName = rp.Volume.Server.ServerName;
                                    }
                                }
                                string LineText = "";
                                if (!string.IsNullOrEmpty(ServerName))
                                {
                                    LineText = "[" + ServerName + "] ";
                                }
                                LineText = string.Format("{0}{1}{2}", LineText, VolumePath, rp.Path);
                                AlertText += LineText + Environment.NewLine;
                            }
                            AlertText += Environment.NewLine;
                            Globals.g_WPFThemes.DisplayAlert(AlertText);
                        }
                        else
                        {

                            //RuleSets//
                            List<MFTDbHubLib.RuleSet> ruleSetsToDisable = new List<MFTDbHubLib.RuleSet>();
                            List<MFTDbHubLib.RuleSet> ruleSetsToUnlink = new List<MFTDbHubLib.RuleSet>();
                            // Jobs are queried only once no root path blocks. Enabled jobs block,
                            // and disabled ones will be unlinked.
                            foreach (MFTDbHubLib.RuleSet rs in EntityHelper.ExecuteLinqQuery<List<MFTDbHubLib.RuleSet>>(() => ec.RuleSets.Where(s => s.ScheduleId == m_ScheduleEntity.ScheduleId).ToList(), "RuleSetList"))
                            {
                                if (rs.IsEnabled == true)
                                {
                                    ruleSetsToDisable.Add(rs);
                                }
                                else
                                {
                                    ruleSetsToUnlink.Add(rs);
                                }
                            }
                            if (ruleSetsToDisable.Count() > 0)
                            {
                                AlertText = "The following Jobs must be disabled before deleting this Schedule:" + Environment.NewLine;
                                foreach (MFTDbHubLib.RuleSet rs in ruleSetsToDisable)
                                {
                                    AlertText += rs.RuleSetName + Environment.NewLine;
                                }
                                AlertText += Environment.NewLine;
                                Globals.g_WPFThemes.DisplayAlert(AlertText);
                            }
                            else
                            {

                                //Desktop Folders

                                List<MFTDbHubLib.DesktopFolder> desktopFoldersToDisable = new List<MFTDbHubLib.DesktopFolder>();
                                List<MFTDbHubLib.DesktopFolder> desktopFoldersToUnlink = new List<MFTDbHubLib.DesktopFolder>();
                                foreach (MFTDbHubLib.DesktopFolder df in EntityHelper.ExecuteLinqQuery<List<MFTDbHubLib.DesktopFolder>>(() => ec.DesktopFolders.Where(s => s.ScheduleId == m_ScheduleEntity.ScheduleId).ToList(), "GroupList"))
                                {
                                    // Folders split on the FolderIsCategory flag, not on enabled
                                    // state. Plain folders block the delete, and category folders
                                    // are unlinked.
                                    if ((df.Flags & (int)MFTEnums.DesktopFolderFlags.FolderIsCategory) == 0)
                                    {
                                        desktopFoldersToDisable.Add(df);
                                    }
                                    else
                                    {
                                        desktopFoldersToUnlink.Add(df);
                                    }
                                }
                                if (desktopFoldersToDisable.Count() > 0)
                                {
                                    AlertText = "The following Job Groups must be disabled before deleting this Schedule:" + Environment.NewLine;
                                    foreach (MFTDbHubLib.DesktopFolder df in desktopFoldersToDisable)
                                    {
                                        AlertText += df.FolderName + Environment.NewLine;
                                    }
                                    AlertText += Environment.NewLine;
                                    Globals.g_WPFThemes.DisplayAlert(AlertText);
                                }
                                else
                                {
                                    // AlertText is still empty here, because it is set only on
                                    // blocking paths, which never reach this branch. The unlink
                                    // sections are appended in root path, job and folder order
                                    // before the final question.
                                    if (rootPathsToUnlink.Count() > 0)
                                    {
                                        AlertText = AlertText + "The following Root Paths will have their reference to the Schedule removed:" + Environment.NewLine;
                                        foreach (MFTDbHubLib.RootPath rp in rootPathsToUnlink)
                                        {
                                            string VolumePath = "";
                                            string ServerName = "";
                                            if (rp.Volume != null)
                                            {
                                                VolumePath = rp.Volume.VolumePath;
                                                if (rp.Volume.Server != null)
                                                {
                                                    ServerName = rp.Volume.Server.ServerName;
                                                }
                                            }
                                            string LineText = "";
                                            if (!string.IsNullOrEmpty(ServerName))
                                            {
                                                LineText = "[" + ServerName + "] ";
                                            }
                                            LineText = string.Format("{0}{1}{2}", LineText, VolumePath, rp.Path);
                                            AlertText = AlertText + LineText + Environment.NewLine;
                                        }
                                        AlertText += Environment.NewLine;
                                    }
                                    if (ruleSetsToUnlink.Count() > 0)
                                    {
                                        AlertText = AlertText + "The following Jobs will have their reference to the Schedule removed:" + Environment.NewLine;
                                        foreach (MFTDbHubLib.RuleSet rs in ruleSetsToUnlink)
                                        {
                                            AlertText = AlertText + rs.RuleSetName + Environment.NewLine;
                                        }
                                        AlertText += Environment.NewLine;
                                    }
                                    if (desktopFoldersToUnlink.Count() > 0)
                                    {
                                        AlertText = AlertText + "The following Job Groups will have their reference to the Schedule removed:" + Environment.NewLine;
                                        foreach (MFTDbHubLib.DesktopFolder df in desktopFoldersToUnlink)
                                        {
                                            AlertText = AlertText + df.FolderName + Environment.NewLine;
                                        }
                                        AlertText += Environment.NewLine;
                                    }
                                    AlertText += string.Format("Are you sure you want to delete Schedule {0}?", m_ScheduleName);

                                    if (Globals.g_WPFThemes.DisplayConfirm(AlertText))
                                    {
                                        // The detached entity is attached so that Remove marks it
                                        // for deletion in this context.
                                        ec.Schedules.Attach(m_ScheduleEntity);
                                        ec.Schedules.Remove(m_ScheduleEntity);

                                        // The dependents were read tracked by this context, so
                                        // SaveChanges writes these unlinks with the delete.
                                        foreach (MFTDbHubLib.RootPath rp in rootPathsToUnlink)
                                        {
                                            rp.ScheduleId = System.Guid.Empty;
                                        }
                                        foreach (MFTDbHubLib.RuleSet rs in ruleSetsToUnlink)
                                        {
                                            rs.ScheduleId = System.Guid.Empty;
                                        }
                                        foreach (MFTDbHubLib.DesktopFolder df in desktopFoldersToUnlink)
                                        {
                                            df.ScheduleId = System.Guid.Empty;
                                        }
                                        // One SaveChanges commits the delete and all the unlinks
                                        // together.
                                        Globals.g_cMFTDb.SaveChanges(ec);
                                        retval = true;
                                        Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate()
                                        {
                                            ChangeId = Guid.NewGuid(),
                                            ChangeType = Hub.Schedule,
                                            KeyGUID = m_ScheduleEntity.ScheduleId
                                        });
                                        Globals.g_MFTDesktopRoots.UpdateScheduleDisplayObjects();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrx);
            }

            return retval;
        }

        public override string ObjectName
        {
            get
            {
                return m_ScheduleName;
            }
            set
            {
                // Same trim rule as Description. TreeNodeText is raised too because it is built
                // from the name.
                if ((value ?? string.Empty).Trim(' ') != m_ScheduleName)
                {
                    m_ScheduleName = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("ObjectName");
                    OnPropertyChanged("TreeNodeText", true);
                }
            }
        }
        public override string ObjectTypeName
        {
            get
            {
                return "Schedule";
            }
        }

        /// <summary>
        /// Moves the wizard through UIPropertyControls by WizPropertyIdx and returns the tab to
        /// show, or null when it should not move. Next and Finish validate the current tab first
        /// and set WizNav.HasErrors instead of moving when errors exist. Cancel and a successful
        /// Finish reset the index to -1, which marks navigation as not started. Out-of-range moves
        /// throw ArgumentException, which is reported and rethrown.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem retval = null;
            int hTrx = 0;

            retval = null;
            try
            {
                hTrx = SPIBaseSource.cSPI.SPIEnter("ScheduleObject.RunWizard", SPIBase.EnterExitTraceLevels.DebugInfo);

                // Reset on every call, so an earlier failure does not carry over.
                WizNav.HasErrors = false;
                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        this.WizPropertyIdx = 0;
                        break;
                    case WizardNavigation.Direction.GoToNext:

                        //Validate everything on the current page..
                        this.ValidateByTab(this.UIPropertyControls[this.WizPropertyIdx].TabType);

                        if (this.WizPropertyIdx == -1)
                        {
                            throw new System.ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        else if (this.HasErrors == true)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", this.Error), m_WizardWindow);
                            WizNav.HasErrors = true;
                            this.RaisePropChngOnChangedPropertyErrors();
                            return retval;
                        }
                        this.WizPropertyIdx += 1;
                        // A step past the last tab is undone before throwing, so the index still
                        // points at a valid tab.
                        if (this.WizPropertyIdx >= this.UIPropertyControls.Count())
                        {
                            this.WizPropertyIdx -= 1;
                            throw new System.ArgumentException("Already at end of wizard navigation", "NextOperation");
                        }
                        break;
                    case WizardNavigation.Direction.GoToPrevious:
                        if (this.WizPropertyIdx == -1)
                        {
                            throw new System.ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        else if (this.WizPropertyIdx == 0)
                        {
                            throw new System.ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                        }
                        this.WizPropertyIdx -= 1;
                        break;
                    case WizardNavigation.Direction.Cancel:
                        // Cancel also empties the tab list. CreateWithWizard's finally block
                        // rebuilds it through SetUIProperties.
                        this.WizPropertyIdx = -1;
                        this.UIPropertyControls.Clear();
                        return retval;
                    case WizardNavigation.Direction.Finish:
                        //Validate everything on the current page..
                        this.ValidateByTab(this.UIPropertyControls[this.WizPropertyIdx].TabType);

                        if (this.HasErrors == true)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", this.Error), m_WizardWindow);
                            WizNav.HasErrors = true;
                            this.RaisePropChngOnChangedPropertyErrors();
                            return retval;
                        }
                        // A successful Finish returns null with the index reset. CreateWithWizard
                        // saves once ShowDialog returns true.
                        this.WizPropertyIdx = -1;
                        return retval;
                    default:
                        throw new System.ArgumentException("Invalid NextOperation passed.");
                }
                // With the two wizard tabs, index 0 gives HasNext true and HasPrevious false, and
                // index 1 gives the reverse.
                WizNav.HasNext = this.WizPropertyIdx < (this.UIPropertyControls.Count() - 1);
                WizNav.HasPrevious = this.WizPropertyIdx != 0;

                PropTabItem.UIPropertyTabs idx = this.UIPropertyControls[this.WizPropertyIdx].TabType;
                // Only the General tab sets a header. Other tabs keep whatever header was set
                // before.
                switch (idx)
                {
                    case PropTabItem.UIPropertyTabs.Security:
                        break;
                    case PropTabItem.UIPropertyTabs.ScheduleGeneral:
                        this.WizardHeader = "Set Schedule name and description";
                        break;
                }

                retval = this.UIPropertyControls[this.WizPropertyIdx];

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);

                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrx);
            }

            return retval;
        }

        #endregion public methods

        #region Private helpers

        /// <summary>
        /// Held schedules get the held icon and all others the waiting icon.
        /// </summary>
        internal override void SetObjectImageName()
        {
            this.ObjectImageName = "ScheduleWaitingIcon";
            if (this.ScheduleHeld == true)
            {
                this.ObjectImageName = "ScheduleHeldIcon";
            }
        }


        /// <summary>
        /// Copy Entity Model to UI properties
        /// </summary>
        /// <param name="IsNewItem">Is it a brand new rule or one from the database</param>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            // Copies the entity into the fields, clearing the originals first, and passes each
            // property name to CacheOriginalPropertyValue along with RaiseChangeEvents. Fields are
            // assigned directly, so setter side effects such as validation or the recurrence
            // resets do not run. An entity must be present. Exceptions are reported and swallowed,
            // so a failure leaves later fields at their earlier values.
            int hTrx = 0;
            try
            {
                hTrx = SPIBaseSource.cSPI.SPIEnter("ScheduleObject.SetOriginalValues", SPIBase.EnterExitTraceLevels.DebugInfo);

                m_OriginalHash.Clear();

                m_ScheduleName = m_ScheduleEntity.ScheduleName;
                CacheOriginalPropertyValue("ObjectName", RaiseChangeEvents);

                m_Description = m_ScheduleEntity.Description;
                CacheOriginalPropertyValue("Description", RaiseChangeEvents);

                // Seconds after midnight are turned back into a DateTime by adding them to
                // SPIBase.DBDateZero. Only its time of day is used again on save.
                this.m_RunTime = SPIBase.DBDateZero.AddSeconds(m_ScheduleEntity.RunTime);
                CacheOriginalPropertyValue("RunTime", RaiseChangeEvents);


                this._ScheduleMegabitsPerSecond = m_ScheduleEntity.ScheduleLimitBytesPerMS * 8 / 1000;
                CacheOriginalPropertyValue("ScheduleMegabitsPerSecond", RaiseChangeEvents);

                this._ScheduleLimitPercentOfNet = m_ScheduleEntity.ScheduleLimitPercentOfNet;
                CacheOriginalPropertyValue("ScheduleLimitPercentOfNet", RaiseChangeEvents);


                this.m_TermTime = SPIBase.DBDateZero.AddSeconds(m_ScheduleEntity.TermTime);
                CacheOriginalPropertyValue("TermTime", RaiseChangeEvents);

                //Flag for Stopping daily scheduled... at the term time..
                m_DailyTerm = (m_ScheduleEntity.Flags & (int)MFTEnums.SyncScheduleSettingFlags.SchedOptDayTerm) != 0;
                CacheOriginalPropertyValue("DailyTerm", RaiseChangeEvents);

                //Flag to CancelCollectionCopies
                m_CancelCopiesAtIntervalEnd = (m_ScheduleEntity.Flags & (int)MFTEnums.SyncScheduleSettingFlags.SchedOptCancelCollectionAtScheduleEnd) != 0;
                CacheOriginalPropertyValue("CancelCopiesAtIntervalEnd", RaiseChangeEvents);

                // A stored -10240 gives 10 KB and option -1. The special values 1 and -1 are then
                // remapped to options 2 and -2, and 0 gives option 0.
                this.m_FilterFileSize = Math.Abs(m_ScheduleEntity.FilterFileSize) / 1024;
                CacheOriginalPropertyValue("FilterFileSize", RaiseChangeEvents);

                this.m_FilterSizeOptionsValue = Math.Sign(m_ScheduleEntity.FilterFileSize);
                if (m_ScheduleEntity.FilterFileSize == 1)
                {
                    this.m_FilterSizeOptionsValue = 2;
                }
                else if (m_ScheduleEntity.FilterFileSize == -1)
                {
                    this.m_FilterSizeOptionsValue = -2;
                }
                CacheOriginalPropertyValue("FilterSizeOptionsValue", RaiseChangeEvents);

                //Local Script Values
                this.m_LocalScriptOnStart = m_ScheduleEntity.LocalScriptOnStart;
                CacheOriginalPropertyValue("LocalScriptOnStart", RaiseChangeEvents);

                this.m_LocalScriptOnFinish = m_ScheduleEntity.LocalScriptOnFinish;
                CacheOriginalPropertyValue("LocalScriptOnFinish", RaiseChangeEvents);

                this.m_LocalScriptWait = SPIBase.DBDateZero.AddSeconds(m_ScheduleEntity.LocalScriptWait);
                CacheOriginalPropertyValue("LocalScriptWait", RaiseChangeEvents);

                this.m_LocalScriptWaitForFinish = m_ScheduleEntity.LocalScriptWait == 0; //False represents a time to wait
                CacheOriginalPropertyValue("LocalScriptWaitForFinish", RaiseChangeEvents);

                this.m_LocalScriptWaitByTime = !m_LocalScriptWaitForFinish;
                CacheOriginalPropertyValue("LocalScriptWaitByTime", RaiseChangeEvents);

                this.m_LocalScriptOnFinishMaxError = m_ScheduleEntity.LocalScriptOnFinishMaxError;
                CacheOriginalPropertyValue("LocalScriptOnFinishMaxError", RaiseChangeEvents);

                //Remote Script Values 
                this.m_RemoteScriptOnStart = m_ScheduleEntity.RemoteScriptOnStart;
                CacheOriginalPropertyValue("RemoteScriptOnStart", RaiseChangeEvents);

                this.m_RemoteScriptOnFinish = m_ScheduleEntity.RemoteScriptOnFinish;
                CacheOriginalPropertyValue("RemoteScriptOnFinish", RaiseChangeEvents);

                this.m_RemoteScriptWait = SPIBase.DBDateZero.AddSeconds(m_ScheduleEntity.RemoteScriptWait);
                CacheOriginalPropertyValue("RemoteScriptWait", RaiseChangeEvents);

                this.m_RemoteScriptWaitForFinish = m_ScheduleEntity.RemoteScriptWait == 0; //False represents a time to wait
                CacheOriginalPropertyValue("RemoteScriptWaitForFinish", RaiseChangeEvents);

                this.m_RemoteScriptWaitByTime = !m_RemoteScriptWaitForFinish;
                CacheOriginalPropertyValue("RemoteScriptWaitByTime", RaiseChangeEvents);

                this.m_RemoteScriptOnFinishMaxError = m_ScheduleEntity.RemoteScriptOnFinishMaxError;
                CacheOriginalPropertyValue("RemoteScriptOnFinishMaxError", RaiseChangeEvents);

                //Recurrence Controls..
                m_RecurrencePatternString = m_ScheduleEntity.Recurrence;
                CacheOriginalPropertyValue("RecurrencePatternString", RaiseChangeEvents);
                // An empty Recurrence (the Manual Start schedule) reads as a pattern with no
                // frequency, the manual (Custom) type.
                if (!RecurrencePatternHelper.TryParseRecurrencePattern(m_RecurrencePatternString, out m_RecurrencePattern))
                {
                    // The fallback pattern has frequency None, interval 1 and no days, so the
                    // fields below read as the Custom type.
                    m_RecurrencePattern = new RecurrencePattern(null, RecurrenceDays.None, RecurrenceFrequency.None, 1, null, null, null, null);
                }

                // Fields are read from the parsed pattern in this order because
                // SetRecurrenceTypeFromFrequency, further down, needs the frequency, mask, ordinal
                // and interval already set.
                m_RecurrenceFrequency = m_RecurrencePattern.Frequency;
                CacheOriginalPropertyValue("RecurrenceFrequency", RaiseChangeEvents);

                m_RecurrenceInterval = m_RecurrencePattern.Interval; //new Interval for the Schedule from  database
                CacheOriginalPropertyValue("RecurrenceInterval", RaiseChangeEvents);

                m_RecurrenceDaysMask = m_RecurrencePattern.DaysOfWeekMask; // new Day of week mask
                CacheOriginalPropertyValue("RecurrenceDaysMask", RaiseChangeEvents);

                // NthRecurrenceDay and RecurrenceWeekOfMonth are views of fields set here, so they
                // are raised by hand.
                this.OnPropertyChanged("NthRecurrenceDay", true);

                m_RecurrenceDayOrdinal = m_RecurrencePattern.DayOrdinal;
                CacheOriginalPropertyValue("RecurrenceDayOrdinal", RaiseChangeEvents);

                this.OnPropertyChanged("RecurrenceWeekOfMonth", true);

                m_RecurrenceMonthOfYear = 0;
                if (m_RecurrencePattern.MonthOfYear != null)
                {
                    m_RecurrenceMonthOfYear = Convert.ToInt32(m_RecurrencePattern.MonthOfYear);
                }
                CacheOriginalPropertyValue("RecurrenceMonthOfYear", RaiseChangeEvents);

                m_RecurrenceDaysOfMonth = m_RecurrencePattern.DaysOfMonth;
                CacheOriginalPropertyValue("RecurrenceDaysOfMonth", RaiseChangeEvents);
                this.OnPropertyChanged("RecurrenceDayOfMonth", true);
             
                // Derives m_RecurrenceType from the loaded frequency fields. The field is set
                // directly, so SetRecurrenceFrequencyFromType does not run and the loaded values
                // are not reset.
                SetRecurrenceTypeFromFrequency();

                // RecurrenceType is passed to CacheOriginalPropertyValue only when events are
                // raised, as on refresh and cancel. A plain load skips it.
                if (RaiseChangeEvents)
                {
                    //Property name set to match UI settings control radiobuttons to this item
                    CacheOriginalPropertyValue("RecurrenceType", RaiseChangeEvents);
                }

                this.m_RepeatInterval = SPIBase.DBDateZero.AddSeconds(m_ScheduleEntity.RepeatInterval);
                CacheOriginalPropertyValue("RepeatInterval", RaiseChangeEvents);

                this.m_RepeatUntil = SPIBase.DBDateZero.AddSeconds(m_ScheduleEntity.RepeatUntil);
                CacheOriginalPropertyValue("RepeatUntil", RaiseChangeEvents);

                // The edited inherit flag and the held flag come from bits of Flags, the same bits
                // ApplyUpdates sets or clears.
                m_SecurityIsInherited = ((m_ScheduleEntity.Flags & (int)MFTEnums.SyncScheduleSettingFlags.SchedOptSecurityInherited) != 0);
                CacheOriginalPropertyValue("SecurityIsInherited", RaiseChangeEvents);

                m_ScheduleHeld = ((m_ScheduleEntity.Flags & (int)MFTEnums.SyncScheduleSettingFlags.SchedOptScheduleHeld) != 0);
                CacheOriginalPropertyValue("ScheduleHeld", RaiseChangeEvents);

                // NextExText depends on ScheduleHeld and on the entity, so it is raised once both
                // are current.
                this.OnPropertyChanged("NextExText", true);

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrx);
            }
        }

        /// <summary>
        /// Set the list of properties that can be changed.
        /// This is a one time call other properties that are provided blindly
        /// based on the changes to the pushed values.
        /// </summary>
        protected override void SetUIProperties()
        {
            // Rebuilds the tab list from scratch on each call. General (selected) and Scheduling
            // are always added; Options, Throttle, both script tabs and Usage are added only
            // outside the wizard. The list order is the page order RunWizard walks. Exceptions are
            // reported and rethrown.
            try
            {
                this.UIPropertyControls.Clear();

                PropTabItem retval = null;
                retval = new PropTabItem(PropTabItem.UIPropertyTabs.ScheduleGeneral);
                retval.IsSelected = true;
                retval.MFTObject = this;
                this.UIPropertyControls.Add(retval);

                retval = new PropTabItem(PropTabItem.UIPropertyTabs.ScheduleScheduling);
                retval.MFTObject = this;
                this.UIPropertyControls.Add(retval);

                if (AsWizard == false)
                {
                    retval = new PropTabItem(PropTabItem.UIPropertyTabs.ScheduleOptions);
                    retval.MFTObject = this;
                    this.UIPropertyControls.Add(retval);

                    retval = new PropTabItem(PropTabItem.UIPropertyTabs.ScheduleThrottle);
                    retval.MFTObject = this;
                    this.UIPropertyControls.Add(retval);

                    retval = new PropTabItem(PropTabItem.UIPropertyTabs.ScheduleLocalScripts);
                    retval.MFTObject = this;
                    this.UIPropertyControls.Add(retval);

                    retval = new PropTabItem(PropTabItem.UIPropertyTabs.ScheduleRemoteScipts);
                    retval.MFTObject = this;
                    this.UIPropertyControls.Add(retval);

                    retval = new PropTabItem(PropTabItem.UIPropertyTabs.ScheduleUsage);
                    retval.MFTObject = this;
                    this.UIPropertyControls.Add(retval);
                }
                
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;

            }
        }

        /// <summary>
        /// Validate the rule by the specific tab so use can set and fix properties closer to the source of error.  
        /// Each tab validates a specific section of the object.  
        /// </summary>
        /// <param name="TabType">TabType about to or is about to switch to.   Validate the FROM object</param>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            // None, which ApplyUpdates uses, runs the same check as the General tab; Security and
            // all other tabs add no checks. Only the name is validated: its error is reset, then
            // set for an empty name or for a changed name that another schedule already uses.
            // Exceptions are reported and swallowed.
            try
            {
                switch (TabType)
                {
                    case PropTabItem.UIPropertyTabs.Security:
                        break;
                    case PropTabItem.UIPropertyTabs.None:
                    case PropTabItem.UIPropertyTabs.ScheduleGeneral:
                        UpdatePropertyError("ObjectName");
                        if (string.IsNullOrEmpty(m_ScheduleName))
                        {
                            UpdatePropertyError("ObjectName", "You must specify a unique name for your Schedule. ");
                        }
                        else if (this.m_ChangedHash.ContainsKey("ObjectName"))
                        {
                            using (MFTEntitiesWrapper cWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                            {
                                MFTDbHubLib.MftEntities ec = cWrapper.MFTEntities;
                                // AsNoTracking keeps the check read-only. This schedule's own id
                                // is excluded, so keeping the current name is not flagged.
                                if (EntityHelper.ExecuteLinqQuery<bool>(() => ec.Schedules.AsNoTracking().Where(s => s.ScheduleName == m_ScheduleName && s.ScheduleId != this.ScheduleId).Select(s => true).FirstOrDefault(), "AlreadyExists"))
                                {
                                    this.UpdatePropertyError("ObjectName", "Your new Schedule name is already in use. You must choose a different name or cancel your changes. ");
                                }
                            }
                        }
                        break;
                    }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);

            }
        }

        /// <summary>
        /// Instantiates a new schedule entity with default settings.  It is not attached to EF... but ready for entry into the database.
        /// </summary>
        private void CreateNewSchedule()
        {
            // Sets the listed columns to empty or zero defaults, except that Flags starts with
            // only the inherited-security bit, RetryWait is 300 and ScheduleId is a new GUID. The
            // recurrence starts as a daily pattern with interval 1, serialised into Recurrence.
            // SetOriginalValues later reparses it into a fresh m_RecurrencePattern. Exceptions are
            // reported and rethrown.
            try
            {
                m_ScheduleEntity = new MFTDbHubLib.Schedule();
                m_ScheduleEntity.Description = "";
                m_ScheduleEntity.FilterFileSize = 0;
                m_ScheduleEntity.Flags = (int)MFTEnums.SyncScheduleSettingFlags.SchedOptSecurityInherited;
                m_ScheduleEntity.LocalScriptOnStart = "";
                m_ScheduleEntity.LocalScriptOnFinish = "";
                m_ScheduleEntity.LocalScriptOnFinishMaxError = 0;
                m_ScheduleEntity.LocalScriptWait = 0;
                m_ScheduleEntity.RemoteScriptOnFinish = "";
                m_ScheduleEntity.RemoteScriptOnFinishMaxError = 0;
                m_ScheduleEntity.RemoteScriptOnStart = "";
                m_ScheduleEntity.RemoteScriptWait = 0;

                m_RecurrencePattern = new RecurrencePattern(null, RecurrenceDays.None, RecurrenceFrequency.Daily, 1, null, null, null, null); // inits recurrence pattern daily
                m_ScheduleEntity.Recurrence = RecurrencePatternHelper.RecurrencePatternToString(m_RecurrencePattern);

                m_ScheduleEntity.Repeat = 0;
                m_ScheduleEntity.RepeatInterval = 0;
                m_ScheduleEntity.RepeatUntil = 0;
                m_ScheduleEntity.RetryCount = 0;
                m_ScheduleEntity.RetryWait = 300;
                m_ScheduleEntity.RunTime = 0;
                m_ScheduleEntity.SchedInterval = 0;
                m_ScheduleEntity.ScheduleId = System.Guid.NewGuid();
                m_ScheduleEntity.ScheduleName = "";
                m_ScheduleEntity.TermTime = 0;

                // LoadSecurity runs against the new id while the entity is not yet in any context.
                LoadSecurity();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        /// <summary>
        /// Switches the selected recurrence type to the matching recurrence frequency.
        /// Used for a two way binding back to the UI elements.
        /// </summary>
        private void SetRecurrenceTypeFromFrequency()
        {
            // Maps the loaded frequency to a UI type. Daily and Weekly become WeekDaysOnly when
            // the pattern's mask is exactly the weekday set; right after SetOriginalValues that
            // mask equals m_RecurrenceDaysMask. Monthly becomes Nth when a non-zero ordinal is
            // present. Yearly becomes NthYear when a day mask is set and the interval is not 0.
            // Errors are reported and swallowed.
            try
            {
                // The type is cleared first so that a frequency missing from the switch (Hourly)
                // leaves type 0 rather than the previous type.
                this.m_RecurrenceType = 0;
                switch (this.RecurrenceFrequency)
                {
                    case RecurrenceFrequency.None: // manual start, the reverse of Custom
                        m_RecurrenceType = RecurrenceType.Custom;
                        break;
                    case RecurrenceFrequency.Daily: //Every Weekday
                        m_RecurrenceType = RecurrenceType.Daily;
                        if (m_RecurrencePattern.DaysOfWeekMask == RecurrenceDays.WeekDays)
                        {
                            m_RecurrenceType = RecurrenceType.WeekDaysOnly;
                        }
                        break;
                    case RecurrenceFrequency.Weekly: // day of the week
                        m_RecurrenceType = RecurrenceType.Weekly;
                        if (m_RecurrencePattern.DaysOfWeekMask == RecurrenceDays.WeekDays)
                        {
                            m_RecurrenceType = RecurrenceType.WeekDaysOnly;
                        }
                        break;
                    case RecurrenceFrequency.Monthly: // day of the month
                        m_RecurrenceType = RecurrenceType.Monthly;
                        if (m_RecurrenceDayOrdinal != null && m_RecurrenceDayOrdinal != 0) //(2fri = 8)
                        {
                            m_RecurrenceType = RecurrenceType.Nth;
                        }
                        break;
                    case RecurrenceFrequency.Yearly: //day of the month
                        m_RecurrenceType = RecurrenceType.Yearly;
                        if (this.m_RecurrenceDaysMask != RecurrenceDays.None && this.m_RecurrenceInterval != 0)
                        {
                            m_RecurrenceType = RecurrenceType.NthYear;
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);

            }
        }

        /// <summary>
        /// Convert back from recurrence change to frequency variables
        /// </summary>
        private void SetRecurrenceFrequencyFromType()
        {
            // Pushes a UI type into the frequency fields. Each case sets RecurrenceFrequency
            // first, because a frequency change runs RecurrenceFrequencyChange and resets the
            // other fields; the values set after it then stand. For example, Monthly chosen over
            // Weekly resets the fields, then sets no day mask, days of month { 1 }, ordinal 0 and
            // month 0. Errors are reported and swallowed.
            try
            {
                switch (this.m_RecurrenceType)
                {
                    case RecurrenceType.Daily:
                        RecurrenceFrequency = RecurrenceFrequency.Daily;
                        RecurrenceDaysMask = RecurrenceDays.None;
                        this.RecurrenceDaysOfMonth = null;
                        this.RecurrenceDayOrdinal = null;
                        this.RecurrenceMonthOfYear = 0;
                        break;
                    // AnyDayCount only switches the frequency to Hourly. The other fields keep the
                    // reset values when the frequency changed, and their old values otherwise.
                    case RecurrenceType.AnyDayCount:
                        RecurrenceFrequency = RecurrenceFrequency.Hourly;
                        break;
                    case RecurrenceType.Custom:
                        RecurrenceFrequency = RecurrenceFrequency.None;
                        RecurrenceDaysMask = RecurrenceDays.None;
                        this.RecurrenceDaysOfMonth = null;
                        this.RecurrenceDayOrdinal = null;
                        this.RecurrenceMonthOfYear = 0;
                        break;
                    case RecurrenceType.Monthly:
                        RecurrenceFrequency = RecurrenceFrequency.Monthly;
                        RecurrenceDaysMask = RecurrenceDays.None;
                        RecurrenceDaysOfMonth = new int[] { 1 };
                        RecurrenceDayOrdinal = 0;
                        this.RecurrenceMonthOfYear = 0;
                        break;
                    case RecurrenceType.Nth:
                        RecurrenceFrequency = RecurrenceFrequency.Monthly;
                        RecurrenceDaysMask = RecurrenceDays.None;
                        // Nth leaves the ordinal as the frequency reset left it and sets the days
                        // of month to an empty array. The week of month is chosen afterwards
                        // through RecurrenceWeekOfMonth.
                        RecurrenceDaysOfMonth = new int[] { };
                        this.RecurrenceMonthOfYear = 0;
                        break;
                    case RecurrenceType.WeekDaysOnly:
                        // WeekDaysOnly touches only frequency and mask. If the frequency was
                        // already Daily, no reset runs, and the interval and days of month stay as
                        // they were.
                        RecurrenceFrequency = RecurrenceFrequency.Daily;
                        RecurrenceDaysMask = RecurrenceDays.WeekDays;
                        break;
                    case RecurrenceType.Weekly:
                        RecurrenceFrequency = RecurrenceFrequency.Weekly;
                        RecurrenceDaysMask = RecurrenceDays.None;
                        this.RecurrenceDaysOfMonth = null;
                        this.RecurrenceDayOrdinal = null;
                        this.RecurrenceMonthOfYear = 0;
                        break;
                    case RecurrenceType.Yearly:
                        RecurrenceFrequency = RecurrenceFrequency.Yearly;
                        RecurrenceDaysMask = RecurrenceDays.None;
                        this.RecurrenceDaysOfMonth = new int[] { 1 };
                        this.RecurrenceDayOrdinal = 0;
                        this.RecurrenceMonthOfYear = 0;
                        break;
                    case RecurrenceType.NthYear:
                        RecurrenceFrequency = RecurrenceFrequency.Yearly;
                        RecurrenceDaysMask = RecurrenceDays.None;
                        RecurrenceDaysOfMonth = null;
                        // NthYear starts on January (1) with ordinal 0 and no day mask.
                        RecurrenceDayOrdinal = 0;
                        RecurrenceMonthOfYear = 1;
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);

            }
        }
        /// <summary>
        /// When one of the check boxes are chenaged in the weekday checks update the original weekday mask on the appropriate event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void WeekDayPropertyUpdated(object sender, PropertyChangedEventArgs args)
        {
            // Fires on any property change of a weekday item and reapplies its selection. A
            // selected item ORs its day into RecurrenceDaysMask, and an unselected one clears it,
            // each through the setter so the mask change is raised. Ticking Monday on a mask of
            // Sunday gives Sunday|Monday.
            try
            {
                //Copied as a reference to the object
                var namevalue = (NameValueItem<RecurrenceDays>)sender;
                if (namevalue.IsSelected == true)
                {
                    RecurrenceDaysMask |= namevalue.Value;
                }
                else
                {
                    RecurrenceDaysMask &= ~namevalue.Value;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Use Recurrence End Time and Execution Time, convert to seconds after
        /// midnight to see if Repeat Interval Is set in schedule to run more than
        /// once per day using this schedule.
        /// </summary>
        private void ValidateRepeatInterval()
        {
            // Checks that the repeat interval fits in the daily run window. An interval of 0 means
            // no repeat and passes, and under 60 seconds fails. The window runs from RunTime to
            // RepeatUntil, with a day added when RepeatUntil is DBDateZero or earlier than
            // RunTime. Start 08:00 and until 17:00 give 9 hours, so a 10-hour interval fails;
            // start 22:00 and until 02:00 give 4 hours.
            try
            {
                // The RepeatInterval entry gets an empty message before the checks. Each later
                // path either returns or sets its own message.
                this.UpdatePropertyError("RepeatInterval", "");

                double TotalrepeatInterval = this.RepeatInterval.TimeOfDay.TotalSeconds;

                if (TotalrepeatInterval == 0) //0 and null are considered empty values
                {
                    return;
                }

                if (TotalrepeatInterval < 60) //less than 60 is an error
                {
                    this.UpdatePropertyError("RepeatInterval", "Repeat Interval is too short.  Must be at least one minute.");
                    return;
                }

                TimeSpan TotalJobTime = new TimeSpan();
                if (RepeatUntil == SPIBase.DBDateZero || RepeatUntil < RunTime)
                {
                    TotalJobTime = RepeatUntil.AddSeconds(86400) - RunTime;
                }
                else
                {
                    TotalJobTime = RepeatUntil - RunTime;
                }

                if (this.RepeatInterval.TimeOfDay > TotalJobTime)
                {
                    UpdatePropertyError("RepeatInterval", "Repeat interval is too large to run more than once per day using your daily schedule start time.");
                }


            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);

            }

        }

        /// <summary>
        /// Loads the security items into their observable collection
        /// </summary>
        private void LoadSecurity()
        {
            // Rebuilds m_SecurityItems from the cached Globals.g_SecurityTable, not the database,
            // and drops pending deletions. Rows keyed to this schedule are included, and when
            // security is inherited the site-wide schedule rows are added. Items are sorted by
            // group name. Rows with an empty ScheduleId get true as the second SecurityItem
            // argument, as InheritSecurityChanged passes for the site-wide rows it adds. A null
            // entity leaves both lists empty.
            int hTrx = 0;

            try
            {
                hTrx = SPIBaseSource.cSPI.SPIEnter("ScheduleObject.LoadSecurity", SPIBase.EnterExitTraceLevels.DebugInfo);
                m_SecurityItems.Clear(); //Reload for new or for Inherit/dont inherit
                m_DeletedSecurityItems.Clear();
                if (m_ScheduleEntity == null)
                {
                    return;
                }

                List<MFTDbHubLib.Security> secList = Globals.g_SecurityTable.Where(s => s.ScheduleId == m_ScheduleEntity.ScheduleId).OrderBy(fn => fn.GroupName).ToList();
                if (this.SecurityIsInherited == true)
                {
                    List<MFTDbHubLib.Security> parentSecList = Globals.g_SecurityTable.Where(s => s.DesktopFolderId == System.Guid.Empty && s.DesktopRootNodeType == (int)MFTEnums.DesktopRootNodeTypes.SiteGlobalSchedule).OrderBy(fn => fn.GroupName).ToList();
                    secList.AddRange(parentSecList);
                }
                foreach (MFTDbHubLib.Security se in secList.OrderBy(fn => fn.GroupName))
                {
                    SecurityItem secItem = new SecurityItem(se, (se.ScheduleId == System.Guid.Empty), false, this);
                    this.m_SecurityItems.Add(secItem);

                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrx);
            }

        }
        /// <summary>
        /// Receives the new inherit value and may set it back. Turning inheritance on queues own
        /// entries whose group matches a site-wide entry in m_DeletedSecurityItems for ApplyUpdates
        /// and adds the site-wide entries. Turning it off asks whether to copy them: Yes clones
        /// each into an own entry keyed to this schedule, No drops them, and Cancel sets
        /// IsNowInherited back to true. RaiseHasChanges runs after each of these. Errors are
        /// reported and swallowed.
        /// </summary>
        protected override void InheritSecurityChanged(ref bool IsNowInherited)
        {
            int hTrx = 0;
            MessageBoxResult replyResult = MessageBoxResult.None;
            //inherit/not inherit //SecurityItems..
            try
            {
                hTrx = SPIBaseSource.cSPI.SPIEnter("ScheduleObject.InheritSecurityChanged", SPIBase.EnterExitTraceLevels.DebugInfo);
                if (IsNowInherited == true)
                {
                    //Add all root security items that is not already there.
                    using (MFTEntitiesWrapper cWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                    {
                        MFTDbHubLib.MftEntities ec = cWrapper.MFTEntities;
                        // Read fresh from the database here, not from the cached table that
                        // LoadSecurity uses.
                        List<MFTDbHubLib.Security> inheritedSecurity = EntityHelper.ExecuteLinqQuery<List<MFTDbHubLib.Security>>(() => ec.Securities.AsNoTracking().Where(s => s.DesktopFolderId == System.Guid.Empty && s.DesktopRootNodeType == (int)MFTEnums.DesktopRootNodeTypes.SiteGlobalSchedule).ToList(), "InheritedSecuriy");
                        List<SecurityItem> sourSec = this.m_SecurityItems.Where(si => si.IsInherited == false).ToList();
                        foreach (SecurityItem SecItem in sourSec)
                        {
                            // Group names are compared exactly. An own entry for a group is
                            // deleted when a site-wide entry for the same group exists, so the
                            // inherited one takes its place.
                            if (inheritedSecurity.Where(fn => fn.GroupName == SecItem.GroupName).FirstOrDefault() != null)
                            {
                                m_DeletedSecurityItems.Add(SecItem);
                                SecItem.IsDeleted = true;
                            }
                        }
                        foreach (SecurityItem sec in m_DeletedSecurityItems)
                        {
                            sourSec.Remove(sec);
                        }
                        foreach (MFTDbHubLib.Security se in inheritedSecurity)
                        {
                            sourSec.Add(new SecurityItem(se, true, false, this));
                        }

                        this.m_SecurityItems.Clear();
                        foreach (SecurityItem sec in sourSec.OrderBy(fn => fn.GroupName))
                        {
                            this.m_SecurityItems.Add(sec);
                        }
                    }
                    if (m_SecurityItems.Count > 0)
                    {
                        this.SelectedSecurityItem = m_SecurityItems.First();
                    }
                }
                else
                {
                    //ask if we should bring down security from the parent, 
                    replyResult = MessageBox.Show("Should Parent's security be copied to this object?", string.Empty, MessageBoxButton.YesNoCancel);
                    //If Yes
                    if (replyResult == MessageBoxResult.Yes)
                    {
                        //Create new securityItems for those that currently exist as inherited
                        List<SecurityItem> tobeAdded = new List<SecurityItem>();
                        List<SecurityItem> tobeDeleted = new List<SecurityItem>();
                        foreach (SecurityItem sec in this.m_SecurityItems)
                        {
                            if (sec.IsInherited == true)
                            {
                                SecurityItem newSec = sec.Clone(MFTEnums.DesktopRootNodeTypes.Pair,
                                                            0,
                                                            System.Guid.Empty,
                                                            System.Guid.Empty,
                                                            System.Guid.Empty,
                                                            System.Guid.Empty,
                                                            this.m_ScheduleEntity.ScheduleId);
                                tobeAdded.Add(newSec);
                                tobeDeleted.Add(sec);
                            }
                        }
                        //Add newly created
                        foreach (SecurityItem sec in tobeAdded)
                        {
                            this.m_SecurityItems.Add(sec);
                        }
                        //Remove originals
                        foreach (SecurityItem sec in tobeDeleted)
                        {
                            this.m_SecurityItems.Remove(sec);
                        }

                    }
                    //else if No
                    else if (replyResult == MessageBoxResult.No)
                    {
                        //delete all security items that are managed by the parent.
                        foreach (SecurityItem sec in m_SecurityItems.ToList())
                        {
                            if (sec.IsInherited == true)
                            {
                                this.m_SecurityItems.Remove(sec);
                            }
                        }

                    }
                    //If cancel
                    else
                    {
                        // Revert back to value we were reverted to
                        IsNowInherited = true;
                    }

                    //Select something... anything
                    if (m_SecurityItems.Count > 0)
                    {
                        this.SelectedSecurityItem = m_SecurityItems.OrderBy(si => si.GroupName).First();
                    }


                }
                this.RaiseHasChanges();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrx);
            }
        }

        /// <summary>
        /// Try to reset all the recurrence frequency properties by values
        /// </summary>
        private void RecurrenceFrequencyChange()
        {
            // Resets each recurrence field through its setter, so each raises its own change: no
            // days of month, week of month None, interval 1, month 0. NthRecurrenceDay and
            // RecurrenceDaysMask share one field, so the later EveryDay overrides None. The
            // weekday list is cleared, so its next read rebuilds all seven items as selected from
            // the EveryDay mask.
            RecurrenceDaysOfMonth = null;
            RecurrenceWeekOfMonth = WeekOfMonth.None;
            NthRecurrenceDay = RecurrenceDays.None;
            RecurrenceInterval = 1;
            RecurrenceDaysMask = RecurrenceDays.EveryDay;
            m_WeekDays.Clear();
            OnPropertyChanged("WeekDays", true);
            RecurrenceMonthOfYear = 0;
            RecurrenceDaysOfMonth = null;

        }

        /// <summary>
        /// Load References
        /// </summary>
        /// <returns></returns>
        private List<ScheduleReference> LoadReferences()
        {
            // Lists what points at this schedule: job groups by name, then jobs by name, then root
            // paths in the order the controller returns them. Root paths get the ErrorWaiting
            // status icon, and the others get Waiting. Folders and jobs are read with
            // AsNoTracking. On an exception the entries added so far are still returned.
            List<ScheduleReference> references = null;

            references = new List<ScheduleReference>();
            try
            {
                using (MFTEntitiesWrapper cWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MFTDbHubLib.MftEntities ec = cWrapper.MFTEntities;

                    foreach (MFTDbHubLib.DesktopFolder folder in EntityHelper.ExecuteLinqQuery<List<MFTDbHubLib.DesktopFolder>>(() => ec.DesktopFolders.AsNoTracking().Where(gp => gp.ScheduleId == this.m_ScheduleEntity.ScheduleId).OrderBy(gp => gp.FolderName).ToList(), "GroupReferences"))
                    {
                        ScheduleReference sr = new ScheduleReference();
                        sr.DisplayName = folder.FolderName;
                        string iconDesc = sr.IconDescription;
                        // The icon call takes the description by ref and may change it, so the
                        // description is read before the call and stored back after.
                        sr.DisplayImageName = SPIEnums.StatusIconInfo(SPIEnums.SyncObjectTypes.MajorJobGroup, SPIEnums.JobObjectStatus.Waiting, true, false, false, ref iconDesc);
                        sr.IconDescription = iconDesc;
                        references.Add(sr);
                    }
                    foreach (MFTDbHubLib.RuleSet ruleSet in EntityHelper.ExecuteLinqQuery<List<MFTDbHubLib.RuleSet>>(() => ec.RuleSets.AsNoTracking().Where(gp => gp.ScheduleId == this.m_ScheduleEntity.ScheduleId).OrderBy(gp => gp.RuleSetName).ToList(), "RsRefs"))
                    {
                        ScheduleReference sr = new ScheduleReference();
                        sr.DisplayName = ruleSet.RuleSetName;
                        string iconDesc = sr.IconDescription;
                        sr.DisplayImageName = SPIEnums.StatusIconInfo(SPIEnums.SyncObjectTypes.MajorJobGroupJob, SPIEnums.JobObjectStatus.Waiting, true, false, false, ref iconDesc);
                        sr.IconDescription = iconDesc;
                        references.Add(sr);
                    }

                    foreach (RootPathRef rootPathRef in MFTDbHubLib.ScheduleReferencesController.GetRootPathReferences(ec, this.m_ScheduleEntity.ScheduleId))
                    {
                        ScheduleReference sr = new ScheduleReference();
                        sr.DisplayName = rootPathRef.RootPathDisplayText;
                        string iconDesc = sr.IconDescription;
                        sr.DisplayImageName = SPIEnums.StatusIconInfo(SPIEnums.SyncObjectTypes.JobRootPath, SPIEnums.JobObjectStatus.ErrorWaiting, true, false, false, ref iconDesc);
                        sr.IconDescription = iconDesc;
                        references.Add(sr);

                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }

            return references;
        }
        #endregion helper functions
    }
}
