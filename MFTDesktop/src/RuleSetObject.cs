/*
 * Wraps one job, a RuleSet row, as an editable object for the WPF desktop. SetOriginalValues
 * copies the entity's columns and flag bits into fields. The property setters record edits and
 * raise notifications, and ApplyUpdates writes only the changed keys back into the entity and
 * saves them. The same object drives the create-job wizard: CreateWithWizard builds a fresh entity
 * and switches the tab list to the wizard set, RunWizard steps through those tabs, and after the
 * dialog the job, its root paths, rules and alert filters are saved in one context. Security
 * items, alert definitions, rules and scheduling choices are loaded from the database and from
 * shared global tables and dictionaries. The validation methods fill per-property error text that
 * blocks saving and wizard navigation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Windows;
using MFTCommonLib;
using MFTConnectorLib;
using JalmeDor;
using MFTDesktop;
using MFTDbHubLib;
using Rule = MFTDbHubLib.Rule;
using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using static SPIStdEnumLib.SPIEnums;

namespace MFTDesktop
{
    /// <summary>
    /// Each instance edits the single m_RuleSetEntity object. ApplyUpdates, DeleteItem,
    /// CreateNewRule and RefreshRuleSet attach or add that same entity to a short-lived context
    /// each time instead of keeping one long-lived context.
    /// </summary>
    public class RuleSetObject : MFTObject
    {
        #region Private Variables

        /// <summary>
        /// Prefix for the trace enter names. SetOriginalValues replaces it with a name that
        /// includes the job name, so trace output after loading identifies the job.
        /// </summary>
        private string ModuleName = "RuleSetObject";
        private Guid m_ParentDesktopFolderId = Guid.Empty;
        private string m_RuleSetName = "";
        private string m_RuleSetDesc = "";
        /// <summary>
        /// m_IsEnabled, m_IsDisabled and m_IsPartiallyDisabled together hold one three-way state.
        /// SetOriginalValues sets exactly one of them from the entity, and each setter that turns
        /// one on turns the other two off.
        /// </summary>
        private bool m_IsEnabled;
        private bool m_IsDisabled;
        private bool m_IsPartiallyDisabled;
        /// <summary>
        /// The row this object edits. The fields below are working copies of its columns and flag
        /// bits; edits stay in the fields until ApplyUpdates copies them back. RefreshRuleSetEntity
        /// can leave this null if the row no longer exists, and several members guard against that.
        /// </summary>
        private RuleSet m_RuleSetEntity;
        private short m_PriorityAdjust = 0;
        private WizardWindow m_WizardWindow;
        /// <summary>
        /// Filled on the first read of SchedulingObjs. After that first load it always holds at
        /// least the inherit entry, so later refreshes have to call LoadSchedulingObjects directly.
        /// </summary>
        private ObservableCollection<SchedulingDisplayObject> m_SchedulingObjs = new ObservableCollection<SchedulingDisplayObject>();

        private bool m_TraceWrap;
        private bool m_TraceHubActions;
        private bool m_TraceHubScanning;
        private bool m_TraceFileIO;
        private bool m_TraceJournal;
        private string m_TraceOptionCodes = "";
        private bool m_UseFileLocking;
        /// <summary>
        /// These initial values only matter before SetOriginalValues runs, because it overwrites
        /// every option field from the entity flags.
        /// </summary>
        private bool m_SkipTemporaryFiles = true;
        private bool m_SkipHiddenSystemFiles = true;
        private bool m_AllowStoreAndForward = true;
        private bool m_CompressTransmissions;
        private bool m_AllowDeltaLan;
        private bool m_FirstLevelFolders;
        private bool m_CopyEvenIfStreams;
        private bool m_FolderTruncatesAllowed;
        private bool m_UseChangeJournals;

        /// <summary>
        /// The schedule entry chosen in the UI. ApplyUpdates reads its IsIntervalSet when
        /// ScheduleId or ScheduleHold changed, to decide the Scheduled and held bits.
        /// </summary>
        private SchedulingDisplayObject m_SelectedSchedObj = null;
        private Guid m_ScheduleId = Guid.Empty;

        /// <summary>
        /// Both wizard lists stay null until CreateWithWizard creates them, so WizardRules and
        /// WizardRootPaths return null outside the create wizard.
        /// </summary>
        private ObservableCollection<RuleObject> m_WizardRules = null;
        private ObservableCollection<RootPathObject> m_WizardRootPaths = null;

        private ObservableCollection<AlertDefnObj> m_AlertDefns = new ObservableCollection<AlertDefnObj>();

        private ObservableCollection<DesktopFolder> m_AvailableGroupFoldersForMove = new ObservableCollection<DesktopFolder>();

        /// <summary>
        /// Built on the first read of RulesCollection, or by any call to LoadRules.
        /// </summary>
        private ObservableCollection<RuleObject> m_RulesCollection = null;
        /// <summary>
        /// A value of 0 means not loaded yet. A job with no statistics rows also yields 0, so the
        /// ExecId getter queries again on every read for such a job.
        /// </summary>
        private long _ExecId = 0;

        /// <summary>
        /// _ScheduleIsHeld mirrors the stored ScheduleIsHeld bit. _ScheduleHold is the edit value
        /// for the chosen schedule, and it is read from that bit only when a schedule id is set.
        /// </summary>
        private bool _ScheduleIsHeld = false;
        private bool _ScheduleHold = false;

        /// <summary>
        /// The same value CreateRuleSet gives a new entity.
        /// </summary>
        private short _RuleSetSeq = 100;

        private string _TemporaryFileMaskList = null;

		#endregion Private Variables

		/// <summary>
		/// Builds the object around an existing entity: it resolves the parent folder object,
		/// repairs an inconsistent scheduled flag, loads all fields through RefreshRuleSet, and
		/// then derives the display status and icon.
		/// </summary>
		public RuleSetObject(RuleSet RuleSetEntity, Guid ParentDesktopFolderId, DesktopFolderObject ParentObject = null)
        {
            int intTraceLevel = 0;
            intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".New") , SPIBase.EnterExitTraceLevels.AppLevel);
            try
            {
                m_RuleSetEntity = RuleSetEntity;
                m_ParentDesktopFolderId = ParentDesktopFolderId;

                // If we were passed in a null parent, try to get it from the dictionary, and failing that,
                // get the parent entity from the entities context
                if (ParentObject == null && ParentDesktopFolderId != Guid.Empty && !Globals.g_RuleSetGroupDictionary.TryGetValue(ParentDesktopFolderId, out ParentObject))
                {
                    // The folder read here is wrapped in a new DesktopFolderObject but not added
                    // to g_RuleSetGroupDictionary, so each job built this way gets its own parent
                    // instance.
                    using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                    {
                        MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
                        DesktopFolder GroupEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.DesktopFolders.AsNoTracking().Where(g => g.DesktopFolderId == ParentDesktopFolderId).FirstOrDefault(), "GroupEntity");
                        if (GroupEntity != null)
                        {
                            ParentObject = new DesktopFolderObject(GroupEntity);
                        }
                    }
                }

                // Assigned before RefreshRuleSet because LoadSecurity reads the parent's security
                // items when security is inherited.
                this.ParentObject = ParentObject;

                // Should never get here, but if we have a job set to scheduled but there's no schedule id, convert it to manual
                if (m_RuleSetEntity != null && m_RuleSetEntity.ScheduleId == Guid.Empty && (m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.Scheduled) != 0 )
                {
                    // Clears the Scheduled bit both in memory and, through direct SQL on the
                    // stored row, in the database, so that the status logic below and every later
                    // load treat the job as manually started.
                    m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.Scheduled;
                    using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                    {
                        Globals.g_cMFTDb.ExecuteSqlCommand(MftEntWrapper.MFTEntities, "Update RuleSets Set Flags=@P0 Where RuleSetId=@P1 ", m_RuleSetEntity.Flags, m_RuleSetEntity.RuleSetId);
                    }
                }

                // Has to run before the status block, because it fills m_IsEnabled and
                // m_IsPartiallyDisabled through SetOriginalValues.
                RefreshRuleSet(); // All other setup done here

                // Status starts at Off and is then refined. Example: an enabled job with a
                // ScheduleId, the Scheduled bit and the ScheduleIsHeld bit ends as Held. The same
                // job without the Scheduled bit stays Idle. A partially disabled job is Paused,
                // and a disabled job stays Off.
                ObjectStatus = JobObjectStatus.Off;
                if (IsEnabled)
                {
                    ObjectStatus = JobObjectStatus.Idle;
                    if (m_RuleSetEntity.ScheduleId != Guid.Empty && (m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.Scheduled) != 0)
                    {
                        ObjectStatus = JobObjectStatus.Scheduled;
                        if ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.ScheduleIsHeld) != 0)
                        {
                            ObjectStatus = JobObjectStatus.Held;
                        }
                    }
                }
                else if (this.IsPartiallyDisabled)
                {
                    ObjectStatus = JobObjectStatus.Paused; 
                }
                // Picks the icon from ObjectStatus, so it must follow the status assignment.
                SetObjectImageName();
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
                // Unlike RefreshRuleSet, a construction failure is rethrown after the
                // notification, so the caller never receives an object whose setup threw.
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }

        }

        /// <summary>
        /// Fetch the RuleSet entity from the DB
        /// </summary>
        /// <param name="NewEntity"></param>
        public void RefreshRuleSetEntity(RuleSet NewEntity = null)
        {
	        // A supplied entity replaces the current one without any database read. Otherwise the
	        // row is re-read, untracked, by the current RuleSetId. If that row is gone, the query
	        // yields null and RefreshRuleSet then skips all entity-based loading.
	        if (NewEntity != null)
	        {
		        m_RuleSetEntity = NewEntity;
	        }
	        else
	        {
		        using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
		        {
			        MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
			        m_RuleSetEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.RuleSets.AsNoTracking().Where(rs => rs.RuleSetId == m_RuleSetEntity.RuleSetId).FirstOrDefault(), "m_RuleSetEntity");
		        }
	        }
	        // Passes true so that bound UI sees the reloaded values; the constructor's call passes
	        // nothing and raises no change events.
	        RefreshRuleSet(true);
        }

        /// <summary>
        /// Reloads every field, the security items, the effective permissions and the alert
        /// definitions from m_RuleSetEntity, then rebuilds the tab list. Exceptions are reported
        /// and not rethrown, so a failure leaves whatever was loaded before it.
        /// </summary>
        private void RefreshRuleSet(bool RaiseChangeEvents = false)
        {
            int intTraceLevel = 0;
            intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + "." + MethodBase.GetCurrentMethod().Name), SPIBase.EnterExitTraceLevels.AppLevel);
            try
            {
                if (m_RuleSetEntity != null)
                {
                    // Overwrites any pending DesktopFolderId edit with the stored folder.
                    this.m_ParentDesktopFolderId = m_RuleSetEntity.DesktopFolderId;
                    // A job with no parent folder is treated as a restore job. The IsRestore bit
                    // is persisted at once with direct SQL so that later loads and IsRestore
                    // agree.
                    if (this.m_RuleSetEntity != null && this.m_RuleSetEntity.DesktopFolderId == Guid.Empty && (this.m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.IsRestore) == 0)
                    {
                        this.m_RuleSetEntity.Flags = this.m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.IsRestore;
                        using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                        {
                            Globals.g_cMFTDb.ExecuteSqlCommand(MftEntWrapper.MFTEntities, "Update RuleSets Set Flags=@P0 Where RuleSetId=@P1 ", this.m_RuleSetEntity.Flags, this.m_RuleSetEntity.RuleSetId);
                        }
                    }


                    // Load our settings
                    SetOriginalValues(false, RaiseChangeEvents);


                    // Load our security items
                    LoadSecurity();


                    // The security lookup arguments depend on inheritance. A restore job that
                    // inherits uses the RestoreJobs node type with an empty folder id. A normal
                    // job that inherits passes its folder id, plus the NormalJobFolder node type
                    // when the lowest bit of that folder's Flags is set. A job that does not
                    // inherit passes neither, so only its own RuleSetId counts.
                    MFTEnums.DesktopRootNodeTypes DesktopNodeType = MFTEnums.DesktopRootNodeTypes.Unknown;
                    Guid DesktopCommand = Guid.Empty;
                    if (SecurityIsInherited)
                    {
                        if ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.IsRestore) != 0)
                        {
                            DesktopNodeType = MFTEnums.DesktopRootNodeTypes.RestoreJobs;
                        }
                        else
                        {
                            DesktopCommand = m_RuleSetEntity.DesktopFolderId;
                            using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                            {
                                // The entity is not tracked by this new context. Attaching it lets
                                // the DesktopFolder navigation property be read through the
                                // context.
                                MftEntWrapper.MFTEntities.RuleSets.Attach(m_RuleSetEntity);
                                if ((m_RuleSetEntity.DesktopFolder.Flags & 1) != 0)
                                    DesktopNodeType = MFTEnums.DesktopRootNodeTypes.NormalJobFolder;
                            }
                        }
                    }

                    // Permissions must be set before LoadAlertDefns runs below, because that
                    // method hands them to each AlertDefnObj.
                    this.Permissions = Globals.g_ObjSecurity.EffectiveRights(DesktopCommand, m_RuleSetEntity.RuleSetId, DesktopNodeType, 0, Guid.Empty, Guid.Empty, Globals.CurUserSecurityGroups);
                    // Turning security inheritance on or off is only offered when the effective
                    // rights include GrantedTakeOwner.
                    this.InheritSecurityIsEnabled = (this.Permissions & (PermissionGrantedFlags.GrantedTakeOwner)) != 0;

                    LoadAlertDefns();
                }


                NameIsReadOnly = false;
                // Rebuilds the tab list for the current AsWizard mode: the full property tabs
                // normally, the wizard tabs while creating.
                SetUIProperties();
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }

        }

    #region Public Properties

        /// <summary>
        /// Prefixes the status tooltip that SetObjectImageName produces, for example "Status: "
        /// followed by that text.
        /// </summary>
        public string RuleSetImageTooltipText { get { return "Status: " + ObjectImageTooltipText + ""; } }
        /// <summary>
        /// Partial disabling is checked first, so a job shows at most one suffix, as in "Nightly
        /// (Actions Blocked)" or "Nightly (Disabled)". An enabled job shows its bare name.
        /// </summary>
        public override string TreeNodeText
        {
            get
            {
                string rsname = null;
	            rsname = ObjectName;
                if (IsPartiallyDisabled)
                {
                    rsname += " (Actions Blocked)";
                }
                else if (IsDisabled)
                {
                    rsname += " (Disabled)";
                }
                return rsname;
            }
        }
       
        /// <summary>
        /// Determines whether we show the original requested value or other
        /// </summary>
        public bool AllowPropertyChange
        {
            // Reads the stored entity's IsEnabled rather than the pending edit. Disabling in the
            // UI therefore does not unlock these properties until that change has been saved.
            get { return AsWizard || m_RuleSetEntity.IsEnabled == false; }
        }

        public string NeedDisableTooltip
        {
            get
            {
                // A null tooltip means no tooltip appears while the property can be edited.
                if (AllowPropertyChange) return null;

                return "You must disable the Job in order to change this property. ";
            }
        }

        public Int64 ExecId
        {
            get
            {
                // Loaded lazily from the database on the first read; setting a non-zero value
                // replaces the cached one.
                if (_ExecId == 0)
                {
                    using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                    {
                        MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
                        // Takes the highest ExecId in JobStatistics for this job; FirstOrDefault
                        // yields 0 when the job has no rows.
                        _ExecId = EntitiesContext.JobStatistics.Where(s => s.RuleSetId == this.RuleSetEntity.RuleSetId).OrderByDescending(s => s.ExecId).Select(s => s.ExecId).FirstOrDefault();
                    }
                }
                return _ExecId;
            }
            set
            {
                if (value != _ExecId)
                {
                    _ExecId = value;
                    OnPropertyChanged("ExecId", true);
                }
            }
        }
        public Guid RuleSetId
        {
            get { return m_RuleSetEntity.RuleSetId; }
        }

        public bool InheritSecurity
        {
            // Reads the stored flag bit, not the pending SecurityIsInherited edit that
            // ApplyUpdates writes back.
            get { return (RuleSetEntity.Flags & (int)RuleSetFlagsKeys.InheritSecurity) != 0; }
        }

        public Visibility RestoreVisibility
        {
	        get
	        {
		        Visibility ResVisibility = Visibility.Visible;
		        // RestoreVisibility and NonRestoreVisibility are always opposite, so exactly one
		        // of the two bound sections is shown.
		        if (this.IsRestore == false)
		        {
			        ResVisibility = Visibility.Collapsed;
		        }
		        return ResVisibility;
	        }
        }

        public Visibility NonRestoreVisibility
        {
	        get
	        {
		        Visibility ResVisibility = Visibility.Visible;
		        if (this.IsRestore == true)
		        {
			        ResVisibility = Visibility.Collapsed;
		        }
		        return ResVisibility;
	        }
        }

        /// <summary>
        /// Returns the id that status tracking is keyed on: the job's own id, or the id of a
        /// scheduled ancestor folder.
        /// </summary>
        public Guid JobKeyForStatus
        {
            get
            {
                Guid JobLevelKey;
                JobLevelKey = new Guid();
                JobLevelKey = RuleSetEntity.RuleSetId;
                using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
                    Guid ParentGroupId = m_RuleSetEntity.DesktopFolderId;
                    // Walks up through ParentFolderId until it reaches an empty id or a missing
                    // folder. The loop keeps going after a match, so the highest scheduled
                    // ancestor wins. Example: a job in folder A, which is scheduled, inside folder
                    // B, also scheduled, returns B's id. With no scheduled ancestor, the job's
                    // RuleSetId is returned.
                    while (ParentGroupId != Guid.Empty)
                    {
                        DesktopFolder groupentity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.DesktopFolders.AsNoTracking().Where(g => g.DesktopFolderId == ParentGroupId).FirstOrDefault(), "ParentGroup");
                        if (groupentity == null)
                        {
                            break;
                        }
                        if ((groupentity.Flags & (int)DesktopFolderFlagsKeys.Scheduled) != 0)
                        {
                            JobLevelKey = groupentity.DesktopFolderId;
                        }
                        ParentGroupId = groupentity.ParentFolderId;
                    }
                }
	            return JobLevelKey;
            }
        }


        public bool UsesSchedule
        {
            get
            {
                // Without an entity there are no flags to read, so the job counts as unscheduled.
                if (m_RuleSetEntity == null) return false;

                // Is this job run on a schedule
                if ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.Scheduled) != 0)
                {
                    return true;
                }

                // Check whether a parent group uses a schedule
                using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
                    Guid ParentGroupId = m_RuleSetEntity.DesktopFolderId;
                    // Unlike JobKeyForStatus, this loop stops at the first scheduled ancestor.
                    // Each read opens a context and may run one query per folder level, and both
                    // ScheduleIsHeld and SetObjectImageName read it.
                    while (ParentGroupId != Guid.Empty)
                    {
                        DesktopFolder groupentity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.DesktopFolders.AsNoTracking().Where(g => g.DesktopFolderId == ParentGroupId).FirstOrDefault(), "ParentGroup");

                        if (groupentity == null)
                        {
                            break;
                        }
                        if ((groupentity.Flags & (int)DesktopFolderFlagsKeys.Scheduled) != 0)
                        {
                            return true;
                        }
                        ParentGroupId = groupentity.ParentFolderId;
                    }
                }
	            return false;
            }
        }

        /// <summary>
        /// We always can indicate the job manually but only if it's scheduled do we set this
        /// </summary>
        public bool ScheduleIsHeld
        {
            // The stored hold is reported only when some schedule applies. Example: the bit is set
            // but neither the job nor any ancestor folder is scheduled, so the getter returns
            // false. With no entity at all, the raw field is returned.
            get { return _ScheduleIsHeld && (m_RuleSetEntity == null || UsesSchedule); }

            set
            {
                if (value != _ScheduleIsHeld)
                {
                    _ScheduleIsHeld = value;
                    OnPropertyChanged("ScheduleIsHeld");
                }
            }
        }

        public ObservableCollection<SchedulingDisplayObject> SchedulingObjs
        {
            get
            {
                // Loads only when empty. Because LoadSchedulingObjects always adds the inherit
                // entry, this loads at most once.
                if (m_SchedulingObjs.Count == 0)
                {
                    LoadSchedulingObjects();
                }
                return m_SchedulingObjs;
            }
        }

        public RuleSet RuleSetEntity
        {
            get { return m_RuleSetEntity; }
        }

        /// <summary>
        /// List of rules specified by the wizard
        /// </summary>
        public ObservableCollection<RuleObject> WizardRules
        {
            get { return m_WizardRules; }
        }

        /// <summary>
        /// List of root paths to be specified by the wizard
        /// </summary>
        public ObservableCollection<RootPathObject> WizardRootPaths
        {
            get { return m_WizardRootPaths; }
        }

        public ObservableCollection<AlertDefnObj> AlertDefns
        {
            get { return m_AlertDefns; }
        }
        
        /// <summary>
        /// Contains the list of available Job Group Folders to move this RuleSet to. 
        /// </summary>
        public ObservableCollection<DesktopFolder> AvailableGroupFoldersForMove
        {
            get { return m_AvailableGroupFoldersForMove; }
        }

        public bool IsRestore
        {
            // Reads the stored flag. RefreshRuleSet and CreateRuleSet set it for every job without
            // a parent folder.
            get { return (m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.IsRestore) != 0; }
        }

        /// <summary>
        /// Read by MoveToNewGroupFolder after the move dialog closes; null there means no
        /// destination was chosen.
        /// </summary>
        public DesktopFolder MoveDestinationNode { get; set; }

        public SchedulingDisplayObject SelectedSchedObj
        {
            get { return m_SelectedSchedObj; }
            set
            {
                // Also raises ScheduleHoldVisibility, because that visibility depends on which
                // schedule is selected.
                if (value != m_SelectedSchedObj)
                {
                    m_SelectedSchedObj = value;
                    OnPropertyChanged("SelectedSchedObj", true);
                    OnPropertyChanged("ScheduleHoldVisibility", true);
                }
            }
        }

        public bool ScheduleHold
        {
            get { return _ScheduleHold; }
            set
            {
                if (value != _ScheduleHold)
                {
                    _ScheduleHold = value;
                    OnPropertyChanged("ScheduleHold");
                }
            }
        }

        public Visibility ScheduleHoldVisibility
        {
            get
            {
                Visibility ResultVis = Visibility.Visible;

                // The hold option applies only to a real schedule without an interval. The inherit
                // entry, whose id is empty, and any interval schedule collapse the hold control.
                if (m_SelectedSchedObj != null && m_SelectedSchedObj.ID != Guid.Empty && m_SelectedSchedObj.IsIntervalSet == false)
                {
                    ResultVis = Visibility.Visible;
                }
                else
                {
                    ResultVis = Visibility.Collapsed;
                }

                return ResultVis;
            }
        }

        public Guid ScheduleId
        {
            get { return m_ScheduleId; }
            set
            {
                // When this changes, ApplyUpdates reads m_SelectedSchedObj.IsIntervalSet to choose
                // the Scheduled and held bits, so the selected schedule object has to be set along
                // with it.
                if (value != m_ScheduleId)
                {
                    m_ScheduleId = value;
                    OnPropertyChanged("ScheduleId");
                }
            }
        }

        public Guid DesktopFolderId
        {
            get { return m_ParentDesktopFolderId; }
            set
            {
                // MoveToNewGroupFolder sets this; ApplyUpdates copies it to the entity under the
                // DesktopFolderId key.
                if (value != m_ParentDesktopFolderId)
                {
                    m_ParentDesktopFolderId = value;
                    OnPropertyChanged("DesktopFolderId");
                }
            }
        }

        public string RuleSetDesc
        {
            get { return m_RuleSetDesc; }
            set
            {
                // Null becomes empty, and only the space character is trimmed from both ends
                // before comparing. Setting " abc " over "abc" raises nothing; a tab or newline is
                // kept and counts as a change.
                if ((value == null ? string.Empty : value).Trim(' ') != m_RuleSetDesc)
                {
                    m_RuleSetDesc = (value == null ? string.Empty : value).Trim(' ');
                    OnPropertyChanged("RuleSetDesc");
                }
            }
        }

        public bool IsEnabled
        {
            get { return m_IsEnabled; }
            set
            {
                // Turning this on switches the other two off through their own setters. Turning it
                // off changes neither of them, so all three can be false until another one is set.
                // ValidateEnabling runs on every change, and it only checks anything when the job
                // ends up fully enabled.
                if (value != m_IsEnabled)
                {
                    m_IsEnabled = value;
                    if (m_IsEnabled)
                    {
                        IsDisabled = false;
                        IsPartiallyDisabled = false;
                    }
                    ValidateEnabling();
                    OnPropertyChanged("IsEnabled");
                    OnPropertyChanged("TreeNodeText");
                }
            }
        }

        public bool IsDisabled
        {
            get { return m_IsDisabled; }
            set
            {
                // The nested setters only act when their value actually changes. So setting
                // IsDisabled true on an enabled job runs IsEnabled's setter once, which validates
                // and raises its events, and the calls back into this setter stop at the equality
                // check.
                if (value != m_IsDisabled)
                {
                    m_IsDisabled = value;
                    if (m_IsDisabled)
                    {
                        IsEnabled = false;
                        IsPartiallyDisabled = false;
                    }
                    ValidateEnabling();
                    OnPropertyChanged("IsDisabled");
                    OnPropertyChanged("TreeNodeText");
                }
            }
        }

        public bool IsPartiallyDisabled
        {
            get { return m_IsPartiallyDisabled; }
            set
            {
                // ApplyUpdates stores this state as IsEnabled true on the entity plus the
                // IsPartiallyDisabled flag bit.
                if (value != m_IsPartiallyDisabled)
                {
                    m_IsPartiallyDisabled = value;
                    if (m_IsPartiallyDisabled)
                    {
                        IsDisabled = false;
                        IsEnabled = false;
                    }
                    ValidateEnabling();
                    OnPropertyChanged("IsPartiallyDisabled");
                    OnPropertyChanged("TreeNodeText");
                }
            }
        }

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

        public short RuleSetSeq
        {
            get { return _RuleSetSeq; }
            set
            {
                // A change to the sequence makes ApplyUpdates refresh the tree children of the
                // parent folder, so the jobs there can be redrawn in their new positions.
                if (value != _RuleSetSeq)
                {
                    _RuleSetSeq = value;
                    OnPropertyChanged("RuleSetSeq");
                }
            }
        }

        /// <summary>
        /// Each Trace* boolean maps to one Flags2 bit, read in SetOriginalValues and written in
        /// ApplyUpdates.
        /// </summary>
        public bool TraceWrap
        {
            get { return m_TraceWrap; }
            set
            {
                if (value != m_TraceWrap)
                {
                    m_TraceWrap = value;
                    OnPropertyChanged("TraceWrap");
                }
            }

        }

        public bool TraceHubActions
        {
            get { return m_TraceHubActions; }
            set
            {
                if (value != m_TraceHubActions)
                {
                    m_TraceHubActions = value;
                    OnPropertyChanged("TraceHubActions");
                }
            }

        }

        public bool TraceHubScanning
        {
            get { return m_TraceHubScanning; }
            set
            {
                if (value != m_TraceHubScanning)
                {
                    m_TraceHubScanning = value;
                    OnPropertyChanged("TraceHubScanning");
                }
            }

        }

        public bool TraceFileIO
        {
            get { return m_TraceFileIO; }
            set
            {
                if (value != m_TraceFileIO)
                {
                    m_TraceFileIO = value;
                    OnPropertyChanged("TraceFileIO");
                }
            }

        }


        public bool TraceJournal
        {
            get { return m_TraceJournal; }
            set
            {
                if (value != m_TraceJournal)
                {
                    m_TraceJournal = value;
                    OnPropertyChanged("TraceJournal");
                }
            }

        }

        public string TraceOptionCodes
        {
            get { return m_TraceOptionCodes; }
            set
            {
                // Unlike the other string setters, this one neither trims nor turns null into
                // empty. Every change is validated at once, so bad letters show an error
                // immediately.
                if( m_TraceOptionCodes != value)
                {
                    m_TraceOptionCodes = value;
                            ValidateByTab(PropTabItem.UIPropertyTabs.RuleSetLogging);
                    OnPropertyChanged("TraceOptionCodes");
                }
            }
        }

        public bool UseFileLocking
        {
            get { return m_UseFileLocking; }
            set
            {
                // ApplyUpdates counts this as a filtering change, and such a change is refused
                // while the job is enabled.
                if (value != m_UseFileLocking)
                {
                    m_UseFileLocking = value;
                    OnPropertyChanged("UseFileLocking");
                }
            }
        }

        public bool SkipTemporaryFiles
        {
            get { return m_SkipTemporaryFiles; }
            set
            {
                // Both a filtering change and a cache change. Saving it asks before every root
                // path is re-scanned, and it marks the paths for hub actions.
                if (value != m_SkipTemporaryFiles)
                {
                    m_SkipTemporaryFiles = value;
                    OnPropertyChanged("SkipTemporaryFiles");
                }
            }
        }

        public bool SkipHiddenSystemFiles
        {
            get { return m_SkipHiddenSystemFiles; }
            set
            {
                if (value != m_SkipHiddenSystemFiles)
                {
                    m_SkipHiddenSystemFiles = value;
                    OnPropertyChanged("SkipHiddenSystemFiles");
                }
            }
        }

        public bool AllowStoreAndForward
        {
            get { return m_AllowStoreAndForward; }
            set
            {
                if (value != m_AllowStoreAndForward)
                {
                    m_AllowStoreAndForward = value;
                    OnPropertyChanged("AllowStoreAndForward");
                }
            }
        }

        public bool CompressTransmissions
        {
            get { return m_CompressTransmissions; }
            set
            {
                if (value != m_CompressTransmissions)
                {
                    m_CompressTransmissions = value;
                    OnPropertyChanged("CompressTransmissions");
                }
            }
        }

        public bool AllowDeltaLan
        {
            get { return m_AllowDeltaLan; }
            set
            {
                if (value != m_AllowDeltaLan)
                {
                    m_AllowDeltaLan = value;
                    OnPropertyChanged("AllowDeltaLan");
                }
            }
        }

        public string TemporaryFileMaskList
        {
            get
            {
                // Joined once and cached. Masks "a" and "b" would give "a, b".
                if (_TemporaryFileMaskList == null)
                {
                    _TemporaryFileMaskList = String.Join(", ", SPIEnums.TemporaryFileMasks);
                }
                return _TemporaryFileMaskList;
            }
        }

        public bool FirstLevelFolders
        {
            get { return m_FirstLevelFolders; }
            set
            {
                if (value != m_FirstLevelFolders)
                {
                    m_FirstLevelFolders = value;
                    OnPropertyChanged("FirstLevelFolders");
                }
            }
        }

        public bool CopyEvenIfStreams
        {
            get { return m_CopyEvenIfStreams; }
            set
            {
                if (value != m_CopyEvenIfStreams)
                {
                    m_CopyEvenIfStreams = value;
                    OnPropertyChanged("CopyEvenIfStreams");
                }
            }
        }

        public bool FolderTruncatesAllowed
        {
            // Stored inverted: true means the DisableFolderTruncate bit is clear.
            get { return m_FolderTruncatesAllowed; }
            set
            {
                if (value != m_FolderTruncatesAllowed)
                {
                    m_FolderTruncatesAllowed = value;
                    OnPropertyChanged("FolderTruncatesAllowed");
                }
            }
        }

        public bool UseChangeJournals
        {
            // Also decides which schedules LoadSchedulingObjects offers, together with IsRestore.
            get { return m_UseChangeJournals; }
            set
            {
                if (value != m_UseChangeJournals)
                {
                    m_UseChangeJournals = value;
                    OnPropertyChanged("UseChangeJournals");
                }
            }
        }

        public ObservableCollection<RuleObject> RulesCollection
        {
            get
            {
                // Created empty and filled from the database on the first read. LoadRules then
                // keeps the same collection instance and refills it.
                if (m_RulesCollection == null)
                {
                    m_RulesCollection = new ObservableCollection<RuleObject>();
                    LoadRules();
                }
                return m_RulesCollection;
            }
        }
		#endregion


		#region Public Methods

	    /// <summary>
	    /// True when the base class reports a change, or when any rule or alert definition has
	    /// unsaved changes. Each later check runs only while the result is still false.
	    /// </summary>
	    public override bool HasChanges
	    {
		    get
		    {
			    // Get the base class answer first
			    bool HasChangesResult = false;
			    HasChangesResult = base.HasChanges;

			    // If not already set to true, check my rules
			    if (HasChangesResult == false)
			    {
				    // Reading RulesCollection here loads the rules from the database on first use,
				    // so HasChanges can cause a query.
				    foreach (RuleObject fileop in RulesCollection)
				    {
					    if (fileop.HasChanges == true)
					    {
						    HasChangesResult = true;
						    break;
					    }
				    }
			    }

			    // If not already set to true, check my alerts
			    if (!HasChangesResult)
			    {
				    foreach (AlertDefnObj fa in m_AlertDefns)
				    {
					    HasChangesResult = fa.HasChanges;
					    if (HasChangesResult)
						    break;
				    }
			    }

			    return HasChangesResult;
		    }
	    }

        /// <summary>
        /// Writes the edited fields into the entity and saves them, along with changed rules,
        /// alerts and security items. When the wizard passes a context, saving is left to the
        /// wizard. Several guards abort the save with a message and reload the entity from the
        /// database.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int intTraceLevel = 0;
            bool EnablingChanged = false;

            bool RootPathStatusChanged = false;

            MFTEntitiesWrapper MftEntWrapper = null;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".ApplyUpdates"), SPIBase.EnterExitTraceLevels.AppLevel);

                // Just in case we got here without validation
                ValidateByTab(PropTabItem.UIPropertyTabs.None);

                // An error from the validation just run aborts the save before any context is
                // opened.
                if (this.HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert("Following errors must be fixed before saving changes: " + Environment.NewLine + this.Error);
                    this.RaisePropChngOnChangedPropertyErrors();
                    return;
                }
                bool bFilteringChanged = false;
                bool bCacheChanged = false;
                // This local IsEnabled hides the property inside this method. It counts both fully
                // and partially enabled as enabled, which matches how they are stored.
                bool IsEnabled = (this.m_IsEnabled || this.m_IsPartiallyDisabled);
                // The stored state from before this save, used below to detect a
                // disabled-to-enabled transition.
                bool WasEnabled = m_RuleSetEntity.IsEnabled;
                //If a passed context was not supplied, we must create our own and save changes.
                //This is mostly done for us since we can call this from a wizard

                MftEntities EntitiesContext = PassedContext;
                // A wrapper is created only when no context was passed. The finally block disposes
                // it if an early return leaves it open.
                if (PassedContext == null)
                {
                    MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                    EntitiesContext = MftEntWrapper.MFTEntities;
                }

                // Attach our rule set entity record
                if (AsWizard)
                {
                    // Add to context if this is the case
                    // Actual save changes will be done by this routine if the passed parm is null
                    EntitiesContext.RuleSets.Add(m_RuleSetEntity);
                }
                else
                {
                    // An existing job is attached rather than added, so the property changes below
                    // are saved as updates to its row.
                    EntitiesContext.RuleSets.Attach(m_RuleSetEntity);
                }

                // Now loop through and update other properties that we may have changed
                foreach (string key in m_ChangedHash.Keys)
                {
                    // Only keys recorded in m_ChangedHash are written. Unchanged fields keep the
                    // values the entity already had.
                    switch (key)
                    {
                        case "ObjectName":
                            m_RuleSetEntity.RuleSetName = this.ObjectName;
                            break;
                        case "RuleSetDesc":
                            m_RuleSetEntity.RuleSetDesc = this.m_RuleSetDesc;
                            break;
                        case "IsDisabled":
                        case "IsEnabled":
                        case "IsPartiallyDisabled":
                            // The three enabling keys describe one state, and EnablingChanged
                            // makes sure it is written only once. Example: fully enabled stores
                            // IsEnabled true and clears the partial bit. Partially disabled stores
                            // IsEnabled true and sets the bit. Disabled stores IsEnabled false
                            // with the bit clear.
                            if (EnablingChanged == false)
                            {
                                m_RuleSetEntity.IsEnabled = false; // Start off by turning this off, then checking partial
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.IsPartiallyDisabled;
	                            switch (this.m_IsEnabled)
                                {
                                    case true:
                                        m_RuleSetEntity.IsEnabled = true;
                                        break;
                                    default:
                                        if (this.m_IsPartiallyDisabled)
                                        {
                                            m_RuleSetEntity.IsEnabled = true;
                                            m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.IsPartiallyDisabled;
                                        }
                                        break;
                                }
                                EnablingChanged = true;
                            }
                            break;
                        case "PriorityAdjust":
                            m_RuleSetEntity.PriorityAdjust = this.m_PriorityAdjust;
                            break;

                        case "RuleSetSeq":
                            m_RuleSetEntity.RuleSetSeq = this.RuleSetSeq;
                            // A sequence change refreshes the folder's children in the tree after
                            // the save.
                            RootPathStatusChanged = true;
                            break;

                        case "TraceFileIO":
                            if (this.m_TraceFileIO == true)
                            {
                                // The five trace keys below each set their Flags2 bit when the
                                // field is true and clear it when false; the other bits are left
                                // alone.
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 | (int)RuleSetFlags2Keys.TraceFileIo;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 & ~(int)RuleSetFlags2Keys.TraceFileIo;
                            }
                            break;
                        case "TraceHubActions":
                            if (this.m_TraceHubActions == true)
                            {
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 | (int)RuleSetFlags2Keys.TraceHubActions;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 & ~(int)RuleSetFlags2Keys.TraceHubActions;
                            }
                            break;
                        case "TraceHubScanning":
                            if (this.m_TraceHubScanning == true)
                            {
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 | (int)RuleSetFlags2Keys.TraceHubScanning;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 & ~(int)RuleSetFlags2Keys.TraceHubScanning;
                            }
                            break;
                        case "TraceJournal":
                            if (this.m_TraceJournal == true)
                            {
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 | (int)RuleSetFlags2Keys.TraceJournal;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 & ~(int)RuleSetFlags2Keys.TraceJournal;
                            }
                            break;
                        case "TraceWrap":
                            if (this.m_TraceWrap == true)
                            {
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 | (int)RuleSetFlags2Keys.TraceWrap;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 & ~(int)RuleSetFlags2Keys.TraceWrap;
                            }
                            break;
                        case "TraceOptionCodes":
                            {
                                // Clears all four option bits plus 2048 and 8192, then sets a bit
                                // for each letter. Example: "hk" is upper-cased to "HK" and ends
                                // with HISTORY and KILL set and the rest clear. Other letters are
                                // skipped here because ValidateLogging has already rejected them.
                                m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 & ~
                                 ((int)RuleSetFlags2Keys.TraceOPTION_DISCOVER + (int)RuleSetFlags2Keys.TraceOPTION_HISTORY +
                                  (int)RuleSetFlags2Keys.TraceOPTION_KILL + (int)RuleSetFlags2Keys.TraceOPTION_MULTIWAY + 2048 + 8192);
                                foreach (char fn in TraceOptionCodes.ToUpper().ToArray())
                                {
                                    switch (fn)
                                    {
                                        case 'K':
                                            m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 | (int)RuleSetFlags2Keys.TraceOPTION_KILL;
                                            break;
                                        case 'D':
                                            // Addition binds tighter than |, so this ORs in the
                                            // sum of TraceOPTION_DISCOVER and 8192.
                                            m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 | (int)RuleSetFlags2Keys.TraceOPTION_DISCOVER + 8192;
                                            break;
                                        case 'H':
                                            m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 | (int)RuleSetFlags2Keys.TraceOPTION_HISTORY;
                                            break;
                                        case 'M':
                                            m_RuleSetEntity.Flags2 = m_RuleSetEntity.Flags2 | (int)RuleSetFlags2Keys.TraceOPTION_MULTIWAY;
                                            break;
                                    }
                                }
                                break;
                            }
                        case "UseFileLocking":
                            if (this.m_UseFileLocking == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.UseFileLock;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.UseFileLock;
                            }
                            // Filtering changes are refused further down while the job stays
                            // enabled.
                            bFilteringChanged = true;
                            break;
                        case "ScheduleIsHeld":
                            // Uses the ScheduleIsHeld getter, which reports false when no schedule
                            // applies, so the bit is cleared in that case. The ScheduleId and
                            // ScheduleHold keys also write this bit; when more than one of them
                            // changed, the last one processed decides it.
                            if (this.ScheduleIsHeld == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.ScheduleIsHeld;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.ScheduleIsHeld;
                            }
                            break;

                        case "SkipTemporaryFiles":
                            if (this.m_SkipTemporaryFiles == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.OmitTemporaryFiles;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.OmitTemporaryFiles;
                            }
                            bFilteringChanged = true;
                            // Skipping temporary files changes which files are cached, so every
                            // live root path is later marked as needing hub actions.
                            bCacheChanged = true;
                            break;

                        case "SkipHiddenSystemFiles":
                            if (this.m_SkipHiddenSystemFiles == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.OmitHiddenSystemFiles;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.OmitHiddenSystemFiles;
                            }
                            bFilteringChanged = true;
                            bCacheChanged = true;
                            break;

                        case "AllowStoreAndForward":
                            if (this.m_AllowStoreAndForward == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.AllowStoreAndForward;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.AllowStoreAndForward;
                            }
                            break;
                        case "CompressTransmissions":
                            if (this.m_CompressTransmissions == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.CompressTransmissions;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.CompressTransmissions;
                            }
                            break;
                        case "AllowDeltaLan":
                            if (m_AllowDeltaLan == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.AllowDeltaDrivenLan;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.AllowDeltaDrivenLan;
                            }
                            break;
                        case "FirstLevelFolders":
                            if (this.m_FirstLevelFolders == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.KeepFoldersAtFirstLevel;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.KeepFoldersAtFirstLevel;
                            }
                            bFilteringChanged = true;
                            break;
                        case "CopyEvenIfStreams":
                            if (this.m_CopyEvenIfStreams == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.CopyEvenIfStreams;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.CopyEvenIfStreams;
                            }
                            bFilteringChanged = true;
                            break;
                        case "FolderTruncatesAllowed":
                            if (this.m_FolderTruncatesAllowed == true)
                            {
                                // Inverted mapping: allowing truncation clears
                                // DisableFolderTruncate, and disallowing it sets the bit.
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.DisableFolderTruncate;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.DisableFolderTruncate;
                            }
                            bFilteringChanged = true;
                            break;
                        case "UseChangeJournals":
                            if (this.m_UseChangeJournals == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.UseJournaling;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.UseJournaling;
                            }
                            bFilteringChanged = true;
                            break;

                        case "SecurityIsInherited":
                            // Changing inheritance counts as a filtering change, so it is refused
                            // on an enabled job like the options above.
                            if (m_SecurityIsInherited)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.InheritSecurity;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.InheritSecurity;
                            }
                            bFilteringChanged = true;
                            break;

                        case "DesktopFolderId":
                            // The move itself is just this column. MoveToNewGroupFolder updates
                            // the tree after calling ApplyUpdates.
                            m_RuleSetEntity.DesktopFolderId = m_ParentDesktopFolderId;
                            break;

                        case "ScheduleId":
                            m_RuleSetEntity.ScheduleId = m_ScheduleId;
                            bFilteringChanged = true;
                            // An interval schedule clears both the Scheduled and held bits and
                            // resets the hold edit. Any other schedule sets Scheduled and takes
                            // the held bit from ScheduleHold. Example: a non-interval schedule
                            // with ScheduleHold true leaves both bits set.
                            if (m_SelectedSchedObj.IsIntervalSet == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.Scheduled;
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.ScheduleIsHeld;
                                _ScheduleHold = false;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags |= (int)RuleSetFlagsKeys.Scheduled;
                                if (ScheduleHold)
                                {
                                    m_RuleSetEntity.Flags |= (int)RuleSetFlagsKeys.ScheduleIsHeld;
                                }
                                else
                                {
                                    m_RuleSetEntity.Flags &= ~(int)RuleSetFlagsKeys.ScheduleIsHeld;
                                }
                            }
                            break;
                        case "ScheduleHold":
                            // An interval schedule can never be held, so the bit and the edit
                            // value are cleared whatever the user chose.
                            if (m_SelectedSchedObj.IsIntervalSet == true)
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.ScheduleIsHeld;
                                _ScheduleHold = false;
                            }
                            else if (ScheduleHold)
                            {
                                m_RuleSetEntity.Flags |= (int)RuleSetFlagsKeys.ScheduleIsHeld;
                            }
                            else
                            {
                                m_RuleSetEntity.Flags = m_RuleSetEntity.Flags & ~(int)RuleSetFlagsKeys.ScheduleIsHeld;
                            }

                            break;
                    }
                }

                // If we changed filtering options on an enabled job, 
                // and we are not in the create wizard, 
                // and we were enabled before our change or will be enabled now
                // Notify the user - they have to disable our job first
                if (AsWizard == false && bFilteringChanged && m_RuleSetEntity.IsEnabled && IsEnabled)
                {
                    Globals.g_WPFThemes.DisplayAlert("You must disable this Job before applying changes.");
                    EntitiesContext.Entry(m_RuleSetEntity).Reload();
                    return;
                }

                // Check to make sure there are no rules on the hub for deleting groups that we selected. If there
                // are then return an error telling the user to please wait until this has completed before enabling a job at that root
                if (IsEnabled && !WasEnabled)
                {
                    // Collects the root group ids that still have a root-group delete pending in
                    // the tombstone table.
                    List<Int64> DeletingRootGroupIds = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Tombstones.Where(t => t.DeleteType == (int)SPIStdEnumLib.MFTEnums.Tombstone_DeleteTypes.RootGroup).Select(t => t.BigIntKey2).ToList(), "DeletingRootGroupIds");
                    if (DeletingRootGroupIds.Count > 0)
                    {
                        // True if any live root path of this job belongs to one of those groups.
                        // FirstOrDefault yields false when none match, so enabling may go ahead.
                        bool NeedToWait = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.RootPaths.AsNoTracking().Where(rp => rp.RuleSetId == m_RuleSetEntity.RuleSetId && DeletingRootGroupIds.Contains(rp.RootGroupId) && (rp.Flags & (int)RootPathFlagsKeys.DeletedOnFileSystem ) == 0 ).Select(rp => true).FirstOrDefault(), "NeedToWait");
                        if (NeedToWait)
                        {
                            Globals.g_WPFThemes.DisplayAlert("The cleanup of history for a root path delete or path change is in progress. You cannot enable this job until that process completes. ");
                            EntitiesContext.Entry(m_RuleSetEntity).Reload();
                            return;
                        }
                    }
                }

                // Retrieve our rootpaths
                List<RootPath> RootPathsToUpdate = new List<RootPath>();

                // Root paths are read without AsNoTracking, so the HubActionsNeeded bits set on
                // them later are saved by the same SaveChanges.
                if (bCacheChanged == true)
                {
                    int CachingPathsCount = 0;
                    List<RootPath> RootList = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.RootPaths.Where(rp => rp.RuleSetId == this.m_RuleSetEntity.RuleSetId && (rp.Flags & (int)RootPathFlagsKeys.DeletedOnFileSystem) == 0).ToList(), "RootList");
                    foreach (RootPath rp in RootList)
                    {
                        // A path counts as caching if either caching bit is set. Example: three
                        // live paths of which two have a caching bit give a count of 2, which is
                        // not 3, so the user is asked about a re-scan.
                        if( 0 != (rp.Flags & ((int)RootPathFlagsKeys.IsDeterminedCaching + (int)RootPathFlagsKeys.CachingPath) )) { CachingPathsCount++;  }

                        RootPathsToUpdate.Add(rp);
                    }

                    // Declining the re-scan reloads the entity and returns before saving; the
                    // pending edits stay in the fields.
                    if (AsWizard == false)   // Don't bother when we are in the middle of a create
                        if (CachingPathsCount != RootPathsToUpdate.Count)  // Are all rootpaths already caching
                            if (Globals.g_WPFThemes.DisplayConfirm("Your Job changes will trigger a re-scan of all root paths. " + Environment.NewLine + "Do you want to continue with your update? ") == false)
                            {
                                EntitiesContext.Entry(m_RuleSetEntity).Reload();
                                return;
                            }
                }

                // Always remove this flag when we are not in the create wizard
                if (this.IsRestore && !this.AsWizard)
                {
                    // An edited restore job loses RestoreRulesAdded on every save outside the
                    // create wizard.
                    m_RuleSetEntity.Flags &= ~(int)RuleSetFlagsKeys.RestoreRulesAdded;

                }

                // The audit columns are stamped on every save, whichever fields changed.
                m_RuleSetEntity.AlterDate = System.DateTime.UtcNow;
                m_RuleSetEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                m_RuleSetEntity.AlterHubId = Globals.g_DBHubId;

				// Rules are saved in RuleNumber order and called without this context, unlike
				// alerts and security items, which are given EntitiesContext.
				foreach (RuleObject RuleObj in RulesCollection.OrderBy(fn => fn.RuleNumber))
				{
					if (RuleObj.HasChanges)
						RuleObj.ApplyUpdates();
                }

				foreach (AlertDefnObj AlertObj in m_AlertDefns)
				{
					if (AlertObj.HasChanges)
						AlertObj.ApplyUpdates(EntitiesContext);
				}
				//Persist security
				if (SecurityItemsHasChanges)
				{
					// Deleted items are processed before the remaining changed ones.
					foreach (SecurityItem secitem in m_DeletedSecurityItems)
					{
						secitem.ApplyUpdates(EntitiesContext);
					}
					foreach (SecurityItem si in m_SecurityItems)
					{
						if (si.HasChanges)
						{
							si.ApplyUpdates(EntitiesContext);
						}
					}
				}

                if (bCacheChanged)
                {
                    foreach (RootPath rp in RootPathsToUpdate)
                    {
                        // Runs after the confirmation above, so the flag is only set once the
                        // re-scan has been accepted or was not needed.
                        rp.Flags |= (int)RootPathFlagsKeys.HubActionsNeeded;
                    }
                }


                // With a passed context, everything from here down to the hub notice is skipped
                // and the caller saves. m_ChangedHash is not cleared in that case either.
                if (PassedContext == null)
                {
                    // If we were passed in an external context, we assume the owner will do the save
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);

                    // Clean up wrapper if used
                    MftEntWrapper.Dispose();
                    // Set to null so that the finally block does not dispose the wrapper a second
                    // time.
                    MftEntWrapper = null;

                    //Signal security changes
                    if (SecurityItemsHasChanges)
                    {
	                    SecurityItem.SignalSecurityChange();
                    }

                    // After a successful save the edit state is rebuilt from the entity as it was
                    // just saved.
                    m_ChangedHash.Clear();
                    ClearPropertyErrors();
                    SetOriginalValues(false);

	                // LoadSecurity reads the global security table, so that table has to be
	                // refreshed first for the saved items to appear.
	                Globals.RefreshSecurityTable();
	                LoadSecurity();
					//Refresh image, let the hub update this to the actual status later
	                SetObjectImageName();
                    LoadRules();
                    // The hub is notified when the enabled state changed, when the job is now
                    // fully enabled, or when creating. A save of a job that stays disabled or
                    // partially disabled sends no notice.
                    if (EnablingChanged || this.m_IsEnabled || AsWizard)
                    {
                        Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet, Flags = MFTDBUpdate.MFTDBUpdate_Flags.None, KeyGUID = m_RuleSetEntity.RuleSetId });
                    }
                }

                // Runs even when a context was passed, so the tree is refreshed before the caller
                // has saved.
                if (RootPathStatusChanged)
                {
                    Globals.g_MFTDesktopRoots.RefreshDesktopChildren(this.DesktopFolderId);
                }
				//In case the status changed, this will update it on screen
				OnPropertyChanged("TreeNodeText", true);

            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
                throw;
            }
            finally
            {
                // Covers the early returns and exceptions that leave the wrapper open.
                if (MftEntWrapper != null)
                {
                    MftEntWrapper.Dispose();
                    MftEntWrapper = null;
                }

				// Raised on every exit path, including aborted saves, so bound controls re-read
				// HasChanges.
				OnPropertyChanged("HasChanges", true);

                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }

        /// <summary>
        /// Throws away unsaved edits by reloading every field from the entity, which is not re-read
        /// from the database, and by reloading security items and alert definitions. The rules
        /// collection is not reloaded here.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
	            m_ChangedHash.Clear();
	            ClearPropertyErrors();
	            // Passes true so that bound controls receive change events for the restored
	            // values.
	            SetOriginalValues(false, true);

	            SelectedSecurityItem = null;
	            LoadSecurity();
	            if (this.m_SecurityItems.Count != 0)
	            {
		            // Reselects the first item by group name after the list is rebuilt, or none
		            // when it is empty.
		            SelectedSecurityItem = this.m_SecurityItems.OrderBy(si => si.GroupName).First();
	            }
	            else
	            {
		            SelectedSecurityItem = null;
	            }

				LoadAlertDefns();
				OnPropertyChanged("TreeNodeText", true);
				RaiseHasChanges();
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// This call will take our passed in variables and set up any other constraints necessary
        /// for it to save properly to the DB
        /// Return true if action occurred
        /// </summary>
        /// <param name="WizardOptions"></param>
        /// <returns></returns>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            // Runs the create-job wizard. The order of steps matters: AsWizard must be true before
            // SetUIProperties and CreateRuleSet, and the saves happen only if the dialog returns
            // true. Returns true only after everything was saved and the hub was notified;
            // exceptions are reported and give false.
            int intTraceLevel = 0;
            bool boolReturn = false;
            List<int> VerifyLicenseServers;

            boolReturn = false;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".CreateWithWizard"), SPIBase.EnterExitTraceLevels.AppLevel);

                // Prepare the ruleset for update
                AsWizard = true;
                // Builds the wizard tab set, which RunWizard indexes into.
                SetUIProperties();
                //Create a new Entity
                CreateRuleSet();               

                // Set up what properties were are changing (all)
                SetOriginalValues(false);

                // The wizard's controls get their property values from this object.
                BindingObject = this; // Let the UI know that it gets it property values from us

                // Fresh lists, so that nothing from an earlier run is saved with the new job.
                m_WizardRules = new ObservableCollection<RuleObject>();

                m_WizardRootPaths = new ObservableCollection<RootPathObject>();

                m_AlertDefns = new ObservableCollection<AlertDefnObj>();

                // Create a new window and do the show dialog
                // However it's not really modal because we navigate differently depending
                // on the result of the dialog
                WizardNavigation WizNav = new WizardNavigation();
                WizNav.NextOperation = WizardNavigation.Direction.Start;
                this.WizardFormTitle = "Create Job";

                // The window receives WizNav by reference, and the navigation state it holds is
                // passed between the window and RunWizard.
                m_WizardWindow = new WizardWindow(ref WizNav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;

                VerifyLicenseServers = new List<int>();

                // ShowDialog returns true only when the user finished the wizard; cancel or close
                // skips every save below.
                if (m_WizardWindow.ShowDialog() == true)
                {
                    using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                    {
                        MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
                        // AsWizard is still true, so ApplyUpdates adds the new entity to this
                        // shared context instead of attaching it, and leaves the save to the call
                        // below.
                        ApplyUpdates(EntitiesContext);

                        // Each distinct server id is kept once for the license check after the
                        // save.
                        foreach (var rootpath in m_WizardRootPaths)
                        {
                            rootpath.ApplyUpdates(EntitiesContext);
                            if (VerifyLicenseServers.Contains(rootpath.ServerId) == false)
                            {
                                VerifyLicenseServers.Add(rootpath.ServerId);
                            }
                        }

                        foreach (var rule in m_WizardRules)
                        {
                            rule.ApplyUpdates(EntitiesContext);
                        }

                        foreach (var filter in m_AlertDefns)
                        {
                            filter.ApplyUpdates(EntitiesContext);
                        }

                        // A single save for the job, its root paths, rules and alert filters, so
                        // either all of them are stored or the exception path is taken.
                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    }

                    // Leaving wizard mode before SetUIProperties switches to the full tab set, and
                    // lets ValidateMultiWayWithArchive run, since it returns early while AsWizard
                    // is true.
                    AsWizard = false;
                    // The saved wizard objects are dropped. m_AlertDefns stays empty until a
                    // refresh or cancel reloads it from the database.
                    m_AlertDefns.Clear();
                    m_WizardRules.Clear();
                    SetOriginalValues(false);
                    SetUIProperties();
                    ValidateMultiWayWithArchive();
                    Globals.g_cSyncLicense.VerifyLicense(false, VerifyLicenseServers);

                    // The new job appears in the desktop tree only after a successful save.
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.RuleSet, true);

                    // Each volume that received a root path is refreshed before the root path list
                    // is cleared.
                    foreach (var rootpath in m_WizardRootPaths)
                    {
                        Globals.g_MFTDesktopRoots.RefreshVolume(rootpath.VolumeId);
                    }
                    m_WizardRootPaths.Clear();
                    Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet, Flags = MFTDBUpdate.MFTDBUpdate_Flags.None, KeyGUID = m_RuleSetEntity.RuleSetId });

	                boolReturn = true;
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }

            finally
            {
                m_WizardWindow = null;
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }

            return boolReturn;
        }

        /// <summary>
        /// Delete us from the data base
        /// </summary>        
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            // Deletes the job row after checking that it is disabled and, unless SkipConfirmations
            // is set, after the user confirms. Returns true only when the save succeeded;
            // exceptions are reported and give false.
            int intTraceLevel = 0;
            bool DeleteSuccessful = false;

            DeleteSuccessful = false;

            MFTEntitiesWrapper MftEntWrapper = null;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteItem", SPIBase.EnterExitTraceLevels.AppLevel);

	            // Now get the confirmation that they know what they are doing

				if (IsDisabled == false)
		        {
					// Reads the pending IsDisabled field, so disabling in the UI without saving is
					// enough to get past this check.
					Globals.g_WPFThemes.DisplayAlert("You must disable this Job before deleting.");
			        return DeleteSuccessful;
                }

                if (SkipConfirmations == false && Globals.g_WPFThemes.DisplayConfirm($"Are you sure you want to delete the Job '{m_RuleSetEntity.RuleSetName}'?") == false)
                {
                    return DeleteSuccessful;
                }

                // Create our own context to save rather than just use the passed one
                MftEntities EntitiesContext = PassedContext;
                if (PassedContext == null)
                {
                    MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                    EntitiesContext = MftEntWrapper.MFTEntities;
                }


                // Have to do prior to adding this entity to prevent a dup key problem (security --  if not inherited RuleSetId is set)
				foreach (SecurityItem si in m_SecurityItems.Where(fn => fn.IsInherited == false))
				{
					// The job's own, non-inherited security items are deleted before the row, as
					// the comment above notes; inherited ones belong to folders and are left
					// alone.
					si.DeleteItem();
				}

                // Attach then Remove marks the detached entity for deletion without reading it
                // first.
                EntitiesContext.RuleSets.Attach(m_RuleSetEntity);
                EntitiesContext.RuleSets.Remove(m_RuleSetEntity);

                // Saves even when a context was passed in, so the deletion is committed here in
                // either case.
                Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                DeleteSuccessful = true;
                Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet, Flags = MFTDBUpdate.MFTDBUpdate_Flags.None, KeyGUID = m_RuleSetEntity.RuleSetId });
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                // Clean up wrapper if used
                if (MftEntWrapper != null)
                {
                    MftEntWrapper.Dispose();
                    MftEntWrapper = null;
                }
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
            return DeleteSuccessful;
        }

        /// <summary>
        /// Object friendly name
        /// </summary>
        public override string ObjectName
        {
            get { return m_RuleSetName; }
            set
            {
                // Same null and space handling as RuleSetDesc. Also raises TreeNodeText, which
                // builds on the name.
                if ((value == null ? string.Empty : value).Trim(' ') != m_RuleSetName)
                {
                    m_RuleSetName = (value == null ? string.Empty : value).Trim(' ');
                    OnPropertyChanged("ObjectName");
                    OnPropertyChanged("TreeNodeText", true);
                }
            }
        }

        /// <summary>
        /// Property that identifies the object type to the user inteface
        /// </summary>
        public override string ObjectTypeName
        {
            get { return "Job"; }
        }

        /// <summary>
        /// Whenever a nested control wishes to use the wizard from another context (ie direct wizard) 
        /// It just calls it's MFTObject sibling to get the wizard itself
        /// </summary>
        /// <param name="WizNav"></param>
        /// <returns></returns>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            // Moves the wizard between tabs according to WizNav.NextOperation, with WizPropertyIdx
            // as the current tab index and -1 meaning not started or finished. Returns the tab to
            // show, or null after cancel, finish or a validation error. An invalid move throws
            // after the debug notice.
            PropTabItem returnTab = null;
            int intTraceLevel = 0;

            returnTab = null;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".RunWizard"), SPIBase.EnterExitTraceLevels.AppLevel);

                WizNav.HasErrors = false; // Assume no errors

                bool DoAgain;
                do
                {

                    // In a nested wizard the caller drives navigation, so only the per-tab setup
                    // below runs.
                    if (!WizNav.IsNestedWizard)
                    {
                        switch (WizNav.NextOperation)
                        {
                            case WizardNavigation.Direction.Start:
                                WizPropertyIdx = 0;
                                break;

                            case WizardNavigation.Direction.GoToNext:
                                // The current tab is validated before moving, and any error keeps
                                // the wizard on that tab with WizNav.HasErrors set.
                                this.ValidateByTab(this.UIPropertyControls[this.WizPropertyIdx].TabType);

                                if (WizPropertyIdx == -1)
                                {
                                    throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                                }
                                else if (this.HasErrors)
                                {
                                    Globals.g_WPFThemes.DisplayAlert("Following errors must be fixed before proceeding: " + Environment.NewLine + this.Error, this.m_WizardWindow);
                                    WizNav.HasErrors = true;
                                    return returnTab;
                                }
                                else
                                {
                                    // Moving past the last tab steps the index back and throws, so
                                    // the index stays valid.
                                    this.WizPropertyIdx++;
                                    if (WizPropertyIdx >= this.UIPropertyControls.Count)
                                    {
                                        WizPropertyIdx--; // Just say we are at the end already
                                        throw new ArgumentException("Already at end of wizard navigation", "NextOperation");
                                    }
                                }
                                break;

                            case WizardNavigation.Direction.GoToPrevious:
                                if (WizPropertyIdx == -1)
                                {
                                    throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                                }
                                else if (WizPropertyIdx == 0)
                                {
                                    throw new ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                                }
                                else
                                {
                                    // When moving back a page, clear any error hash that could be persisting
                                    m_PropertiesWithErrors.Clear();
                                    WizPropertyIdx--;
                                }
                                break;
                            case WizardNavigation.Direction.Cancel:
                                WizPropertyIdx = -1;
                                // Cancelling drops the tab objects, so a new run starts from an
                                // empty tab list.
                                UIPropertyControls.Clear();  // Cancel also means that we don't want to keep any objects around that we were using
                                return returnTab;

                            case WizardNavigation.Direction.Finish:

                                this.ValidateByTab(this.UIPropertyControls[this.WizPropertyIdx].TabType);

                                if (this.HasErrors)
                                {
                                    Globals.g_WPFThemes.DisplayAlert("Following errors must be fixed before proceeding: " + Environment.NewLine + this.Error, this.m_WizardWindow);
                                    WizNav.HasErrors = true;
                                    this.RaisePropChngOnChangedPropertyErrors();
                                    return returnTab;
                                }
                                else
                                {
                                    // A successful finish resets the index to -1 and returns null;
                                    // the caller treats that as completion.
                                    WizPropertyIdx = -1;  // Just say we are at the end already
                                    return returnTab;
                                }
                            default:
                                throw new ArgumentException("Invalid NextOperation passed.");

                        }

                        // Example: with five wizard tabs, index 4 gives HasNext false, and index 0
                        // gives HasPrevious false.
                        WizNav.HasNext = this.WizPropertyIdx < (this.UIPropertyControls.Count - 1);
                        WizNav.HasPrevious = this.WizPropertyIdx != 0;

                    }

                    DoAgain = false; // Assume we don't repeat
                    switch (this.UIPropertyControls[this.WizPropertyIdx].TabType)
                    {
                        case PropTabItem.UIPropertyTabs.RuleSetGeneral:
                            this.WizardHeader = "Job Properties";
                            this.WizardHelpTopicId = "1075";
                            break;
                        case PropTabItem.UIPropertyTabs.RuleSetDefineRule:
                            this.WizardHeader = "Add Rules";
                            this.WizardHelpTopicId = "";
                            // When a non-restore job reaches the rule tab with no rules, a default
                            // rule is created and the loop repeats. If not nested, the repeat runs
                            // the same NextOperation again; after a GoToNext, the rule tab is
                            // validated with one rule present and navigation moves one tab
                            // further. A restore job gets no default rule and no repeat.
                            if (this.m_WizardRules.Count == 0)
                            {
                                RuleObject NewRule = new RuleObject(null, this, (PermissionGrantedFlags)0, System.Convert.ToInt16((m_WizardRules.Count + 1)));
                                if (IsRestore == false)
                                {
                                    NewRule.CreateDefaultRule(WizardOptionFlags.IsNested);
                                    m_WizardRules.Add(NewRule);
                                    DoAgain = true;
                                }
                            }
                            break;

                        case PropTabItem.UIPropertyTabs.RuleSetDefRootPaths:
                            this.WizardHeader = "Create Root Paths";
                            this.WizardHelpTopicId = "1042";
                            break;
                        case PropTabItem.UIPropertyTabs.RuleSetDefAlertFilters:
                            this.WizardHeader = "Create Alert Filters";
                            this.WizardHelpTopicId = "1041";
                            break;
                        case PropTabItem.UIPropertyTabs.Security:
                            break;
                        case PropTabItem.UIPropertyTabs.RuleSetWizardComplete:
                            break;
                    }

                    // On the last tab a repeat switches to Finish, so the second pass completes
                    // the wizard instead of throwing at the end.
                    if (DoAgain && this.WizPropertyIdx == (this.UIPropertyControls.Count - 1))
                    {
                        WizNav.NextOperation = WizardNavigation.Direction.Finish;
                    }

                } while (DoAgain);

                if (!WizNav.IsNestedWizard)
                {
                    returnTab = this.UIPropertyControls[this.WizPropertyIdx];
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }

            return returnTab;
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Set original values of this RuleSet object instance
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            // Copies every column and flag bit of the entity into the working fields, writing the
            // fields directly rather than through the setters, so ValidateEnabling and the other
            // setter side effects do not run. Both change-tracking tables are cleared first, so
            // any pending edit is lost.
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".SetOriginalValues"), SPIBase.EnterExitTraceLevels.AppLevel);

                m_OriginalHash.Clear();
                m_ChangedHash.Clear();

                m_RuleSetName = m_RuleSetEntity.RuleSetName;
                CacheOriginalPropertyValue("ObjectName", RaiseChangeEvents);
                this.OnPropertyChanged("TreeNodeText", true);


                m_RuleSetDesc = m_RuleSetEntity.RuleSetDesc;
                CacheOriginalPropertyValue("RuleSetDesc", RaiseChangeEvents);

                // Example: IsEnabled true with the IsPartiallyDisabled bit gives partially
                // disabled; IsEnabled true without it gives enabled; IsEnabled false gives
                // disabled, whatever the bit says.
                m_IsEnabled = false;
                m_IsPartiallyDisabled = false;
                m_IsDisabled = false;
                if (m_RuleSetEntity.IsEnabled)
                {
                    if ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.IsPartiallyDisabled) != 0)
                    {
                        m_IsPartiallyDisabled = true;
                    }
                    else
                    {
                        m_IsEnabled = true;
                    }
                }
                else
                {
                    m_IsDisabled = true;
                }
                CacheOriginalPropertyValue("IsEnabled", RaiseChangeEvents);
                CacheOriginalPropertyValue("IsDisabled", RaiseChangeEvents);
                CacheOriginalPropertyValue("IsPartiallyDisabled", RaiseChangeEvents);

                m_PriorityAdjust = m_RuleSetEntity.PriorityAdjust;
                CacheOriginalPropertyValue("PriorityAdjust", RaiseChangeEvents);


                _RuleSetSeq = m_RuleSetEntity.RuleSetSeq;
                CacheOriginalPropertyValue("RuleSetSeq", RaiseChangeEvents);

                m_TraceFileIO = ((m_RuleSetEntity.Flags2 & (int)RuleSetFlags2Keys.TraceFileIo) != 0);
                CacheOriginalPropertyValue("TraceFileIO", RaiseChangeEvents);

                m_TraceHubActions = ((m_RuleSetEntity.Flags2 & (int)RuleSetFlags2Keys.TraceHubActions) != 0);
                CacheOriginalPropertyValue("TraceHubActions", RaiseChangeEvents);

                m_TraceHubScanning = ((m_RuleSetEntity.Flags2 & (int)RuleSetFlags2Keys.TraceHubScanning) != 0);
                CacheOriginalPropertyValue("TraceHubScanning", RaiseChangeEvents);

                m_TraceJournal = ((m_RuleSetEntity.Flags2 & (int)RuleSetFlags2Keys.TraceJournal) != 0);
                CacheOriginalPropertyValue("TraceJournal", RaiseChangeEvents);

                m_TraceWrap = ((m_RuleSetEntity.Flags2 & (int)RuleSetFlags2Keys.TraceWrap) != 0);
                CacheOriginalPropertyValue("TraceWrap", RaiseChangeEvents);

                this.m_ScheduleId = this.m_RuleSetEntity.ScheduleId;
                CacheOriginalPropertyValue("ScheduleId", RaiseChangeEvents);

                // The held edit is only taken from the flag when a schedule id is set; with none
                // it stays false even if the bit is set.
                _ScheduleHold = false;
                if (this.m_ScheduleId != Guid.Empty)
                {
                    _ScheduleHold = (m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.ScheduleIsHeld) != 0;
                }
                CacheOriginalPropertyValue("ScheduleHold", RaiseChangeEvents);

                // build the codes
                m_TraceOptionCodes = "";
                // The letters are always built in K, D, H, M order. Example: KILL and HISTORY set
                // gives "KH", and no option bits give an empty string.
                if ((m_RuleSetEntity.Flags2 & (int)RuleSetFlags2Keys.TraceOPTION_KILL) != 0) { m_TraceOptionCodes = m_TraceOptionCodes + "K"; }
                if ((m_RuleSetEntity.Flags2 & (int)RuleSetFlags2Keys.TraceOPTION_DISCOVER) != 0) { m_TraceOptionCodes = m_TraceOptionCodes + "D"; }
                if ((m_RuleSetEntity.Flags2 & (int)RuleSetFlags2Keys.TraceOPTION_HISTORY) != 0) { m_TraceOptionCodes = m_TraceOptionCodes + "H"; }
                if ((m_RuleSetEntity.Flags2 & (int)RuleSetFlags2Keys.TraceOPTION_MULTIWAY) != 0) { m_TraceOptionCodes = m_TraceOptionCodes + "M"; }
                CacheOriginalPropertyValue("TraceOptionCodes", RaiseChangeEvents);

                m_UseFileLocking = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.UseFileLock) != 0);
                CacheOriginalPropertyValue("UseFileLocking", RaiseChangeEvents);


                // Unlike _ScheduleHold, this is read from the bit whether or not a schedule id is
                // set; the ScheduleIsHeld getter filters it afterwards.
                _ScheduleIsHeld = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.ScheduleIsHeld) != 0);
                CacheOriginalPropertyValue("ScheduleIsHeld", RaiseChangeEvents);

                m_SkipTemporaryFiles = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.OmitTemporaryFiles) != 0);
                CacheOriginalPropertyValue("SkipTemporaryFiles", RaiseChangeEvents);

                m_SkipHiddenSystemFiles = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.OmitHiddenSystemFiles) != 0);
                CacheOriginalPropertyValue("SkipHiddenSystemFiles", RaiseChangeEvents);

                m_AllowStoreAndForward = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.AllowStoreAndForward) != 0);
                CacheOriginalPropertyValue("AllowStoreAndForward", RaiseChangeEvents);

                m_CompressTransmissions = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.CompressTransmissions) != 0);
                CacheOriginalPropertyValue("CompressTransmissions", RaiseChangeEvents);

                m_AllowDeltaLan = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.AllowDeltaDrivenLan) != 0);
                CacheOriginalPropertyValue("AllowDeltaLan", RaiseChangeEvents);

                m_FirstLevelFolders = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.KeepFoldersAtFirstLevel) != 0);
                CacheOriginalPropertyValue("FirstLevelFolders", RaiseChangeEvents);

                m_CopyEvenIfStreams = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.CopyEvenIfStreams) != 0);
                CacheOriginalPropertyValue("CopyEvenIfStreams", RaiseChangeEvents);

                // Inverted: the field is true when DisableFolderTruncate is clear.
                m_FolderTruncatesAllowed = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.DisableFolderTruncate) == 0);
                CacheOriginalPropertyValue("FolderTruncatesAllowed", RaiseChangeEvents);

                m_UseChangeJournals = ((m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.UseJournaling) != 0);
                CacheOriginalPropertyValue("UseChangeJournals", RaiseChangeEvents);

                m_SecurityIsInherited = (m_RuleSetEntity.Flags & (int)RuleSetFlagsKeys.InheritSecurity) != 0;
                CacheOriginalPropertyValue("SecurityIsInherited", RaiseChangeEvents);

                // Resets DesktopFolderId to the stored folder, dropping any move that has not been
                // saved.
                m_ParentDesktopFolderId = this.m_RuleSetEntity.DesktopFolderId;
                CacheOriginalPropertyValue("DesktopFolderId", RaiseChangeEvents);

                // Avoid making every object in the dictionary load the ruleset entity
                this.ModuleName = string.Format("RuleSetObject({0})", this.ObjectName);
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }

        /// <summary>
        /// Rebuilds the tab list for the current mode. Outside the wizard there are seven tabs:
        /// General, Scheduling, Logging, Options, alert filters, Rules and Security. In the wizard
        /// there are five: General, Scheduling, root paths, define rule and complete. RunWizard
        /// indexes into this list, so the order sets the wizard's page order.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                // Cleared first so that switching modes never mixes the two tab sets.
                UIPropertyControls.Clear();

                // Always show these
                PropTabItem Tab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleSetGeneral);
                // General is always the first tab and is selected by default.
                Tab.IsSelected = true;
                Tab.MFTObject = this;
                UIPropertyControls.Add(Tab);

                Tab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleSetScheduling);
                Tab.MFTObject = this;
                UIPropertyControls.Add(Tab);

                // These only show up in non wizard contexts
                if (AsWizard == false)
                {
                    Tab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleSetLogging);
                    Tab.MFTObject = this;
                    UIPropertyControls.Add(Tab);

                    Tab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleSetOptions);
                    Tab.MFTObject = this;
                    UIPropertyControls.Add(Tab);

                    Tab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleSetDefAlertFilters);
                    Tab.MFTObject = this;
                    UIPropertyControls.Add(Tab);

                    Tab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleSetRules);
                    Tab.MFTObject = this;
                    UIPropertyControls.Add(Tab);

	                Tab = new PropTabItem(PropTabItem.UIPropertyTabs.Security);
					Tab.MFTObject = this;
					UIPropertyControls.Add(Tab);
                }
                else
                {
                    // The wizard asks for root paths before rules, so that AddRuleWithWizard can
                    // pass the root paths entered so far to each new rule.
                    Tab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleSetDefRootPaths);
                    Tab.MFTObject = this;
                    UIPropertyControls.Add(Tab);

                    Tab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleSetDefineRule);
                    Tab.MFTObject = this;
                    UIPropertyControls.Add(Tab);

                    Tab = new PropTabItem(PropTabItem.UIPropertyTabs.RuleSetWizardComplete);
                    Tab.MFTObject = this;
                    UIPropertyControls.Add(Tab);
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
                throw;
            }
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Creates the new, unsaved entity used by the create wizard, with defaults depending on
        /// whether the job is a restore. It must run after m_ParentDesktopFolderId is set, because
        /// an empty folder makes the job a restore.
        /// </summary>
        public void CreateRuleSet()
        {
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + "." + MethodBase.GetCurrentMethod().Name), SPIBase.EnterExitTraceLevels.AppLevel);

                m_RuleSetEntity = new RuleSet();
                m_RuleSetEntity.RuleSetId = Guid.NewGuid();
                m_RuleSetEntity.DesktopFolderId = m_ParentDesktopFolderId;
                // New jobs start out inheriting security, using change journals and allowing
                // store-and-forward, with every Flags2 bit clear.
                m_RuleSetEntity.Flags = (int)RuleSetFlagsKeys.InheritSecurity + (int)RuleSetFlagsKeys.UseJournaling + (int)RuleSetFlagsKeys.AllowStoreAndForward;
                m_RuleSetEntity.Flags2 = 0;
                m_RuleSetEntity.RuleSetName = "";
                m_RuleSetEntity.RuleSetDesc = "";
                m_RuleSetEntity.RuleSetSeq = 100;
                m_RuleSetEntity.PriorityAdjust = 0;
                m_RuleSetEntity.ScheduleId = System.Guid.Empty;
                if (this.m_RuleSetEntity.DesktopFolderId == Guid.Empty)
                {
                    // No parent folder means a restore job, the same rule RefreshRuleSet applies
                    // to stored jobs.
                    this.m_RuleSetEntity.Flags = this.m_RuleSetEntity.Flags | (int)RuleSetFlagsKeys.IsRestore;
                }
                if (IsRestore)
                {
                    // A restore always gets the manual-start schedule and the Scheduled bit.
                    m_RuleSetEntity.ScheduleId = MFTEnums.ManualStartScheduleId;
                    m_RuleSetEntity.Flags |= (int)RuleSetFlagsKeys.Scheduled; // Must always be scheduled for restores
                }
                else
                {
                    // Any other job starts out skipping temporary and hidden/system files.
                    m_RuleSetEntity.Flags |= (int)RuleSetFlagsKeys.OmitTemporaryFiles + (int)RuleSetFlagsKeys.OmitHiddenSystemFiles; // Default these to turned on

                }
                m_RuleSetEntity.IsEnabled = false;
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }

        /// <summary>
        /// Runs the checks that belong to one tab. None runs the name, logging and multi-way checks
        /// used before saving. Tabs not listed, such as Scheduling or Options, have no checks here.
        /// Exceptions are reported, not rethrown.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                switch (TabType)
                {
                    case PropTabItem.UIPropertyTabs.None:
                        ValidateName();
                        ValidateLogging();
                        ValidateMultiWayWithArchive();
                        break;
                    case PropTabItem.UIPropertyTabs.RuleSetDefineRule:
                        ValidateRulesForWizard();
                        break;
                    case PropTabItem.UIPropertyTabs.RuleSetDefRootPaths:
                        ValidateRootsForWizard();
                        break;
                    case PropTabItem.UIPropertyTabs.RuleSetGeneral:
                        ValidateName();
                        break;
                    case PropTabItem.UIPropertyTabs.RuleSetLogging:
                        ValidateLogging();
                        break;
                    case PropTabItem.UIPropertyTabs.Security:
                        break;
                }


            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Adds a rule to a saved job through the rule wizard. "insertafter" and "insertbefore"
        /// need a rule node selected in the tree; any other parameter appends the rule at the end.
        /// </summary>
        public void CreateNewRule(string CommandParm)
        {
            int intTraceLevel = 0;
            bool ReseqRules = false;
            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".CreateNewRule"), SPIBase.EnterExitTraceLevels.AppLevel);

                RuleObject NewRule = null;
	            short RuleNumberToUse = 0;
                // Example: with rule 2 selected, "insertafter" targets number 3 and "insertbefore"
                // targets number 2.
                if (CommandParm == "insertafter")
                {
                    if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.Rule)
                    {
                        Globals.g_WPFThemes.DisplayAlert("You must select the Rule node to insert the new Rule.");
                        return;
                    }
                    RuleNumberToUse = System.Convert.ToInt16(((RuleObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RuleNumber + 1);
                }
                else if (CommandParm == "insertbefore")
                {
                    if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.Rule)
                    {
                        Globals.g_WPFThemes.DisplayAlert("You must select the Rule node to insert the new Rule.");
                        return;
                    }
                    RuleNumberToUse = ((RuleObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RuleNumber;
                }
                // Create our own context to save rather than just use the passed one
                using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
                    EntitiesContext.RuleSets.Attach(m_RuleSetEntity);
                    // Appending uses the highest existing number plus one, and 1 when the job has
                    // no rules yet.
                    if (RuleNumberToUse == 0)
                    {
                        short MaxRuleNum = EntitiesContext.Rules.Where(r => r.RuleSetId == this.RuleSetId).OrderByDescending(r => r.RuleNumber).Select(r => r.RuleNumber).FirstOrDefault();
                        if (MaxRuleNum == 0)
                        {
                            RuleNumberToUse = 1;
                        }
                        else
                        {
                            RuleNumberToUse = System.Convert.ToInt16((MaxRuleNum + 1));
                        }
                    }
                    else
                    {
                        // Rules at or above the target number move up by one in this tracked
                        // context. Example: rules 1, 2, 3 with target 3 leave rule 3 as 4, freeing
                        // number 3 for the new rule.
                        foreach (var rule in EntitiesContext.Rules.Where(fn => fn.RuleSetId == m_RuleSetEntity.RuleSetId))
                        {
                            if (rule.RuleNumber >= RuleNumberToUse)
                            {
                                rule.RuleNumber = System.Convert.ToInt16((rule.RuleNumber + 1));
                            }
                        }
                        ReseqRules = true;
                    }
                    NewRule = new RuleObject(null, this, (PermissionGrantedFlags)0, RuleNumberToUse);

                    // If the rule wizard does not succeed, the method returns before any save, and
                    // the renumbering above is discarded with the context.
                    if (!NewRule.CreateWithWizard())
                        return;
                    // Clean up & save it now
                    if (ReseqRules)
                    {
                        // The renumbered rows are saved only after the new rule was created.
                        // Appending changed no rows, so nothing needs saving here.
                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    }
                }

                // Insert after selected node
                Globals.g_MFTDesktopRoots.AddDesktopTreeNode(NewRule, MFTTreeNode.MFTNodeType.Rule, true);
                // The tree and the hub are updated only on success, because a failed wizard
                // returned earlier.
                Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet, Flags = MFTDBUpdate.MFTDBUpdate_Flags.None, KeyGUID = m_RuleSetEntity.RuleSetId });
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }

        }

        /// <summary>
        /// Opens the root path wizard for this saved job. The hub is notified whatever the wizard
        /// returns.
        /// </summary>
        public void CreateNewRootPath()
        {
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".CreateNewRootPath"), SPIBase.EnterExitTraceLevels.AppLevel);
                RootPathObject NewRoot = new RootPathObject(null, m_RuleSetEntity.RuleSetId, this);
                NewRoot.CreateWithWizard();
                Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet, Flags = MFTDBUpdate.MFTDBUpdate_Flags.None, KeyGUID = m_RuleSetEntity.RuleSetId });
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }

        }
        /// <summary>
        /// Checks that a fully enabled job has rules and a usable mix of enabled root paths, and
        /// collects every problem into one error on IsEnabled. Disabled and partially disabled
        /// states clear the error and skip the checks.
        /// </summary>
        private void ValidateEnabling()
        {
            try
            {
                // Cleared first so that an earlier error disappears once the job is valid or no
                // longer enabled.
                UpdatePropertyError("IsEnabled", "");
                // No enabling required
                if (!m_IsEnabled)
                    return;

                // First check that we have at least 1 rule and enabled root paths
                string PropError = "";
                using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
                    List<Rule> RulesList = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Rules.Where(rs => rs.RuleSetId == this.m_RuleSetEntity.RuleSetId).ToList(), "RulesList");
                    bool HasRules = false;
                    bool HasCopyAction = false;
                    foreach (Rule r in RulesList)
                    {
                        HasRules = true;

                        // Remembers whether any rule uses the copy method, for the source-path
                        // check further down.
                        if (r.Method == (int)RuleMethods.GRANT_COPY)
                            HasCopyAction = true;
                    }

                    if (HasRules == false)
                    {
                        PropError = "You must define one or more rules for this job." + Environment.NewLine + Environment.NewLine;
                    }

                    // Archive paths are counted both as archive paths and as one-way destinations,
                    // whatever their source or destination settings; only non-archive paths are
                    // sorted into multi-way, source-only and destination-only.
                    int MultiWaysPathsForArchivePaths = 0;
                    int MultiWaysPaths = 0;
                    int OneWaySourcePaths = 0;
                    int OneWayDestPaths = 0;
                    List<RootPath> RootList = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.RootPaths.Where(rp => rp.RuleSetId == this.m_RuleSetEntity.RuleSetId && (rp.Flags & (int)RootPathFlagsKeys.DeletedOnFileSystem) == 0).ToList(), "RootList");
                    foreach (RootPath rp in RootList)
                    {
                        if (rp.IsEnabled)
                        {
                            if ((rp.Flags & (int)RootPathFlagsKeys.IsArchivePath) != 0)
                            {
                                MultiWaysPathsForArchivePaths++;
                                if (rp.IsSource && !IsRestore)
                                {
                                    // Do not allow sources on an archive path
                                    PropError = PropError + "You cannot define an Archive path to be a source. " + Environment.NewLine + Environment.NewLine;
                                }
                                else if (rp.IsDestination && IsRestore)
                                {
                                    // Do not allow dest on an archive path
                                    PropError = PropError + "The source root must be an Archive for restores." + Environment.NewLine + Environment.NewLine;
                                }
                                OneWayDestPaths++;
                            }
                            else if (rp.IsSource && rp.IsDestination)
                            {
                                MultiWaysPaths++;
                            }
                            else if (rp.IsSource)
                            {
                                OneWaySourcePaths++;
                            }
                            else
                            {
                                OneWayDestPaths++;
                            }
                        }
                    }

                    // Only enabled paths among those not marked deleted on the file system were
                    // counted, so disabled paths do not satisfy this check.
                    if ((MultiWaysPaths + MultiWaysPathsForArchivePaths + OneWayDestPaths + OneWaySourcePaths) == 0)
                    {
                        PropError = PropError + "You must define and enable one or more root paths for this job." + Environment.NewLine + Environment.NewLine;
                    }

                    // Exactly one multi-way path is an error; zero or two or more pass.
                    if (MultiWaysPaths > 0 && MultiWaysPaths < 2)
                    {
                        PropError = PropError + "To perform a multi-way mirror there must be at least two enabled multi-way root paths.";
                    }

                    // Example: two source-only paths plus one archive path give two sources and
                    // one destination, which is an error. Two sources with no destination pass
                    // this check.
                    if (OneWaySourcePaths > 1 && OneWayDestPaths > 0)
                    {
                        PropError = PropError + "There can only be one one-way source root defined." + Environment.NewLine + Environment.NewLine;

                    }

                    // Source-only jobs get an informational alert rather than an error, and only
                    // when no other error was found.
                    if (OneWaySourcePaths > 0 && OneWayDestPaths == 0 && string.IsNullOrEmpty(PropError))
                    {
                        Globals.g_WPFThemes.DisplayAlert("You are activating a Job that contains only source root paths. The root paths will be monitored for statistics only.  No actions will be generated.");

                    }

                    // A copy rule needs a source, either a source-only path or a multi-way path.
                    if (HasCopyAction && MultiWaysPaths == 0 && OneWaySourcePaths == 0)
                    {
                        PropError = PropError + "You must define And enable a source root path when using a Copy rule." + Environment.NewLine + Environment.NewLine;
                    }
                }


                if (!string.IsNullOrEmpty(PropError))
                {
                    this.UpdatePropertyError("IsEnabled", PropError);
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// A wizard-only check: the rule tab needs at least one rule in WizardRules. The error is
        /// cleared first, so it goes away once a rule is added.
        /// </summary>
        private void ValidateRulesForWizard()
        {
            try
            {
                this.UpdatePropertyError("WizardRules", "");

                // Check that we have at least 1 rule
                if (WizardRules.Count == 0)
                {
                    this.UpdatePropertyError("WizardRules", "You must define one or more rules for this job." + Environment.NewLine + Environment.NewLine);
                }

            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }

        }

        /// <summary>
        /// The wizard's version of the root path checks, run on the unsaved WizardRootPaths and
        /// WizardRules. Archive paths are also sorted by their source and destination settings
        /// here, and restores need exactly one source-only and one destination-only path.
        /// </summary>
        private void ValidateRootsForWizard()
        {
            try
            {
                this.UpdatePropertyError("WizardRootPaths", "");

                string PropError = "";

                bool HasCopyAction = false;
                // The copy-rule check uses the wizard's rules, since the rules are not saved yet.
                foreach (RuleObject r in WizardRules)
                {
                    if (r.RuleMethod == (int)RuleMethods.GRANT_COPY)
                        HasCopyAction = true;
                }

                int MultiWaysPathsForArchivePaths = 0;
                int MultiWaysPaths = 0;
                int OneWaySourcePaths = 0;
                int OneWayDestPaths = 0;
                foreach (RootPathObject rp in WizardRootPaths)
                {
                    if (rp.IsEnabled)
                    {
                        if (rp.IsArchivePath)
                        {
                            MultiWaysPathsForArchivePaths++;

                            if (rp.IsSource && !IsRestore)
                            {
                                // Do not allow sources on an archive path
                                PropError = PropError + "You cannot define an Archive path to be a source. " + Environment.NewLine + Environment.NewLine;
                            }
                            else if (rp.IsDestination && IsRestore)
                            {
                                // Do not allow dest on an archive path
                                PropError = PropError + "The source root must be an Archive for restores." + Environment.NewLine + Environment.NewLine;
                            }
                        }
                        // Because there is no else after the archive block, an archive path is
                        // also counted as multi-way, source or destination. Example: a restore
                        // whose archive path is source-only, plus one plain destination, counts
                        // one source and one destination and passes.
                        if (rp.IsSource && rp.IsDestination)
                        {
                            MultiWaysPaths++;
                        }
                        else if (rp.IsSource)
                        {
                            OneWaySourcePaths++;
                        }
                        else
                        {
                            OneWayDestPaths++;
                        }
                    }
                }

                // The archive counter is left out of this sum, but every archive path was also
                // counted in one of the other three.
                if ((MultiWaysPaths + OneWayDestPaths + OneWaySourcePaths) == 0)
                {
                    PropError = PropError + "You must define and enable one or more root paths for this job." + Environment.NewLine + Environment.NewLine;
                }


                if (MultiWaysPaths > 0 && MultiWaysPaths < 2)
                {
                    PropError = PropError + "To perform a multi-way mirror there must be at least two enabled multi-way root paths." + Environment.NewLine + Environment.NewLine;
                }

                if (OneWaySourcePaths > 1 && OneWayDestPaths > 0)
                {
                    PropError = PropError + "There can only be one one-way source root defined." + Environment.NewLine + Environment.NewLine;
                }

                // Example: a restore with one source and two destinations fails, as does one with
                // a multi-way path, since that counts as neither a source-only nor a
                // destination-only path.
                if (IsRestore == true)
                {
                    if (!(OneWaySourcePaths == 1 && OneWayDestPaths == 1))
                    {
                        PropError = PropError + "A restore must have exactly one source path and one destination path. " + Environment.NewLine + Environment.NewLine;
                    }
                }

                // As with enabling, a source-only setup only gets an informational alert, and only
                // when there are no errors.
                if (OneWaySourcePaths > 0 && OneWayDestPaths == 0 && string.IsNullOrEmpty(PropError))
                {
                    Globals.g_WPFThemes.DisplayAlert("You are creating a Job that contains only source root paths. The root paths will be monitored for statistics only.  No actions will be generated.");
                }

                if (HasCopyAction && MultiWaysPaths == 0 && OneWaySourcePaths == 0)
                {
                    PropError = PropError + "You must define and enable a source root path when using a Copy rule." + Environment.NewLine + Environment.NewLine;

                }

                if (!string.IsNullOrEmpty(PropError))
                {
                    this.UpdatePropertyError("WizardRootPaths", PropError);
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Load the alert definitions
        /// </summary>
        private void LoadAlertDefns()
        {
            // Rebuilds m_AlertDefns from the job's alert filters: one AlertDefnObj per distinct
            // definition id, in id order. Uses Permissions, so it has to run after they are
            // computed.
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + "." + MethodBase.GetCurrentMethod().Name), SPIBase.EnterExitTraceLevels.AppLevel);

                m_AlertDefns.Clear();

                // Create our own context to save rather than just use the passed one
                using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MftEntWrapper.MFTEntities;

                    // Distinct removes the repeats that come from several filters sharing one
                    // definition.
                    foreach (var AlertDefnId in EntityHelper.ExecuteLinqQuery(() => EntitiesContext.AlertFilters.AsNoTracking().Where(af => af.RuleSetId == m_RuleSetEntity.RuleSetId).OrderBy(af => af.AlertDefnId).Select(af => af.AlertDefnId).Distinct().ToList(), "AlertDefnIds"))
                    {

                        AlertDefn DefnEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.AlertDefns.AsNoTracking().Where(ad => ad.AlertDefnId == AlertDefnId).FirstOrDefault(), "AlertDefn");
                        // A definition id with no AlertDefns row is skipped rather than added as
                        // an empty object.
                        if (DefnEntity != null)
                        {
                            m_AlertDefns.Add(new AlertDefnObj(DefnEntity, m_RuleSetEntity.RuleSetId, this.Permissions, this));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }

        /// <summary>
        /// Adds a new rule through the wizard to this job - should only be called as part of the creation process
        /// </summary>
        public void AddRuleWithWizard()
        {
            // Adds a rule to the wizard list through a nested rule wizard, numbered one past the
            // current count. A rule is added only when that wizard reports success.
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".AddRuleWithWizard"), SPIBase.EnterExitTraceLevels.AppLevel);

                // Create the rule to send as part of our wizard
                RuleObject NewRule = new RuleObject(null, this, (PermissionGrantedFlags)0, System.Convert.ToInt16((m_WizardRules.Count + 1)));

                // Pass the root path objects we have thus far
                if (AsWizard)
                    NewRule.WizardRootPaths = m_WizardRootPaths;

                // Launch the wizard
                if (NewRule.CreateWithWizard(WizardOptionFlags.IsNested))
                {
                    this.m_WizardRules.Add(NewRule);
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }

        /// <summary>
        /// Removes a rule from our wizard list
        /// </summary>
        /// <param name="RuleToRemove">The rule we are removing</param>
        public void RemoveWizRule(RuleObject RuleToRemove)
        {
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".RemoveWizRule"), SPIBase.EnterExitTraceLevels.AppLevel);
                // Removing a rule renumbers the rest from 1. Example: removing rule 2 of three
                // turns the old rule 3 into rule 2.
                this.m_WizardRules.Remove(RuleToRemove);
                for( int intCnt = 0; intCnt < m_WizardRules.Count; intCnt++)
                {
                    m_WizardRules[intCnt].RuleNumber = System.Convert.ToInt16((intCnt + 1));
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }

        /// <summary>
        /// Edits a rule in the list of wizard controlled rules
        /// </summary>
        /// <param name="RuleToEdit">The rule to edit</param>
        public void EditWizRule(RuleObject RuleToEdit)
        {
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".RemoveWizRule"), SPIBase.EnterExitTraceLevels.AppLevel);

                // Edits the rule in place, so the list needs no update here.
                RuleToEdit.EditWithWizard();
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }

        /// <summary>
        /// Add a new root path to our job through the nested wizard
        /// </summary>
        public void AddWizRootPath()
        {
            int intTraceLevel = 0;
            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".AddWizRootPath"), SPIBase.EnterExitTraceLevels.AppLevel);
                // Paths are added to the wizard list only when the nested root path wizard reports
                // success; nothing is saved until the job wizard finishes.
                RootPathObject NewRootPath = new RootPathObject(null, m_RuleSetEntity.RuleSetId, this);
                if (NewRootPath.CreateWithWizard(WizardOptionFlags.IsNested))
                {
                    this.m_WizardRootPaths.Add(NewRootPath);
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }

        public void RemoveWizRootPath(RootPathObject RootToRemove)
        {
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".RemoveWizRootPath"), SPIBase.EnterExitTraceLevels.AppLevel);
                // Unlike RemoveWizRule, nothing is renumbered, since root paths carry no sequence
                // number here.
                this.m_WizardRootPaths.Remove(RootToRemove);
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }

        }

        public void EditWizRootPath(RootPathObject RootToEdit)
        {
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".EditWizRootPath"), SPIBase.EnterExitTraceLevels.AppLevel);

                RootToEdit.EditWithWizard();
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }

        public void AddAlertFilter()
        {
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + "." + MethodBase.GetCurrentMethod().Name), SPIBase.EnterExitTraceLevels.AppLevel);

                // Creates an unsaved alert filter for this job, whose list of possible definitions
                // is then trimmed below.
                AlertDefnObj NewAlertDefn = new AlertDefnObj(null, m_RuleSetEntity.RuleSetId, (PermissionGrantedFlags)0, this);

                // Removes each definition already used by this job from the new filter's choices,
                // so the same definition cannot be added twice.
                foreach (AlertDefnObj ad in m_AlertDefns)
                {
                    int NewAlertIdx = -1;
                    for (int i = 0; i < NewAlertDefn.PossibleAlertDefnsForFilter.Count; i++)
                    {
                        if (NewAlertDefn.PossibleAlertDefnsForFilter[i].AlertDefnId == ad.AlertDefnEntity.AlertDefnId)
                        {
                            NewAlertIdx = i;
                            break;
                        }
                    }

                    if (NewAlertIdx != -1)
                    {
                        NewAlertDefn.PossibleAlertDefnsForFilter.RemoveAt(NewAlertIdx);
                    }
                }

                // Only a completed wizard adds the filter. HasChanges is raised either way.
                if (NewAlertDefn.CreateWithWizard(WizardOptionFlags.IsNested))
                {
                    m_AlertDefns.Add(NewAlertDefn);
                }

                this.RaiseHasChanges();
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }

        public void DeleteAlertFilter(AlertDefnObj AlertToRemove)
        {
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + "." + MethodBase.GetCurrentMethod().Name), SPIBase.EnterExitTraceLevels.AppLevel);

                // The local list only changes when DeleteItem reports success.
                if (AlertToRemove.DeleteItem())
                {
                    m_AlertDefns.Remove(AlertToRemove);
                }
                this.RaiseHasChanges();
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }


		/// <summary>
		/// Loads the security items for this job
		/// </summary>
		private void LoadSecurity()
		{
			// Rebuilds m_SecurityItems from the global security table: the job's own rows, plus
			// inherited rows when m_SecurityIsInherited is set, sorted by group name. It reads the
			// field SetOriginalValues loads, so it has to run after SetOriginalValues.
			int intTraceLevel = 0;

			try
			{
				intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".LoadSecurity"), SPIBase.EnterExitTraceLevels.AppLevel);

				// The list of pending deletions is dropped as well, so this discards any unsaved
				// security edits.
				m_SecurityItems.Clear();
				m_DeletedSecurityItems.Clear();
				if (m_RuleSetEntity == null)
					return;

				// Rows with this job's RuleSetId are the job's own items.
				var SecurityList = Globals.g_SecurityTable.Where(s => s.RuleSetId == m_RuleSetEntity.RuleSetId).ToList();

				// Add in our group security if we are inheriting it
				if (this.m_SecurityIsInherited)
				{
					if (IsRestore)
					{
						// Add in restore job security
						var RestoreSecurityList = Globals.g_SecurityTable.Where(s => s.DesktopFolderId == Guid.Empty && s.DesktopRootNodeType == (int) MFTEnums.DesktopRootNodeTypes.RestoreJobs).ToList();
						// A restore job inherits from the restore-jobs root entries rather than
						// from a folder.
						SecurityList.AddRange(RestoreSecurityList);
					}
					else
					{
						// Find the parent and look it up in it's security list
						DesktopFolderObject ParentGroupObj = (DesktopFolderObject)ParentObject;

						// These will be automatically selected
						if (ParentGroupObj != null)
							foreach (SecurityItem si in ParentGroupObj.SecurityItems)
								SecurityList.Add(si.SecurityEntity);
					}
				}

				foreach (Security secentity in SecurityList.OrderBy(fn => fn.GroupName))
				{
					// Rows without a RuleSetId, the ones taken from a folder or the restore root,
					// get true as the second argument, the same value InheritSecurityChanged
					// passes for parent rows.
					SecurityItem NewItem = new SecurityItem(secentity, (secentity.RuleSetId == Guid.Empty), false, this);
					m_SecurityItems.Add(NewItem);
				}
			}
			catch (Exception exc)
			{
				Globals.g_WPFThemes.DebugNotify(exc);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(intTraceLevel);
			}
		}

		/// <summary>
		/// Reacts to the user switching inheritance on or off. Switching on merges the parent's
		/// security into the list and queues the job's own duplicates for deletion. Switching off
		/// asks whether to copy, drop or keep the inherited items; a cancel sets IsNowInherited
		/// back to true through the ref parameter.
		/// </summary>
		protected override void InheritSecurityChanged(ref bool IsNowInherited)
		{
			int intTracelevel = 0;
			MessageBoxResult CopyResult = MessageBoxResult.None;
			try
			{
				intTracelevel = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".InheritSecurityChanged", SPIBase.EnterExitTraceLevels.AppLevel);

				//Copy parent (if present) security if true, else past security
				if (IsNowInherited == true)
				{
					//Load group entity, security items
					using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
					{
						MftEntities EntitiesContext = MftEntWrapper.MFTEntities;

						// Attach to us so that we get the group stuff we need
						EntitiesContext.RuleSets.Attach(m_RuleSetEntity);				
				        // Reading DesktopFolder works because the entity was just attached to this
				        // context.
				        DesktopFolder groupEntity = m_RuleSetEntity.DesktopFolder;
						List<Security> SecurityList = new List<Security>();
						// A folder with the IsRoot bit also inherits the root-level
						// NormalJobFolder entries, placed ahead of the folder's own entries.
						if ((groupEntity.Flags & (int)DesktopFolderFlagsKeys.IsRoot) != 0)
						{
							SecurityList = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Securities.AsNoTracking().Where(a => a.DesktopFolderId == Guid.Empty && a.DesktopRootNodeType == (int)MFTEnums.DesktopRootNodeTypes.NormalJobFolder).OrderBy(a => a.GroupName).ToList(), "InheritedSecuriy");
						}
						// Folder rows with an empty RuleSetId are the folder's own security, not
						// entries of other jobs in it.
						List<Security> GroupSecurityList = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Securities.AsNoTracking().Where(a => a.DesktopFolderId == m_RuleSetEntity.DesktopFolderId && a.RuleSetId == Guid.Empty).OrderBy(a => a.GroupName).ToList(), "GroupSecurity");
						SecurityList.AddRange(GroupSecurityList);

						//Remove local items that the parent also holds
						var UninheritedItems = m_SecurityItems.Where(si => si.IsInherited == false).ToList();
						foreach (SecurityItem SecItem in UninheritedItems)
						{
							// A local item whose group name also appears among the inherited rows
							// is marked deleted. Example: local "Admins" plus inherited "Admins"
							// leaves only the inherited item in the list.
							if (SecurityList.FirstOrDefault(fn => fn.GroupName == SecItem.GroupName) != null)
							{
								m_DeletedSecurityItems.Add(SecItem);
								SecItem.IsDeleted = true;
							}
						}
						// Also removes items queued for deletion earlier; Remove on an item that
						// is not in the list does nothing.
						foreach (SecurityItem SecItem in m_DeletedSecurityItems)
						{
							UninheritedItems.Remove(SecItem);
						}

                        foreach (Security SecurityEntity in SecurityList)
                        {
                            UninheritedItems.Add(new SecurityItem(SecurityEntity, true, false, this));
                        }

                        // Rebuilt into the same observable collection, so existing bindings keep
                        // working, sorted by group name.
                        m_SecurityItems.Clear();
                        foreach (var TT in UninheritedItems.OrderBy(fn => fn.GroupName)) // This is necessary b/c of the above securityItem.items.ADds
                            m_SecurityItems.Add(TT);
                    }
					if (m_SecurityItems.Count != 0)
					{
						SelectedSecurityItem = this.m_SecurityItems.First();
					}
				}
				else
				{
					// Yes copies the inherited items into local ones, No drops them, and Cancel
					// keeps inheritance on.
					CopyResult = MessageBox.Show("Should Parent's security be copied to this object?", string.Empty, MessageBoxButton.YesNoCancel);

					//Make local copy
					if (CopyResult == MessageBoxResult.Yes)
					{
						List<SecurityItem> RemovedItems = new List<SecurityItem>();
						List<SecurityItem> AddedItems = new List<SecurityItem>();
						// Additions and removals are collected first and applied afterwards,
						// because a collection cannot be changed while a foreach is enumerating
						// it.
						foreach (SecurityItem securityItem in m_SecurityItems)
						{
							if (securityItem.IsInherited == true)
							{
								// The clone is tied to this job's folder and RuleSetId.
								SecurityItem NewItem = securityItem.Clone(0, 0, m_RuleSetEntity.DesktopFolderId, Guid.Empty, m_RuleSetEntity.RuleSetId, Guid.Empty, Guid.Empty);
								AddedItems.Add(NewItem);
								RemovedItems.Add(securityItem);
							}
						}
						foreach (SecurityItem securityItem in AddedItems)
						{
							m_SecurityItems.Add(securityItem);
						}
						foreach (SecurityItem securityItem in RemovedItems)
						{
							m_SecurityItems.Remove(securityItem);
						}
					}

					//Removing inherited permissions
					else if (CopyResult == MessageBoxResult.No)
					{
						// Iterates over a copy so that removing from m_SecurityItems does not
						// break the enumeration.
						var TempHash = new List<object>(m_SecurityItems);
						foreach (SecurityItem securityItem in TempHash)
						{
							if (securityItem.IsInherited == true)
							{
								m_SecurityItems.Remove(securityItem);
							}
						}
					}

					// User might cancel, reset to true
					else
					{
						// Through the ref parameter the caller sees inheritance switched back on.
						IsNowInherited = true;
					}
					if (m_SecurityItems.Count != 0)
					{
						SelectedSecurityItem = this.m_SecurityItems.OrderBy(si => si.GroupName).First();
					}
				}

				RaiseHasChanges();
			}
			catch (Exception exc)
			{
				Globals.g_WPFThemes.DebugNotify(exc);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(intTracelevel);
			}
		}

		/// <summary>
		/// Offers the other job folders, shows the move dialog, checks write permission on the
		/// chosen folder, then saves the new folder id and moves the tree node.
		/// </summary>
		public void MoveToNewGroupFolder()
        {
            int intTraceLevel = 0;

            try
            {
                intTraceLevel = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".MoveToNewGroupFolder"), SPIBase.EnterExitTraceLevels.AppLevel);
                using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MftEntWrapper.MFTEntities;

                    // Excludes the current folder and the empty-id entry.
                    List<DesktopFolder> FolderList = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.DesktopFolders.AsNoTracking().Where(a => a.DesktopFolderId != m_RuleSetEntity.DesktopFolderId && a.DesktopFolderId != Guid.Empty).OrderBy(a => a.FolderName).ToList(), "FolderList");
                    foreach (DesktopFolder gf in FolderList)
                    {
                        m_AvailableGroupFoldersForMove.Add(gf);
                    }

                }

                // With nothing to choose from, the dialog is not shown.
                if (m_AvailableGroupFoldersForMove.Count == 0)
                {
                    Globals.g_WPFThemes.DisplayAlert("There are no available Job Groups for this move.");
                    return;
                }

                MoveToNodeControl MoveToNodeControlObj = new MoveToNodeControl();
                // The dialog content binds to this object, which is how it offers
                // AvailableGroupFoldersForMove and sets MoveDestinationNode.
                MoveToNodeControlObj.DataContext = this;

                DialogWindow DialogWindowObj = new DialogWindow
                {
                    Owner = System.Windows.Application.Current.MainWindow,
                    Title = "Choose Destination",
                    DialogContent = { Content = MoveToNodeControlObj }
                };
                if (DialogWindowObj.ShowDialog() == true)
                {
                    if (MoveDestinationNode == null)
                    {
                        Globals.g_WPFThemes.DisplayAlert("Destination was not selected.  Move request ignored.");
                        return;
                    }
                    // Make sure we have permissions to this folder
                    DesktopFolderObject GroupObj = new DesktopFolderObject(MoveDestinationNode);
                    // The destination's effective rights must include GrantedSecurityWrite;
                    // otherwise the move is ignored.
                    if ((GroupObj.Permissions & PermissionGrantedFlags.GrantedSecurityWrite) == 0)
                    {
                        Globals.g_WPFThemes.DisplayAlert("You do not have permissions to modify Job Group " + MoveDestinationNode.FolderName + ".  Move request ignored.");
                        return;
                    }

                    // Goes through the setter so that the key is recorded and ApplyUpdates writes
                    // it to the entity.
                    this.DesktopFolderId = MoveDestinationNode.DesktopFolderId;
                    ApplyUpdates();
                    // Uses the tree's selected item, so the moved job is expected to be the
                    // selected node.
                    Globals.g_MFTDesktopRoots.SelectedTreeItem.ParentNode.Children.Remove(Globals.g_MFTDesktopRoots.SelectedTreeItem);
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.RuleSet, true);
                    Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet, Flags = MFTDBUpdate.MFTDBUpdate_Flags.None, KeyGUID = m_RuleSetEntity.RuleSetId });
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(intTraceLevel);
            }
        }


        /// <summary>
        /// Called whenever we change the collection - right now, only need to respond to adds w.r.t resequencing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_RulesCollection_Changed(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // Only additions renumber: every rule is numbered 1..n in collection order.
                // Example: after an insert, rules in order A, B, C get 1, 2, 3. Removals and moves
                // leave the numbers as they are.
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        short RuleNumberToUse = 1;
                        foreach (RuleObject ro in RulesCollection)
                        {
                            ro.RuleNumber = RuleNumberToUse;
                            RuleNumberToUse++;
                        }
                        this.RaiseHasChanges();
                        break;
                    default:
                        break;
                }

            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Refills m_RulesCollection from the database in RuleNumber order, reusing the shared
        /// RuleObject for each RuleId from g_RuleDictionary, and creating and registering one when
        /// it is missing.
        /// </summary>
        internal void LoadRules()
        {
            try
            {
                if (m_RulesCollection == null)
                {
                    m_RulesCollection = new ObservableCollection<RuleObject>();
                }
                // The handler is detached during the reload so that each Add below does not
                // renumber the rules and raise HasChanges; it is attached again once loading is
                // done.
                m_RulesCollection.CollectionChanged -= m_RulesCollection_Changed;
                m_RulesCollection.Clear();

                using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
                    foreach (Rule rul in EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Rules.AsNoTracking().OrderBy(r => r.RuleNumber).Where(r => r.RuleSetId == this.m_RuleSetEntity.RuleSetId).ToList(), "RulesForRuleSet"))
                    {
                        RuleObject RuleObj = null;
                        // Reusing the cached object keeps one RuleObject per rule across the
                        // desktop, so pending edits on it survive a reload.
                        if (!Globals.g_RuleDictionary.TryGetValue(rul.RuleId, out RuleObj))
                        {
                            RuleObj = new RuleObject(rul, this, this.Permissions, rul.RuleNumber);
                            Globals.g_RuleDictionary.Add(rul.RuleId, RuleObj);
                        }
                        m_RulesCollection.Add(RuleObj);
                    }
                }
                m_RulesCollection.CollectionChanged += m_RulesCollection_Changed;
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }
        /// <summary>
        /// Requires a non-empty name and, only when the name was edited, one no other job already
        /// uses. An unchanged name is never checked against the database.
        /// </summary>
        private void ValidateName()
        {
            try
            {
                this.UpdatePropertyError("ObjectName", null);
                if (string.IsNullOrEmpty(m_RuleSetName))
                {
                    this.UpdatePropertyError("ObjectName", "You must specify a name for your Job. ");
                }
                else if (m_ChangedHash.ContainsKey("ObjectName"))
                {
                    // Create our own context to save rather than just use the passed one
                    using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                    {
                        MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
                        // The query excludes this job's own id, so keeping its current name does
                        // not count as a clash.
                        if (EntityHelper.ExecuteLinqQuery(() => EntitiesContext.RuleSets.AsNoTracking().Where(r => r.RuleSetName == m_RuleSetName && r.RuleSetId != this.RuleSetId).Select(r => true).FirstOrDefault(), "AlreadyExists"))
                        {
                            this.UpdatePropertyError("ObjectName", "Your new Job name is already in use. You must choose a different name or cancel your changes. ");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Accepts K, D, H and M in any case, and any number of times each. Example: "kXz" gives
        /// the error "Invalid trace option codes=X, Z. ". An empty string is valid.
        /// </summary>
        private void ValidateLogging()
        {
            this.UpdatePropertyError("TraceOptionCodes", "");
            System.Text.StringBuilder strB = new System.Text.StringBuilder(10);
            foreach (char c in TraceOptionCodes.ToUpper().ToArray())
            {
                switch (c)
                {
                    case 'K':
                        break;
                    case 'D':
                        break;
                    case 'H':
                        break;
                    case 'M':
                        break;
                    default:
                        if (strB.Length == 0)
                        {
                            strB.Append(c);
                        }
                        else
                        {
                            strB.Append(", " + c.ToString());
                        }
                        break;
                }
            }
            if (strB.Length != 0)
            {
                this.UpdatePropertyError("TraceOptionCodes", string.Format("Invalid trace option codes={0}. ", strB));
            }
        }

        /// <summary>
        /// Rebuilds the schedule choices: the inherit entry with an empty id first, then the
        /// entries from AddSchedulingDisplayObjects. The previous selection is restored by id, or
        /// null when that id is no longer offered.
        /// </summary>
        internal void LoadSchedulingObjects()
        {
            try
            {
                // Saved before clearing, because the SelectedSchedObj object belongs to the list
                // that is about to be rebuilt.
                Guid SchedulingId = Guid.Empty;
                if (this.SelectedSchedObj != null)
                {
                    SchedulingId = this.SelectedSchedObj.ID;
                }
                m_SchedulingObjs.Clear();
                SchedulingDisplayObject NewSchedObj = new SchedulingDisplayObject { ID = Guid.Empty, Name = "(Inherit From Parents)" };
                m_SchedulingObjs.Add(NewSchedObj);


                // The second argument is true only for a non-restore job that uses change
                // journals; it decides which schedules are added.
                Globals.AddSchedulingDisplayObjects(m_SchedulingObjs, UseChangeJournals && !IsRestore);
                // Goes through the setter, so selection and hold-visibility change events are
                // raised.
                this.SelectedSchedObj = SchedulingObjs.Where((SchedulingDisplayObject s) => s.ID == SchedulingId).FirstOrDefault();
            }

            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }

        }

        /// <summary>
        /// Assigns the proper image to the node
        /// </summary>
        internal override void SetObjectImageName()
        {
            // If we are deleting, don't call base object method because it assumes we have an entity
            if (m_RuleSetEntity == null)
            {
                // Without an entity there are no flags to read, so a fixed disabled icon is used.
                this.ObjectImageName = "DisabledRuleSetIcon";
            }
            else
            {
                // The icon family is Restore for a job without a folder, Scheduled when the job
                // has a schedule id and some schedule applies, and Backup otherwise. Example: a
                // job in a folder with a schedule id but no Scheduled bit anywhere uses Backup.
                SyncObjectTypes TypeRuleSet = SyncObjectTypes.Backup;
                if (DesktopFolderId == Guid.Empty)
                {
                    TypeRuleSet = SyncObjectTypes.Restore;
                }
                else if (this.ScheduleId != Guid.Empty && this.UsesSchedule)
                {
                    TypeRuleSet = SyncObjectTypes.Scheduled;
                }
                string StatusText = ObjectImageTooltipText;
                // StatusIconInfo returns the icon name and updates the tooltip text through the
                // ref argument.
                ObjectImageName = SPIEnums.StatusIconInfo(TypeRuleSet, this.ObjectStatus, true, false, false, ref StatusText);
                ObjectImageTooltipText = StatusText;
                this.OnPropertyChanged("TreeNodeText",true);
                this.OnPropertyChanged("RuleSetImageTooltipText", true);
            }
        }
        /// <summary>
        /// After creation or a save, warns when the job's first copy rule has both multi-way and
        /// archive paths but no security root path set, and then marks the job disabled.
        /// </summary>
        private void ValidateMultiWayWithArchive()
        {
            try
            {
                if (AsWizard == true) return; // Don't need to do anything until initial create steps are done

                using (MFTEntitiesWrapper MftEntWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = MftEntWrapper.MFTEntities;
                    // Only the first copy rule found is checked.
                    Rule rule = EntitiesContext.Rules.AsNoTracking().Where(r => r.RuleSetId == this.RuleSetEntity.RuleSetId && r.Method == (int)RuleMethods.GRANT_COPY).FirstOrDefault();
                    if (rule == null)
                    {
                        return;  // We're done here
                    }

                    RuleObject ArchRule = null;
                    // Uses the shared RuleObject for that rule when one exists, and creates and
                    // registers one otherwise.
                    if (Globals.g_RuleDictionary.TryGetValue(rule.RuleId, out ArchRule) == false)
                    {
                        ArchRule = new RuleObject(rule, this, this.Permissions, 0);
                        Globals.g_RuleDictionary.Add(rule.RuleId, ArchRule);
                    }

                    // Setting IsDisabled goes through its setter, which also clears the enabled
                    // and partially disabled states. The change stays pending until the job is
                    // saved.
                    if (ArchRule.HasMultiwayPaths == true && ArchRule.HasArchivePath == true && ArchRule.SecurityRootPathId == Guid.Empty)
                    {
                        Globals.g_WPFThemes.DisplayAlert("Your job has multi-way root paths and an archive path. If you have multiple source or multi-way paths, you must specify a specific source root for the archive on the 'Copy Security' tab of the Rule. ");
                        // We should really pop the window here but it's too complicated to do for this corner case, just disable and say to re-enable
                        IsDisabled = true;
                    }
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

	#endregion Private Methods
	}
}
