/*
 * Holds one rule of a job as an editable, change-notifying object that property tabs and a
 * create/edit wizard bind to. SetOriginalValues decodes the rule entity's columns and its Flags
 * and Flags2 bit sets into private fields. The property setters edit those fields and keep
 * dependent options consistent. ApplyUpdates encodes the changed fields back into the entity,
 * marks root paths for rescanning, saves the per-root rule paths and notifies the hub;
 * CancelUpdates reloads the fields from the entity instead. The constructor and RefreshRuleEntity
 * run RefreshRule, which loads the values, loads the available roots and then builds the tab list.
 * New rules come from CreateNewRule, reached through CreateWithWizard or CreateDefaultRule, and
 * ApplyUpdates adds them to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MFTDbHubLib;
using MFTCommonLib;
using WelreRix;
using System.Windows.Controls;
using MFTConnectorLib;
using JalmeDor;
using System.Collections.ObjectModel;
using System.Timers;
using SPIStdEnumLib;
using LandaRia;
using SPIStdBaseWLib;
using System.Data.Entity;
using Rule_Methods = SPIStdEnumLib.MFTEnums.Rule_Methods;
using Rule2_Flags = SPIStdEnumLib.MFTEnums.Rule_Flags2;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDesktop
{
    /// <summary>
    /// Editable object for a single rule of a job (used by the property tabs and the rule wizard)
    /// </summary>
    public class RuleObject : MFTObject
    {
        #region Local variables...
        private const string ModuleName = "RuleObject";
        /// <summary>
        /// The entity read by SetOriginalValues and written by ApplyUpdates. CreateNewRule and
        /// RefreshRuleEntity replace it. RuleId, RuleSetId and most database queries here read
        /// through it, so it must be set before any of them run.
        /// </summary>
        private MFTDbHubLib.Rule m_RuleEntity = null;
        /// <summary>
        /// The owning rule set, given by the caller or looked up by RuleSetId in the constructor.
        /// Its DesktopFolderId decides whether the rule is a restore rule, and CreateNewRule and
        /// LoadAvailableRoots read its RuleSetId.
        /// </summary>
        private RuleSetObject m_ParentRuleSet = null;
        /// <summary>
        /// Backing list for RuleTypes. The getter clears and refills it on every read, so the same
        /// collection instance stays bound while its items are replaced.
        /// </summary>
        private ObservableCollection<RuleType> m_RuleTypes = new ObservableCollection<RuleType>();
        /// <summary>
        /// Backing lists for FileAttributes and FolderAttributes. They are filled on first read and
        /// emptied by CancelUpdates so that the next read builds them again.
        /// </summary>
        private ObservableCollection<RuleAttribute> m_FileAttributes = new ObservableCollection<RuleAttribute>();
        private ObservableCollection<RuleAttribute> m_FolderAttributes = new ObservableCollection<RuleAttribute>();
        /// <summary>
        /// Set only while CreateWithWizard or EditWithWizard has its dialog open, and reset to null
        /// in their finally blocks. ParentWindow and the RunWizard alerts use it as the owner
        /// window.
        /// </summary>
        private WizardWindow m_WizardWindow = null;
        /// <summary>
        /// Loaded from the entity by SetOriginalValues. The constructor value counts only until
        /// then, or for CreateNewRule, which copies it into a new entity.
        /// </summary>
        private short m_RuleNumber = 0;
        private string m_RuleName = "";
        /// <summary>
        /// Held as the enum but exposed through RuleMethod as a short, which is the type of the
        /// entity's Method column.
        /// </summary>
        private Rule_Methods m_RuleMethod = 0;
        private bool m_DoSubs = false;
        /// <summary>
        /// Holds the trimmed text, which ValidateSubDirs replaces with the normalized mask when the
        /// syntax is accepted.
        /// </summary>
        private string m_SubDirs = "";
        private string m_FileMasks = "";
        /// <summary>
        /// The eight attribute masks below are bit sets of RuleAttribute.RuleAttrs values. They are
        /// copied to and from the entity's attribute columns unchanged, without any conversion.
        /// </summary>
        private int m_IncludeAttrs = 0;
        /// <summary>
        /// The field name is spelled this way, and the ExcludeAttrs property and ApplyUpdates both
        /// refer to it by this name.
        /// </summary>
        private int m_ExludeAttrs = 0;
        private int m_ForceOnAttrs = 0;
        private int m_ForceOffAttrs = 0;
        /// <summary>
        /// Besides folder attribute bits, this mask carries the Directory bit that stands for
        /// UseFolderAttributes.
        /// </summary>
        private int m_FolderIncludeAttrs = 0;
        private int m_FolderExludeAttrs = 0;
        private int m_FolderForceOnAttrs = 0;
        private int m_FolderForceOffAttrs = 0;
        private bool m_CopyPermissions = false;
        private bool m_CopyAuditing = false;
        private bool m_CopyOwnership = false;
        private bool m_KeepOrigSecurity = false;
        private bool m_CopyFolderSecurity = false;
        private bool m_CopyFileSecurity = false;
        /// <summary>
        /// Kept as an int here and narrowed to the entity's short column with a checked cast in
        /// ApplyUpdates.
        /// </summary>
        private int m_RetryBusyCount = 0;
        /// <summary>
        /// Kept as a TimeSpan for the UI. The entity stores whole seconds as a float, converted in
        /// SetOriginalValues and ApplyUpdates.
        /// </summary>
        private TimeSpan m_RetryBusyWait = new TimeSpan(0);
        private bool m_FileMustExist = false;
        private bool m_FolderMustExist = false;
        /// <summary>
        /// Held in UI units: the stored value divided by 1024. A stored 2048 loads here as 2.
        /// </summary>
        private float m_DeleteFileSize = 0;
        private bool m_CopyStreams = false;
        /// <summary>
        /// This default of true, and the false defaults of the three options below, are overwritten
        /// on each load, when exactly one of the four is set from two flag bits.
        /// </summary>
        private bool m_CopyLargerFile = true;
        private bool m_CopySmallerFile = false;
        private bool m_IgnoreFileSizeDiffs = false;
        private bool m_LogErrorOnFileDiffs = false;
        /// <summary>
        /// Three delta options that SetOriginalValues sets so that exactly one is true, decoded
        /// from the DoDeltas and DoDeltasAuto bits.
        /// </summary>
        private bool m_DeltasAutomatic = false;
        private bool m_DeltasForceOn = false;
        private bool m_DeltasForceOff = false;
        private bool m_CopyOpen = false;
        private bool m_UseVSS = false;
        private bool m_ForceVSS = false;
        private bool m_ForceDestClosed = false;
        private bool m_ForceAttrOnlyIfCopied = false;
        /// <summary>
        /// Mirrors the Directory bit in m_FolderIncludeAttrs; the setter and SetOriginalValues keep
        /// the two in step.
        /// </summary>
        private bool m_UseFolderAttributes = false;
        /// <summary>
        /// Stored inverted in Flags2 as NoMoveAttempts, so a cleared bit loads as true.
        /// </summary>
        private bool m_AllowMoveFolders = true;
        /// <summary>
        /// Saved as CopyIndexStateAttr in Flags2. CreateNewRule does not set that bit, so a new
        /// rule loads this as false despite the field default.
        /// </summary>
        private bool m_CopyIdxAttr = true;
        /// <summary>
        /// Id of the chosen archive rule. A change to it triggers the archive-only rescan prompt in
        /// ApplyUpdates rather than the full one.
        /// </summary>
        private Guid m_ArchiveRuleId = Guid.Empty;
        private bool m_CopyLatest = false;
        private bool m_ArchivingSecurity = false;
        private bool m_ArchiveAccessInherit = false;
        private bool m_ArchiveAccessCopied = false;
        private bool m_ClearSourceArchive = false;
        private bool m_DeleteDestFile = false;
        private short m_PriorityAdjust = 0;
        /// <summary>
        /// One RulePathObject per root of the rule set, except a root that is only a source.
        /// HasChanges and ApplyUpdates walk this list to include per-root edits.
        /// </summary>
        private ObservableCollection<RulePathObject> m_AvailableRoots = new ObservableCollection<RulePathObject>();
        /// <summary>
        /// The wrapper for a source-only root. BrowseForSubdirs adds it ahead of the available
        /// roots.
        /// </summary>
        private RulePathObject m_OneWaySourceRoot = null;
        /// <summary>
        /// Six method switches that ApplyUpdates folds into the method bits of Flags2. At most one
        /// master or mirror bit and at most one exchange or multi-way bit are written.
        /// </summary>
        private bool m_UseMirrorMethod = false;
        private bool m_UseRecentMasterMethod = false;
        private bool m_UseDifferingMasterMethod = false;
        private bool m_UseForcedMasterMethod = false;
        private bool m_UseMultiWayMethod = false;
        private bool m_UseExchangingMethod = false;
        /// <summary>
        /// The three date-filter modes. The setters for each mode clear the values that belong to
        /// the other modes through ValidateProperty.
        /// </summary>
        private bool m_NoDateFilters = false;
        /// <summary>
        /// DBDateZero here means no fixed bound on that side; SetOriginalValues treats two zero
        /// dates as no fixed-date filter.
        /// </summary>
        private DateTime m_DateHigh = SPIBase.DBDateZero;
        private DateTime m_DateLow = SPIBase.DBDateZero;
        private bool m_DateRelative = false;
        /// <summary>
        /// Relative bounds in whole minutes. Positive values on either side make SetOriginalValues
        /// choose the relative date mode.
        /// </summary>
        private int m_RelativeMinutesHigh = 0;
        private int m_RelativeMinutesLow = 0;
        // Values for UI to deal with user-friendly minutes
        private bool m_FilterByDate = false;
        /// <summary>
        /// Days plus time-of-day parts of RelativeMinutesLow (From) and RelativeMinutesHigh (To).
        /// SplitRelativeFilterMinutes derives them, and their setters rebuild the minutes.
        /// </summary>
        private int m_RelativeFromDays = 0;
        private int m_RelativeToDays = 0;
        private TimeSpan m_RelativeFromTime = SPIBase.DBDateZero.TimeOfDay;
        private TimeSpan m_RelativeToTime = SPIBase.DBDateZero.TimeOfDay;
        /// <summary>
        /// Archive rules offered for selection, loaded lazily by the ArchiveRules getter and
        /// reloaded after UpdateArchiveRules.
        /// </summary>
        private ObservableCollection<ArchiveRule> m_ArchiveRules = new ObservableCollection<ArchiveRule>();
        /// <summary>
        /// Candidate security sources. LoadAvailableRoots rebuilds the list with the placeholder
        /// root first, followed by the source roots of a Mirror rule.
        /// </summary>
        private ObservableCollection<RootPathObject> m_PossibleMultiWaySources = new ObservableCollection<RootPathObject>();
        /// <summary>
        /// Created once per object and reused each time LoadAvailableRoots rebuilds the list, so
        /// the placeholder keeps the same instance across reloads.
        /// </summary>
        private RootPathObject m_EmptyRootForMultiWaySource = null;
        private RootPathObject m_SelectedSourceRoot = null;
        private Guid m_SecurityRootPathId = Guid.Empty;
        /// <summary>
        /// Either the DBDateSafeMax sentinel, meaning most recent, or a local-time date converted
        /// from the stored UTC value.
        /// </summary>
        private DateTime m_RestoreDate = SPIBase.DBDateZero;
        /// <summary>
        /// After a load these two are opposites. The setters do not clear each other, and
        /// ApplyUpdates decides from RestoreMostRecent alone.
        /// </summary>
        private bool m_RestoreToPointInTime = false;
        private bool m_RestoreMostRecent = false;
        private bool m_RestorePermissions = false;
        /// <summary>
        /// Set by LoadAvailableRoots. It changes the method name text used in ObjectName,
        /// RuleMethodString and MethodDescription, and it controls whether the archive tab is
        /// added.
        /// </summary>
        private bool m_HasArchivePaths = false;
        private bool m_HasMultiwayPaths = false;
        /// <summary>
        /// Keeps the separator warning in ValidateFileMasks to a single alert for the life of this
        /// object.
        /// </summary>
        private bool ValidateFileMasks_WarnedOfSyntax = false;

        #endregion Local variables

        /// <summary>
        /// Built on each read rather than stored. Unlike SetRuleName, it passes false for archive
        /// paths and formats the number with group separators, so for rule 1234 in an en-US culture
        /// it shows "Rule #1,234, ..." while ObjectName shows "Rule #1234, ...".
        /// </summary>
        public override string TreeNodeText
        {
            get
            {
                RuleType RuleMethodObj = new RuleType((Rule_Methods)RuleMethod, false);
                return string.Format("Rule #{0:n0}, {1}, {2}, {3}", RuleNumber, RuleMethodObj.RuleName, SubDirs, FileMasks);
            }
        }

        /// <summary>
        /// Both ids come from the current entity, so reading either one while m_RuleEntity is null
        /// throws NullReferenceException.
        /// </summary>
        public Guid RuleId
        {
            get { return m_RuleEntity.RuleId; }
        }

        public Guid RuleSetId
        {
            get { return m_RuleEntity.RuleSetId; }
        }

        public bool HasArchivePath
        {
            get { return m_HasArchivePaths; }
        }

        public bool HasMultiwayPaths
        {
            get { return m_HasMultiwayPaths; }
        }

        /// <summary>
        /// RuleEntity may be null. RefreshRule then skips the load, and the object waits for
        /// CreateNewRule to build an entity that uses the RuleNumber given here.
        /// </summary>
        public RuleObject(MFTDbHubLib.Rule RuleEntity, RuleSetObject ParentRuleSet, SPIEnums.PermissionGrantedFlags PermissionsGranted, short RuleNumber = 0)
        {
            int TraceID = 0;

            try
            {
                // The id from SPIEnter is handed to SPIExit in the finally block, so the trace is
                // closed on both success and failure.
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject." + System.Reflection.MethodBase.GetCurrentMethod().Name);
                m_RuleEntity = RuleEntity;
                m_RuleNumber = RuleNumber;
                // If no parent is given, it is looked up by the rule's RuleSetId. If that lookup
                // fails, the parent stays null, and later calls to CreateNewRule and
                // LoadAvailableRoots will fail.
                if (ParentRuleSet == null)
                {
                    Globals.g_RuleSetDictionary.TryGetValue(m_RuleEntity.RuleSetId, out ParentRuleSet);
                }
                m_ParentRuleSet = ParentRuleSet;
                // The parent is also stored in the base class, which may leave it null if the
                // lookup above found nothing.
                ParentObject = m_ParentRuleSet;
                // None means the caller gave no permissions, so a default limited set is applied.
                if (PermissionsGranted == SPIEnums.PermissionGrantedFlags.None)
                {
                    PermissionsGranted = SPIEnums.PermissionGrantedFlags.ApplyToSelected | SPIEnums.PermissionGrantedFlags.ReadOnly | SPIEnums.PermissionGrantedFlags.ChangeSelectedSelf | SPIEnums.PermissionGrantedFlags.DeleteOwn;
                }
                Permissions = PermissionsGranted;
                // The icon name is set before RefreshRule, which raises change notifications that
                // may cause bindings to read it.
                SetObjectImageName();
                // RefreshRule runs without change events here, since nothing is bound to a new
                // object yet.
                RefreshRule();
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
            finally
            {
            	SPIBaseSource.cSPI.SPIExit(TraceID);
            }
        }

        /// <summary>
        /// With an entity given, it simply adopts it. Without one, it reads the current rule again
        /// by RuleId, so m_RuleEntity must not be null when called with no argument. In both cases
        /// RefreshRule(true) then reloads fields and tabs with change events.
        /// </summary>
        public void RefreshRuleEntity(MFTDbHubLib.Rule NewEntity = null)
        {
            if (NewEntity != null)
            {
                m_RuleEntity = NewEntity;
            }
            else
            {
                // The query uses AsNoTracking, so the entity is detached when the wrapper is
                // disposed; ApplyUpdates attaches it to its own context later.
                using (MFTEntitiesWrapper MFTDBEntityWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MFTDBEntityWrapper.MFTEntities;
                    // If the row is gone, this returns null, and RefreshRule then skips loading
                    // and only rebuilds the tabs.
                    m_RuleEntity = EntityHelper.ExecuteLinqQuery<MFTDbHubLib.Rule>(() => EntitiesContext.Rules.AsNoTracking().Where(r => r.RuleId == m_RuleEntity.RuleId).FirstOrDefault(), "m_RuleEntity");
                }
            }
            RefreshRule(true);
        }


        /// <summary>
        /// The order matters: values load first, then roots, because SetUIProperties reads
        /// m_HasArchivePaths, which LoadAvailableRoots sets. SetTabVisibility comes last because it
        /// walks the tabs that SetUIProperties just built.
        /// </summary>
        private void RefreshRule(bool RaiseChangeEvents = false)
        {
            if (m_RuleEntity != null)
            {
                SetOriginalValues(false, RaiseChangeEvents);
                // The name is generated by SetRuleName from the rule fields, so the name box is
                // made read-only.
                NameIsReadOnly = true;
                LoadAvailableRoots();
            }
            // The tab list and visibility are rebuilt even when the entity is missing, so the tabs
            // still match the restore or normal job type.
            SetUIProperties();
            SetTabVisibility();
        }

        public MFTDbHubLib.Rule RuleEntity
        {
            get { return m_RuleEntity; }
        }

        /// <summary>
        /// A null parent counts as not a restore rule, so the normal tabs and method list are used.
        /// </summary>
        public bool IsRestoreRule
        {
            get { return (m_ParentRuleSet != null) && (m_ParentRuleSet.DesktopFolderId == Guid.Empty); }
        }

        public ObservableCollection<ArchiveRule> ArchiveRules
        {
            get 
            {
                // The list loads on first read. If it is still empty afterwards, it is queried
                // again on the next read.
                if (m_ArchiveRules.Count == 0)
                {
                    LoadArchiveRules();
                }
                return m_ArchiveRules; 
            }
        }

        /// <summary>
        /// Filled by a caller that already has the job's roots, such as a job wizard. When it has
        /// entries, LoadAvailableRoots uses it in place of the database query, and BrowseForSubdirs
        /// uses it when AsWizard is set.
        /// </summary>
        public ObservableCollection<RootPathObject> WizardRootPaths { get; set; }

        /// <summary>
        /// Used as the owner of the archive options dialog, so that dialog opens over the wizard
        /// while one is showing.
        /// </summary>
        public Window ParentWindow
        {
            get
            {
                if (AsWizard)
                {
                    return m_WizardWindow;
                }
                else
                {
                    return Globals.g_MainWindow;
                }
            }
        }

        public ObservableCollection<RootPathObject> PossibleMultiWaySources
        {
            get { return m_PossibleMultiWaySources; }
        }

        /// <summary>
        /// Turning this on stamps the current time. It does not clear RestoreMostRecent, so the UI
        /// must clear that one, because ApplyUpdates saves the sentinel whenever RestoreMostRecent
        /// is true.
        /// </summary>
        public bool RestoreToPointInTime
        {
            get { return m_RestoreToPointInTime; }
            set
            {
                if (value != m_RestoreToPointInTime)
                {
                    m_RestoreToPointInTime = value;
                    if (value)
                    {
                        // This assigns local now through the setter, so RestoreDate is tracked as
                        // changed too. DateTime.Now is already local time.
                        RestoreDate = DateTime.Now.ToLocalTime(); 
                    }
                    OnPropertyChanged("RestoreToPointInTime");
                }
            }
        }

        /// <summary>
        /// Turning this on stores the DBDateSafeMax sentinel. The RestoreDate getter then reports
        /// the current time, and ApplyUpdates saves the sentinel itself.
        /// </summary>
        public bool RestoreMostRecent
        {
            get { return m_RestoreMostRecent; }
            set
            {
                if (value != m_RestoreMostRecent)
                {
                    m_RestoreMostRecent = value;
                    if (value)
                    {
                        RestoreDate = SPIBase.DBDateSafeMax;
                    }
                    OnPropertyChanged("RestoreMostRecent");
                }
            }
        }

        public DateTime RestoreDate
        {
            get
            {
                // The two sentinel dates show the current time in place of a real date, while the
                // field keeps the sentinel.
                if ((m_RestoreDate == SPIBase.DBDateZero) || (m_RestoreDate == SPIBase.DBDateSafeMax))
                {
                    return DateTime.Now;
                }
                else
                {
                    return m_RestoreDate;
                }
            }
            set
            {
                // The comparison is made against the raw field, so assigning the current time
                // while the field holds a sentinel counts as a change.
                if (value != m_RestoreDate)
                {
                    m_RestoreDate = value;
                    OnPropertyChanged("RestoreDate");
                }
            }
        }

        public bool RestorePermissions
        {
            get { return m_RestorePermissions; }
            set
            {
                if (value != m_RestorePermissions)
                {
                    m_RestorePermissions = value;
                    OnPropertyChanged("RestorePermissions");
                }
            }
        }

        /// <summary>
        /// Setting this refreshes HasChanges for bindings as well as the property itself.
        /// </summary>
        public RootPathObject SelectedSourceRoot
        {
            get
            {
                return m_SelectedSourceRoot;
            }
            set
            {
                if (value != m_SelectedSourceRoot)
                {
                    m_SelectedSourceRoot = value;
                    ValidateProperty("SelectedSourceRoot");
                    OnPropertyChanged("SelectedSourceRoot", true);
                    OnPropertyChanged("HasChanges", true);

                }
            }
        }

        public Guid SecurityRootPathId
        {
            get { return m_SecurityRootPathId; }
            set
            {
                if (value != m_SecurityRootPathId)
                {
                    m_SecurityRootPathId = value;
                    OnPropertyChanged("SecurityRootPathId");
                }
            }
        }

        /// <summary>
        /// Turning this on makes ValidateProperty zero both fixed dates and both relative minute
        /// values through their setters, so the cleared values are saved too.
        /// </summary>
        public bool NoDateFilters
        {
            get 
            { 
                return m_NoDateFilters; 
            }
            set
            {
                if (value != m_NoDateFilters)
                {
                    m_NoDateFilters = value;
                    ValidateProperty("NoDateFilters");
                    OnPropertyChanged("NoDateFilters", true);
                }
            }
        }

        /// <summary>
        /// ValidateProperty clears the relative minutes when this turns on and the fixed dates when
        /// it turns off.
        /// </summary>
        public bool FilterByDate
        {
            get 
            { 
                return m_FilterByDate; 
            }
            set
            {
                if (value != m_FilterByDate)
                {
                    m_FilterByDate = value;
                    ValidateProperty("FilterByDate");
                    OnPropertyChanged("FilterByDate", true);
                }
            }
        }

        /// <summary>
        /// ValidateProperty clears the fixed dates when this turns on and the relative minutes when
        /// it turns off.
        /// </summary>
        public bool DateRelative
        {
            get { return m_DateRelative; }
            set
            {
                if (value != m_DateRelative)
                {
                    m_DateRelative = value;
                    ValidateProperty("DateRelative");
                    OnPropertyChanged("DateRelative", true);
                }
            }
        }

        public DateTime DateHigh
        {
            get { return m_DateHigh; }
            set
            {
                if (value != m_DateHigh)
                {
                    m_DateHigh = value;
                    ValidateProperty("DateHigh");
                    OnPropertyChanged("DateHigh");
                }
            }
        }

        public DateTime DateLow
        {
            get { return m_DateLow; }
            set
            {
                if (value != m_DateLow)
                {
                    m_DateLow = value;
                    ValidateProperty("DateLow");
                    OnPropertyChanged("DateLow");
                }
            }
        }

        /// <summary>
        /// This setter does not check the order against RelativeMinutesLow. ValidateByTab checks it
        /// on the Dates tab and on save, and swaps the two values if needed.
        /// </summary>
        public int RelativeMinutesHigh
        {
            get { return m_RelativeMinutesHigh; }
            set
            {
                if (value != m_RelativeMinutesHigh)
                {
                    m_RelativeMinutesHigh = value;
                    OnPropertyChanged("RelativeMinutesHigh");
                }
            }
        }

        public int RelativeMinutesLow
        {
            get { return m_RelativeMinutesLow; }
            set
            {
                if (value != m_RelativeMinutesLow)
                {
                    m_RelativeMinutesLow = value;
                    OnPropertyChanged("RelativeMinutesLow");
                }
            }
        }

        /// <summary>
        /// Each of the four day and time setters below recomputes both minute values through
        /// SetRelativeFilterMinutes, and those then become the saved values.
        /// </summary>
        public int RelativeFromDays
        {
            get { return m_RelativeFromDays; }
            set
            {
                if (value != m_RelativeFromDays)
                {
                    m_RelativeFromDays = value;
                    SetRelativeFilterMinutes();
                    OnPropertyChanged("RelativeFromDays", true);
                }
            }
        }

        public int RelativeToDays
        {
            get { return m_RelativeToDays; }
            set
            {
                if (value != m_RelativeToDays)
                {
                    m_RelativeToDays = value;
                    SetRelativeFilterMinutes();
                    OnPropertyChanged("RelativeToDays", true);
                }
            }
        }

        public TimeSpan RelativeFromTime
        {
            get { return m_RelativeFromTime; }
            set
            {
                if (value != m_RelativeFromTime)
                {
                    m_RelativeFromTime = value;
                    SetRelativeFilterMinutes();
                    OnPropertyChanged("RelativeFromTime", true);
                }
            }
        }

        public TimeSpan RelativeToTime
        {
            get { return m_RelativeToTime; }
            set
            {
                if (value != m_RelativeToTime)
                {
                    m_RelativeToTime = value;
                    SetRelativeFilterMinutes();
                    OnPropertyChanged("RelativeToTime", true);
                }
            }
        }

        /// <summary>
        /// The generated rule name includes the number, so SetRuleName runs after each change.
        /// </summary>
        public short RuleNumber
        {
            get { return m_RuleNumber; }
            set
            {
                if (value != m_RuleNumber)
                {
                    m_RuleNumber = value;
                    OnPropertyChanged("RuleNumber");
                    SetRuleName();
                }
            }
        }

        /// <summary>
        /// If ValidateRuleMethod throws, the setter exits before assigning the field, so the rule
        /// keeps its old method.
        /// </summary>
        public short RuleMethod
        {
            get { return (short)m_RuleMethod; }
            set
            {
                if (value != (int)m_RuleMethod)
                {
                    // Validation runs before m_RuleMethod is assigned, so during validation the
                    // field still holds the old method. Only the argument carries the new one.
                    ValidateRuleMethod((Rule_Methods)value);
                    // The field is assigned only after validation has finished, so SetRuleName and
                    // SetTabVisibility below see the new method.
                    m_RuleMethod = (Rule_Methods)value;
                    OnPropertyChanged("RuleMethod");
                    OnPropertyChanged("MethodDescription", true);
                    OnPropertyChanged("RuleMethodString", true);
                    OnPropertyChanged("MultiwayVisibility", true);
                    OnPropertyChanged("DeltaOptsVisibility", true);
                    SetRuleName();
                    // The tab visibility follows the method; in the wizard SetTabVisibility
                    // returns at once.
                    SetTabVisibility();
                }
            }
        }

        /// <summary>
        /// Both texts come from a temporary RuleType. The archive-path flag can change the name,
        /// but it is not passed to the description lookup.
        /// </summary>
        public string RuleMethodString
        {
            get
            {
                RuleType RuleMethodObj = new RuleType(m_RuleMethod, m_HasArchivePaths);
                return RuleMethodObj.RuleName;
            }
        }

        public string MethodDescription
        {
            get
            {
                RuleType RuleMethodObj = new RuleType(m_RuleMethod, m_HasArchivePaths);
                return RuleMethodObj.Description;
            }
        }

        /// <summary>
        /// The six method switch setters below only store and notify. ValidateRuleMethod sets them
        /// to match a newly chosen method, and ApplyUpdates writes them into Flags2 together.
        /// </summary>
        public bool UseMirrorMethod
        {
            get { return m_UseMirrorMethod; }
            set
            {
                if (value != m_UseMirrorMethod)
                {
                    m_UseMirrorMethod = value;
                    OnPropertyChanged("UseMirrorMethod");
                }
            }
        }

        public bool UseDifferingMasterMethod
        {
            get { return m_UseDifferingMasterMethod; }
            set
            {
                if (value != m_UseDifferingMasterMethod)
                {
                    m_UseDifferingMasterMethod = value;
                    OnPropertyChanged("UseDifferingMasterMethod");
                }
            }
        }

        public bool UseForcedMasterMethod
        {
            get { return m_UseForcedMasterMethod; }
            set
            {
                if (value != m_UseForcedMasterMethod)
                {
                    m_UseForcedMasterMethod = value;
                    OnPropertyChanged("UseForcedMasterMethod");
                }
            }
        }

        /// <summary>
        /// Forced master is offered only when the process runs in debug mode.
        /// </summary>
        public Visibility ForcedMasterVisibility
        {
            get
            {
                if (SPIBaseSource.cSPI.DebugMode)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public bool UseRecentMasterMethod
        {
            get { return m_UseRecentMasterMethod; }
            set
            {
                if (value != m_UseRecentMasterMethod)
                {
                    m_UseRecentMasterMethod = value;
                    OnPropertyChanged("UseRecentMasterMethod");
                }
            }
        }

        public bool UseMultiWayMethod
        {
            get { return m_UseMultiWayMethod; }
            set
            {
                if (value != m_UseMultiWayMethod)
                {
                    m_UseMultiWayMethod = value;
                    OnPropertyChanged("UseMultiWayMethod");
                }
            }
        }

        public bool UseExchangingMethod
        {
            get { return m_UseExchangingMethod; }
            set
            {
                if (value != m_UseExchangingMethod)
                {
                    m_UseExchangingMethod = value;
                    OnPropertyChanged("UseExchangingMethod");
                }
            }
        }

        public bool DoSubs
        {
            get { return m_DoSubs; }
            set
            {
                if (value != m_DoSubs)
                {
                    m_DoSubs = value;
                    OnPropertyChanged("DoSubs");
                }
            }
        }

        /// <summary>
        /// The value must not be null, since Trim is called on it. The case-insensitive comparison
        /// means "\DATA" replacing "\Data" is ignored, so a change of case alone is never stored.
        /// </summary>
        public string SubDirs
        {
            get { return m_SubDirs; }
            set
            {
                if (String.Compare(value.Trim(), m_SubDirs, true) != 0)
                {
                    // ValidateSubDirs may replace the field with the normalized text before the
                    // change notification below goes out.
                    m_SubDirs = value.Trim();
                    ValidateSubDirs();
                    OnPropertyChanged("SubDirs");
                }
            }
        }

        /// <summary>
        /// As with SubDirs, a null value throws, and a change of case alone, such as "*.TXT" for
        /// "*.txt", is ignored.
        /// </summary>
        public string FileMasks
        {
            get { return m_FileMasks; }
            set
            {
                if (String.Compare(value.Trim(), m_FileMasks, true) != 0)
                {
                    // ValidateFileMasks may replace the field with normalized text, or leave it as
                    // typed and record an error.
                    m_FileMasks = value.Trim();
                    ValidateFileMasks();
                    OnPropertyChanged("FileMasks");
                }
            }
        }

        /// <summary>
        /// The attribute mask setters below store the whole bit set at once; the RuleAttribute
        /// lists are each built with this object passed in.
        /// </summary>
        public int IncludeAttrs
        {
            get { return m_IncludeAttrs; }
            set
            {
                if (value != m_IncludeAttrs)
                {
                    m_IncludeAttrs = value;
                    OnPropertyChanged("IncludeAttrs");
                }
            }
        }

        public int ExcludeAttrs
        {
            get { return m_ExludeAttrs; }
            set
            {
                if (value != m_ExludeAttrs)
                {
                    m_ExludeAttrs = value;
                    OnPropertyChanged("ExcludeAttrs");
                }
            }
        }

        public int ForceOnAttrs
        {
            get { return m_ForceOnAttrs; }
            set
            {
                if (value != m_ForceOnAttrs)
                {
                    m_ForceOnAttrs = value;
                    OnPropertyChanged("ForceOnAttrs");
                }
            }
        }

        public int ForceOffAttrs
        {
            get { return m_ForceOffAttrs; }
            set
            {
                if (value != m_ForceOffAttrs)
                {
                    m_ForceOffAttrs = value;
                    OnPropertyChanged("ForceOffAttrs");
                }
            }
        }

        public int FolderIncludeAttrs
        {
            get { return m_FolderIncludeAttrs; }
            set
            {
                if (value != m_FolderIncludeAttrs)
                {
                    m_FolderIncludeAttrs = value;
                    OnPropertyChanged("FolderIncludeAttrs");
                }
            }
        }

        public int FolderExcludeAttrs
        {
            get { return m_FolderExludeAttrs; }
            set
            {
                if (value != m_FolderExludeAttrs)
                {
                    m_FolderExludeAttrs = value;
                    OnPropertyChanged("FolderExcludeAttrs");
                }
            }
        }

        public int FolderForceOnAttrs
        {
            get { return m_FolderForceOnAttrs; }
            set
            {
                if (value != m_FolderForceOnAttrs)
                {
                    m_FolderForceOnAttrs = value;
                    OnPropertyChanged("FolderForceOnAttrs");
                }
            }
        }

        public int FolderForceOffAttrs
        {
            get { return m_FolderForceOffAttrs; }
            set
            {
                if (value != m_FolderForceOffAttrs)
                {
                    m_FolderForceOffAttrs = value;
                    OnPropertyChanged("FolderForceOffAttrs");
                }
            }
        }

        /// <summary>
        /// Each of the three security copy setters calls ValidatePermissionCopy, which may clear
        /// KeepOrigSecurity or the file and folder security options. It then refreshes the message
        /// and visibility that depend on all three.
        /// </summary>
        public bool CopyPermissions
        {
            get { return m_CopyPermissions; }
            set
            {
                if (value != m_CopyPermissions)
                {
                    m_CopyPermissions = value;
                    ValidatePermissionCopy();
                    OnPropertyChanged("CopyPermissions");
                    OnPropertyChanged("KeepOrigSecurityMessage", true);
                    OnPropertyChanged("KeepOrigSecurityVisibility", true);
                }
            }
        }

        public bool CopyAuditing
        {
            get { return m_CopyAuditing; }
            set
            {
                if (value != m_CopyAuditing)
                {
                    m_CopyAuditing = value;
                    ValidatePermissionCopy();
                    OnPropertyChanged("CopyAuditing");
                    OnPropertyChanged("KeepOrigSecurityMessage", true);
                    OnPropertyChanged("KeepOrigSecurityVisibility", true);
                }
            }
        }

        public bool CopyOwnership
        {
            get { return m_CopyOwnership; }
            set
            {
                if (value != m_CopyOwnership)
                {
                    m_CopyOwnership = value;
                    ValidatePermissionCopy();
                    OnPropertyChanged("CopyOwnership");
                    OnPropertyChanged("KeepOrigSecurityMessage", true);
                    OnPropertyChanged("KeepOrigSecurityVisibility", true);
                }
            }
        }

        public bool KeepOrigSecurity
        {
            get { return m_KeepOrigSecurity; }
            set
            {
                if (value != m_KeepOrigSecurity)
                {
                    m_KeepOrigSecurity = value;
                    OnPropertyChanged("KeepOrigSecurity");
                }
            }
        }

        /// <summary>
        /// The text lists the security parts that are not being copied, since those are the parts
        /// that can be kept. For example, copying permissions only gives "Preserve Ownership and
        /// Auditing on replaced files".
        /// </summary>
        public string KeepOrigSecurityMessage
        {
            get
            {
                if (CopyPermissions && CopyAuditing && CopyOwnership)
                {
                    return "(Option is not available)";
                }
                else if (CopyPermissions && CopyAuditing && !CopyOwnership)
                {
                    return "Preserve Ownership on replaced files";
                }
                else if (CopyPermissions && !CopyAuditing && !CopyOwnership)
                {
                    return "Preserve Ownership and Auditing on replaced files";
                }
                else if (CopyPermissions && !CopyAuditing && CopyOwnership)
                {
                    return "Preserve Auditing on replaced files";
                }
                else if (!CopyPermissions && CopyAuditing && CopyOwnership)
                {
                    return "Preserve File Permissions on replaced files";
                }
                else if (!CopyPermissions && CopyAuditing && !CopyOwnership)
                {
                    return "Preserve File Permissions and Ownership on replaced files";
                }
                else if (!CopyPermissions && !CopyAuditing && CopyOwnership)
                {
                    return "Preserve File Permissions and Auditing on replaced files";
                }
                else
                {
                    return "Preserve all existing security objects on replaced files";
                }
            }
        }

        /// <summary>
        /// Hidden keeps the control's layout space in WPF, while Collapsed would remove it, so the
        /// layout does not shift when all three parts are copied.
        /// </summary>
        public Visibility KeepOrigSecurityVisibility
        {
            get
            {
                if (CopyPermissions && CopyAuditing && CopyOwnership)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public bool CopyFolderSecurity
        {
            get { return m_CopyFolderSecurity; }
            set
            {
                if (value != m_CopyFolderSecurity)
                {
                    m_CopyFolderSecurity = value;
                    OnPropertyChanged("CopyFolderSecurity");
                }
            }
        }

        public bool CopyFileSecurity
        {
            get { return m_CopyFileSecurity; }
            set
            {
                if (value != m_CopyFileSecurity)
                {
                    m_CopyFileSecurity = value;
                    OnPropertyChanged("CopyFileSecurity");
                }
            }
        }

        /// <summary>
        /// The count is held as an int. ApplyUpdates narrows it to short with a checked cast.
        /// </summary>
        public int RetryBusyCount
        {
            get { return m_RetryBusyCount; }
            set
            {
                if (value != m_RetryBusyCount)
                {
                    m_RetryBusyCount = value;
                    OnPropertyChanged("RetryBusyCount");
                }
            }
        }

        /// <summary>
        /// For example, a wait of 10 seconds is stored as 0:00:30, and a wait of 45 seconds is kept
        /// as it is.
        /// </summary>
        public TimeSpan RetryBusyWait
        {
            get { return m_RetryBusyWait; }
            set
            {
                if (value != m_RetryBusyWait)
                {
                    m_RetryBusyWait = value;
                    // Any wait under 30 seconds is raised to 30, which matches the default that
                    // CreateNewRule stores.
                    if (m_RetryBusyWait.TotalSeconds < 30)
                    {
                        // Building the value from the zero date and taking TimeOfDay wraps at one
                        // day, so waits of 24 hours or more lose their whole days.
                        // SetOriginalValues converts the stored seconds the same way.
                        m_RetryBusyWait = SPIBase.DBDateZero.AddSeconds(30).TimeOfDay;
                    }
                    OnPropertyChanged("RetryBusyWait");
                }
            }
        }

        public bool FileMustExist
        {
            get { return m_FileMustExist; }
            set
            {
                if (value != m_FileMustExist)
                {
                    m_FileMustExist = value;
                    OnPropertyChanged("FileMustExist");
                }
            }
        }

        public bool FolderMustExist
        {
            get { return m_FolderMustExist; }
            set
            {
                if (value != m_FolderMustExist)
                {
                    m_FolderMustExist = value;
                    OnPropertyChanged("FolderMustExist");
                }
            }
        }

        /// <summary>
        /// The value is in UI units; ApplyUpdates multiplies it by 1024 when saving.
        /// </summary>
        public float DeleteFileSize
        {
            get { return m_DeleteFileSize; }
            set
            {
                if (value != m_DeleteFileSize)
                {
                    m_DeleteFileSize = value;
                    OnPropertyChanged("DeleteFileSize");
                }
            }
        }

        /// <summary>
        /// DeleteDestFile is not itself saved. It reaches the entity only through DeleteFileSize,
        /// and SetOriginalValues derives it from whether that size is zero.
        /// </summary>
        public bool DeleteDestFile
        {
            get { return m_DeleteDestFile; }
            set
            {
                if (value != m_DeleteDestFile)
                {
                    m_DeleteDestFile = value;
                    // Turning the option on seeds the size with 1024 in UI units, which is saved
                    // as 1048576. Turning it off sets the size to 0, and a size of 0 reads back as
                    // the option being off.
                    if (m_DeleteDestFile == false)
                    {
                        // The size is set through its setter so that the new value is tracked and
                        // saved as DeleteFileSize.
                        DeleteFileSize = 0;
                    }
                    else
                    {
                        DeleteFileSize = 1024;
                    }
                    OnPropertyChanged("DeleteDestFile", true);
                }
            }
        }

        public bool CopyStreams
        {
            get { return m_CopyStreams; }
            set
            {
                if (value != m_CopyStreams)
                {
                    m_CopyStreams = value;
                    OnPropertyChanged("CopyStreams");
                }
            }
        }

        public bool LogErrorOnFileDiffs
        {
            get { return m_LogErrorOnFileDiffs; }
            set
            {
                if (value != m_LogErrorOnFileDiffs)
                {
                    m_LogErrorOnFileDiffs = value;
                    OnPropertyChanged("LogErrorOnFileDiffs");
                }
            }
        }

        public bool IgnoreFileSizeDiffs
        {
            get { return m_IgnoreFileSizeDiffs; }
            set
            {
                if (value != m_IgnoreFileSizeDiffs)
                {
                    m_IgnoreFileSizeDiffs = value;
                    OnPropertyChanged("IgnoreFileSizeDiffs");
                }
            }
        }

        /// <summary>
        /// The four size-difference setters below do not clear each other. If more than one is
        /// true, the first true one in ApplyUpdates' order (log error, ignore, smaller, larger)
        /// decides the saved bits.
        /// </summary>
        public bool CopyLargerFile
        {
            get { return m_CopyLargerFile; }
            set
            {
                if (value != m_CopyLargerFile)
                {
                    m_CopyLargerFile = value;
                    OnPropertyChanged("CopyLargerFile");
                }
            }
        }

        public bool CopySmallerFile
        {
            get { return m_CopySmallerFile; }
            set
            {
                if (value != m_CopySmallerFile)
                {
                    m_CopySmallerFile = value;
                    OnPropertyChanged("CopySmallerFile");
                }
            }
        }

        /// <summary>
        /// Like the size options, the three delta setters do not clear each other. ApplyUpdates
        /// gives Automatic priority over ForceOff, and any other combination saves as ForceOn.
        /// </summary>
        public bool DeltasAutomatic
        {
            get { return m_DeltasAutomatic; }
            set
            {
                if (value != m_DeltasAutomatic)
                {
                    m_DeltasAutomatic = value;
                    OnPropertyChanged("DeltasAutomatic");
                }
            }
        }

        public bool DeltasForceOn
        {
            get { return m_DeltasForceOn; }
            set
            {
                if (value != m_DeltasForceOn)
                {
                    m_DeltasForceOn = value;
                    OnPropertyChanged("DeltasForceOn");
                }
            }
        }

        public bool DeltasForceOff
        {
            get { return m_DeltasForceOff; }
            set
            {
                if (value != m_DeltasForceOff)
                {
                    m_DeltasForceOff = value;
                    OnPropertyChanged("DeltasForceOff");
                }
            }
        }

        public bool CopyOpen
        {
            get { return m_CopyOpen; }
            set
            {
                if (value != m_CopyOpen)
                {
                    m_CopyOpen = value;
                    // CopyOpen and UseVSS depend on each other. Clearing CopyOpen clears UseVSS,
                    // which in turn clears ForceVSS. The value-change guards stop the two setters
                    // from calling each other without end.
                    if (m_CopyOpen == false)
                    {
                        UseVSS = false;
                    }
                    OnPropertyChanged("CopyOpen");
                }
            }
        }

        public bool UseVSS
        {
            get { return m_UseVSS; }
            set
            {
                if (value != m_UseVSS)
                {
                    m_UseVSS = value;
                    // Turning VSS on forces CopyOpen on, and turning it off also turns ForceVSS
                    // off.
                    if (m_UseVSS == true)
                    {
                        CopyOpen = true;
                    }
                    else
                    {
                        ForceVSS = false;
                    }
                    OnPropertyChanged("UseVSS");
                }
            }
        }

        /// <summary>
        /// Turning ForceVSS on does not turn UseVSS on. Only clearing UseVSS changes ForceVSS.
        /// </summary>
        public bool ForceVSS
        {
            get { return m_ForceVSS; }
            set
            {
                if (value != m_ForceVSS)
                {
                    m_ForceVSS = value;
                    OnPropertyChanged("ForceVSS");
                }
            }
        }

        public bool ForceDestClosed
        {
            get { return m_ForceDestClosed; }
            set
            {
                if (value != m_ForceDestClosed)
                {
                    m_ForceDestClosed = value;
                    OnPropertyChanged("ForceDestClosed");
                }
            }
        }

        /// <summary>
        /// The property name differs from the field name, and ApplyUpdates switches on this
        /// property name.
        /// </summary>
        public bool ForceAttrOnOnlyIfCopied
        {
            get { return m_ForceAttrOnlyIfCopied; }
            set
            {
                if (value != m_ForceAttrOnlyIfCopied)
                {
                    m_ForceAttrOnlyIfCopied = value;
                    OnPropertyChanged("ForceAttrOnOnlyIfCopied");
                }
            }
        }

        public bool UseFolderAttributes
        {
            get { return m_UseFolderAttributes; }
            set
            {
                if (value != m_UseFolderAttributes)
                {
                    m_UseFolderAttributes = value;
                    // The Directory bit in FolderIncludeAttrs holds this option, and
                    // SetOriginalValues reads the option back from that bit. Turning it off also
                    // adds Normal, System and Hidden. Both fields are changed directly, so a
                    // separate change event is raised for FolderIncludeAttrs.
                    if (m_UseFolderAttributes == true)
                    {
                        // For example, turning the option on keeps the other folder include bits
                        // and only adds Directory, so SetOriginalValues reads the option back as
                        // on.
                        m_FolderIncludeAttrs = m_FolderIncludeAttrs | (int)RuleAttribute.RuleAttrs.Directory;
                    }
                    else
                    {
                        m_FolderIncludeAttrs = (m_FolderIncludeAttrs & ~(int)RuleAttribute.RuleAttrs.Directory) | (int)(RuleAttribute.RuleAttrs.Normal | RuleAttribute.RuleAttrs.System | RuleAttribute.RuleAttrs.Hidden);
                    }
                    OnPropertyChanged("UseFolderAttributes");
                    OnPropertyChanged("FolderIncludeAttrs");
                }
            }
        }

        public bool AllowMoveFolders
        {
            get { return m_AllowMoveFolders; }
            set
            {
                if (value != m_AllowMoveFolders)
                {
                    m_AllowMoveFolders = value;
                    OnPropertyChanged("AllowMoveFolders");
                }
            }
        }

        public Guid ArchiveRuleId
        {
            get { return m_ArchiveRuleId; }
            set
            {
                if (value != m_ArchiveRuleId)
                {
                    m_ArchiveRuleId = value;
                    OnPropertyChanged("ArchiveRuleId");
                }
            }
        }

        /// <summary>
        /// Saved as the CopyIndexStateAttr bit in Flags2. Any change forces a full rescan.
        /// </summary>
        public bool CopyIdxAttr
        {
            get { return m_CopyIdxAttr; }
            set
            {
                if (value != m_CopyIdxAttr)
                {
                    m_CopyIdxAttr = value;
                    OnPropertyChanged("CopyIdxAttr");
                }
            }
        }

        public bool CopyLatest
        {
            get { return m_CopyLatest; }
            set
            {
                if (m_CopyLatest != value)
                {
                    m_CopyLatest = value;
                    OnPropertyChanged("CopyLatest");
                }
            }
        }

        /// <summary>
        /// In ApplyUpdates only turning this on forces a rescan; turning it off just clears the
        /// bit.
        /// </summary>
        public bool ArchivingSecurity
        {
            get { return m_ArchivingSecurity; }
            set
            {
                if (value != m_ArchivingSecurity)
                {
                    m_ArchivingSecurity = value;
                    OnPropertyChanged("ArchivingSecurity");
                }
            }
        }

        public bool ArchiveAccessInherit
        {
            get { return m_ArchiveAccessInherit; }
            set
            {
                if (value != m_ArchiveAccessInherit)
                {
                    m_ArchiveAccessInherit = value;
                    OnPropertyChanged("ArchiveAccessInherit");
                }
            }
        }

        public bool ArchiveAccessCopied
        {
            get { return m_ArchiveAccessCopied; }
            set
            {
                if (value != m_ArchiveAccessCopied)
                {
                    m_ArchiveAccessCopied = value;
                    OnPropertyChanged("ArchiveAccessCopied");
                }
            }
        }

        public bool ClearSourceArchive
        {
            get { return m_ClearSourceArchive; }
            set
            {
                if (value != m_ClearSourceArchive)
                {
                    m_ClearSourceArchive = value;
                    OnPropertyChanged("ClearSourceArchive");
                }
            }
        }

        /// <summary>
        /// Copied to the entity unchanged; a change does not trigger a rescan.
        /// </summary>
        public short PriorityAdjust
        {
            get { return m_PriorityAdjust; }
            set
            {
                if (value != m_PriorityAdjust)
                {
                    m_PriorityAdjust = value;
                    OnPropertyChanged("PriorityAdjust");
                }
            }
        }

        /// <summary>
        /// Delta options are visible for every method. The RuleMethod setter and CancelUpdates
        /// still refresh this binding.
        /// </summary>
        public Visibility DeltaOptsVisibility
        {
            get
            {
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// For example, if no rule field has changed but the user edited an exclusion on one root,
        /// base.HasChanges is false and the loop finds that root, so the rule reports true.
        /// </summary>
        public override bool HasChanges
        {
            get
            {
                bool HaveChanges = false;
                // Changes to the per-root rule paths also count as unsaved edits of this rule.
                HaveChanges = base.HasChanges;
                if (!HaveChanges)
                {
                    // Only the roots in m_AvailableRoots are checked; the loop stops at the first
                    // one that has changes.
                    foreach (RulePathObject rpo in m_AvailableRoots)
                    {
                        HaveChanges = rpo.HasChanges;
                        if (HaveChanges)
                        {
                            break;
                        }
                    }
                }
                return HaveChanges;
            }
        }

        /// <summary>
        /// The collection instance is kept and refilled by LoadAvailableRoots, so bindings stay
        /// attached across reloads.
        /// </summary>
        public ObservableCollection<RulePathObject> AvailableRoots { get { return m_AvailableRoots; } }

        /// <summary>
        /// For example, a restore job outside debug mode gets four entries: Sorted, Consolidated,
        /// Differing Master and Recent Master. A normal job gets Mirror, Synchronized and the same
        /// two master methods.
        /// </summary>
        public ObservableCollection<RuleType> RuleTypes
        {
            get
            {
                // The list is rebuilt on every read. Restore jobs get the restore methods, and the
                // fastest one appears only in debug mode; other jobs get Mirror and Synchronized.
                // Both kinds also get the two master methods.
                m_RuleTypes.Clear();
                RuleType NewRuleType = null;
                if (IsRestoreRule)
                {
                    if (SPIBaseSource.cSPI.DebugMode)
                    {
                        NewRuleType = new RuleType(Rule_Methods.RestoreFastestMethod, false);
                       m_RuleTypes.Add(NewRuleType);
                    }
                    NewRuleType = new RuleType(Rule_Methods.RestoreSortedMethod, false);
                    m_RuleTypes.Add(NewRuleType);
                    NewRuleType = new RuleType(Rule_Methods.RestoreConsolidatedMethod, false);
                    m_RuleTypes.Add(NewRuleType);
                }
                else
                {
                    NewRuleType = new RuleType(Rule_Methods.MirrorMethod, false);
                    m_RuleTypes.Add(NewRuleType);
                    NewRuleType = new RuleType(Rule_Methods.SynchronizedMethod, false);
                    m_RuleTypes.Add(NewRuleType);                   
                }               
                NewRuleType = new RuleType(Rule_Methods.DifferingMasterMethod, false);
                m_RuleTypes.Add(NewRuleType);
                NewRuleType = new RuleType(Rule_Methods.RecentMasterMethod, false);
                m_RuleTypes.Add(NewRuleType);
                return m_RuleTypes;
            }
        }

        /// <summary>
        /// The file list has eight attributes and the folder list below has six, because ReadOnly
        /// and Archive are left out for folders. Each entry is built with this rule and, for
        /// folders, a true third argument.
        /// </summary>
        public ObservableCollection<RuleAttribute> FileAttributes
        {
            get
            {
                // The list is built once. CancelUpdates clears it so it is rebuilt from the
                // restored masks.
                if (m_FileAttributes.Count == 0)
                {
                    RuleAttribute NewRuleAttr = null;
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.Normal);
                    m_FileAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.Hidden);
                    m_FileAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.System);
                    m_FileAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.ReadOnly);
                    m_FileAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.Archive);
                    m_FileAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.Indexed);
                    m_FileAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.Offline);
                    m_FileAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.SymLink);
                    m_FileAttributes.Add(NewRuleAttr);
                }
                return m_FileAttributes;
            }
        }

        public ObservableCollection<RuleAttribute> FolderAttributes
        {
            get
            {
                if (m_FolderAttributes.Count == 0)
                {
                    RuleAttribute NewRuleAttr = null;
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.Normal, true);
                    m_FolderAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.Hidden, true);
                    m_FolderAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.System, true);
                    m_FolderAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.Indexed, true);
                    m_FolderAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.Offline, true);
                    m_FolderAttributes.Add(NewRuleAttr);
                    NewRuleAttr = new RuleAttribute(this, RuleAttribute.RuleAttrs.SymLink, true);
                    m_FolderAttributes.Add(NewRuleAttr);
                }
                return m_FolderAttributes;
            }
        }

        /// <summary>
        /// Builds an in-memory entity with default values and a new RuleId; nothing is written to
        /// the database here. ApplyUpdates in wizard mode adds it later. Any failure is rethrown,
        /// so the method returns true whenever it returns.
        /// </summary>
        public bool CreateNewRule()
        {
            bool IsCreated = false;

            int TraceID = 0;

            IsCreated = false;
            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject.CreateNewRule");
                m_RuleEntity = new MFTDbHubLib.Rule();
                m_RuleEntity.ArchiveRuleId = Guid.Empty;
                m_RuleEntity.DateHigh = SPIBase.DBDateZero;
                m_RuleEntity.DateLow = SPIBase.DBDateZero;
                m_RuleEntity.DeleteFileSize = 0;
                m_RuleEntity.DoSubs = true;
                // m_ParentRuleSet must be set here; the new rule takes its rule set id from it.
                m_RuleEntity.RuleSetId = m_ParentRuleSet.RuleSetId;
                m_RuleEntity.FilterFileSize = 0;
                // New rules copy both smaller and larger files, which loads as CopyLargerFile.
                // Flags2 starts with both Mirror and MWay set.
                m_RuleEntity.Flags = (int)(Rule_Flags.ForceAttrsOnlyIfCopied | Rule_Flags.CopyLargerFile | Rule_Flags.RetryBusySource | Rule_Flags.ArchivingSecurity | Rule_Flags.ArchivingInherit);
                m_RuleEntity.Flags |= (int)(Rule_Flags.CopySmallerFile | Rule_Flags.CopyLargerFile);
                m_RuleEntity.Flags2 = (int)(Rule2_Flags.Method_IndexSensitive | Rule2_Flags.MethodMirror | Rule2_Flags.MethodMWay);
                // The defaults select every file in every subfolder from the root: the mask "*.*",
                // DoSubs true and the SubDir "\".
                m_RuleEntity.FileMask = "*.*";
                m_RuleEntity.IncludeAttr = (int)(RuleAttribute.RuleAttrs.ReadOnly | RuleAttribute.RuleAttrs.Hidden | RuleAttribute.RuleAttrs.System | RuleAttribute.RuleAttrs.Normal);
                m_RuleEntity.ExcludeAttr = 0;
                m_RuleEntity.ForceAttrOn = (int)(RuleAttribute.RuleAttrs.Archive);
                m_RuleEntity.ForceAttrOff = 0;
                // Directory is included, so a new rule loads with UseFolderAttributes on.
                m_RuleEntity.FolderIncludeAttr = (int)(RuleAttribute.RuleAttrs.Directory | RuleAttribute.RuleAttrs.Normal | RuleAttribute.RuleAttrs.System | RuleAttribute.RuleAttrs.Hidden);
                m_RuleEntity.FolderExcludeAttr = 0;
                m_RuleEntity.FolderForceAttrOn = 0;
                m_RuleEntity.FolderForceAttrOff = 0;
                m_RuleEntity.PriorityAdjust = 0;
                // A new rule starts with the Mirror method, which matches the MethodMirror and
                // MethodMWay bits set in Flags2 above.
                m_RuleEntity.Method = (short)(Rule_Methods.MirrorMethod);
                m_RuleEntity.RelativeMinutesHigh = 0;
                m_RuleEntity.RelativeMinutesLow = 0;
                // The DBDateSafeMax sentinel makes a new rule load with RestoreMostRecent on.
                m_RuleEntity.RestoreDate = SPIBase.DBDateSafeMax;
                m_RuleEntity.RetryBusyCount = 0;
                // RetryBusyWait is stored as seconds, so 30 loads as a TimeSpan of 0:00:30.
                m_RuleEntity.RetryBusyWait = 30;
                m_RuleEntity.RuleNumber = m_RuleNumber;
                m_RuleEntity.RuleId = Guid.NewGuid();
                m_RuleEntity.SubDir = "\\";
                m_RuleEntity.AlterHubId = Globals.g_DBHubId;
                // The alter date is recorded in UTC; ApplyUpdates stamps these same three audit
                // fields on every save.
                m_RuleEntity.AlterDate = DateTime.UtcNow;
                m_RuleEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                IsCreated = true;
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
            finally
            {
            	SPIBaseSource.cSPI.SPIExit(TraceID);
            }
            return IsCreated;
        }

        /// <summary>
        /// Validates the rule, picks or creates a context, then copies each changed property into
        /// the entity, encoding flags as it goes and noting whether a full or an archive-only
        /// rescan is needed. After the user confirms, it stamps audit fields, marks root paths
        /// NeedsScan, saves the changed rule paths and, when it owns the context, saves and
        /// notifies the hub.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int TraceID = 0;
            bool bolOverallRescan = false;
            bool bolArchiveRescan = false;
            MFTDbHubLib.RuleSet RuleSetItem = null;
            bool MtdHasBeenChanged = false;
            MFTEntitiesWrapper MFTDBEntityWrapper = null;

            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject.ApplyUpdates");
                // ++ IMPORTANT: Please make sure that any new properties are added to
                // ValidateByTab() method. as needed!
                ValidateByTab(PropTabItem.UIPropertyTabs.None);
                // Save stops here when any tracked property error remains;
                // RaisePropChngOnChangedPropertyErrors then re-notifies the properties that have
                // errors so the UI shows them.
                if (HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: " + Environment.NewLine + "{0}", Error));
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }
                // When the caller passes a context, this method adds to it but does not save it;
                // otherwise it creates its own wrapper, which the finally block disposes.
                MftEntities EntitiesContext = PassedContext;
                if (EntitiesContext == null)
                {
                    MFTDBEntityWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted);
                    EntitiesContext = MFTDBEntityWrapper.MFTEntities;
                }
                // A wizard rule is new, so its entity is added and always forces a rescan. The
                // rescan prompt is skipped further down because AsWizard is set.
                if (AsWizard)
                {
                    EntitiesContext.Rules.Add(m_RuleEntity);
                    bolOverallRescan = true;
                }
                else
                {
                    // An existing rule is attached, not added, so that only the properties changed
                    // below are written back to the database. A rule from the wizard is new and is
                    // added instead; any rule added here forces a full rescan.
                    EntitiesContext.Rules.Attach(m_RuleEntity);
                    // Can't process if rule set id that we are currently processing; we may be changing the rule while it is being processed.
                    RuleSetItem = EntitiesContext.RuleSets.Where(fn => fn.RuleSetId == m_RuleEntity.RuleSetId).FirstOrDefault();
                    // If the rule set row is missing, FirstOrDefault returns null and this line
                    // throws.
                    if (RuleSetItem.IsEnabled)
                    {
                        Globals.g_WPFThemes.DisplayAlert("You must disable the Job, for this rule, before making changes to the rule.");
                        return;
                    }
                }
                // Only properties recorded in m_ChangedHash are copied into the entity. A field
                // that is set directly without being tracked is never saved.
                foreach (string PropName in m_ChangedHash.Keys)
                {
                    switch (PropName)
                    {
                        case "RuleNumber":
                            // The rule number is saved without a rescan, since it is not part of
                            // the file selection.
                            m_RuleEntity.RuleNumber = m_RuleNumber;
                            break;
                        case "RuleMethod":
                            m_RuleEntity.Method = (short)m_RuleMethod;
                            bolOverallRescan = true;
                            break;
                        case "DoSubs":
                            m_RuleEntity.DoSubs = m_DoSubs;
                            bolOverallRescan = true;
                            break;
                        case "SubDirs":
                            m_RuleEntity.SubDir = m_SubDirs;
                            bolOverallRescan = true;
                            break;
                        case "FileMasks":
                            m_RuleEntity.FileMask = m_FileMasks;
                            bolOverallRescan = true;
                            break;
                        case "ForceAttrOnOnlyIfCopied":
                            // Single-bit options follow one pattern: OR the bit in when true and
                            // AND with its complement when false, so the other bits in Flags are
                            // left as they are.
                            if (m_ForceAttrOnlyIfCopied == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.ForceAttrsOnlyIfCopied);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.ForceAttrsOnlyIfCopied);
                            }
                            bolOverallRescan = true;
                            break;
                        case "AllowMoveFolders":
                            if (m_AllowMoveFolders == true)
                            {
                                // AllowMoveFolders is stored inverted as NoMoveAttempts.
                                m_RuleEntity.Flags2 = m_RuleEntity.Flags2 & ~(int)(Rule2_Flags.NoMoveAttempts);
                            }
                            else
                            {
                                m_RuleEntity.Flags2 = m_RuleEntity.Flags2 | (int)(Rule2_Flags.NoMoveAttempts);
                            }
                            // Moving folders affects only how changes are applied, so no rescan is
                            // requested.
                            break;
                        case "ClearSourceArchive":
                            if (m_ClearSourceArchive == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.ClearSourceArchiveAttribute);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.ClearSourceArchiveAttribute);
                            }
                            break;
                        case "CopyIdxAttr":
                            if (m_CopyIdxAttr == true)
                            {
                                m_RuleEntity.Flags2 = m_RuleEntity.Flags2 | (int)(Rule2_Flags.CopyIndexStateAttr);
                            }
                            else
                            {
                                m_RuleEntity.Flags2 = m_RuleEntity.Flags2 & ~(int)(Rule2_Flags.CopyIndexStateAttr);
                            }
                            bolOverallRescan = true;
                            break;
                        case "IncludeAttrs":
                            m_RuleEntity.IncludeAttr = m_IncludeAttrs;
                            bolOverallRescan = true;
                            break;
                        case "ExcludeAttrs":
                            m_RuleEntity.ExcludeAttr = m_ExludeAttrs;
                            bolOverallRescan = true;
                            break;
                        case "ForceOnAttrs":
                            m_RuleEntity.ForceAttrOn = m_ForceOnAttrs;
                            bolOverallRescan = true;
                            break;
                        case "ForceOffAttrs":
                            m_RuleEntity.ForceAttrOff = m_ForceOffAttrs;
                            bolOverallRescan = true;
                            break;
                        case "FolderExcludeAttrs":
                            m_RuleEntity.FolderExcludeAttr = m_FolderExludeAttrs;
                            bolOverallRescan = true;
                            break;
                        case "FolderIncludeAttrs":
                            m_RuleEntity.FolderIncludeAttr = m_FolderIncludeAttrs;
                            bolOverallRescan = true;
                            break;
                        case "FolderForceOffAttrs":
                            m_RuleEntity.FolderForceAttrOff = m_FolderForceOffAttrs;
                            bolOverallRescan = true;
                            break;
                        case "FolderForceOnAttrs":
                            m_RuleEntity.FolderForceAttrOn = m_FolderForceOnAttrs;
                            bolOverallRescan = true;
                            break;
                        case "FileMustExist":
                            if (m_FileMustExist == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.FileShouldExist);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.FileShouldExist);
                            }
                            break;
                        case "FolderMustExist":
                            if (m_FolderMustExist == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.FolderShouldExist);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.FolderShouldExist);
                            }
                            break;
 
                        case "DeleteFileSize":
                            // The UI edits DeleteFileSize in units of 1024 and the entity stores
                            // the raw value, so 1 here is saved as 1024 and the default of 1024
                            // set by DeleteDestFile is saved as 1048576. SetOriginalValues divides
                            // by 1024 on load, so both conversions must change together.
                            m_RuleEntity.DeleteFileSize = m_DeleteFileSize * 1024;
                            break;

                        case "CopyStreams":
                            if (m_CopyStreams == true)
                            {
                                // CopyStreams is stored inverted: true clears SkipOldUnixStreams.
                                m_RuleEntity.Flags2 = m_RuleEntity.Flags2 & ~(int)Rule2_Flags.SkipOldUnixStreams;
                            }
                            else
                            {
                                m_RuleEntity.Flags2 = m_RuleEntity.Flags2 | (int)Rule2_Flags.SkipOldUnixStreams;
                            }
                            break;
                        case "IgnoreFileSizeDiffs":
                        case "LogErrorOnFileDiffs":
                        case "CopySmallerFile":
                        case "CopyLargerFile":
                            // These four options act as one choice over two flag bits. The first
                            // option that is true decides the result, checked in this order: log
                            // error clears both bits, ignore sets Larger only, smaller sets
                            // Smaller only, and larger sets both. SetOriginalValues decodes the
                            // bits with the same mapping, so a change to one side needs a matching
                            // change to the other.
                            if (m_LogErrorOnFileDiffs == true)
                            {
                                // For example, with both bits set and LogErrorOnFileDiffs true,
                                // both bits are cleared. If IgnoreFileSizeDiffs is true instead,
                                // only CopyLargerFile remains, which SetOriginalValues loads back
                                // as ignore.
                                m_RuleEntity.Flags = (m_RuleEntity.Flags & ~ (int)(Rule_Flags.CopySmallerFile)) & ~ (int)(Rule_Flags.CopyLargerFile);
                            }
                            else if (m_IgnoreFileSizeDiffs == true)
                            {
                                m_RuleEntity.Flags = (m_RuleEntity.Flags & ~ (int)(Rule_Flags.CopySmallerFile)) | (int)(Rule_Flags.CopyLargerFile);
                            }
                            else if (m_CopySmallerFile == true)
                            {
                                m_RuleEntity.Flags = (m_RuleEntity.Flags | (int)(Rule_Flags.CopySmallerFile)) & ~ (int)(Rule_Flags.CopyLargerFile);
                            }
                            else if (m_CopyLargerFile == true)
                            {
                                // If none of the four options is true, no branch runs and both
                                // bits stay as they were.
                                m_RuleEntity.Flags = (m_RuleEntity.Flags | (int)(Rule_Flags.CopySmallerFile)) | (int)(Rule_Flags.CopyLargerFile);
                            }
                            break;
                        case "DeltasForceOn":
                        case "DeltasAutomatic":
                        case "DeltasForceOff":
                            // The three delta options are encoded in two bits. Automatic clears
                            // both bits, ForceOff sets DoDeltas only, and any other case sets
                            // DoDeltasAuto only. SetOriginalValues reads DoDeltasAuto back as
                            // ForceOn and DoDeltas back as ForceOff, so the two mappings must stay
                            // in step.
                            if (m_DeltasAutomatic == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.DoDeltas) & ~ (int)(Rule_Flags.DoDeltasAuto);
                            }
                            else if (m_DeltasForceOff == true)
                            {
                                m_RuleEntity.Flags = (m_RuleEntity.Flags | (int)(Rule_Flags.DoDeltas)) & ~ (int)(Rule_Flags.DoDeltasAuto);
                            }
                            else
                            {
                                // Since & binds tighter than | in C#, this reads as (Flags &
                                // ~DoDeltas) | DoDeltasAuto, which clears DoDeltas and sets
                                // DoDeltasAuto.
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.DoDeltas) | (int)(Rule_Flags.DoDeltasAuto);
                            }
                            break;

                        case "UseExchangingMethod":
                        case "UseMirrorMethod":
                        case "UseDifferingMasterMethod":
                        case "UseForcedMasterMethod":
                        case "UseRecentMasterMethod":
                        case "UseMultiWayMethod":
                            // Any one of the six method switches can trigger this, but the block
                            // rebuilds the whole method mask only once per save. It clears
                            // MethodMasksMask, then sets at most one of the master or mirror bits
                            // and at most one of the exchange or multi-way bits.
                            if (MtdHasBeenChanged == false)
                            {
                                // If none of the six switches is true, the method bits end up
                                // fully cleared. Both mirror and multi-way can be set, as with a
                                // new Mirror rule.
                                m_RuleEntity.Flags2 = m_RuleEntity.Flags2 & ~(int)(Rule2_Flags.MethodMasksMask);
                                if (m_UseMirrorMethod == true)
                                {
                                    m_RuleEntity.Flags2 = m_RuleEntity.Flags2 | (int)(Rule2_Flags.MethodMirror);
                                }
                                else if (m_UseDifferingMasterMethod == true)
                                {
                                    m_RuleEntity.Flags2 = m_RuleEntity.Flags2 | (int)(Rule2_Flags.MethodMaster);
                                }
                                else if (m_UseForcedMasterMethod == true)
                                {
                                    m_RuleEntity.Flags2 = m_RuleEntity.Flags2 | (int)(Rule2_Flags.MethodFMaster);
                                }
                                else if (m_UseRecentMasterMethod == true)
                                {
                                    m_RuleEntity.Flags2 = m_RuleEntity.Flags2 | (int)(Rule2_Flags.MethodBMaster);
                                }
                                if (m_UseExchangingMethod == true)
                                {
                                    m_RuleEntity.Flags2 = m_RuleEntity.Flags2 | (int)(Rule2_Flags.MethodXMirror);
                                }
                                else if (m_UseMultiWayMethod == true)
                                {
                                    m_RuleEntity.Flags2 = m_RuleEntity.Flags2 | (int)(Rule2_Flags.MethodMWay);
                                }
                                bolOverallRescan = true;
                                MtdHasBeenChanged = true;
                            }
                            break;

                        case "CopyOpen":
                            if (m_CopyOpen == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.CopyOpenFiles);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.CopyOpenFiles);
                            }
                            break;
                        case "UseVSS":
                            if (m_UseVSS == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.UseVSS);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.UseVSS);
                            }
                            break;
                        case "ForceVSS":
                            if (m_ForceVSS == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.ForceUseVSS);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.ForceUseVSS);
                            }
                            break;
                        case "ForceDestClosed":
                            if (m_ForceDestClosed == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.ForceOpenDestinationFile);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.ForceOpenDestinationFile);
                            }
                            break;
                        case "RetryBusyCount":
                            // The value is cast with checked, so a count above short.MaxValue
                            // throws instead of wrapping. The catch block rethrows after a debug
                            // notice.
                            m_RuleEntity.RetryBusyCount = checked((short)m_RetryBusyCount);
                            break;
                        case "RetryBusyWait":
                            // The TimeSpan is stored as seconds, so 0:01:30 is saved as 90.
                            m_RuleEntity.RetryBusyWait = (float)m_RetryBusyWait.TotalSeconds;
                            break;
                        case "CopyPermissions":
                            if (m_CopyPermissions == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.CopyPermissions);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.CopyPermissions);
                            }
                            bolOverallRescan = true;
                            break;
                        case "CopyAuditing":
                            if (m_CopyAuditing == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.CopyAuditInfo);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.CopyAuditInfo);
                            }
                            bolOverallRescan = true;
                            break;
                        case "CopyOwnership":
                            if (m_CopyOwnership == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.CopyOwnership);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.CopyOwnership);
                            }
                            bolOverallRescan = true;
                            break;
                        case "KeepOrigSecurity":
                            if (m_KeepOrigSecurity == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.KeepOriginalSecurity);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.KeepOriginalSecurity);
                            }
                            break;
                        case "CopyFolderSecurity":
                            if (m_CopyFolderSecurity == true)
                            {
                                // A true CopyFolderSecurity sets the bit named NoFolderSecurity,
                                // and a true CopyFileSecurity sets SkipFileSecurity.
                                // SetOriginalValues reads them back the same way, so the meaning
                                // of each bit must match on both sides.
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.NoFolderSecurity);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.NoFolderSecurity);
                            }
                            bolOverallRescan = true;
                            break;
                        case "CopyFileSecurity":
                            if (m_CopyFileSecurity == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.SkipFileSecurity);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.SkipFileSecurity);
                            }
                            bolOverallRescan = true;
                            break;
                        case "CopyLatest":
                            if (m_CopyLatest == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)Rule_Flags.CopyLatest;
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)Rule_Flags.CopyLatest;
                            }
                            break;
                        case "ArchivingSecurity":
                            if (m_ArchivingSecurity == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.ArchivingSecurity);
                                // The rescan flag is set only when archiving security is turned
                                // on.
                                bolOverallRescan = true;
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.ArchivingSecurity);
                            }
                            break;
                        case "ArchiveRuleId":
                            m_RuleEntity.ArchiveRuleId = m_ArchiveRuleId;
                            // Only the archive roots need rescanning for a new archive rule, so
                            // this sets the archive flag rather than the full rescan flag.
                            bolArchiveRescan = true;
                            break;
                        case "ArchiveAccessInherit":
                            if (m_ArchiveAccessInherit == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.ArchivingInherit);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.ArchivingInherit);
                            }
                            break;
                        case "ArchiveAccessCopied":
                            if (m_ArchiveAccessCopied == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)(Rule_Flags.ArchivingCopied);
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)(Rule_Flags.ArchivingCopied);
                            }
                            break;
                        case "PriorityAdjust":
                            m_RuleEntity.PriorityAdjust = m_PriorityAdjust;
                            break;
                        case "DateHigh":
                            m_RuleEntity.DateHigh = m_DateHigh;
                            bolOverallRescan = true;
                            break;
                        case "DateLow":
                            m_RuleEntity.DateLow = m_DateLow;
                            bolOverallRescan = true;
                            break;
                        case "RelativeMinutesHigh":
                            m_RuleEntity.RelativeMinutesHigh = m_RelativeMinutesHigh;
                            bolOverallRescan = true;
                            break;
                        case "RelativeMinutesLow":
                            m_RuleEntity.RelativeMinutesLow = m_RelativeMinutesLow;
                            bolOverallRescan = true;
                            break;
                        case "SecurityRootPathId":
                            // The security source root is saved without a rescan.
                            m_RuleEntity.SecurityRootPathId = m_SecurityRootPathId;
                            break;
                        case "RestoreDate":
                        case "RestoreMostRecent":
                        case "RestoreToPointInTime":
                            // Most recent is saved as DBDateSafeMax, the sentinel that a new
                            // rule starts with and that load recognises as most recent. Point in
                            // time is stored in UTC.
                            if (m_RestoreMostRecent == true)
                            {
                                m_RuleEntity.RestoreDate = SPIBase.DBDateSafeMax;
                            }
                            else
                            {
                                m_RuleEntity.RestoreDate = m_RestoreDate.ToUniversalTime();
                            }
                            // Any change to the restore choice or date triggers a full rescan.
                            bolOverallRescan = true;
                            break;
                        case "RestorePermissions":
                            if (m_RestorePermissions == true)
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags | (int)Rule_Flags.ExportAsArchive;
                            }
                            else
                            {
                                m_RuleEntity.Flags = m_RuleEntity.Flags & ~(int)Rule_Flags.ExportAsArchive;
                            }
                            break;
                    }
                }
                // If the user declines, the entity is reloaded from the database to drop the
                // values copied in above. Nothing is saved, and m_ChangedHash is kept so the edits
                // stay pending. An overall rescan takes priority over the archive-only prompt.
                if (bolOverallRescan == true && (AsWizard == false))
                {
                    if (Globals.g_WPFThemes.DisplayConfirm("Your Rule changes will trigger a re-scan of all root paths. " + Environment.NewLine +
                        "Do you want to continue with your update? ") == false)
                    {
                        // Reload discards the entity changes made in memory. The UI fields keep
                        // the user's edits.
                        EntitiesContext.Entry(m_RuleEntity).Reload();
                        return;
                    }
                }
                else if (bolArchiveRescan == true && (AsWizard == false))
                {
                    if (Globals.g_WPFThemes.DisplayConfirm("Your Archive Rule change will trigger a re-scan of each archive root path. " + Environment.NewLine +
                        "Do you want to continue with your update? ") == false)
                    {
                        EntitiesContext.Entry(m_RuleEntity).Reload();
                        return;
                    }

                }
                // The audit fields are stamped only after the user has confirmed, so a declined
                // save leaves them alone.
                m_RuleEntity.AlterDate = DateTime.UtcNow;
                m_RuleEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                m_RuleEntity.AlterHubId = Globals.g_DBHubId;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Updating: " + m_RuleEntity.ToString(), true, true);
                }
                if (bolOverallRescan)
                {
                    // Archive path roots are left out of the overall rescan. The archive-only
                    // branch below selects ArchiveRoot roots that are not also ArchivePath roots.
                    var RootPathList = EntitiesContext.RootPaths.Where(rp => rp.RuleSetId == m_RuleEntity.RuleSetId && (rp.Flags & (int)RootPath_Flags.ArchivePath) == 0).ToList();
                    foreach (MFTDbHubLib.RootPath rp in RootPathList)
                    {
                        // RootPaths is queried with tracking, so the NeedsScan bits set here are
                        // written by the same SaveChanges as the rule.
                        rp.Flags |= (int)RootPath_Flags.NeedsScan;
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Updated: " + rp.ToString(), true, true);
                        }
                    }
                }
                else if (bolArchiveRescan)
                {
                    var RootPathList = EntitiesContext.RootPaths.Where(r => r.RuleSetId == m_RuleEntity.RuleSetId && (r.Flags & (int)RootPath_Flags.ArchiveRoot) != 0 && (r.Flags & (int)RootPath_Flags.ArchivePath) == 0).ToList();
                    foreach (MFTDbHubLib.RootPath rp in RootPathList)
                    {
                        rp.Flags |= (int)RootPath_Flags.NeedsScan;
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Updated: " + rp.ToString(), true, true);
                        }
                    }
                }

                // Each changed rule path saves into the same context, so its rows are written
                // together with the rule in one SaveChanges.
                foreach (RulePathObject UpdatedObject in m_AvailableRoots)
                {
                    if (UpdatedObject.HasChanges)
                    {
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Updating: " + UpdatedObject.ToString(), true, true);
                        }
                        UpdatedObject.ApplyUpdates(EntitiesContext);
                    }
                }
                if (m_UseVSS == true)
                {
                    // This warning appears when either Hidden or System is missing from the
                    // exclude mask, not only when both are missing.
                    if (((m_ExludeAttrs & (int)(RuleAttribute.RuleAttrs.Hidden)) == 0) || ((m_ExludeAttrs & (int)(RuleAttribute.RuleAttrs.System)) == 0))
                    {
                        Globals.g_WPFThemes.DisplayAlert("Consider excluding Hidden and System files on the Attributes tab to minimize processing overhead from Advanced Open File Support");
                    }
                }
                if (!AsWizard)
                {
                    // The rule set is read again here, so its flag change is tracked by this
                    // context and saved with the rule.
                    RuleSet RuleSetObj = EntitiesContext.RuleSets.Where(fn => fn.RuleSetId == m_RuleEntity.RuleSetId).FirstOrDefault();
                    // A rule set with an empty DesktopFolderId is a restore job, the same test
                    // that IsRestoreRule uses, and its ExportAsArchive flag is cleared on every
                    // save.
                    if (RuleSetObj.DesktopFolderId == Guid.Empty)
                    {
                        RuleSetObj.Flags &= ~(int)SPIStdEnumLib.MFTEnums.RuleSet_Flags.ExportAsArchive;
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Updating: " + RuleSetObj.ToString(), true, true);
                        }
                    }
                }
                // When a context is passed in, the caller owns the save. This object's change
                // tracking, the dictionary registration and the hub notification then wait for
                // that caller.
                if (PassedContext == null)
                {
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    // The wrapper is disposed and set to null here, so the finally block does not
                    // dispose it a second time.
                    MFTDBEntityWrapper.Dispose();
                    MFTDBEntityWrapper = null;
                    // Change tracking and errors are cleared before SetOriginalValues, which then
                    // reloads every field and its cached original from the saved entity.
                    m_ChangedHash.Clear();
                    ClearPropertyErrors();
                    SetOriginalValues();
                    // A rule created by the wizard joins the global dictionary only after its
                    // first successful save.
                    if (!Globals.g_RuleDictionary.ContainsKey(RuleId))
                    {
                        Globals.g_RuleDictionary.Add(RuleId, this);
                    }
                    if (m_ParentRuleSet != null)
                    {
                        // The parent reloads its rules so its list reflects the saved rule.
                        m_ParentRuleSet.LoadRules();
                    }
                    // RuleSetItem is loaded only on the non-wizard path, so a new rule sends no
                    // hub update from here.
                    if ((AsWizard == false) && (RuleSetItem != null))
                    {
                        MFTDBUpdate DBUpdateObj = new MFTDBUpdate()
                        {
                            ChangeId = System.Guid.NewGuid(),
                            ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet,
                            Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                            KeyGUID = RuleSetItem.RuleSetId
                        };
                        Globals.SendDbUpdateToHub(DBUpdateObj);   
                    }
                }
                // The tree refresh runs in both the owned and the passed context cases.
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.Rule);
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
            finally
            {
                if (MFTDBEntityWrapper != null)
                {
                    MFTDBEntityWrapper.Dispose();
                    MFTDBEntityWrapper = null;
                }
                // These two notifications run on every exit, including validation errors, a
                // declined rescan and an enabled job.
                OnPropertyChanged("TreeNodeText", true);
                OnPropertyChanged("HasChanges", true);
            	SPIBaseSource.cSPI.SPIExit(TraceID);
            }
        }

        /// <summary>
        /// Drops all edits by clearing the change and error tracking, reloading fields from the
        /// current entity with change events, and cancelling each changed rule path. Exceptions are
        /// reported and not rethrown.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                // The fields come back from m_RuleEntity, which ApplyUpdates reloads from the
                // database when a rescan is declined, so cancelling after that restores the stored
                // values.
                SetOriginalValues(false, true);
                foreach (RulePathObject InitialObject in m_AvailableRoots)
                {
                    if (InitialObject.HasChanges)
                    {
                        InitialObject.CancelUpdates();
                    }
                }
                // The attribute lists are cleared so that their next read builds new RuleAttribute
                // entries from the restored masks.
                m_FileAttributes.Clear();
                m_FolderAttributes.Clear();
                OnPropertyChanged("TreeNodeText", true);
                OnPropertyChanged("FolderAttributes", true);
                OnPropertyChanged("FileAttributes", true);
                OnPropertyChanged("MultiwayVisibility", true);
                OnPropertyChanged("DeltaOptsVisibility", true);
                OnPropertyChanged("HasChanges", true);
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        /// <summary>
        /// Creates a default rule; using default values
        /// This is useful when nested in another wizard/object creation
        /// </summary>
        /// <param name="WizardOptions">Wizard options</param>
        public void CreateDefaultRule(MFTObject.WizardOptionFlags WizardOptions = MFTObject.WizardOptionFlags.None)
        {
            int TraceID = 0;

            try
            {
                // This trace name is shared with CreateWithWizard.
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject.CreateWithWizard");
                // AsWizard is set before CreateNewRule, so a later ApplyUpdates adds the entity
                // instead of attaching it.
                AsWizard = true;
                CreateNewRule();
                // SetOriginalValues loads the defaults into the fields and caches them, so nothing
                // counts as changed until the caller edits something.
                SetOriginalValues();
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                // A failure is only reported. The method still returns normally, and the caller
                // gets no result to test.
                return;
            }
            finally
            {
                // A nested wizard keeps AsWizard on so that the outer wizard can save the rule
                // through ApplyUpdates with AsWizard set.
                if ((WizardOptions & MFTObject.WizardOptionFlags.IsNested) == 0)
                {
                    AsWizard = false;
                    SetUIProperties();
                }
                SPIBaseSource.cSPI.SPIExit(TraceID);
            }
        }

        /// <summary>
        /// Builds a new rule, shows the wizard dialog over the main window, and saves with
        /// ApplyUpdates when the dialog is accepted, unless the call is nested. It returns true on
        /// acceptance and false on cancel or on any exception.
        /// </summary>
        public override bool CreateWithWizard(MFTObject.WizardOptionFlags WizardOptions = MFTObject.WizardOptionFlags.None)
        {
            bool IsCreated = false;
            int TraceID = 0;

            IsCreated = false;
            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject.CreateWithWizard");
                AsWizard = true;
                // With AsWizard set, SetUIProperties builds only the wizard tabs: General, then
                // either the one-way and multi-way tabs or the restore tab, then File Mask.
                SetUIProperties();
                CreateNewRule();
                SetOriginalValues();
                // Roots load after CreateNewRule because the query reads the new entity's
                // RuleSetId and RuleId; a new rule has no rule paths yet.
                LoadAvailableRoots();
                BindingObject = this;
                WizardNavigation WizardNavigationObj = new WizardNavigation();
                WizardFormTitle = "Create Rule";
                WizardNavigationObj.NextOperation = WizardNavigation.Direction.Start;
                m_WizardWindow = new WizardWindow(ref WizardNavigationObj, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                // ShowDialog returns a nullable bool, and GetValueOrDefault turns a null result
                // into false, so only an accepted dialog counts as created.
                if (m_WizardWindow.ShowDialog().GetValueOrDefault())
                {
                    // A nested wizard leaves saving to its caller. The result is still true once
                    // the dialog is accepted.
                    if ((WizardOptions & MFTObject.WizardOptionFlags.IsNested) == 0)
                    {
                        ApplyUpdates();
                    }
                    IsCreated = true;
                } 
               
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                return false;
            }
            finally
            {
                if ((WizardOptions & MFTObject.WizardOptionFlags.IsNested) == 0)
                {
                    AsWizard = false;
                    SetUIProperties();
                }
                // The window reference is dropped on every exit, so ParentWindow falls back to the
                // main window once AsWizard is false.
                m_WizardWindow = null;
                SPIBaseSource.cSPI.SPIExit(TraceID);

            }
            return IsCreated;
        }

        /// <summary>
        /// Shows the wizard over the existing rule and returns whether the dialog was accepted. It
        /// does not call ApplyUpdates, so the caller decides whether to save, and it reuses the tab
        /// list already built.
        /// </summary>
        public bool EditWithWizard()
        {
            bool IsCreated = false;
            int TraceID = 0;

            IsCreated = false;
            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject.CreateWithWizard");
                AsWizard = true;
                // Roots are reloaded before the dialog opens so the rule-path tab shows current
                // roots.
                LoadAvailableRoots();
                BindingObject = this;
                WizardNavigation WizardNavigationObj = new WizardNavigation();
                WizardFormTitle = "Edit Rule";
                WizardNavigationObj.NextOperation = WizardNavigation.Direction.Start;
                m_WizardWindow = new WizardWindow(ref WizardNavigationObj, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                if (m_WizardWindow.ShowDialog().GetValueOrDefault())
                {
                    IsCreated = true;
                }

            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                return false;
            }
            finally
            {
                m_WizardWindow = null;
                SPIBaseSource.cSPI.SPIExit(TraceID);

            }
            return IsCreated;
        }

        /// <summary>
        /// Deletes the rule after two checks: the job must be disabled, and the user must confirm.
        /// The same save marks the rule set's non-archive roots for rescan. It returns true only
        /// when deletion was carried out or left to a caller-owned context.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool ItemWasDeleted = false;
            int TraceID = 0;
            MFTEntitiesWrapper MFTDBEntityWrapper = null;

            ItemWasDeleted = false;
            try
            {
                MFTDbHubLib.MftEntities EntitiesContext;
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject." + System.Reflection.MethodBase.GetCurrentMethod().Name);

                EntitiesContext = PassedContext;
                if (EntitiesContext == null)
                {
                    MFTDBEntityWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted);
                    EntitiesContext = MFTDBEntityWrapper.MFTEntities;
                }
                // The rule set is read untracked; only its IsEnabled flag is needed here.
                var RuleSetItem = EntityHelper.ExecuteLinqQuery<MFTDbHubLib.RuleSet>(() => EntitiesContext.RuleSets.AsNoTracking().Where(r => r.RuleSetId == m_RuleEntity.RuleSetId).FirstOrDefault(), "RuleSetItem");
                // If the rule set is not found, this line throws and the catch returns false.
                if (RuleSetItem.IsEnabled)
                {
                    Globals.g_WPFThemes.DisplayAlert("You must disable the Job, for this rule, before deleting the rule.");
                    return false;
                }

                // The confirm text uses the generated rule name, which holds the number, method,
                // subfolders and masks.
                if (Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete Rule {0}?", m_RuleName)) == false)
                {
                    return false;
                }
                // The rule is attached before it is removed, because it came from another context
                // or was created in memory.
                EntitiesContext.Rules.Attach(m_RuleEntity);
                EntitiesContext.Rules.Remove(m_RuleEntity);
                // The root paths are read tracked, so the NeedsScan set on them below is written
                // by the same SaveChanges as the delete.
                var RootPaths = EntityHelper.ExecuteLinqQuery<List<MFTDbHubLib.RootPath>>(() => EntitiesContext.RootPaths.Where(r => r.RuleSetId == m_RuleEntity.RuleSetId && (r.Flags & (int)RootPath_Flags.ArchivePath) == 0).ToList(), "RootList");
                foreach (MFTDbHubLib.RootPath RootItem in RootPaths)
                {
                    RootItem.Flags |= (int)RootPath_Flags.NeedsScan;
                }
                // With a caller's context, nothing is saved and no hub update is sent here, yet
                // the method still returns true.
                if (PassedContext == null)
                {
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    MFTDBUpdate DBUpdateObj = new MFTDBUpdate()
                    {
                        ChangeId = System.Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet,
                        Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = m_RuleEntity.RuleSetId
                    };
                    Globals.SendDbUpdateToHub(DBUpdateObj);   
                }
                ItemWasDeleted = true;
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                return false;
            }
            finally
            {
                if (MFTDBEntityWrapper != null)
                {
                    MFTDBEntityWrapper.Dispose();
                    MFTDBEntityWrapper = null;
                }
                SPIBaseSource.cSPI.SPIExit(TraceID);
            }
            return ItemWasDeleted;
        }

        /// <summary>
        /// The name is normally written by SetRuleName; a value set here lasts until the next
        /// change to the number, method, subfolders or masks.
        /// </summary>
        public override string ObjectName
        {
            get
            {
                return m_RuleName;
            }
            set
            {
                // Only spaces are trimmed, and a null value becomes empty. SetRuleName later
                // overwrites the name from the rule fields.
                string CleanName = (value ?? string.Empty).Trim(' ');
                if (CleanName != m_RuleName)
                {
                    m_RuleName = CleanName;
                    OnPropertyChanged("ObjectName");
                    OnPropertyChanged("TreeNodeText", true);
                }
            }
        }

        public override string ObjectTypeName
        {
            get { return "Rule"; }
        }

        /// <summary>
        /// Moves the wizard through UIPropertyControls by the requested direction and returns the
        /// tab to show, or null on cancel, finish or validation errors. WizPropertyIdx is the
        /// current position and -1 means not started. Next and Finish validate the current tab
        /// first.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem NextPropTabItem = null;
            int TraceID = 0;

            NextPropTabItem = null;
            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject.RunWizard");
                WizNav.HasErrors = false;
                bool DoingAutoScroll = false;

                // On the one-way and multi-way tabs, the master and synchronized methods skip
                // ahead by repeating the GoToNext step without validation. On the last tab, the
                // skip turns into Finish.
                do
                {
                    switch (WizNav.NextOperation)
                    {
                        case WizardNavigation.Direction.Start:
                            // Start always shows the first tab without validation.
                            WizPropertyIdx = 0;
                            break;
                        case WizardNavigation.Direction.GoToNext:
                            if (!DoingAutoScroll)
                            {
                                // ++ IMPORTANT: Please make sure that any new properties are added to
                                // ValidateByTab() method. as needed!
                                ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                            }
                            // This check runs after ValidateByTab has already indexed with
                            // WizPropertyIdx, so a -1 index throws from that call first.
                            if (WizPropertyIdx == -1)
                            {
                                throw (new ArgumentException("Must first Start wizard navigation", "NextOperation"));
                            }
                            else if (HasErrors)
                            {
                                Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error), m_WizardWindow);
                                WizNav.HasErrors = true;
                                return null;
                            }
                            else
                            {
                                WizPropertyIdx++;
                                if (WizPropertyIdx >= UIPropertyControls.Count)
                                {
                                    // The index is put back before throwing, so the wizard stays
                                    // on the last tab.
                                    WizPropertyIdx--;
                                    throw (new ArgumentException("Already at end of wizard navigation", "NextOperation"));
                                }
                            }
                            break;
                        case WizardNavigation.Direction.GoToPrevious:
                            {
                                if (WizPropertyIdx == -1)
                                {
                                    throw (new ArgumentException("Must first Start wizard navigation", "NextOperation"));
                                }
                                else if (WizPropertyIdx == 0)
                                {
                                    throw (new ArgumentException("Already at beginning of wizard navigation", "NextOperation"));

                                }
                                else
                                {
                                    WizPropertyIdx--;
                                }
                            }
                            break;
                        case WizardNavigation.Direction.Cancel:
                            // Cancel empties the tab list, so SetUIProperties must run again
                            // before the wizard can be restarted.
                            WizPropertyIdx = -1;
                            UIPropertyControls.Clear();
                            return null;
                        case WizardNavigation.Direction.Finish:
                            if (!DoingAutoScroll)
                            {
                                // ++ IMPORTANT: Please make sure that any new properties are added to
                                // ValidateByTab() method. as needed!
                                ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                            }
                            if (HasErrors)
                            {
                                Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error), m_WizardWindow);
                                WizNav.HasErrors = true;
                                RaisePropChngOnChangedPropertyErrors();
                                return null;
                            }
                            // The index goes back to -1, so Next or Previous now throws until the
                            // wizard is started again.
                            WizPropertyIdx = -1;
                            return null;
                        default:
                            throw (new ArgumentException("Invalid NextOperation passed."));
                    }

                    DoingAutoScroll = false;

                    // For example, with four tabs and the index at 3, HasNext is false and
                    // HasPrevious is true.
                    WizNav.HasNext = WizPropertyIdx < UIPropertyControls.Count - 1;
                    WizNav.HasPrevious = WizPropertyIdx != 0;

                    switch (UIPropertyControls[WizPropertyIdx].TabType)
                    {
                        case PropTabItem.UIPropertyTabs.RuleGeneral:
                            WizardHeader = "Rule Type";
                            WizardHelpTopicId = "1046";
                            break;
                        case PropTabItem.UIPropertyTabs.RuleFileMask:
                            WizardHeader = "Set Rule's File Masks";
                            WizardHelpTopicId = "1043";
                            break;
                        case PropTabItem.UIPropertyTabs.RuleOverrides:
                            // This tab sets no help topic, so the topic from the previous tab
                            // stays in place.
                            WizardHeader = "Set Root Path exclusions";
                            break;
                        case PropTabItem.UIPropertyTabs.RuleOneWayOptions:
                            WizardHeader = "One-way Copy Options";
                            WizardHelpTopicId = "1045";
                            if (m_RuleMethod == Rule_Methods.DifferingMasterMethod ||
                                m_RuleMethod == Rule_Methods.RecentMasterMethod ||
                                m_RuleMethod == Rule_Methods.SynchronizedMethod)
                            {
                                DoingAutoScroll = true;
                            }
                            break;
                        case PropTabItem.UIPropertyTabs.RuleMultiWayOptions:
                            WizardHeader = "Multi-way Copy Options";
                            WizardHelpTopicId = "1044";
                            if (m_RuleMethod == Rule_Methods.DifferingMasterMethod ||
                                m_RuleMethod == Rule_Methods.RecentMasterMethod ||
                                m_RuleMethod == Rule_Methods.SynchronizedMethod)
                            {
                                DoingAutoScroll = true;
                            }
                            break;
                        case PropTabItem.UIPropertyTabs.Security:
                            break;
                    }

                    // When skipping would pass the end, the step becomes Finish, and the next pass
                    // through the loop returns without a tab.
                    if (DoingAutoScroll && (WizPropertyIdx == UIPropertyControls.Count - 1))
                    {
                        WizNav.NextOperation = WizardNavigation.Direction.Finish;
                    }
                }
                while (DoingAutoScroll);

                // ++ IMPORTANT: Please make sure that any new properties are added to
                // ValidateByTab() method. as needed!
                NextPropTabItem = UIPropertyControls[WizPropertyIdx];
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceID);
            }
            return NextPropTabItem;
        }

        /// <summary>
        /// Copies every entity column and flag bit into its field, then caches each loaded value
        /// through CacheOriginalPropertyValue. It raises change events when RaiseChangeEvents is
        /// true. It then derives the date mode, the relative day and time parts, DeleteDestFile and
        /// the rule name, which all depend on the loaded fields.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int TraceID = 0;

            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject.SetOriginalValues");
                // ++ IMPORTANT: Please make sure that any new properties are added to
                // ValidateByTab() method. as needed!
                m_OriginalHash.Clear();
                m_RuleNumber = m_RuleEntity.RuleNumber;
                CacheOriginalPropertyValue("RuleNumber", RaiseChangeEvents);
                m_RuleMethod = (Rule_Methods)m_RuleEntity.Method;
                CacheOriginalPropertyValue("RuleMethod", RaiseChangeEvents);
                if (RaiseChangeEvents)
                {
                    OnPropertyChanged("MethodDescription", true);
                }
                m_DoSubs = m_RuleEntity.DoSubs;
                CacheOriginalPropertyValue("DoSubs", RaiseChangeEvents);
                m_SubDirs = m_RuleEntity.SubDir;
                CacheOriginalPropertyValue("SubDirs", RaiseChangeEvents);
                m_FileMasks = m_RuleEntity.FileMask;
                CacheOriginalPropertyValue("FileMasks", RaiseChangeEvents);
                // Single-bit options decode as a test against zero. For example, with
                // ForceAttrsOnlyIfCopied set in Flags, the field loads as true.
                m_ForceAttrOnlyIfCopied = ((m_RuleEntity.Flags & (int)Rule_Flags.ForceAttrsOnlyIfCopied) != 0 ? true : false);
                CacheOriginalPropertyValue("ForceAttrOnOnlyIfCopied", RaiseChangeEvents);
                m_UseFolderAttributes = ((m_RuleEntity.FolderIncludeAttr & (int)RuleAttribute.RuleAttrs.Directory) != 0);
                CacheOriginalPropertyValue("UseFolderAttributes", RaiseChangeEvents);
                // The test is inverted: a clear NoMoveAttempts bit means moving folders is
                // allowed.
                m_AllowMoveFolders = ((m_RuleEntity.Flags2 & (int)Rule2_Flags.NoMoveAttempts) == 0 ? true : false);
                CacheOriginalPropertyValue("AllowMoveFolders", RaiseChangeEvents);
                m_ClearSourceArchive = ((m_RuleEntity.Flags & (int)Rule_Flags.ClearSourceArchiveAttribute) != 0 ? true : false);
                CacheOriginalPropertyValue("ClearSourceArchive", RaiseChangeEvents);
                m_CopyIdxAttr = ((m_RuleEntity.Flags2 & (int)Rule2_Flags.CopyIndexStateAttr) != 0 ? true : false);
                CacheOriginalPropertyValue("CopyIdxAttr", RaiseChangeEvents);
                m_IncludeAttrs = m_RuleEntity.IncludeAttr;
                CacheOriginalPropertyValue("IncludeAttrs", RaiseChangeEvents);
                m_ExludeAttrs = m_RuleEntity.ExcludeAttr;
                CacheOriginalPropertyValue("ExcludeAttrs", RaiseChangeEvents);
                m_ForceOnAttrs = m_RuleEntity.ForceAttrOn;
                CacheOriginalPropertyValue("ForceOnAttrs", RaiseChangeEvents);
                m_ForceOffAttrs = m_RuleEntity.ForceAttrOff;
                CacheOriginalPropertyValue("ForceOffAttrs", RaiseChangeEvents);
                m_FolderExludeAttrs = m_RuleEntity.FolderExcludeAttr;
                CacheOriginalPropertyValue("FolderExcludeAttrs", RaiseChangeEvents);
                m_FolderIncludeAttrs = m_RuleEntity.FolderIncludeAttr;
                CacheOriginalPropertyValue("FolderIncludeAttrs", RaiseChangeEvents);
                m_FolderForceOffAttrs = m_RuleEntity.FolderForceAttrOff;
                CacheOriginalPropertyValue("FolderForceOffAttrs", RaiseChangeEvents);
                m_FolderForceOnAttrs = m_RuleEntity.FolderForceAttrOn;
                CacheOriginalPropertyValue("FolderForceOnAttrs", RaiseChangeEvents);
                m_FileMustExist = ((m_RuleEntity.Flags & (int)Rule_Flags.FileShouldExist) != 0 ? true : false);
                CacheOriginalPropertyValue("FileMustExist", RaiseChangeEvents);
                m_FolderMustExist = ((m_RuleEntity.Flags & (int)Rule_Flags.FolderShouldExist) != 0 ? true : false);
                CacheOriginalPropertyValue("FolderMustExist", RaiseChangeEvents);
                // This reverses the multiply by 1024 in ApplyUpdates. A stored 1048576 loads as
                // 1024, and any nonzero result turns DeleteDestFile on further down.
                m_DeleteFileSize = m_RuleEntity.DeleteFileSize / 1024;
                CacheOriginalPropertyValue("DeleteFileSize", RaiseChangeEvents);
                // This is also inverted: a clear SkipOldUnixStreams bit means streams are copied.
                m_CopyStreams = ((m_RuleEntity.Flags2 & (int)Rule2_Flags.SkipOldUnixStreams) == 0);
                CacheOriginalPropertyValue("CopyStreams", RaiseChangeEvents);
                // Each method switch is decoded from its own bit, so several can be true at once.
                // For example, a new rule with MethodMirror and MethodMWay in Flags2 loads both
                // UseMirrorMethod and UseMultiWayMethod as true.
                m_UseMirrorMethod = ((m_RuleEntity.Flags2 & (int)Rule2_Flags.MethodMirror) != 0) ? true : false;
                CacheOriginalPropertyValue("UseMirrorMethod", RaiseChangeEvents);

                m_UseDifferingMasterMethod = ((m_RuleEntity.Flags2 & (int)Rule2_Flags.MethodMaster) != 0) ? true : false;
                CacheOriginalPropertyValue("UseDifferingMasterMethod", RaiseChangeEvents);

                m_UseForcedMasterMethod = ((m_RuleEntity.Flags2 & (int)Rule2_Flags.MethodFMaster) != 0) ? true : false;
                CacheOriginalPropertyValue("UseForcedMasterMethod", RaiseChangeEvents);

                m_UseRecentMasterMethod = ((m_RuleEntity.Flags2 & (int)Rule2_Flags.MethodBMaster) != 0) ? true : false;
                CacheOriginalPropertyValue("UseRecentMasterMethod", RaiseChangeEvents);

                m_UseMultiWayMethod = ((m_RuleEntity.Flags2 & (int)Rule2_Flags.MethodMWay) != 0) ? true : false;
                CacheOriginalPropertyValue("UseMultiWayMethod", RaiseChangeEvents);

                m_UseExchangingMethod = ((m_RuleEntity.Flags2 & (int)Rule2_Flags.MethodXMirror) != 0) ? true : false;
                CacheOriginalPropertyValue("UseExchangingMethod", RaiseChangeEvents);

                m_SecurityRootPathId = m_RuleEntity.SecurityRootPathId;
                CacheOriginalPropertyValue("SecurityRootPathId", RaiseChangeEvents);
                m_PriorityAdjust = m_RuleEntity.PriorityAdjust;
                CacheOriginalPropertyValue("PriorityAdjust", RaiseChangeEvents);

                // Only DBDateSafeMax is kept as the sentinel value. Any other stored date is
                // converted from UTC to local time.
                if (m_RuleEntity.RestoreDate == SPIBase.DBDateSafeMax)
                {
                    m_RestoreDate = SPIBase.DBDateSafeMax;
                }
                else
                {
                    m_RestoreDate = m_RuleEntity.RestoreDate.ToLocalTime();
                }
                // This property always caches with change events, regardless of RaiseChangeEvents.
                CacheOriginalPropertyValue("RestoreDate", true);
                // For example, a stored DBDateSafeMax makes RestoreMostRecent true and
                // RestoreToPointInTime false. Any other date gives the reverse.
                m_RestoreMostRecent = (m_RestoreDate == SPIBase.DBDateSafeMax);
                m_RestoreToPointInTime = !m_RestoreMostRecent;
                CacheOriginalPropertyValue("RestoreMostRecent", RaiseChangeEvents);
                CacheOriginalPropertyValue("RestoreToPointInTime", RaiseChangeEvents);
                // RestorePermissions shares the ExportAsArchive bit with its save in ApplyUpdates.
                m_RestorePermissions = ((m_RuleEntity.Flags & (int)Rule_Flags.ExportAsArchive) != 0);
                CacheOriginalPropertyValue("RestorePermissions", RaiseChangeEvents);
                // All four size options are cleared before the decode below sets one of them.
                m_LogErrorOnFileDiffs = false;
                m_IgnoreFileSizeDiffs = false;
                m_CopyLargerFile = false;
                m_CopySmallerFile = false;
                // This decodes the two bits into exactly one of the four size options. Neither bit
                // means log error, Larger only means ignore, Smaller only means copy smaller, and
                // both bits mean copy larger. All four fields are reset first so that only one of
                // them is true.
                if ((m_RuleEntity.Flags & (int)Rule_Flags.CopySmallerFile) == 0)
                {
                    if ((m_RuleEntity.Flags & (int)Rule_Flags.CopyLargerFile) == 0)
                    {
                        m_LogErrorOnFileDiffs = true;
                    }
                    else
                    {
                        m_IgnoreFileSizeDiffs = true;
                    }
                }
                else if ((m_RuleEntity.Flags & (int)Rule_Flags.CopyLargerFile) == 0)
                {
                    // Unlike the other branches, this one sets the value through the property
                    // setter rather than the field. A change notification may fire here before
                    // CacheOriginalPropertyValue runs.
                    CopySmallerFile = true;
                }
                else
                {
                    m_CopyLargerFile = true;
                }
                CacheOriginalPropertyValue("LogErrorOnFileDiffs", RaiseChangeEvents);
                CacheOriginalPropertyValue("IgnoreFileSizeDiffs", RaiseChangeEvents);
                CacheOriginalPropertyValue("CopyLargerFile", RaiseChangeEvents);
                CacheOriginalPropertyValue("CopySmallerFile", RaiseChangeEvents);
                m_DeltasAutomatic = false;
                m_DeltasForceOff = false;
                m_DeltasForceOn = false;
                // DoDeltasAuto is tested before DoDeltas, so if both bits are set the value loads
                // as ForceOn. When neither bit is set it loads as Automatic.
                if ((m_RuleEntity.Flags & (int)Rule_Flags.DoDeltasAuto) != 0)
                {
                    m_DeltasForceOn = true;
                }
                else if ((m_RuleEntity.Flags & (int)Rule_Flags.DoDeltas) != 0)
                {
                    m_DeltasForceOff = true;
                }
                else
                {
                    m_DeltasAutomatic = true;
                }
                CacheOriginalPropertyValue("DeltasAutomatic", RaiseChangeEvents);
                CacheOriginalPropertyValue("DeltasForceOff", RaiseChangeEvents);
                CacheOriginalPropertyValue("DeltasForceOn", RaiseChangeEvents);
                m_CopyOpen = ((m_RuleEntity.Flags & (int)Rule_Flags.CopyOpenFiles) != 0 ? true : false);
                CacheOriginalPropertyValue("CopyOpen", RaiseChangeEvents);
                m_UseVSS = ((m_RuleEntity.Flags & (int)Rule_Flags.UseVSS) != 0 ? true : false);
                CacheOriginalPropertyValue("UseVSS", RaiseChangeEvents);
                m_ForceVSS = ((m_RuleEntity.Flags & (int)Rule_Flags.ForceUseVSS) != 0 ? true : false);
                CacheOriginalPropertyValue("ForceVSS", RaiseChangeEvents);
                m_ForceDestClosed = ((m_RuleEntity.Flags & (int)Rule_Flags.ForceOpenDestinationFile) != 0 ? true : false);
                CacheOriginalPropertyValue("ForceDestClosed", RaiseChangeEvents);
                // The stored value is a short, which widens to int without loss.
                m_RetryBusyCount = m_RuleEntity.RetryBusyCount;
                CacheOriginalPropertyValue("RetryBusyCount", RaiseChangeEvents);
                // For example, a stored 90 loads as 0:01:30, and the RetryBusyWait setter's
                // 30-second minimum is not applied on load.
                m_RetryBusyWait = SPIBase.DBDateZero.AddSeconds(m_RuleEntity.RetryBusyWait).TimeOfDay;
                CacheOriginalPropertyValue("RetryBusyWait", RaiseChangeEvents);
                m_CopyPermissions = ((m_RuleEntity.Flags & (int)Rule_Flags.CopyPermissions) != 0 ? true : false);
                CacheOriginalPropertyValue("CopyPermissions", RaiseChangeEvents);
                m_CopyAuditing = ((m_RuleEntity.Flags & (int)Rule_Flags.CopyAuditInfo) != 0 ? true : false);
                CacheOriginalPropertyValue("CopyAuditing", RaiseChangeEvents);
                m_CopyOwnership = ((m_RuleEntity.Flags & (int)Rule_Flags.CopyOwnership) != 0 ? true : false);
                CacheOriginalPropertyValue("CopyOwnership", RaiseChangeEvents);
                m_KeepOrigSecurity = ((m_RuleEntity.Flags & (int)Rule_Flags.KeepOriginalSecurity) != 0 ? true : false);
                CacheOriginalPropertyValue("KeepOrigSecurity", RaiseChangeEvents);
                m_CopyFolderSecurity = ((m_RuleEntity.Flags & (int)Rule_Flags.NoFolderSecurity) != 0 ? true : false);
                CacheOriginalPropertyValue("CopyFolderSecurity", RaiseChangeEvents);
                m_CopyFileSecurity = ((m_RuleEntity.Flags & (int)Rule_Flags.SkipFileSecurity) != 0 ? true : false);
                CacheOriginalPropertyValue("CopyFileSecurity", RaiseChangeEvents);
                m_CopyLatest = ((m_RuleEntity.Flags & (int)Rule_Flags.CopyLatest) != 0 ? true : false);
                CacheOriginalPropertyValue("CopyLatest", RaiseChangeEvents);
                m_ArchivingSecurity = ((m_RuleEntity.Flags & (int)Rule_Flags.ArchivingSecurity) != 0 ? true : false);
                CacheOriginalPropertyValue("ArchivingSecurity", RaiseChangeEvents);
                m_ArchiveRuleId = m_RuleEntity.ArchiveRuleId;
                CacheOriginalPropertyValue("ArchiveRuleId", RaiseChangeEvents);
                m_ArchiveAccessInherit = ((m_RuleEntity.Flags & (int)Rule_Flags.ArchivingInherit) != 0 ? true : false);
                CacheOriginalPropertyValue("ArchiveAccessInherit", RaiseChangeEvents);
                m_ArchiveAccessCopied = ((m_RuleEntity.Flags & (int)Rule_Flags.ArchivingCopied) != 0 ? true : false);
                CacheOriginalPropertyValue("ArchiveAccessCopied", RaiseChangeEvents);
                m_DateHigh = m_RuleEntity.DateHigh;
                CacheOriginalPropertyValue("DateHigh", RaiseChangeEvents);
                m_DateLow = m_RuleEntity.DateLow;
                CacheOriginalPropertyValue("DateLow", RaiseChangeEvents);
                m_RelativeMinutesHigh = m_RuleEntity.RelativeMinutesHigh;
                CacheOriginalPropertyValue("RelativeMinutesHigh", RaiseChangeEvents);
                m_RelativeMinutesLow = m_RuleEntity.RelativeMinutesLow;
                CacheOriginalPropertyValue("RelativeMinutesLow", RaiseChangeEvents);
                // Relative minutes take priority over fixed dates when deciding which date mode is
                // active. Exactly one of the three modes is set here, but the flags are never
                // cleared first, so a mode left set by an earlier load can stay true.
                if (m_RelativeMinutesHigh > 0 || m_RelativeMinutesLow > 0)
                {
                    m_DateRelative = true;
                }
                else if (m_DateHigh != SPIBase.DBDateZero || m_DateLow != SPIBase.DBDateZero)
                {
                    m_FilterByDate = true;
                }
                else
                {
                    m_NoDateFilters = true;
                }
                // The day and time parts are derived after both minute fields are loaded, because
                // the split reads both of them.
                SplitRelativeFilterMinutes();
                // These notifications are raised whether or not RaiseChangeEvents is set, so
                // controls bound to the method and date mode always refresh.
                OnPropertyChanged("RuleMethod", true);
                OnPropertyChanged("DateHigh", true);
                OnPropertyChanged("DateRelative", true);
                OnPropertyChanged("FilterByDate", true);
                OnPropertyChanged("NoDateFilters", true);
                // DeleteDestFile is derived and not cached, so it never counts as a change by
                // itself.
                m_DeleteDestFile = !(m_DeleteFileSize == 0);
                // The name is built last because it reads the number, method, subfolders and masks
                // loaded above.
                SetRuleName();
                OnPropertyChanged("RuleMethodString", true);
                OnPropertyChanged("ObjectName", true);
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceID);
            }
        }

        /// <summary>
        /// Rebuilds the tab list from the job type and the wizard state. For example, a normal job
        /// outside the wizard with archive paths gets eleven tabs in this order: General, One-way,
        /// Multi-way, File Mask, File Attributes, Folder Attributes, Options, Dates, Copy Security,
        /// Open Files and Archive Rule. A restore job gets eight.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                UIPropertyControls.Clear();
                PropTabItem GeneralTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleGeneral);
                // The General tab is always first and is the selected one.
                GeneralTab.IsSelected = true;
                GeneralTab.MFTObject = this;
                UIPropertyControls.Add(GeneralTab);
                if (!IsRestoreRule)
                {
                    PropTabItem OneWayOptTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleOneWayOptions);
                    OneWayOptTab.MFTObject = this;
                    UIPropertyControls.Add(OneWayOptTab);
                    PropTabItem MultiWayOptTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleMultiWayOptions);
                    MultiWayOptTab.MFTObject = this;
                    UIPropertyControls.Add(MultiWayOptTab);
                }
                if (IsRestoreRule)
                {
                    PropTabItem RestoreTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleRestoreOptions);
                    RestoreTab.MFTObject = this;
                    UIPropertyControls.Add(RestoreTab);
                }

                PropTabItem FileMaskTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleFileMask);
                FileMaskTab.MFTObject = this;
                UIPropertyControls.Add(FileMaskTab);

                // Tabs from here on are added only outside the wizard, so the wizard covers just
                // the rule type, direction options and masks.
                if (!AsWizard)
                {
                    PropTabItem FileAttrsTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleFileAttributes);
                    FileAttrsTab.MFTObject = this;
                    UIPropertyControls.Add(FileAttrsTab);

                    PropTabItem FolderAttrsTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleFolderAttributes);
                    FolderAttrsTab.MFTObject = this;
                    UIPropertyControls.Add(FolderAttrsTab);

                    PropTabItem OptionsTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleOptions);
                    OptionsTab.MFTObject = this;
                    UIPropertyControls.Add(OptionsTab);

                    PropTabItem DateOptsTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleDates);
                    DateOptsTab.MFTObject = this;
                    UIPropertyControls.Add(DateOptsTab);

                    if (!IsRestoreRule)
                    {
                        PropTabItem CopySecurityTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleCopySecurity);
                        CopySecurityTab.MFTObject = this;
                        UIPropertyControls.Add(CopySecurityTab);
                    }

                    PropTabItem OpenFilesTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleOpenFiles);
                    OpenFilesTab.MFTObject = this;
                    UIPropertyControls.Add(OpenFilesTab);

                    // The archive tab appears only for rule sets that are not restore jobs.
                    if (m_HasArchivePaths && m_ParentRuleSet.DesktopFolderId != Guid.Empty)
                    {
                        PropTabItem ArchiveRuleTab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleArchiveRule);
                        ArchiveRuleTab.MFTObject = this;
                        UIPropertyControls.Add(ArchiveRuleTab);
                    }
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
        }

        /// <summary>
        /// Checks and normalizes m_SubDirs, recording any error under "SubDirs". An error clears no
        /// text and leaves the typed text in place. Exceptions are reported and not rethrown.
        /// </summary>
        private void ValidateSubDirs()
        {
            int TraceID = 0;

            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject.ValidateSubDirs");
                // Any previous error is cleared first, so only the current text's problems remain.
                UpdatePropertyError("SubDirs", "");
                // A list may not start with an exclusion. On success the trimmed text is replaced
                // by the normalized mask from RuleMasks.
                if (m_SubDirs.StartsWith("-"))
                {
                    UpdatePropertyError("SubDirs", "You cannot start a subdirectory mask list with an exclusion (-) character.");
                }
                else
                {
                    RuleMasks LocalMaskData = new RuleMasks();
                    LocalMaskData.Initialize(m_SubDirs, "", false, false, false, false);
                    if ((LocalMaskData.BadDirMasks ?? string.Empty).Length > 0)
                    {
                        UpdatePropertyError("SubDirs", "Subdirectory syntax is invalid for the following: " + LocalMaskData.BadDirMasks);
                    }
                    else
                    {
                        // The accepted text is replaced by the normalized form from RuleMasks,
                        // which is what ApplyUpdates saves.
                        m_SubDirs = LocalMaskData.AllDirMasks;
                    }
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
            finally
            {
                // The name is refreshed in finally, so it shows the current text even when
                // validation failed.
                SetRuleName();
                SPIBaseSource.cSPI.SPIExit(TraceID);
            }
        }

        /// <summary>
        /// Works like ValidateSubDirs but for file masks, with one more error when the normalized
        /// mask is empty and a one-time warning about separators.
        /// </summary>
        private void ValidateFileMasks()
        {
            int TraceID = 0;

            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject." + System.Reflection.MethodBase.GetCurrentMethod().Name);
                UpdatePropertyError("FileMasks", "");
                if (m_FileMasks.StartsWith("-"))
                {
                    UpdatePropertyError("FileMasks", "You cannot start your file mask list with an exclusion (-) character.");
                }
                else
                {
                    RuleMasks LocalMaskData = new RuleMasks();
                    // FileMasks returns m_FileMasks, so this checks the trimmed text that the
                    // setter just stored.
                    LocalMaskData.Initialize("", FileMasks, false, false, false, false);
                    if ((LocalMaskData.BadFileMasks ?? string.Empty).Length > 0)
                    {
                        UpdatePropertyError("FileMasks", "Invalid file masks specified: " + LocalMaskData.BadFileMasks);
                    }
                    else
                    {
                        // The normalized mask may come back empty, and an empty mask is an error.
                        m_FileMasks = LocalMaskData.AllFileMasks;
                        if ((m_FileMasks ?? string.Empty).Length == 0)
                        {
                            UpdatePropertyError("FileMasks", "You must specify a file mask.  If unsure, specify \"*.*\" to select all files.");
                        }
                    }
                }
                // The separator warning is shown at most once for each object. It runs even when
                // the masks have errors.
                if (!ValidateFileMasks_WarnedOfSyntax)
                {
                    // The test runs on the normalized text when validation succeeded, otherwise on
                    // the typed text.
                    if ((m_FileMasks.IndexOf(";") >= 0 || m_FileMasks.IndexOf(",") >= 0)) 
                    {
                        Globals.g_WPFThemes.DisplayAlert("Caution: If you specify multiple file masks, they should be separated with vertical bar characters (|). Commas (,) and semi-colons (;) will be treated as part of a file name. ");
                        ValidateFileMasks_WarnedOfSyntax = true;
                    }
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
            finally
            {
                SetRuleName();
                SPIBaseSource.cSPI.SPIExit(TraceID);
            }
        }

        /// <summary>
        /// Keeps the security options consistent with the three copy choices. It writes through the
        /// setters, so each cleared option is tracked and saved.
        /// </summary>
        private void ValidatePermissionCopy()
        {
            try
            {
                // When all three security parts are copied there is nothing left to preserve. When
                // none are copied, the file and folder security options are cleared.
                if (CopyAuditing && CopyPermissions && CopyOwnership)
                {
                    KeepOrigSecurity = false;
                }
                else if (!CopyAuditing && !CopyPermissions && !CopyOwnership)
                {
                    CopyFileSecurity = false;
                    CopyFolderSecurity = false;
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        /// <summary>
        /// Runs the checks that belong to a tab before the wizard leaves it, or all save-time
        /// checks when None is passed. Tabs without a case run no checks.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                // ++ IMPORTANT: Please make sure that any new properties are added to
                // ValidateByTab() method. as needed!
                switch (TabType)
                {
                    // Only the relative-minutes order is checked, both for a full save with None
                    // and for the Dates tab. Properties that need checking at save time must be
                    // added here.
                    case PropTabItem.UIPropertyTabs.None:
                        ValidateProperty("RelativeMinutesHigh");
                        break;
                    case PropTabItem.UIPropertyTabs.RuleDates:
                        ValidateProperty("RelativeMinutesHigh");
                        break;
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        /// <summary>
        /// Builds the rule name from the number, the method name, the subfolders and the masks. For
        /// example, rule 3 with the mask "*.*" and the folder "\" gives "Rule #3, &lt;method
        /// name&gt;, \, *.*". It raises ObjectName even if building the name fails.
        /// </summary>
        private void SetRuleName()
        {
            try
            {
                // The archive-path flag is passed here, so the method text can differ from
                // TreeNodeText, which always passes false.
                RuleType RuleMethodObj = new RuleType(m_RuleMethod, m_HasArchivePaths);
                m_RuleName = string.Format("Rule #{0}, {1}, {2}, {3}", m_RuleNumber, RuleMethodObj.RuleName, m_SubDirs, m_FileMasks);
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
            finally
            {
                OnPropertyChanged("ObjectName", true);
            }
        }

        /// <summary>
        /// Load the available root paths that might be used in this rule
        /// </summary>
        private void LoadAvailableRoots()
        {
            // Rebuilds the available roots, the one-way source, the multi-way source list and the
            // archive and multi-way path flags from the database or from WizardRootPaths. Each
            // root gets a RulePathObject built from its rule path row. Errors are reported and
            // leave the lists partly filled.
            int TraceID = 0;
            List<RootPathObject> RootPathsToUse = new List<RootPathObject>();

            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject." + System.Reflection.MethodBase.GetCurrentMethod().Name);
                using (MFTEntitiesWrapper MFTDBEntityWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MFTDBEntityWrapper.MFTEntities;
                    // The archive flag and both lists are reset first so that results from a
                    // previous load do not carry over.
                    m_HasArchivePaths = false;
                    m_AvailableRoots.Clear();
                    m_PossibleMultiWaySources.Clear();
                    // Initialize the multi-way source (not part of original db)...
                    // This allows us to use only destinations as the multiway source, without impacting the db..
                    if (m_EmptyRootForMultiWaySource == null)
                    {
                        // This placeholder is a root with no database row. It lets a
                        // destination-only setup offer "no security source" as a choice without
                        // changing the database.
                        m_EmptyRootForMultiWaySource = new RootPathObject(new RootPath(), Guid.Empty);
                        m_EmptyRootForMultiWaySource.Path = "[No default source for security]";
                    }
                    // The placeholder is always the first entry in the multi-way source list.
                    m_PossibleMultiWaySources.Add(m_EmptyRootForMultiWaySource);
                    // Roots passed in by the wizard replace the query, because a new job's roots
                    // may not be saved yet.
                    if (WizardRootPaths != null && WizardRootPaths.Count > 0)
                    {
                        RootPathsToUse = WizardRootPaths.ToList();
                    }
                    else
                    {
                        // The rule set's archive path roots are left out of the query, so they get
                        // no rule-path wrapper.
                        var RulePaths = EntitiesContext.RootPaths.AsNoTracking().Where(rp => rp.RuleSetId == m_RuleEntity.RuleSetId && (rp.Flags & (int)RootPath_Flags.ArchivePath) == 0).ToList();
                        foreach (MFTDbHubLib.RootPath rp in RulePaths)
                        {
                            RootPathObject RootPathObj = null;
                            // Root objects are shared through the global dictionary, so each root
                            // id gets a single RootPathObject.
                            if (!Globals.g_RootPathDictionary.TryGetValue(rp.RootPathId, out RootPathObj))
                            {
                                // m_ParentRuleSet must be set here, because a new root object
                                // reads its RuleSetId.
                                RootPathObj = new RootPathObject(rp, m_ParentRuleSet.RuleSetId, m_ParentRuleSet);
                                Globals.g_RootPathDictionary.Add(rp.RootPathId, RootPathObj);
                            }
                            RootPathsToUse.Add(RootPathObj);
                        }
                    }
                    foreach (RootPathObject RootInfo in RootPathsToUse)
                    {
                        // Get the corresponding record from RulePath
                        var RulePath = EntitiesContext.RulePaths.AsNoTracking().Where(rp => rp.RootPathId == RootInfo.RootPathId && rp.RuleId == m_RuleEntity.RuleId).FirstOrDefault();
                        string TreeNodeText = RootInfo.TreeNodeText;
                        var RuleRootWrapper = new RulePathObject(RulePath, RootInfo.RootPathId, TreeNodeText, this);
                        // A root that is only a source is held apart as the one-way source. It is
                        // therefore left out of AvailableRoots, HasChanges and the rule-path
                        // saves.
                        if (RootInfo.IsSource == true && RootInfo.IsDestination == false)
                        {
                            m_OneWaySourceRoot = RuleRootWrapper;
                        }
                        else
                        {
                            m_AvailableRoots.Add(RuleRootWrapper);
                        }
                        // Initialize the multi-way sources...
                        if (m_RuleMethod == Rule_Methods.MirrorMethod)
                        {
                            if (RootInfo.IsSource == true)
                            {
                                m_PossibleMultiWaySources.Add(RootInfo);
                                // This is overwritten for each source root, so it reflects only
                                // the last source that was seen.
                                m_HasMultiwayPaths = RootInfo.IsDestination;
                            }
                        }
                        // Once set, the archive flag stays true for the rest of the loop.
                        if (m_HasArchivePaths == false)
                        {
                            m_HasArchivePaths = RootInfo.IsArchivePath;
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceID);
            }
        }

        /// <summary>
        /// Sets the six method switches to match NewRuleMethod and records a "RuleMethod" error
        /// when another rule in the job uses a method outside Recent Master, Differing Master and
        /// Mirror. Master and restore methods return before that check. Exceptions are rethrown,
        /// which makes the RuleMethod setter keep the old method.
        /// </summary>
        private void ValidateRuleMethod(Rule_Methods NewRuleMethod)
        {

            try
            {
                // All six method switches are cleared first, then set again for the new method.
                // Each setter raises its own change, so ApplyUpdates then rebuilds the Flags2
                // method mask.
                UpdatePropertyError("RuleMethod", "");
                UseDifferingMasterMethod = false;
                UseExchangingMethod = false;
                UseForcedMasterMethod = false;
                UseMirrorMethod = false;
                UseMultiWayMethod = false;
                UseRecentMasterMethod = false;
                switch (NewRuleMethod)
                {
                    case Rule_Methods.DifferingMasterMethod:
                    case Rule_Methods.RecentMasterMethod:
                        // Both master methods return with all six switches off, so ApplyUpdates
                        // saves them with no method bits in Flags2.
                        return;
                    case Rule_Methods.RestoreFastestMethod:
                        UseMirrorMethod = true;
                        return;
                    case Rule_Methods.RestoreSortedMethod:
                        UseDifferingMasterMethod = true;
                        return;
                    case Rule_Methods.RestoreConsolidatedMethod:
                        return;
                    case Rule_Methods.MirrorMethod:
                        // Check integrity
                        UseMirrorMethod = true;
                        UseMultiWayMethod = true;
                        // Mirror and any method without a case, such as Synchronized, continue to
                        // the conflict check below.
                        break;
                    default:
                        break;
                }
                // We should do our best to prevent the same rule method from
                // being chosen (except for mirror, differing master and recent master), since we might end
                // up with processing overhead and/or odd-ball results. 
                using (MFTEntitiesWrapper MFTDBEntityWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MFTDBEntityWrapper.MFTEntities;
                    // The conflict check runs against every other rule in the same rule set.
                    // Methods other than RecentMaster, DifferingMaster and Mirror are flagged.
                    // Only the first conflict is reported, and the error stays until the next
                    // method change clears it.
                    var RuleSet = EntityHelper.ExecuteLinqQuery<List<MFTDbHubLib.Rule>>(() => EntitiesContext.Rules.AsNoTracking().Where(r => r.RuleSetId == m_RuleEntity.RuleSetId).ToList(), "RuleList");
                    foreach (MFTDbHubLib.Rule rule in RuleSet)
                    {
                        // The rule being edited is skipped by id, so its own saved method never
                        // counts as a conflict.
                        if (rule.RuleId != m_RuleEntity.RuleId)
                        {
                            if (!((rule.Method == (int)Rule_Methods.RecentMasterMethod) || (rule.Method == (int)Rule_Methods.DifferingMasterMethod) || (rule.Method == (int)Rule_Methods.MirrorMethod)))
                            {
                                UpdatePropertyError("RuleMethod", string.Format("The chosen rule method conflicts with rule number {0} in the job." + Environment.NewLine + 
                                    "You should chose a different method or modify the existing rule." , rule.RuleNumber));
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
        }

        /// <summary>
        /// Shows or collapses each tab according to the current method. For example, for Differing
        /// Master or Recent Master, Files and Dates stay visible while the direction, restore,
        /// archive and security tabs are collapsed. Mirror, the restore methods and any other
        /// method show every tab.
        /// </summary>
        private void SetTabVisibility()
        {
            try
            {
                // The wizard runs through a fixed tab list, so visibility is not changed there.
                if (AsWizard)
                {
                    return;
                }
                // Only tabs already in UIPropertyControls are changed, so SetUIProperties must
                // have built the list first.
                foreach (PropTabItem tmpObj in UIPropertyControls)
                {
                    switch (m_RuleMethod)
                    {
                        case Rule_Methods.DifferingMasterMethod:
                            switch (tmpObj.TabType)
                            {
                                case PropTabItem.UIPropertyTabs.RuleOneWayOptions:
                                case PropTabItem.UIPropertyTabs.RuleMultiWayOptions:
                                case PropTabItem.UIPropertyTabs.RuleRestoreOptions:
                                case PropTabItem.UIPropertyTabs.RuleArchiveRule:
                                case PropTabItem.UIPropertyTabs.Security:
                                case PropTabItem.UIPropertyTabs.RuleCopySecurity:
                                    tmpObj.TabVisibiltiy = Visibility.Collapsed;
                                    break;
                                default:
                                    tmpObj.TabVisibiltiy = Visibility.Visible;
                                    break;
                            }
                            break;
                        case Rule_Methods.RecentMasterMethod:
                            switch (tmpObj.TabType)
                            {
                                case PropTabItem.UIPropertyTabs.RuleOneWayOptions:
                                case PropTabItem.UIPropertyTabs.RuleMultiWayOptions:
                                case PropTabItem.UIPropertyTabs.RuleRestoreOptions:
                                case PropTabItem.UIPropertyTabs.RuleArchiveRule:
                                case PropTabItem.UIPropertyTabs.Security:
                                case PropTabItem.UIPropertyTabs.RuleCopySecurity:
                                    tmpObj.TabVisibiltiy = Visibility.Collapsed;
                                    break;
                                default:
                                    tmpObj.TabVisibiltiy = Visibility.Visible;
                                    break;
                            }
                            break;
                        case Rule_Methods.SynchronizedMethod:
                            switch (tmpObj.TabType)
                            {
                                case PropTabItem.UIPropertyTabs.RuleOpenFiles:
                                case PropTabItem.UIPropertyTabs.RuleArchiveRule:
                                case PropTabItem.UIPropertyTabs.RuleMultiWayOptions:
                                case PropTabItem.UIPropertyTabs.RuleOneWayOptions:
                                    tmpObj.TabVisibiltiy = Visibility.Collapsed;
                                    break;
                                default:
                                    tmpObj.TabVisibiltiy = Visibility.Visible;
                                    break;
                            }
                            break;
                        default:
                            tmpObj.TabVisibiltiy = Visibility.Visible;
                            break;
                    }
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
        }

        /// <summary>
        /// Gathers the rule's roots and their browsable servers, opens a folder browser over the
        /// main window, and stores the chosen subfolder through the SubDirs setter so it is
        /// validated. The wizard path uses WizardRootPaths and keeps only UNC servers. If no server
        /// qualifies, the user gets an alert and nothing changes.
        /// </summary>
        public void BrowseForSubdirs()
        {
            int TraceID = 0;

            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject.BrowseForSubdirsNew");
                List<RootPathObject> RootPathsToUse = new List<RootPathObject>();
                Dictionary<int, MFTDbHubLib.Server> ServerDictionary = new Dictionary<int, MFTDbHubLib.Server>();
                List<RulePathObject> LocalRootCheckList = new List<RulePathObject>();
                if (m_OneWaySourceRoot != null)
                {
                    LocalRootCheckList.Add(m_OneWaySourceRoot);
                }
                LocalRootCheckList.AddRange(m_AvailableRoots);
                string Subdir;
                // The database route is used outside the wizard, or whenever no wizard roots were
                // given.
                if (WizardRootPaths == null || !AsWizard)
                {
                    foreach (RulePathObject RulePath in LocalRootCheckList)
                    {
                        // Only wrappers whose RulePath is null are looked up here.
                        if (RulePath.RulePath == null)
                        {
                            using (MFTEntitiesWrapper MFTDBEntityWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                            {
                                MftEntities EntitiesContext = MFTDBEntityWrapper.MFTEntities;
                                RootPath RootToUse = EntityHelper.ExecuteLinqQuery<RootPath>(() => EntitiesContext.RootPaths.AsNoTracking().Where(r => r.RootPathId == RulePath.RootPathId).FirstOrDefault(), "RootToUse");
                                if (RootToUse != null)
                                {
                                    RootPathsToUse.Add(new RootPathObject(RootToUse, m_ParentRuleSet.RuleSetId, m_ParentRuleSet));
                                    if (!ServerDictionary.ContainsKey(RootToUse.Volume.Server.ServerId))
                                    {
                                        // A local root on the hub system, with HubId 0 and not on
                                        // a UNC server, is skipped. Its server is never added, so
                                        // if only such roots exist the browse ends with no
                                        // browsable roots.
                                        if (RootToUse.Volume.Server.HubId == 0 && (RootToUse.Volume.Server.Flags & (int)SPIStdEnumLib.MFTEnums.Server_Flags.IsUnc) == 0)
                                        {
                                            // The root itself was already added to RootPathsToUse
                                            // above, so only its server is skipped.
                                            continue;       // skip local tree on hub system, only check for agent roots.
                                        }
                                        ServerDictionary.Add(RootToUse.Volume.Server.ServerId, RootToUse.Volume.Server);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (WizardRootPaths != null && WizardRootPaths.Count > 0)
                    {
                        using (MFTEntitiesWrapper MFTDBEntityWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                        {
                            MftEntities EntitiesContext = MFTDBEntityWrapper.MFTEntities;
                            foreach (RootPathObject RootToUse in WizardRootPaths)
                            {
                                RootPathsToUse.Add(RootToUse);
                                // The root's AgentId is matched against ServerId to find its
                                // server.
                                Server ServerToUse = EntityHelper.ExecuteLinqQuery<Server>(() => EntitiesContext.Servers.AsNoTracking().Where(r => r.ServerId == RootToUse.AgentId).FirstOrDefault(), "RootServer");
                                if (ServerToUse != null)
                                {
                                    if (!ServerDictionary.ContainsKey(ServerToUse.ServerId))
                                    {
                                        // In the wizard path, only UNC servers are added to the
                                        // browse list.
                                        if ((ServerToUse.Flags & (int)SPIStdEnumLib.MFTEnums.Server_Flags.IsUnc) != 0)
                                        {
                                            ServerDictionary.Add(ServerToUse.ServerId, ServerToUse);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (ServerDictionary.Count == 0)
                {
                    Globals.g_WPFThemes.DisplayAlert("There are no browsable roots for this rule. ");
                    return;
                }
                // The current subfolder is passed by reference, so the browser can start from it
                // and hand back the new choice.
                Subdir = m_SubDirs;
                var SubFolderWindow = new BrowseWindow();
                SubFolderWindow.Owner = Application.Current.MainWindow;
                // A false result means the user cancelled, so SubDirs is left as it is.
                if (!SubFolderWindow.GetSubFolders(ref Subdir, RootPathsToUse, ServerDictionary, null, DoSubs))
                {
                    return;
                }
                // The chosen folder goes through ProperSubDir and then the SubDirs setter, so it
                // is trimmed, validated and normalized like typed text.
                SubDirs = MFTCommon.ProperSubDir(Subdir);
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceID);
            }
        }

        /// <summary>
        /// Applies the side effects of a date-mode change, or the order rule for relative minutes.
        /// Names with no case here, such as DateHigh or SelectedSourceRoot, have no effect.
        /// Exceptions are reported and not rethrown.
        /// </summary>
        protected void ValidateProperty(string PropName)
        {
            try
            {
                switch (PropName)
                {
                    case "NoDateFilters":
                        // Each date mode clears the values that belong to the other modes, so only
                        // one kind of filter reaches the entity.
                        if (m_NoDateFilters)
                        {
                            // The values are cleared through their setters so the cleared values
                            // are saved. Those setters do not validate relative minutes, so no
                            // further swap runs here.
                            DateHigh = SPIBase.DBDateZero;
                            DateLow = SPIBase.DBDateZero;
                            RelativeMinutesHigh = 0;
                            RelativeMinutesLow = 0;
                        }
                        break;
                    case "FilterByDate":
                        if (m_FilterByDate)
                        {
                            RelativeMinutesLow = 0;
                            RelativeMinutesHigh = 0;
                        }
                        else
                        {
                            DateHigh = SPIBase.DBDateZero;
                            DateLow = SPIBase.DBDateZero;
                        }
                        break;
                    case "DateRelative":
                        if (m_DateRelative)
                        {
                            DateHigh = SPIBase.DBDateZero;
                            DateLow = SPIBase.DBDateZero;
                        }
                        else
                        {
                            RelativeMinutesHigh = 0;
                            RelativeMinutesLow = 0;
                        }
                        break;
                    case "RelativeMinutesHigh":
                    case "RelativeMinutesLow":
                        // This keeps Low at or below High by swapping them. The day and time
                        // fields shown in the UI are then split again.
                        if (m_DateRelative && RelativeMinutesLow > RelativeMinutesHigh)
                        {
                            int SwapRelTime = RelativeMinutesHigh;
                            RelativeMinutesHigh = RelativeMinutesLow;
                            RelativeMinutesLow = SwapRelTime;
                            SplitRelativeFilterMinutes();
                        }
                        break;
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        /// <summary>
        /// Turns the From parts into RelativeMinutesLow and the To parts into RelativeMinutesHigh
        /// through their setters, so both are tracked for saving. The order between them is checked
        /// later by ValidateByTab.
        /// </summary>
        private void SetRelativeFilterMinutes()
        {
            try
            {

                // Days are counted as 1440 minutes each. For example, 2 days plus 3:30 gives 2880
                // + 210 = 3090. The checked multiply throws above about 1491308 days, and the
                // catch logs it and leaves the old values.
                RelativeMinutesLow = Convert.ToInt32(m_RelativeFromTime.TotalMinutes + checked(m_RelativeFromDays * 24 * 60));
                RelativeMinutesHigh = Convert.ToInt32(m_RelativeToTime.TotalMinutes + checked(m_RelativeToDays * 24 * 60));
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        /// <summary>
        /// Splits the stored minutes back into day and time parts for the UI, writing the fields
        /// directly so that none of the part setters, and no SetRelativeFilterMinutes call, runs in
        /// return.
        /// </summary>
        private void SplitRelativeFilterMinutes()
        {
            if (m_RelativeMinutesHigh <= 0)
            {
                m_RelativeToTime = new TimeSpan(0);
                m_RelativeToDays = 0;
            }
            else
            {
                // For example, 3090 minutes splits into Days = 2 and a time of 3090 - 2880 = 210
                // minutes, which is 3:30. A value of 0 or less clears both parts.
                TimeSpan MinTime = new TimeSpan(0, m_RelativeMinutesHigh, 0);
                m_RelativeToDays = MinTime.Days;
                m_RelativeToTime = new TimeSpan(0, m_RelativeMinutesHigh - (m_RelativeToDays * 24 * 60), 0);
            }
            if (m_RelativeMinutesLow <= 0)
            {
                m_RelativeFromTime = new TimeSpan(0);
                m_RelativeFromDays = 0;
            }
            else
            {
                TimeSpan MinTime = new TimeSpan(0, m_RelativeMinutesLow, 0);
                m_RelativeFromDays = MinTime.Days;
                m_RelativeFromTime = new TimeSpan(0, m_RelativeMinutesLow - (m_RelativeFromDays * 24 * 60), 0);
            }
            OnPropertyChanged("RelativeFromDays", true);
            OnPropertyChanged("RelativeFromTime", true);
            OnPropertyChanged("RelativeToDays", true);
            OnPropertyChanged("RelativeToTime", true);
        }

        /// <summary>
        /// Opens the options dialog with only the archive rule tab shown, then reloads the archive
        /// rule list and refreshes ArchiveRuleId so the selection is bound again to the new list.
        /// </summary>
        public void UpdateArchiveRules()
        {
            int TraceID = 0;

            try
            {
                TraceID = SPIBaseSource.cSPI.SPIEnter("RuleObject.UpdateArchiveRules");
                var UpdateArchiveWindow = new OptionsWindow();
                UpdateArchiveWindow.Owner = ParentWindow;

                // The shared options object has its tab switches changed only while the dialog is
                // open. If the dialog throws, the tabs stay hidden.
                GlobalOptions localWOC = Globals.g_MainWindow.GlobalOptionsObj;
                localWOC.ShowAlertTab = false;
                localWOC.ShowFtpTab = false;
                localWOC.ShowArchiveRuleTab = true;
                localWOC.ShowGeneralTab = false;
                UpdateArchiveWindow.ShowDialog();
                // The list is reloaded after the dialog closes, so archive rules added or renamed
                // there appear at once.
                LoadArchiveRules();
                OnPropertyChanged("ArchiveRuleId", true);
                localWOC.ShowAlertTab = true;
                localWOC.ShowFtpTab = true;
                localWOC.ShowArchiveRuleTab = true;
                localWOC.ShowGeneralTab = true;
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceID);
            }
        }

        /// <summary>
        /// Fills the archive rule list in name order, leaving out any rule whose id is Guid.Empty.
        /// The list is cleared first, so an error leaves it empty and the ArchiveRules getter
        /// queries again on its next read.
        /// </summary>
        private void LoadArchiveRules()
        {
            try
            {
                m_ArchiveRules.Clear();
                using (MFTEntitiesWrapper MFTDBEntityWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MFTDBEntityWrapper.MFTEntities;
                    var ArchRules = EntityHelper.ExecuteLinqQuery<List<ArchiveRule>>(() => EntitiesContext.ArchiveRules.AsNoTracking().Where(r => r.ArchiveRuleId != Guid.Empty).OrderBy(r => r.ArchiveRuleName).ToList(), "ArchRules");
                    foreach (ArchiveRule rcv in ArchRules)
                    {
                        m_ArchiveRules.Add(rcv);
                    }
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        internal override void SetObjectImageName()
        {
            ObjectImageName = "RuleIcon";
        }

        /// <summary>
        /// Pairs a method with the archive-path flag for display. The name lookup takes the flag
        /// into account, but the description lookup uses the method alone.
        /// </summary>
        public class RuleType
        {
            private bool m_HasArchivePaths;

            public RuleType(Rule_Methods RuleMethod, bool HasArchivePaths)
            {
                this.RuleMethod = (short)RuleMethod;
                m_HasArchivePaths = HasArchivePaths;
            }

            public short RuleMethod { get; set; }

            public string RuleName
            {
                get
                {
                    return MFTCommon.MethodName((Rule_Methods)this.RuleMethod, m_HasArchivePaths);
                }
            }

            public string Description
            {
                get
                {
                    return MFTCommon.MethodDescription((Rule_Methods)this.RuleMethod);
                }
            }
        }
    }
}
