/*
 * Describes one tab of a property sheet. A PropTabItem is created with a UIPropertyTabs value, and
 * from that value it derives two things: the tab's caption (Header) and a WPF control for the tab
 * body (TabContent), newly constructed on every read that yields one. MFTObject has to be assigned
 * before TabContent is read, because most branches read its AsWizard flag to decide whether the
 * control binds to the object itself or to its BindingObject. Reading TabContent also records
 * which child control should receive keyboard focus, and InitialFocus exposes it. IsSelected and
 * TabVisibiltiy raise PropertyChanged so bound views can follow selection and visibility.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Only IsSelected and TabVisibiltiy raise change notification. Header, TabType, IsBreak,
    /// MFTObject and InitialFocus do not, so a binding on any of them keeps the value it read first
    /// until the binding itself is refreshed.
    /// </summary>
    public class PropTabItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Names the page a tab shows, and both Header and TabContent switch on it. Every value is
        /// assigned explicitly, so inserting a member does not renumber the others. The numbering
        /// has gaps (25, 71, 72 and 76 are unassigned), and the global group starts at 500. A
        /// number that names no member, such as (UIPropertyTabs)25, falls to the default branch of
        /// both switches: it gets "Unknown" as its header and null as its content.
        /// </summary>
        public enum UIPropertyTabs
        {
            /// <summary>
            /// None is the zero value, so default(UIPropertyTabs) is None. Neither switch has a
            /// case for it, so such an item shows "Unknown" and yields no content.
            /// </summary>
            None = 0,
            ServerFolderGeneral = 1,
            Security = 2,
            RootNodeGeneral = 3,
            DesktopFolderGeneral = 4,
            IntervalSet = 5,
            IntervalGeneral = 6,
            IntervalFileSizeFilter = 7,
            RuleSetGeneral = 8,
            RuleGeneral = 9,
            RuleFileMask = 10,
            RuleFileAttributes = 11,
            RuleFolderAttributes = 12,
            RuleCopySecurity = 13,
            RuleOpenFiles = 14,
            RuleOptions = 15,
            ScheduleGeneral = 16,
            ScheduleOptions = 17,
            ScheduleLocalScripts = 18,
            ScheduleRemoteScipts = 19,
            ScheduleScheduling = 20,
            ServerGeneral = 21,
            ServerLogging = 22,
            ServerOptions = 23,
            ServerCredentials = 24,
            ServerThrottling = 26,
            ListenGeneral = 27,
            ListenOptions = 28,
            ConnectionServers = 29,
            ConnectionThrottling = 30,
            ConnectionOptions = 31,
            RootPath = 32,
            RootPathOptions = 33,
            VolumeGeneral = 34,

            /// <summary>
            /// These members are declared after VolumeGeneral and carry on from 35 upward. Only the
            /// explicit numbers matter, so the order of declaration here has no effect on their
            /// values.
            /// </summary>
            ServerFolderMachines = 35,
            RuleOverrides = 36,
            RuleArchiveRule = 37,
            AlertFilter = 38,
            AzureStorage = 39,
            AmazonStorage = 40,
            GoogleStorage = 41,
            RuleSetLogging = 42,
            AlertFilterSelectDef = 43,
            RuleSetOptions = 44,
            RuleSetDefineRule = 45,
            RuleSetWizardComplete = 46,
            RuleSetDefRootPaths = 47,
            RuleSetDefAlertFilters = 48,
            ServerDefineListener = 49,
            ServerWizardComplete = 50,
            RuleOneWayOptions = 51,
            RuleMultiWayOptions = 52,
            FtpServerAccount = 53,
            FileCatalystServer = 54,
            ServerUsage = 55,
            ServerNewServer = 56,
            RootPathPriority = 57,
            SmtpProfile = 58,
            RuleDates = 59,
            TriggerGeneral = 60,
            TriggerActionGeneral = 61,
            TriggerEventGroupGeneral = 62,
            TriggerEventGeneral = 63,
            TriggerActions = 64,
            TriggerActionOptions = 65,
            RuleSetRules = 66,
            RuleRestoreOptions = 67,
            ScheduleUsage = 68,
            VolumeThrottling = 69,
            EndpointServerPath = 70,

            /// <summary>
            /// RuleSetScheduling, RootPathScheduling and DesktopFolderScheduling share the header
            /// "Scheduling" with ScheduleScheduling. In TabContent, however, these three bind
            /// straight to MFTObject and set no focus target, while ScheduleScheduling checks
            /// AsWizard and focuses StartTimePicker.
            /// </summary>
            RuleSetScheduling = 73,
            RootPathScheduling = 74,
            DesktopFolderScheduling = 75,

            IntervalThrottle = 77,
            ScheduleThrottle = 78,

            /// <summary>
            /// The global-options tabs use 500 to 504, apart from the per-object tabs. TabContent
            /// binds four of them straight to MFTObject without checking AsWizard, and it gives
            /// GlobalStateChecker an explicit null DataContext.
            /// </summary>
            GlobalFtpOptions = 500,
            GlobalAlertOptions = 501,
            GlobalGeneralOptions = 502,
            GlobalArchiveRules = 503,
            GlobalStateChecker = 504
        }

        #region Fields

        /// <summary>
        /// Assigned only in the constructor and never reassigned in this class. A given item
        /// therefore resolves to the same case every time Header or TabContent is read.
        /// </summary>
        private UIPropertyTabs m_TabType;

        /// <summary>
        /// Starts false. The IsSelected setter writes it only when the incoming value differs,
        /// which is also the only time logging and the PropertyChanged event happen.
        /// </summary>
        private bool m_IsSelected = false;
        /// <summary>
        /// Left at default(Visibility), which is Visible, so a new tab is shown until TabVisibiltiy
        /// is set to Hidden or Collapsed.
        /// </summary>
        private Visibility m_Visibility;

        /// <summary>
        /// Backing field for MFTObject and null until assigned. TabContent dereferences it in every
        /// case that checks AsWizard, so those tab types throw NullReferenceException if it is
        /// still null when TabContent is read.
        /// </summary>
        private MFTObject _MFTObject;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Written only as a side effect of reading TabContent, and it then points into the control
        /// that read just built. The tab type never changes, so a type whose case assigns no focus
        /// target leaves this null for the item's whole life. For the other types it is null until
        /// the first read and is replaced on each later read.
        /// </summary>
        private Control _InitialFocus;

        #endregion Properties

        #region ctors

        /// <summary>
        /// Fixes the tab type and nothing else. MFTObject must be assigned separately before
        /// TabContent is read for any type whose case checks AsWizard.
        /// </summary>
        public PropTabItem(UIPropertyTabs TabType)
        {
            m_TabType = TabType;
        }

        #endregion ctors

        #region  Interface Properties

        /// <summary>
        /// Maps TabType to caption text through a switch, building the string again on each read.
        /// Several types share one caption, so the caption alone does not identify the tab. For
        /// example, new PropTabItem(UIPropertyTabs.VolumeThrottling).Header goes through the
        /// throttling group and returns "Throttling", the same text as ServerThrottling,
        /// ConnectionThrottling, IntervalThrottle and ScheduleThrottle.
        /// </summary>
        public string Header
        {
            get
            {
                string retVal = null;

                // Case labels stacked with no statement between them form one switch section in
                // C#, so every label in a group shares the assignment that follows it. TabType
                // returns m_TabType, so switching on either gives the same result.
                switch (TabType)
                {
                    case UIPropertyTabs.Security:
                        retVal = "Security";
                        break;
                    // These twelve types share "General". RootPath and GlobalGeneralOptions are
                    // among them even though their names do not end in General. The four trigger
                    // general types further down return the same text from cases of their own.
                    case UIPropertyTabs.ServerFolderGeneral:
                    case UIPropertyTabs.RootNodeGeneral:
                    case UIPropertyTabs.DesktopFolderGeneral:
                    case UIPropertyTabs.IntervalGeneral:
                    case UIPropertyTabs.RuleSetGeneral:
                    case UIPropertyTabs.RuleGeneral:
                    case UIPropertyTabs.ScheduleGeneral:
                    case UIPropertyTabs.ServerGeneral:
                    case UIPropertyTabs.ListenGeneral:
                    case UIPropertyTabs.RootPath:
                    case UIPropertyTabs.VolumeGeneral:
                    case UIPropertyTabs.GlobalGeneralOptions:
                        retVal = "General";
                        break;
                    case UIPropertyTabs.IntervalSet:
                        retVal = "Interval Set";
                        break;
                    case UIPropertyTabs.IntervalFileSizeFilter:
                        retVal = "Size Filters";
                        break;
                    // IntervalThrottle, ScheduleThrottle and the three-member throttling group
                    // below all resolve to "Throttling", but each group does so in a separate
                    // case. Changing the caption text therefore means editing all three places.
                    case UIPropertyTabs.IntervalThrottle:
                        retVal = "Throttling";
                        break;
                    case UIPropertyTabs.RuleFileMask:
                        retVal = "File Masks";
                        break;
                    case UIPropertyTabs.RuleFileAttributes:
                        retVal = "File Attributes";
                        break;
                    case UIPropertyTabs.RuleFolderAttributes:
                        retVal = "Folder Attributes";
                        break;
                    // These seven types share "Options", and TriggerActionOptions returns the same
                    // text in its own case further down. ConnectionOptions is in this group, and
                    // TabContent builds no control for it: it returns null.
                    case UIPropertyTabs.RuleOptions:
                    case UIPropertyTabs.ScheduleOptions:
                    case UIPropertyTabs.ServerOptions:
                    case UIPropertyTabs.ListenOptions:
                    case UIPropertyTabs.ConnectionOptions:
                    case UIPropertyTabs.RootPathOptions:
                    case UIPropertyTabs.RuleSetOptions:
                        retVal = "Options";
                        break;
                    case UIPropertyTabs.ScheduleThrottle:
                        retVal = "Throttling";
                        break;
                    case UIPropertyTabs.RootPathPriority:
                        retVal = "Priority";
                        break;
                    case UIPropertyTabs.RuleCopySecurity:
                        retVal = "Copy Security";
                        break;
                    case UIPropertyTabs.RuleOpenFiles:
                        retVal = "Open Files";
                        break;
                    // The two script types have captions that differ from their enum names.
                    // ScheduleLocalScripts shows "Hub Scripts" and ScheduleRemoteScipts shows
                    // "Agent Scripts".
                    case UIPropertyTabs.ScheduleLocalScripts:
                        retVal = "Hub Scripts";
                        break;
                    case UIPropertyTabs.ScheduleRemoteScipts:
                        retVal = "Agent Scripts";
                        break;
                    // The scheduling pages of schedules, rule sets, root paths and desktop folders
                    // all share "Scheduling". Only the TabType tells them apart.
                    case UIPropertyTabs.ScheduleScheduling:
                    case UIPropertyTabs.RuleSetScheduling:
                    case UIPropertyTabs.RootPathScheduling:
                    case UIPropertyTabs.DesktopFolderScheduling:
                        retVal = "Scheduling";
                        break;
                    // ServerLogging and RuleSetLogging share "Logging", although TabContent builds
                    // different controls for them: ServerLoggingControl and RuleSetLogging.
                    case UIPropertyTabs.ServerLogging:
                    case UIPropertyTabs.RuleSetLogging:
                        retVal = "Logging";
                        break;
                    case UIPropertyTabs.ServerCredentials:
                        retVal = "Server Credentials";
                        break;
                    case UIPropertyTabs.ServerThrottling:
                    case UIPropertyTabs.ConnectionThrottling:
                    case UIPropertyTabs.VolumeThrottling:
                        retVal = "Throttling";
                        break;
                    case UIPropertyTabs.ConnectionServers:
                        retVal = "Servers";
                        break;
                    case UIPropertyTabs.GlobalAlertOptions:
                        retVal = "Alerts";
                        break;
                    case UIPropertyTabs.GlobalFtpOptions:
                        retVal = "FTP";
                        break;
                    case UIPropertyTabs.GlobalArchiveRules:
                        retVal = "Archive Rules";
                        break;
                    case UIPropertyTabs.ServerFolderMachines:
                        retVal = "Computers";
                        break;
                    case UIPropertyTabs.RuleOverrides:
                        retVal = "Exclude Roots";
                        break;
                    case UIPropertyTabs.RuleArchiveRule:
                        retVal = "Archive";
                        break;
                    case UIPropertyTabs.AlertFilter:
                        retVal = "Alert Filtering";
                        break;
                    case UIPropertyTabs.AlertFilterSelectDef:
                        retVal = "Select Alert Profile";
                        break;
                    // The three cloud storage types share "Storage Account", so the provider is
                    // told apart only by TabType and by the control that TabContent builds.
                    case UIPropertyTabs.AzureStorage:
                    case UIPropertyTabs.AmazonStorage:
                    case UIPropertyTabs.GoogleStorage:
                        retVal = "Storage Account";
                        break;
                    case UIPropertyTabs.FtpServerAccount:
                        retVal = "FTP Server Account";
                        break;
                    case UIPropertyTabs.RuleSetDefineRule:
                        retVal = "Define Rules";
                        break;
                    case UIPropertyTabs.RuleSetDefRootPaths:
                        retVal = "Define Root Paths";
                        break;
                    case UIPropertyTabs.RuleSetDefAlertFilters:
                        retVal = "Define Alert Filters";
                        break;
                    // RuleSetWizardComplete here and ServerWizardComplete below both show
                    // "Finish", each from its own case.
                    case UIPropertyTabs.RuleSetWizardComplete:
                        retVal = "Finish";
                        break;
                    case UIPropertyTabs.RuleDates:
                        retVal = "Dates";
                        break;
                    case UIPropertyTabs.ServerDefineListener:
                        retVal = "Define Listen Configuration";
                        break;
                    case UIPropertyTabs.ServerWizardComplete:
                        retVal = "Finish";
                        break;
                    // The one-way and multi-way option pages get distinct captions here, whereas
                    // the other option pages all share "Options".
                    case UIPropertyTabs.RuleOneWayOptions:
                        retVal = "One-Way Options";
                        break;
                    case UIPropertyTabs.RuleMultiWayOptions:
                        retVal = "Multi-Way Options";
                        break;
                    case UIPropertyTabs.GlobalStateChecker:
                        retVal = "File State Checker";
                        break;
                    case UIPropertyTabs.ServerUsage:
                        retVal = "Usage";
                        break;

                    case UIPropertyTabs.SmtpProfile:
                        retVal = "Create Smtp Profile";
                        break;

                    // The trigger event group, trigger, trigger action and trigger event general
                    // types each have a separate case, yet all return "General", the same text as
                    // the grouped general types above.
                    case UIPropertyTabs.TriggerEventGroupGeneral:
                        retVal = "General";
                        break;

                    case UIPropertyTabs.TriggerGeneral:
                        retVal = "General";
                        break;

                    case UIPropertyTabs.TriggerActionGeneral:
                        retVal = "General";
                        break;

                    case UIPropertyTabs.TriggerEventGeneral:
                        retVal = "General";
                        break;

                    case UIPropertyTabs.TriggerActions:
                        retVal = "Actions";
                        break;

                    case UIPropertyTabs.TriggerActionOptions:
                        retVal = "Options";
                        break;

                    case UIPropertyTabs.RuleSetRules:
                        retVal = "Rules";
                        break;

                    case UIPropertyTabs.RuleRestoreOptions:
                        retVal = "Restore Options";
                        break;

                    case UIPropertyTabs.ScheduleUsage:
                        retVal = "Usage";
                        break;

                    case UIPropertyTabs.EndpointServerPath:
                        retVal = "Create Endpoint Jobs";
                        break;

                    // Reached by None, by any member that has no case above, and by any number
                    // cast to the enum that names no member. Every branch assigns a non-null
                    // literal, so Header never returns null.
                    default:
                        retVal = "Unknown";
                        break;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Read-only. The constructor is the only place the type is set, so both switches see a
        /// fixed value for the item's lifetime.
        /// </summary>
        public UIPropertyTabs TabType
        {
            get { return m_TabType; }
        }

        /// <summary>
        /// Writing the current value again does nothing: there is no log line and no event, so
        /// repeated writes such as echoes from a two-way binding stay silent. On a real change the
        /// field is updated first, then the message is logged, then PropertyChanged fires, so any
        /// handler that reads IsSelected sees the new value.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return m_IsSelected;
            }

            set
            {
                if (m_IsSelected != value)
                {
                    m_IsSelected = value;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        // Runs on every change, to true or to false. TabType is formatted by its
                        // enum member name, so an item of type RuleOptions logs "Selecting new
                        // tab: RuleOptions".
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Selecting new tab: {0}", TabType), true, true);
                    }
                    // The event field is null while nothing is subscribed, so it is tested before
                    // being invoked. The name passed must match the property name exactly for
                    // bindings to react.
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("IsSelected"));
                }
            }
        }
        /// <summary>
        /// The property is spelled TabVisibiltiy, and the same spelling is passed in its
        /// PropertyChanged argument. Bindings must use this exact spelling. If the property is
        /// renamed, the string has to change with it, or bound views stop updating.
        /// </summary>
        public Visibility TabVisibiltiy
        {
            get
            {
                return m_Visibility;
            }

            set
            {
                // A value equal to the current one is ignored, so setting Collapsed twice raises
                // the event only the first time.
                if (value != m_Visibility)
                {
                    m_Visibility = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("TabVisibiltiy"));
                }
            }
        }

        public bool IsBreak { get; set; }

        /// <summary>
        /// A plain property with no change notification. Assigning a different object does not
        /// touch controls already built, which keep their old DataContext, so TabContent has to be
        /// read again to get a control bound to the new object.
        /// </summary>
        public MFTObject MFTObject
        {

            get
            {
                return _MFTObject;
            }
            set
            {
                _MFTObject = value;
            }
        }

        /// <summary>
        /// Returns the focus target recorded by the latest TabContent read. It is null before that
        /// read and for tab types whose case names no target. Each further read points it at a
        /// child of the newest control, so it should be used with the instance that is actually
        /// displayed.
        /// </summary>
        public Control InitialFocus
        {
            get { return _InitialFocus; }
        }
        #endregion  Interface Properties

        #region Events

        /// <summary>
        /// Raised only by the IsSelected and TabVisibiltiy setters, and only when their stored
        /// value actually changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Interface Methods
        /// <summary>
        /// Builds a new control on every read instead of caching one. A second read returns a
        /// different instance and moves InitialFocus into it, so callers should read this once per
        /// display. Most cases construct the control, record a child for focus, then set
        /// DataContext. Cases that check AsWizard throw while MFTObject is null; cases that only
        /// assign MFTObject simply bind to null.
        /// </summary>
        public System.Windows.Controls.ContentControl TabContent
        {
            get
            {
                // Stays null for ConnectionOptions and for every value that reaches the default
                // branch, and that null is returned to the caller as it is.
                ContentControl retVal = null;

                switch (m_TabType)
                {
                    // This is the wizard-aware pattern most cases below repeat. When
                    // MFTObject.AsWizard is true the control binds to MFTObject.BindingObject;
                    // otherwise it binds to MFTObject itself. The same control type therefore
                    // serves both modes.
                    case UIPropertyTabs.ServerFolderGeneral:
                        retVal = new ServerFolderGeneralControl();
                        // The cast cannot fail because retVal was just assigned a new instance of
                        // this exact type. Renaming or removing txtJobName in that control breaks
                        // this line at compile time.
                        _InitialFocus = ((ServerFolderGeneralControl)retVal).txtJobName;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // Binds to MFTObject without checking AsWizard and records no focus target, so
                    // InitialFocus stays null for this tab type. A null MFTObject gives a null
                    // DataContext here rather than an exception.
                    case UIPropertyTabs.RootNodeGeneral:
                        retVal = new RootNodeGeneralControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.DesktopFolderGeneral:
                        retVal = new DesktopFolderGeneralControl();
                        _InitialFocus = ((DesktopFolderGeneralControl)retVal).txtJobName;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // The interval pages (set, size filters, throttle and general) all use the
                    // wizard-aware binding, and each names a different first control for focus.
                    case UIPropertyTabs.IntervalSet:
                        retVal = new IntervalSetControl();
                        _InitialFocus = ((IntervalSetControl)retVal).txtSetName;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.IntervalFileSizeFilter:
                        retVal = new IntervalFileSizeFiltersControl();
                        _InitialFocus = ((IntervalFileSizeFiltersControl)retVal).rbAddPath;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // IntervalThrottle and ScheduleThrottle build different control types, but
                    // each focuses a child named numDestLimit.
                    case UIPropertyTabs.IntervalThrottle:
                        retVal = new IntervalThrottleControl();
                        _InitialFocus = ((IntervalThrottleControl)retVal).numDestLimit;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.IntervalGeneral:
                        retVal = new IntervalControl();
                        _InitialFocus = ((IntervalControl)retVal).rtpStartTime;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // The rule-set general, logging and options pages honour AsWizard. The
                    // rule-set wizard pages further down (define rules, root paths and alert
                    // filters) bind straight to MFTObject.
                    case UIPropertyTabs.RuleSetGeneral:
                        retVal = new RuleSetGeneralControl();
                        _InitialFocus = ((RuleSetGeneralControl)retVal).txtJobName;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.RuleSetLogging:
                        retVal = new RuleSetLogging();
                        _InitialFocus = ((RuleSetLogging)retVal).chkWrap;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.RuleSetOptions:
                        retVal = new RuleSetOptionsControl();
                        _InitialFocus = ((RuleSetOptionsControl)retVal).ckTopLevelFolder;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // Rule pages from here to RuleDates all use the wizard-aware binding. The two
                    // attribute pages are the only ones among them that record no focus target.
                    case UIPropertyTabs.RuleGeneral:
                        retVal = new RuleGeneralControl();
                        _InitialFocus = ((RuleGeneralControl)retVal).comboRuleType;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.RuleFileMask:
                        retVal = new RuleFileMasksControl();
                        _InitialFocus = ((RuleFileMasksControl)retVal).txtFileMasks;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // No focus target is set for the file attributes page or the folder attributes
                    // page that follows, so InitialFocus remains null for these two types.
                    case UIPropertyTabs.RuleFileAttributes:
                        retVal = new RuleAttributesControl();
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.RuleFolderAttributes:
                        retVal = new RuleFolderAttributesControl();
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.RuleOptions:
                        retVal = new RuleOptionsControl();
                        _InitialFocus = ((RuleOptionsControl)retVal).cbFileMustExist;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.RuleOpenFiles:
                        retVal = new RuleOpenFilesControl();
                        _InitialFocus = ((RuleOpenFilesControl)retVal).cbCopyOpenFiles;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.RuleCopySecurity:
                        retVal = new RuleCopySecurityControl();
                        _InitialFocus = ((RuleCopySecurityControl)retVal).cbCopyPermissions;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // Focus goes to rbNoDateExclusion, the first field of the dates page, and
                    // binding follows the usual AsWizard choice.
                    case UIPropertyTabs.RuleDates:
                        retVal = new RuleDatesControl();
                        _InitialFocus = ((RuleDatesControl)retVal).rbNoDateExclusion;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;
                    // All six schedule pages from here through ScheduleScheduling check AsWizard
                    // and each sets a focus target. Every one of them therefore requires a
                    // non-null MFTObject.
                    case UIPropertyTabs.ScheduleGeneral:
                        retVal = new ScheduleGeneralControl();
                        _InitialFocus = ((ScheduleGeneralControl)retVal).txtJobName;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.ScheduleOptions:
                        retVal = new ScheduleOptionsControl();
                        _InitialFocus = ((ScheduleOptionsControl)retVal).cbTerminateTime;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.ScheduleThrottle:
                        retVal = new ScheduleThrottleControl();
                        _InitialFocus = ((ScheduleThrottleControl)retVal).numDestLimit;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // The local and remote script pages build different control types, but each
                    // focuses a child named txtStartScriptPath.
                    case UIPropertyTabs.ScheduleLocalScripts:
                        retVal = new ScheduleLocalScriptsControl();
                        _InitialFocus = ((ScheduleLocalScriptsControl)retVal).txtStartScriptPath;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.ScheduleRemoteScipts:
                        retVal = new ScheduleRemoteScriptsControl();
                        _InitialFocus = ((ScheduleRemoteScriptsControl)retVal).txtStartScriptPath;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.ScheduleScheduling:
                        retVal = new ScheduleSchedulingControl();
                        _InitialFocus = ((ScheduleSchedulingControl)retVal).StartTimePicker;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // ServerNewServer uses the wizard-aware binding and focuses txtComputerName.
                    case UIPropertyTabs.ServerNewServer:
                        retVal = new ServerNewServerControl();
                        _InitialFocus = ((ServerNewServerControl)retVal).txtComputerName;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // ServerGeneral, ServerOptions and ServerUsage honour AsWizard but name no
                    // focus target, so InitialFocus stays null for those three types.
                    case UIPropertyTabs.ServerGeneral:
                        retVal = new ServerGeneralControl();
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.ServerOptions:
                        retVal = new ServerOptionsControl();
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.ServerUsage:
                        retVal = new ServerUsageControl();
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // Of the server pages, only logging and throttling set a focus target. Here it
                    // is chkTraceHub.
                    case UIPropertyTabs.ServerLogging:
                        retVal = new ServerLoggingControl();
                        _InitialFocus = ((ServerLoggingControl)retVal).chkTraceHub;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // ListenGeneral and ListenOptions bind with the AsWizard choice and set no
                    // focus target.
                    case UIPropertyTabs.ListenGeneral:
                        retVal = new ListenGeneralControl();
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.ListenOptions:
                        retVal = new ListenOptionsControl();
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // The server and connection throttling pages each focus a child named
                    // numConnThrottle, inside two different control types.
                    case UIPropertyTabs.ServerThrottling:
                        retVal = new ServerThrottleContol();
                        _InitialFocus = ((ServerThrottleContol)retVal).numConnThrottle;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.ConnectionServers:
                        retVal = new ConnectionServersControl();
                        _InitialFocus = ((ConnectionServersControl)retVal).rcbDestServer;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.ConnectionThrottling:
                        retVal = new ConnectionThrottlingControl();
                        _InitialFocus = ((ConnectionThrottlingControl)retVal).numConnThrottle;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // No control is built. The property returns null, the left-alignment step
                    // below is skipped, and InitialFocus is never assigned for this type, so it
                    // stays null.
                    case UIPropertyTabs.ConnectionOptions:
                        retVal = null;
                        break;

                    // The root path, root path options and root path priority pages all honour
                    // AsWizard, each with its own focus child.
                    case UIPropertyTabs.RootPath:
                        retVal = new RootPathControl();
                        _InitialFocus = ((RootPathControl)retVal).comboAgents;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.RootPathOptions:
                        retVal = new RootPathOptionsControl();
                        _InitialFocus = ((RootPathOptionsControl)retVal).cbCreateFolder;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.RootPathPriority:
                        retVal = new RootPathPriorityControl();
                        _InitialFocus = ((RootPathPriorityControl)retVal).rnupPriorityAdjust;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // The global-option pages ignore AsWizard and always bind to MFTObject itself.
                    // Here focus goes to AlertsTabControl rather than to an input field.
                    case UIPropertyTabs.GlobalAlertOptions:
                        retVal = new GlobalOptionsAlertsControl();
                        _InitialFocus = ((GlobalOptionsAlertsControl)retVal).AlertsTabControl;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.GlobalFtpOptions:
                        retVal = new GlobalOptionsFtpControl();
                        _InitialFocus = ((GlobalOptionsFtpControl)retVal).rcbFtpProfiles;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.GlobalArchiveRules:
                        retVal = new ArchiveRuleControl();
                        _InitialFocus = ((ArchiveRuleControl)retVal).rcbRuleName;
                        retVal.DataContext = this.MFTObject;
                        break;

                    // VolumeGeneral binds directly and names no focus target.
                    case UIPropertyTabs.VolumeGeneral:
                        retVal = new VolumeGeneralControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.GlobalGeneralOptions:
                        retVal = new GlobalOptionsGeneralControl();
                        _InitialFocus = ((GlobalOptionsGeneralControl)retVal).comboTheme;
                        retVal.DataContext = this.MFTObject;
                        break;

                    // ServerFolderMachines honours AsWizard but names no focus target.
                    case UIPropertyTabs.ServerFolderMachines:
                        retVal = new ServerFolderMachinesControl();
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // RuleOverrides binds directly, whatever the value of AsWizard, and names no
                    // focus target.
                    case UIPropertyTabs.RuleOverrides:
                        retVal = new RuleOverrides();
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.RuleArchiveRule:
                        retVal = new RuleArchiveRulesControl();
                        _InitialFocus = ((RuleArchiveRulesControl)retVal).comboArchiveRules;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // AlertFilter honours AsWizard but names no focus target.
                    // AlertFilterSelectDef, which follows, does both and focuses comboDefns.
                    case UIPropertyTabs.AlertFilter:
                        retVal = new AlertFilterControl();
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.AlertFilterSelectDef:
                        retVal = new AlertFilterSelectDefnControl();
                        _InitialFocus = ((AlertFilterSelectDefnControl)retVal).comboDefns;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // The Azure, Amazon and Google storage pages follow the same wizard-aware
                    // pattern with different control types, and each focuses a child named
                    // txtJobName.
                    case UIPropertyTabs.AzureStorage:
                        retVal = new AzureStorageControl();
                        _InitialFocus = ((AzureStorageControl)retVal).txtJobName;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.AmazonStorage:
                        retVal = new AmazonStorageControl();
                        _InitialFocus = ((AmazonStorageControl)retVal).txtJobName;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.GoogleStorage:
                        retVal = new GoogleStorageControl();
                        _InitialFocus = ((GoogleStorageControl)retVal).txtJobName;
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    // RuleSetDefineRule, RuleSetDefRootPaths and RuleSetDefAlertFilters bind to
                    // MFTObject even when AsWizard is true, and each focuses a child named btnNew.
                    // RuleSetWizardComplete, between them, does check AsWizard.
                    case UIPropertyTabs.RuleSetDefineRule:
                        retVal = new RuleSetDefineRuleControl();
                        _InitialFocus = ((RuleSetDefineRuleControl)retVal).btnNew;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.RuleSetWizardComplete:
                        retVal = new RuleSetWizardCompleteControl();
                        if (this.MFTObject.AsWizard)
                        {
                            retVal.DataContext = this.MFTObject.BindingObject;
                        }
                        else
                        {
                            retVal.DataContext = this.MFTObject;
                        }
                        break;

                    case UIPropertyTabs.RuleSetDefRootPaths:
                        retVal = new RuleSetDefRootPathsControl();
                        _InitialFocus = ((RuleSetDefRootPathsControl)retVal).btnNew;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.RuleSetDefAlertFilters:
                        retVal = new RuleSetDefAlertDefnsControl();
                        _InitialFocus = ((RuleSetDefAlertDefnsControl)retVal).btnNew;
                        retVal.DataContext = this.MFTObject;
                        break;

                    // ServerDefineListener and ServerWizardComplete bind directly without checking
                    // AsWizard. Only ServerDefineListener sets a focus target (btnWizListen).
                    case UIPropertyTabs.ServerDefineListener:
                        retVal = new ServerDefineListenerControl();
                        _InitialFocus = ((ServerDefineListenerControl)retVal).btnWizListen;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.ServerWizardComplete:
                        retVal = new ServerWizardCompleteControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    // Security binds directly and focuses cmdAddSecurity.
                    case UIPropertyTabs.Security:
                        retVal = new SecurityControl();
                        _InitialFocus = ((SecurityControl)retVal).cmdAddSecurity;
                        retVal.DataContext = this.MFTObject;
                        break;

                    // The one-way and multi-way option pages bind directly and name no focus
                    // target.
                    case UIPropertyTabs.RuleOneWayOptions:
                        retVal = new RuleOneWayOptionsControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.RuleMultiWayOptions:
                        retVal = new RuleMultiWayOptionsControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    // DataContext is set to a local null. In WPF a local value takes precedence
                    // over an inherited one, so this control does not pick up its host's
                    // DataContext. MFTObject is never read here, so this type works even when
                    // MFTObject is null.
                    case UIPropertyTabs.GlobalStateChecker:
                        retVal = new FileStateIntegrityControl();
                        retVal.DataContext = null;
                        break;

                    // From here to the end of the switch every case binds straight to MFTObject
                    // without checking AsWizard, so none of them throws when MFTObject is null.
                    // Each just binds to null.
                    case UIPropertyTabs.FtpServerAccount:
                        retVal = new FtpServerAccountControl();
                        _InitialFocus = ((FtpServerAccountControl)retVal).txtServerName;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.FileCatalystServer:
                        retVal = new FileCatalystServerControl();
                        _InitialFocus = ((FileCatalystServerControl)retVal).txtJobName;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.SmtpProfile:
                        retVal = new SmtpProfileControl();
                        _InitialFocus = ((SmtpProfileControl)retVal).txtProfileName;
                        retVal.DataContext = this.MFTObject;
                        break;

                    // The trigger pages all bind directly. The event group, trigger and event
                    // pages focus their first field, while TriggerActionGeneral sets no focus
                    // target.
                    case UIPropertyTabs.TriggerEventGroupGeneral:
                        retVal = new TriggerEventGroupControl();
                        _InitialFocus = ((TriggerEventGroupControl)retVal).txtJobName;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.TriggerGeneral:
                        retVal = new TriggerGeneralControl();
                        _InitialFocus = ((TriggerGeneralControl)retVal).txtJobName;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.TriggerActionGeneral:
                        retVal = new TriggerActionGeneralControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.TriggerEventGeneral:
                        retVal = new TriggerEventGeneralControl();
                        _InitialFocus = ((TriggerEventGeneralControl)retVal).rbEventType;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.TriggerActions:
                        retVal = new TriggerActionsControl();
                        _InitialFocus = ((TriggerActionsControl)retVal).rlbActions;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.TriggerActionOptions:
                        retVal = new TriggerActionOptionsControl();
                        _InitialFocus = ((TriggerActionOptionsControl)retVal).rnupPriorityAdjust;
                        retVal.DataContext = this.MFTObject;
                        break;

                    // RuleSetRules, RuleRestoreOptions and VolumeThrottling set focus targets.
                    // ScheduleUsage, EndpointServerPath and the three scheduling pages after them
                    // leave InitialFocus null.
                    case UIPropertyTabs.RuleSetRules:
                        retVal = new RuleSetRulesControl();
                        _InitialFocus = ((RuleSetRulesControl)retVal).rlbRules;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.RuleRestoreOptions:
                        retVal = new RuleRestoreOptionsControl();
                        _InitialFocus = ((RuleRestoreOptionsControl)retVal).rb;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.ScheduleUsage:
                        retVal = new ScheduleUsageControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.VolumeThrottling:
                        retVal = new VolumeThrottlingControl();
                        _InitialFocus = ((VolumeThrottlingControl)retVal).numMaxFileCopies;
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.EndpointServerPath:
                        retVal = new EndpointServerPathControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    // The root path, rule set and desktop folder scheduling pages bind directly
                    // and set no focus, unlike ScheduleScheduling above.
                    case UIPropertyTabs.RootPathScheduling:
                        retVal = new RootPathSchedulingControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.RuleSetScheduling:
                        retVal = new RuleSetSchedulingControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    case UIPropertyTabs.DesktopFolderScheduling:
                        retVal = new DesktopFolderSchedulingControl();
                        retVal.DataContext = this.MFTObject;
                        break;

                    // Reached by None, by members without a case, and by any integer cast to
                    // UIPropertyTabs that names no member. The result is null, with no exception
                    // and no change to InitialFocus.
                    default:
                        retVal = null;
                        break;
                }

                // make all usercontrols left aligned
                if (retVal != null)
                    retVal.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

                // A null result reaches the caller unchanged. Every non-null result has been
                // left-aligned above, whichever case built it.
                return retVal;
            }
        }

        #endregion Interface Methods
    }
}
