/*
 * Wraps one desktop folder row, either a job group or an endpoint group with its EndpointRootPath
 * row, as an editable tree object. The constructors load the entity, register the object in
 * Globals.g_RuleSetGroupDictionary and derive its status icon, while SetOriginalValues copies
 * columns and flag bits into backing fields and caches them as originals. ApplyUpdates writes back
 * only the changed keys, saves rule sets and security items, commits when it owns the context and
 * notifies the hub. CreateWithWizard builds a new entity and steps through RunWizard before
 * saving. Ancestors are walked through the database or the group dictionary to resolve inherited
 * schedules and security.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MFTDbHubLib;
using MFTConnectorLib;
using JalmeDor;
using LandaRia;
using SPIWPFLib;
using MFTCommonLib;
using SPIStdEnumLib;
using SPIStdBaseWLib;
using WelreRix;
using static SPIStdEnumLib.SPIEnums;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDesktop
{
    public class DesktopFolderObject : MFTObject
    {
        #region Members
        /// <summary>
        /// Prefix for the trace entry names passed to SPIEnter; SetOriginalValues rewrites it once
        /// the folder name is known.
        /// </summary>
        private string ModuleName = "DesktopFolderObject";
        private string m_FolderName = "";
        private string m_FolderDescription = "";
        /// <summary>
        /// The DesktopFolder row this object edits. It is replaced by CreateNewDesktopFolder, by
        /// RefreshDesktopFolderEntity and, for endpoint groups, by the tracked copy that
        /// ApplyUpdates queries. It is null for an object made with the parent-id constructor until
        /// the wizard creates the entity.
        /// </summary>
        private DesktopFolder m_DesktopFolderEntity;
        /// <summary>
        /// Set only for endpoint groups, either loaded in the constructor or built by
        /// CreateNewDesktopFolder. ApplyUpdates and RefreshDesktopFolderEntity test it for non-null
        /// to decide whether endpoint fields are written or agents are reloaded.
        /// </summary>
        private EndpointRootPath m_EndpointRootPathEntity = null;
        private List<PropTabItem> m_EndpointWizardUItabs = new List<PropTabItem>();
        /// <summary>
        /// Parent id for a new folder. SetOriginalValues overwrites it from the entity, and
        /// LoadSchedulingObjects treats Guid.Empty here as a top-level folder.
        /// </summary>
        private Guid m_ParentFolderId = Guid.Empty;
        private bool m_PromptForEnableComment = false;
        private bool m_PromptForDisableComment = false;
        private Server m_HubServer;
        /// <summary>
        /// Owner window for the alerts RunWizard shows during navigation; assigned in
        /// CreateWithWizard.
        /// </summary>
        private WizardWindow m_WizardWindow;
        private WizardWindow m_EndpointWizardWindow;
        /// <summary>
        /// Tabs that RunWizard steps through by WizPropertyIdx. It holds the same list object
        /// UIPropertyControls returned when the wizard started, not a copy.
        /// </summary>
        private List<PropTabItem> m_WizardPropertyControls;
        /// <summary>
        /// Choices for the scheduling tab, filled lazily through SchedulingObjs.
        /// LoadSchedulingObjects adds a placeholder with ID Guid.Empty before the real schedules.
        /// </summary>
        private ObservableCollection<SchedulingDisplayObject> m_SchedulingObjs = new ObservableCollection<SchedulingDisplayObject>();
        private SchedulingDisplayObject m_SelectedSchedObj = null;
        private Guid m_ScheduleId = Guid.Empty;
        private bool m_HoldSchedule = false;
        private bool m_IsDisabled = false;
        /// <summary>
        /// Rule sets (counted as jobs in TreeNodeText) directly in this group, filled lazily by
        /// RuleSetsCollection. HasChanges and ApplyUpdates scan it for unsaved rule-set edits.
        /// </summary>
        private ObservableCollection<RuleSetObject> m_RuleSetsCollection = new ObservableCollection<RuleSetObject>();
        #endregion
        #region Properties

        #region Endpoint Group Related Properties
        public string EndpointServerRootPath
        {
            get { return m_EndpointServerRootPath; }
            set
            {
                // The comparison ignores case and surrounding spaces, so changing C:\Data to
                // c:\data raises no change. When the current path is null or empty, any value is
                // stored, and a null value is stored as an empty string. The null test
                // short-circuits before ToUpperInvariant is called on the field.
                if (string.IsNullOrEmpty(EndpointServerRootPath) || (value ?? string.Empty).Trim(' ').ToUpperInvariant() != m_EndpointServerRootPath.ToUpperInvariant())
                {
                    m_EndpointServerRootPath = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Starts null. SetOriginalValues reads the endpoint columns only after this is non-null,
        /// which the constructor ensures for an endpoint group by assigning EndpointServerRootPath
        /// before RefreshDesktopFolder runs.
        /// </summary>
        private string m_EndpointServerRootPath = null;
        public bool EndpointServerIsDestination
        {
            get { return m_EndpointServerIsDestination; }
            set 
            { 
                if (value != m_EndpointServerIsDestination)
                {
                    m_EndpointServerIsDestination = value;
                    OnPropertyChanged();
                    OnPropertyChanged("SourceDestIsEnabled");
                }
            }
        }
        private bool m_EndpointServerIsDestination = false;
        public bool EndpointServerIsArchive
        {
            get { return m_EndpointServerIsArchive; }
            set 
            { 
                if (value != m_EndpointServerIsArchive)
                {
                    m_EndpointServerIsArchive = value;
                    OnPropertyChanged();
                    // Choosing archive forces the destination role on and the source role off, and
                    // SourceDestIsEnabled then turns false so the view cannot change them back.
                    // Clearing archive leaves both roles as they were. Example: Source true and
                    // Destination false, then Archive true, gives Source false and Destination
                    // true.
                    if (m_EndpointServerIsArchive)
                    {
                        EndpointServerIsDestination = true;
                        EndpointServerIsSource = false;
                    }
                    OnPropertyChanged("SourceDestIsEnabled");
                }
            }
        }
        private bool m_EndpointServerIsArchive = false;
        public bool EndpointServerIsSource
        {
            get { return m_EndpointServerIsSource; }
            set 
            { 
                if (value != m_EndpointServerIsSource)
                {
                    m_EndpointServerIsSource = value;
                    OnPropertyChanged();
                    // Raising ArchveDestIsEnabled lets the view disable the archive option while
                    // the path is a source, the counterpart of archive disabling the source and
                    // destination choices.
                    OnPropertyChanged("ArchveDestIsEnabled");
                }
            }
        }
        private bool m_EndpointServerIsSource = false;
        /// <summary>
        /// Together these keep archive and source exclusive in the view: archive locks the role
        /// checkboxes, and source locks the archive checkbox.
        /// </summary>
        public bool SourceDestIsEnabled { get { return !EndpointServerIsArchive; } }
        public bool ArchveDestIsEnabled { get { return !EndpointServerIsSource; } }

        /// <summary>
        /// Agent choices, refilled by AgentSelectionItem.LoadAgentList in the constructor,
        /// RefreshDesktopFolderEntity and CreateNewDesktopFolder. Entries without a ServerEntity
        /// are skipped wherever an agent id is matched or handed to the browse window.
        /// </summary>
        public ObservableCollection<AgentSelectionItem> AgentList { get; } = new ObservableCollection<AgentSelectionItem>();
      
        /// <summary>
        /// Agent id stored in the path row, with 0 meaning none. ApplyUpdates writes this value,
        /// not EndpointServerAgent, and ValidateByTab rejects 0 on the endpoint tab.
        /// </summary>
        public int EndpointServerAgentId
        {
            get { return m_EndpointServerAgentId; }
            set
            {
                if (value != m_EndpointServerAgentId)
                {
                    m_EndpointServerAgentId = value;
                    OnPropertyChanged();
                }
            }
        }
        private int m_EndpointServerAgentId = 0;
        private AgentSelectionItem _EndpointServerAgent = null;
        public AgentSelectionItem EndpointServerAgent
        {
            get { return _EndpointServerAgent; }
            set
            {
                if (value != _EndpointServerAgent)
                {
                    _EndpointServerAgent = value;
                    OnPropertyChanged("EndpointServerAgent", true);
                    // Keeps EndpointServerAgentId in step: a null selection gives id 0, otherwise
                    // the id of the chosen agent's server, so a selection reaches ApplyUpdates
                    // through the EndpointServerAgentId key.
                    if (_EndpointServerAgent == null)
                        EndpointServerAgentId = 0;
                    else
                        EndpointServerAgentId = _EndpointServerAgent.ServerEntity.ServerId;
                }
            }
        }
        /// <summary>
        /// Endpoint-only controls show when IsEndpointGroup is true and job-group controls
        /// otherwise. IsEndpointGroup raises no notification, so neither of these is re-raised when
        /// it is set.
        /// </summary>
        public Visibility EndpointGroupVisibility
        {
            get 
            {
                if (IsEndpointGroup)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        public Visibility JobGroupVisibility
        {
            get
            {
                if (IsEndpointGroup)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        #endregion

        #region Desktop Folder Properties

        public string FolderDescription
        {
            get { return m_FolderDescription; }
            set
            {
                // Stored trimmed of spaces, with null stored as empty. The comparison uses the
                // trimmed value, so adding only leading or trailing spaces is not a change.
                if ((value ?? string.Empty).Trim(' ') != m_FolderDescription)
                {
                    m_FolderDescription = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Each prompt flag maps to one Flags bit: SetOriginalValues reads the bit, and
        /// ApplyUpdates sets or clears it only when the flag changed.
        /// </summary>
        public bool PromptForEnableComment
        {
            get { return m_PromptForEnableComment; }
            set
            {
                if (value != m_PromptForEnableComment)
                {
                    m_PromptForEnableComment = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool PromptForDisableComment
        {
            get { return m_PromptForDisableComment; }
            set
            {
                if (value != PromptForDisableComment)
                {
                    m_PromptForDisableComment = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Read-only view of the current entity; LoadNestedDesktopSecurity reads a parent's flags
        /// through it.
        /// </summary>
        public DesktopFolder DesktopFolderEntity
        {
            get { return m_DesktopFolderEntity; }
        }
        public long ExecId
        {
            get { return _ExecId; }
            set
            {
                if (value != _ExecId)
                {
                    _ExecId = value;
                    OnPropertyChanged("ExecId", true);
                }
            }
        }
        long _ExecId;
        public override string TreeNodeText
        {
            get
            {
                string nodeText = string.Empty;
                nodeText = ObjectName;
                // Counts are shown only for a folder with a real id, and every read of this
                // property opens a context and runs the counting queries. NumGroups is every
                // nested group at any depth and NumJobs every rule set in this group and below.
                // Example: 3 subgroups and 1 job gives " (3 groups, 1 Job)"; 1 subgroup and 4 jobs
                // gives " (4 jobs)"; 1 group and 1 job adds nothing.
                if (m_DesktopFolderEntity.DesktopFolderId != Guid.Empty)
                {
                    int NumGroups = 0;
                    int NumJobs = 0;
                    using (MFTEntitiesWrapper Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                    {
                        MftEntities EntitiesContext = Mw.MFTEntities;
                        CountJobsAndGroups(ref NumGroups, ref NumJobs, m_DesktopFolderEntity.DesktopFolderId, EntitiesContext);
                    }
                    if (NumGroups > 1)
                    {
                        if (NumJobs == 1)
                        {
                            nodeText += string.Format(" ({0:n0} groups, 1 Job)", NumGroups);
                        }
                        else
                        {
                            nodeText += string.Format(" ({0:n0} groups, {1:n0} jobs)", NumGroups, NumJobs);
                        }
                    }
                    else
                    {
                        if (NumJobs > 1)
                        {
                            nodeText += string.Format(" ({0:n0} jobs)", NumJobs);
                        }
                    }
                }
                return nodeText;
            }
        }
        /// <summary>
        /// Depth-first walk over ParentFolderId links. Each child folder adds 1 to NumGroups and is
        /// searched before this level's rule sets are counted; the starting group itself is not
        /// counted. Example: a group with two children, one of which has a child, gives NumGroups
        /// 3.
        /// </summary>
        internal void CountJobsAndGroups(ref int NumGroups, ref int NumJobs, Guid ParentGroupId, MftEntities EntitiesContext)
        {
            // Two queries run for each folder visited, one for child ids and one count of rule
            // sets, all on the caller's context.
            var SubGroupIds = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.DesktopFolders.Where(g => g.ParentFolderId == ParentGroupId).Select(g => g.DesktopFolderId).ToList(), "SubGroupIds");

            foreach (Guid SubGroupId in SubGroupIds)
            {
                NumGroups++;
                CountJobsAndGroups(ref NumGroups, ref NumJobs, SubGroupId, EntitiesContext);
            }
            var JobsInThisGroup = EntityHelper.ExecuteLinqQuery(() => (EntitiesContext.RuleSets.Where(r => r.DesktopFolderId == ParentGroupId)).Count(), "JobsInThisGroup");
            NumJobs += JobsInThisGroup;
        }
        /// <summary>
        /// Re-raises TreeNodeText so bound nodes re-run the counts; child constructors, DeleteItem
        /// and LoadRuleSetsCollection call it after the group's contents change.
        /// </summary>
        internal void UpdateTreeNodeText()
        {
            OnPropertyChanged("TreeNodeText", true);
        }
        /// <summary>
        /// True when the DontInheritSecurity bit is set. SetOriginalValues and ApplyUpdates map
        /// that same bit to SecurityIsInherited, so both read it the same way.
        /// </summary>
        public bool InheritSecurity
        {
            get { return (m_DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.DontInheritSecurity) != 0; }
        }
        public Guid JobKeyForStatus
        {
            get
            {
                Guid Key = new Guid();
                Key = DesktopFolderEntity.DesktopFolderId;
                using (MFTEntitiesWrapper Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities EntitiesContext = Mw.MFTEntities;
                    Guid ParentGroupId = DesktopFolderEntity.ParentFolderId;
                    // Walks every ancestor up to the root, or until a parent id has no row,
                    // keeping the last one found with UsesSchedule, so the key is the topmost
                    // scheduled ancestor, or this folder's own id if none is. This folder's own
                    // UsesSchedule bit is not tested. Example: A (scheduled) above B (scheduled)
                    // above C gives A's id for C.
                    while (ParentGroupId != Guid.Empty)
                    {
                        var ParentGroup = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.DesktopFolders.AsNoTracking().Where(g => g.DesktopFolderId == ParentGroupId).FirstOrDefault(), "ParentGroup");
                        if (ParentGroup == null)
                        {
                            break;
                        }
                        if ((ParentGroup.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.UsesSchedule) != 0)
                            Key = ParentGroup.DesktopFolderId;
                        ParentGroupId = ParentGroup.ParentFolderId;
                    }
                }
                return Key;
            }
        }
        /// <summary>
        /// Loads on first read, and again on every read while the group has no rule sets, because
        /// an empty collection is the only test.
        /// </summary>
        public ObservableCollection<RuleSetObject> RuleSetsCollection
        {
            get
            {
                if (m_RuleSetsCollection.Count == 0)
                    LoadRuleSetsCollection();
                return m_RuleSetsCollection;
            }
        }
        public bool UsesSchedule
        {
            get
            {
                bool usesSchedule = false;

                // A null entity (a new, unsaved object) counts as unscheduled. Otherwise the
                // folder's own UsesSchedule bit, or that bit on any ancestor, makes this true; the
                // walk stops at the root or at a parent id with no row.
                if (m_DesktopFolderEntity == null)
                    return false;

                if ((m_DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.UsesSchedule) != 0)
                    return true;
                usesSchedule = false;

                using (MFTEntitiesWrapper Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities EntitiesContext = Mw.MFTEntities;
                    Guid ParentGroupId = m_DesktopFolderEntity.ParentFolderId;
                    while (ParentGroupId != Guid.Empty)
                    {
                        var ParentGroup = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.DesktopFolders.AsNoTracking().Where(g => g.DesktopFolderId == ParentGroupId).FirstOrDefault(), "ParentGroup");
                        if (ParentGroup == null)
                        {
                            break;
                        }
                        if ((ParentGroup.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.UsesSchedule) != 0)
                            return true;
                        ParentGroupId = ParentGroup.ParentFolderId;
                    }
                }
                return usesSchedule;
            }
        }
        public bool ScheduleIsHeld
        {
            set
            {
                if (value != _ScheduleIsHeld)
                {
                    _ScheduleIsHeld = value;
                    OnPropertyChanged();
                }
            }
            // Held only when the hold was requested and the folder is scheduled itself or through
            // an ancestor; with no entity the request alone decides. UsesSchedule may query the
            // database on each read.
            get { return _ScheduleIsHeld == true && (m_DesktopFolderEntity == null? true : UsesSchedule); }
        }
        bool _ScheduleIsHeld = false;
        public Guid DesktopFolderId
        {
            // Guid.Empty until an entity exists, which also makes LoadRuleSetsCollection load
            // nothing for an unsaved folder.
            get { return m_DesktopFolderEntity == null ? Guid.Empty : m_DesktopFolderEntity.DesktopFolderId; }
        }

        #region Scheduling
        public ObservableCollection<SchedulingDisplayObject> SchedulingObjs
        {
            get
            {
                // Loaded on first read. LoadSchedulingObjects adds its placeholder before it reads
                // SchedulingObjs again, so that inner read finds a non-empty collection and does
                // not load again.
                if (m_SchedulingObjs.Count == 0)
                    LoadSchedulingObjects();

                return m_SchedulingObjs;
            }
        }
        #endregion
        #endregion
        public override bool HasChanges
        {
            get
            {
                bool hasChanges = false;

                hasChanges = base.HasChanges;
                // Rule-set edits count as this folder's edits because ApplyUpdates saves them too.
                // Only rule sets already in m_RuleSetsCollection are checked, so reading this
                // never triggers a load.
                if (!hasChanges)
                { // check to see if any rule sets have changes.
                    if (m_RuleSetsCollection != null)
                    {
                        foreach (RuleSetObject rs in m_RuleSetsCollection)
                        {
                            if (rs.HasChanges)
                            {
                                hasChanges = true;
                                break;
                            }
                        }
                    }
                }
                return hasChanges;
            }
        }
        public SchedulingDisplayObject SelectedSchedObj
        {
            get { return m_SelectedSchedObj; }
            set
            {
                if (value != m_SelectedSchedObj)
                {
                    m_SelectedSchedObj = value;
                    // ScheduleHoldVisibility depends on the selection, so it is re-raised together
                    // with it.
                    OnPropertyChanged("SelectedSchedObj", true);
                    OnPropertyChanged("ScheduleHoldVisibility", true);//ScheduleHoldVisibility is a readonly property that does not change the HasChanges value
                }
            }
        }
        /// <summary>
        /// Schedule chosen on the scheduling tab, with Guid.Empty for the placeholder entry.
        /// ApplyUpdates copies it to the entity and derives the UsesSchedule bit from the selected
        /// entry.
        /// </summary>
        public Guid ScheduleId
        {
            get { return m_ScheduleId; }
            set
            {
                if (value != m_ScheduleId)
                {
                    m_ScheduleId = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Requested hold. ApplyUpdates stores it as the HoldSchedule bit only when the selected
        /// schedule is not an interval set.
        /// </summary>
        public bool HoldSchedule
        {
            get { return m_HoldSchedule; }
            set
            {
                if (value != m_HoldSchedule)
                {
                    m_HoldSchedule = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Mirrors the Disabled bit. The entity constructor reads it after SetOriginalValues has
        /// set it, to choose the grey status.
        /// </summary>
        public bool IsDisabled
        {
            get { return m_IsDisabled; }
            set
            {
                if (value != m_IsDisabled)
                {
                    m_IsDisabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public Visibility ScheduleHoldVisibility
        {
            get
            {
                Visibility vis = Visibility.Visible;
                // The hold option shows only for a selected real schedule: a non-empty ID that is
                // not an interval set. The placeholder and interval sets hide it, in line with
                // ApplyUpdates clearing HoldSchedule when an interval set is chosen.
                if (m_SelectedSchedObj != null && m_SelectedSchedObj.ID != Guid.Empty && !m_SelectedSchedObj.IsIntervalSet)
                    vis = Visibility.Visible;
                else
                    vis = Visibility.Collapsed;
                return vis;
            }
        }

        public Guid ParentFolderId
        {
            get { return m_ParentFolderId; }
            set
            {
                if (value != m_ParentFolderId)
                {
                    m_ParentFolderId = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Plain flag with no change notification. The entity constructor derives it from the
        /// EndpointGroup bit; for a new object it must be set before CreateWithWizard, whose
        /// SetUIProperties and CreateNewDesktopFolder read it.
        /// </summary>
        public bool IsEndpointGroup
        {
            get { return _IsEndpointGroup; }
            set { _IsEndpointGroup = value; }
        }
        private bool _IsEndpointGroup = false;
        #endregion

        #region Constructor
        public DesktopFolderObject(DesktopFolder DesktopFolderEntity)
        {
            int TraceId = 0;

            try
            {
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Full);
                m_DesktopFolderEntity = DesktopFolderEntity;

                // Figure out if this is an endpoint group
                IsEndpointGroup = (m_DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.EndpointGroup) != 0;
                if (IsEndpointGroup == true)
                { 
                    // Get endpoint group info. 
                    using (MFTEntitiesWrapper Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                    {
                        MftEntities EntitiesContext = Mw.MFTEntities;
                        m_EndpointRootPathEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.EndpointRootPaths.AsNoTracking().Where(sr => sr.DesktopFolderId == m_DesktopFolderEntity.DesktopFolderId).FirstOrDefault(), "m_EndpointRootPathEntity");
                        // The root path was looked up untracked. A folder flagged as an endpoint
                        // group but lacking this row is downgraded to a job group in memory, by
                        // clearing IsEndpointGroup and the EndpointGroup bit on this entity.
                        if (m_EndpointRootPathEntity == null)
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("EndpointRootPath not found for group.", true, true);
                            IsEndpointGroup = false;
                            m_DesktopFolderEntity.Flags &= ~(int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.EndpointGroup;
                        } 
                        else
                        {
                            // The agent list is loaded before the selection is matched against the
                            // row's AgentId. The selection LoadAgentList returns is then replaced
                            // by that match, or by null when no agent has that id, which also sets
                            // EndpointServerAgentId to 0.
                            var TagForCurrentSelection = EndpointServerAgent;
                            AgentSelectionItem.LoadAgentList(AgentList, ref TagForCurrentSelection);
                            EndpointServerAgent = TagForCurrentSelection;
                            EndpointServerRootPath = m_EndpointRootPathEntity.Path;
                            EndpointServerIsDestination = m_EndpointRootPathEntity.IsDestination;
                            EndpointServerIsSource = m_EndpointRootPathEntity.IsSource;
                            // Archive is applied after source and destination, so an archive row
                            // ends with Source false and Destination true whatever those columns
                            // hold.
                            EndpointServerIsArchive = (m_EndpointRootPathEntity.Flags & (int)SPIStdEnumLib.MFTEnums.EndpointRootPath_Flags.IsArchive) == (int)SPIStdEnumLib.MFTEnums.EndpointRootPath_Flags.IsArchive;
                            EndpointServerAgent = AgentList.Where(a => a.ServerEntity != null && a.ServerEntity.ServerId == m_EndpointRootPathEntity.AgentId).FirstOrDefault();
                        }
                    }
                }

                // Registers this object under its folder id unless another object already holds
                // that id; the first one stays. Children look up their parent here, so a parent
                // must be constructed before its children to be linked.
                if (!Globals.g_RuleSetGroupDictionary.ContainsKey(m_DesktopFolderEntity.DesktopFolderId))
                    Globals.g_RuleSetGroupDictionary.Add(m_DesktopFolderEntity.DesktopFolderId, this);
                DesktopFolderObject ParentGroup = null;
                // Linking to the parent and refreshing its node text makes the parent's group and
                // job counts include this folder.
                if (Globals.g_RuleSetGroupDictionary.TryGetValue(DesktopFolderEntity.ParentFolderId, out ParentGroup))
                {
                    ParentObject = ParentGroup;
                    ParentGroup.UpdateTreeNodeText();
                }

                // RefreshDesktopFolder must run before the status below, because SetOriginalValues
                // inside it sets IsDisabled from the Disabled bit. It also clears the change log,
                // so the endpoint property sets above do not count as edits.
                RefreshDesktopFolder();

                // Status: Grey when disabled, otherwise Green; Clock when a schedule id is set and
                // the UsesSchedule bit is on; Hand when the HoldSchedule bit is also on. Only this
                // folder's own bits are read, not an ancestor's schedule.
                ObjectStatus = JobObjectStatus.Grey;
                if (!IsDisabled)
                {
                    ObjectStatus = JobObjectStatus.Green;
                    if (m_DesktopFolderEntity.ScheduleId != Guid.Empty && (m_DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.UsesSchedule) != 0)
                    {
                        ObjectStatus = JobObjectStatus.Clock;
                        if ((m_DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.HoldSchedule) != 0)
                        {
                            ObjectStatus = JobObjectStatus.Hand;
                        }
                    }
                }
                SetObjectImageName();
            }
            catch (Exception ex)
            {
                // Errors are reported through DebugNotify and not rethrown, so construction still
                // returns an object after a failure.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceId);
            }
        }
        /// <summary>
        /// Replaces the entity with NewEntity, or re-reads this folder's row untracked when none is
        /// given, then reloads agents and rebuilds the original-value cache with change events
        /// raised so bindings refresh. The endpoint root path row itself is not re-read.
        /// </summary>
        public void RefreshDesktopFolderEntity(DesktopFolder NewEntity=null)
        {
            if (NewEntity!=null)
                m_DesktopFolderEntity = NewEntity;
            else
            {
                using (MFTEntitiesWrapper Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities EntitiesContext = Mw.MFTEntities;
                    m_DesktopFolderEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.DesktopFolders.AsNoTracking().Where(f => f.DesktopFolderId == m_DesktopFolderEntity.DesktopFolderId).FirstOrDefault(), "m_DesktopFolderEntity");
                }
            }
            if (m_EndpointRootPathEntity!=null)
            { 
                var TagForCurrentSelection = EndpointServerAgent;
                AgentSelectionItem.LoadAgentList(AgentList, ref TagForCurrentSelection);
                EndpointServerAgent = TagForCurrentSelection;
                // Clearing the selection first means that an AgentId with no matching agent leaves
                // no agent selected and EndpointServerAgentId at 0.
                EndpointServerAgent = null;
                foreach (var agent in AgentList)
                {
                    if (agent.ServerEntity != null)
                        if (agent.ServerEntity.ServerId == m_EndpointRootPathEntity.AgentId)
                        {
                            EndpointServerAgent = agent;
                            break;
                        }
                }
            }
            RefreshDesktopFolder(true);
        }
        /// <summary>
        /// Shared refresh: caches originals, reloads security, then computes the current user's
        /// effective rights. Inherited security is evaluated as ParentSubtree so rights from above
        /// apply. InheritSecurityIsEnabled is true only when the rights include WriteACL.
        /// SetUIProperties rebuilds the tab list last.
        /// </summary>
        private void RefreshDesktopFolder(bool RaiseChangeEvents=false)
        { 
            int TraceId = 0;

            try
            {
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Full);

                SetOriginalValues(false, RaiseChangeEvents);
                // Runs after SetOriginalValues because LoadSecurity and the rights check below
                // read SecurityIsInherited, which SetOriginalValues takes from the entity.
                LoadSecurity();

                MFTEnums.DesktopRootNodeTypes RootType = MFTEnums.DesktopRootNodeTypes.UnKnown;
                if (SecurityIsInherited)
                    RootType = MFTEnums.DesktopRootNodeTypes.ParentSubtree;
                Permissions = Globals.g_ObjSecurity.EffectiveRights(m_DesktopFolderEntity.DesktopFolderId, Guid.Empty, RootType, 0, Guid.Empty, Guid.Empty, Globals.CurUserSecurityGroups);
                InheritSecurityIsEnabled = (Permissions & SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.WriteACL) != 0;
                SetUIProperties();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceId);
            }
        }
        /// <summary>
        /// Prepares an object for a new folder under ParentFolderId with no entity yet;
        /// CreateWithWizard creates the entity later. With the field defaults (not disabled, no
        /// schedule) the status ends Green. Unlike the entity constructor, errors are rethrown.
        /// </summary>
        public DesktopFolderObject(Guid ParentFolderId)
        {
            try
            {
                m_DesktopFolderEntity = null;
                m_ParentFolderId = ParentFolderId;
                DesktopFolderObject ParentFolder = null;
                Globals.g_RuleSetGroupDictionary.TryGetValue(ParentFolderId, out ParentFolder);
                ObjectStatus = JobObjectStatus.Grey;
                if (!(IsDisabled))
                {
                    ObjectStatus = JobObjectStatus.Green;
                    if (ScheduleId != Guid.Empty)
                    {
                        ObjectStatus = JobObjectStatus.Clock;
                        if (ScheduleIsHeld)
                        {
                            ObjectStatus = JobObjectStatus.Hand;
                        }
                    }
                }
                SetObjectImageName();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }
        #endregion
        #region Interface Member Implementation
        /// <summary>
        /// Saves edits to the database. With no PassedContext it opens, commits and disposes its
        /// own context and then refreshes caches, the tree and the hub; with a PassedContext it
        /// only stages changes and leaves the commit and follow-up to the caller, as
        /// CreateWithWizard does. Validation errors stop it before any database work.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int TraceId = 0;
            MFTEntitiesWrapper Mw = null;

            try
            {
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyUpdates", LandaRia.SPIBase.EnterExitTraceLevels.Full);

                // With no argument ValidateByTab takes the None case, which checks only the folder
                // name; the other tabs' rules run when RunWizard moves off or finishes on a tab.
                ValidateByTab(); // Validate all properties before saving.
                if (HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert("Following errors must be fixed before saving changes: " + Environment.NewLine + string.Format("{0}", Error));
                    RaisePropChngOnChangedPropertyErrors();
                    // Returning here still runs the finally block, which raises HasChanges.
                    return;
                }

                MftEntities EntitiesContext = PassedContext;
                if (EntitiesContext == null)
                {
                    Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false);
                    EntitiesContext = Mw.MFTEntities;
                }

                // A wizard-created folder and its path row are new, so they are added; existing
                // rows must instead be brought into the context so the copies below are saved as
                // updates.
                if (AsWizard)
                {
                    // ok to add to context
                    EntitiesContext.DesktopFolders.Add(m_DesktopFolderEntity);
                    if (m_EndpointRootPathEntity!=null)
                        EntitiesContext.EndpointRootPaths.Add(m_EndpointRootPathEntity);
                }
                else
                {
                    // For an endpoint group both rows are re-read together through a tracked join,
                    // and the in-memory entities are replaced by those tracked copies before
                    // changed values are copied onto them. A plain job group's entity is attached
                    // instead, so Entity Framework's change detection picks up the property
                    // changes made after the attach.
                    if (m_EndpointRootPathEntity != null)
                    { 
                        var CurValues = EntityHelper.ExecuteLinqQuery(() => (from f in EntitiesContext.DesktopFolders
                                                join er in EntitiesContext.EndpointRootPaths
                                                on f.DesktopFolderId equals er.DesktopFolderId
                                                    where f.DesktopFolderId == m_DesktopFolderEntity.DesktopFolderId
                                                    select new QueryCurrentValues { DesktopFolderEntity = f, EndpointRootPathEntity = er }).FirstOrDefault(), "CurValues");
                        m_DesktopFolderEntity = CurValues.DesktopFolderEntity;
                        m_EndpointRootPathEntity = CurValues.EndpointRootPathEntity;
                    }
                    else
                        EntitiesContext.DesktopFolders.Attach(m_DesktopFolderEntity);
                }

                // Only keys recorded in m_ChangedHash are copied, so unchanged columns keep the
                // values just read or attached. Flag-backed properties set or clear one bit each;
                // for example Flags 0 with IsDisabled true becomes Flags with only the Disabled
                // bit set.
                foreach (string ft in m_ChangedHash.Keys)
                {
                    switch (ft)
                    {
                        case "ObjectName":
                            m_DesktopFolderEntity.FolderName = ObjectName;
                            break;
                        case "FolderDescription":
                            m_DesktopFolderEntity.FolderDescription = m_FolderDescription;
                            break;
                        case "PromptForEnableComment":
                            if (m_PromptForEnableComment)
                                m_DesktopFolderEntity.Flags |= (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.PromptForEnableComment;
                            else
                                m_DesktopFolderEntity.Flags &= ~(int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.PromptForEnableComment;
                            break;
                        case "PromptForDisableComment":
                            if (m_PromptForDisableComment)
                                m_DesktopFolderEntity.Flags |= (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.PromptForDisableComment;
                            else
                                m_DesktopFolderEntity.Flags &= ~(int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.PromptForDisableComment;
                            break;
                        case "SecurityIsInherited":
                            // SecurityIsInherited true sets the DontInheritSecurity bit, the same
                            // mapping SetOriginalValues reads back.
                            if (m_SecurityIsInherited)
                                m_DesktopFolderEntity.Flags |= (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.DontInheritSecurity;
                            else
                                m_DesktopFolderEntity.Flags &= ~(int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.DontInheritSecurity;
                            break;
                        case "ScheduleId":
                            // Expects SelectedSchedObj to be set whenever ScheduleId changed.
                            // Picking an interval set clears both UsesSchedule and HoldSchedule;
                            // any other entry sets UsesSchedule and leaves the hold bit to the
                            // HoldSchedule case.
                            m_DesktopFolderEntity.ScheduleId = m_ScheduleId;
                            if (m_SelectedSchedObj.IsIntervalSet)
                                m_DesktopFolderEntity.Flags &= ~((int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.UsesSchedule | (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.HoldSchedule);
                            else
                                m_DesktopFolderEntity.Flags |= (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.UsesSchedule;
                            break;
                        case "HoldSchedule":
                            // An interval set cannot be held, so the bit is cleared whatever
                            // HoldSchedule says; this case also relies on SelectedSchedObj being
                            // set.
                            if (m_SelectedSchedObj.IsIntervalSet)
                                m_DesktopFolderEntity.Flags &= ~(int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.HoldSchedule;
                            else
                            {
                                if (m_HoldSchedule)
                                    m_DesktopFolderEntity.Flags |= (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.HoldSchedule;
                                else
                                    m_DesktopFolderEntity.Flags &= ~(int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.HoldSchedule;
                            }
                            break;
                        case "IsDisabled":
                            if (m_IsDisabled)
                                m_DesktopFolderEntity.Flags |= (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.Disabled;
                            else
                                m_DesktopFolderEntity.Flags &= ~(int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.Disabled;
                            break;
                        case "EndpointServerAgentId":
                            // Each endpoint key is skipped when there is no path row, which is the
                            // case for every plain job group.
                            if (m_EndpointRootPathEntity == null)
                                break;
                            // Takes the id from m_EndpointServerAgentId, which both the agent
                            // selection and a browse keep current.
                            m_EndpointRootPathEntity.AgentId = m_EndpointServerAgentId;
                            break;
                        case "EndpointServerRootPath":
                            if (m_EndpointRootPathEntity == null)
                                break;
                            m_EndpointRootPathEntity.Path = EndpointServerRootPath;
                            break;
                        case "EndpointServerIsDestination":
                            if (m_EndpointRootPathEntity == null)
                                break;
                            m_EndpointRootPathEntity.IsDestination = EndpointServerIsDestination;
                            break;
                        case "EndpointServerIsArchive":
                            if (m_EndpointRootPathEntity == null)
                                break;
                            if (m_EndpointServerIsArchive)
                                m_EndpointRootPathEntity.Flags |= (int)SPIStdEnumLib.MFTEnums.EndpointRootPath_Flags.IsArchive;
                            else
                                m_EndpointRootPathEntity.Flags &= ~(int)SPIStdEnumLib.MFTEnums.EndpointRootPath_Flags.IsArchive;
                            break;
                        case "EndpointServerIsSource":
                            if (m_EndpointRootPathEntity == null)
                                break;
                            m_EndpointRootPathEntity.IsSource = EndpointServerIsSource;
                            break;
                    }
                }

                // Audit columns are stamped on every save, even when only rule sets or security
                // items changed.
                m_DesktopFolderEntity.AlterDate = DateTime.UtcNow;
                m_DesktopFolderEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                m_DesktopFolderEntity.AlterHubId = Globals.g_DBHubId;
                // save path changes
                if (m_EndpointRootPathEntity!=null)
                { 
                    m_EndpointRootPathEntity.AlterDate = DateTime.UtcNow;
                    m_EndpointRootPathEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                    m_EndpointRootPathEntity.AlterHubId = Globals.g_DBHubId;
                }

                // Each changed rule set is saved through its own ApplyUpdates, called with null
                // rather than EntitiesContext, and before this method's own commit below.
                if (m_RuleSetsCollection != null)
                {
                    foreach (RuleSetObject MyRuleSetObj in m_RuleSetsCollection)
                    {
                        if (MyRuleSetObj.HasChanges)
                        {
                            MyRuleSetObj.ApplyUpdates(null);
                        }
                    }
                }

                if (SecurityItemsHasChanges)
                {  // can only change security if user has permission to ManagePermissions
                    foreach (SecurityItem si in m_DeletedSecurityItems)
                    { // do this first so that we don't delete a 'new' security item...
                        si.ApplyUpdates(EntitiesContext);
                    }
                    foreach (SecurityItem si in m_SecurityItems)
                    { // then we can apply updates to ones that haven't been deleted...
                        if (si.HasChanges)
                            si.ApplyUpdates(EntitiesContext);
                    }
                }

                // Only the owning call commits. After saving, the order matters: the context is
                // disposed, the change log and errors are cleared, originals are recached, and
                // Globals.RefreshSecurityTable runs before LoadSecurity because LoadSecurity reads
                // Globals.g_SecurityTable.
                if (PassedContext == null)
                {
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    Mw.Dispose();
                    Mw = null;
                    if (SecurityItemsHasChanges)
                        SecurityItem.SignalSecurityChange();
                    m_ChangedHash.Clear();
                    ClearPropertyErrors();
                    SetOriginalValues(false);
                    Globals.RefreshSecurityTable();
                    LoadSecurity();
                    // A wizard save through this path registers the new folder and adds its tree
                    // node; CreateWithWizard itself passes a context and does these steps on its
                    // own.
                    if (AsWizard)
                    {
                        if (!Globals.g_RuleSetGroupDictionary.ContainsKey(DesktopFolderId))
                            Globals.g_RuleSetGroupDictionary.Add(DesktopFolderId, this);
                        SetObjectImageName();
                        Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.JobGroup, true);
                    }

                    // Send notification to Connector to notify other clients
                    if (m_DesktopFolderEntity.DesktopFolderId != Guid.Empty)
                    {
                        // A change message keyed by the folder id goes to the hub so other clients
                        // can reload this folder.
                        Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.DesktopFolder, Flags = MFTDBUpdate.MFTDBUpdate_Flags.None, KeyGUID = m_DesktopFolderEntity.DesktopFolderId });
                        m_DeletedSecurityItems.Clear();
                    }                   
                }

                // Runs for both owned and passed-context calls, so job-group nodes refresh even
                // when the caller commits later.
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.JobGroup);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                // Unlike most methods here, errors are rethrown, so a failed save reaches the
                // caller; CreateWithWizard then reports it and returns false.
                throw;
            }
            finally
            {
                // Disposes the context when an early return or an exception left it open; the
                // normal owning path has already disposed it and set Mw to null.
                if (Mw != null)
                { 
                    Mw.Dispose();
                    Mw = null;
                }
                OnPropertyChanged("HasChanges", true);
                SPIBaseSource.cSPI.SPIExit(TraceId);
            }
        }

        /// <summary>
        /// Discards edits by re-reading the backing fields from the entity with change events
        /// raised, then reloading rule sets and security. The first security item by GroupName is
        /// selected afterwards, or none when the list is empty.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues(false, true);
                if (m_RuleSetsCollection != null)
                    LoadRuleSetsCollection();
                // The selection is cleared before LoadSecurity empties the list, so it never
                // points at an item from the old list.
                SelectedSecurityItem = null;
                LoadSecurity();
                if (m_SecurityItems.Count != 0)
                {
                    SelectedSecurityItem = m_SecurityItems.OrderBy(si => si.GroupName).First();
                }
                else
                    SelectedSecurityItem = null;
                RaiseHasChanges();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Returns true only when the dialog is accepted and the save completes; cancelling or any
        /// error returns false. IsEndpointGroup must already be set, as it decides the title, the
        /// tabs and the new entity's flags.
        /// </summary>
        public override bool CreateWithWizard(MFTObject.WizardOptionFlags WizardOptions = MFTObject.WizardOptionFlags.None)
        {
            bool retVal = false;
            int TraceId = 0;
            retVal = false;

            try
            {
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateWithWizard", LandaRia.SPIBase.EnterExitTraceLevels.Full);
                AsWizard = true;

                SetUIProperties(); // FInd out which property pages to add to the wizard
                CreateNewDesktopFolder();

                // Caches the new entity's defaults as originals, so only values the user changes
                // in the wizard become change keys for ApplyUpdates.
                SetOriginalValues(false);

                BindingObject = this;
                m_WizardPropertyControls = UIPropertyControls; // remove security if we're a wizard
                WizardNavigation WizNav = new WizardNavigation();
                WizNav.NextOperation = WizardNavigation.Direction.Start;
                WizardFormTitle = "Create Job Group";
                if (IsEndpointGroup)
                    WizardFormTitle = "Create Endpoint Group";
                m_WizardWindow = new WizardWindow(ref WizNav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                // On acceptance ApplyUpdates stages into this context, which is committed here,
                // because a passed context makes ApplyUpdates skip its own commit and follow-up
                // steps.
                if ((bool)m_WizardWindow.ShowDialog())
                {
                    using (MFTEntitiesWrapper Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                    {
                        MftEntities EntitiesContext = Mw.MFTEntities;
                        ApplyUpdates(EntitiesContext);
                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                        SetOriginalValues(false);
                    }

                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.JobGroup, true);

                    // Clear Cache and get newly added security items
                    Globals.g_ObjSecurity.NeedReloadOfTables(false, true);
                    // Recomputes originals, security and rights for the saved folder; AsWizard is
                    // still true here, so the tab list built now lacks Security until the finally
                    // block rebuilds it.
                    RefreshDesktopFolder();

                    // Send notification to Connector to notify other clients
                    Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.DesktopFolder, Flags = MFTDBUpdate.MFTDBUpdate_Flags.None, KeyGUID = m_DesktopFolderEntity.DesktopFolderId });

                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                // Always leaves wizard mode and restores the normal tab list, including Security,
                // whether the wizard was accepted, cancelled or failed.
                AsWizard = false;
                SetUIProperties();
                SPIBaseSource.cSPI.SPIExit(TraceId);
            }

            return retVal;
        }

        public override string ObjectName
        {
            get { return m_FolderName; }
            set
            {
                // Trimmed and null-safe like FolderDescription; a rename also re-raises
                // TreeNodeText so the tree label follows.
                if ((value ?? string.Empty).Trim(' ') != m_FolderName)
                {
                    m_FolderName = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged();
                    OnPropertyChanged("TreeNodeText", true);
                }
            }
        }

        public override string ObjectTypeName
        {
            get
            {
                if (IsEndpointGroup == true)
                    return "Endpoint Group";
                else
                    return "Job Group";
            }
        }
        #endregion

        #region Private defs
        /// <summary>
        /// Builds an unsaved DesktopFolder under m_ParentFolderId with a fresh id and no schedule.
        /// It starts with the DontInheritSecurity bit, which this class reads as inherited
        /// security.
        /// </summary>
        private void CreateNewDesktopFolder()
        {
            try
            {
                m_DesktopFolderEntity = new DesktopFolder();
                m_DesktopFolderEntity.DesktopFolderId = Guid.NewGuid();
                m_DesktopFolderEntity.FolderDescription = "";
                m_DesktopFolderEntity.FolderName = "Job Group";
                m_DesktopFolderEntity.Flags = (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.DontInheritSecurity;
                m_DesktopFolderEntity.ParentFolderId = m_ParentFolderId;
                m_DesktopFolderEntity.ScheduleId = Guid.Empty;

                if (IsEndpointGroup == true)
                {
                    m_DesktopFolderEntity.FolderName = "Endpoint Group";
                    // An endpoint group also starts with the Disabled bit, so it is created
                    // disabled, and gets a blank EndpointRootPath row carrying the same folder id
                    // and its own new EndpointRootId.
                    m_DesktopFolderEntity.Flags |= (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.EndpointGroup | (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.Disabled;

                    // Create Endpoint Root Path
                    m_EndpointRootPathEntity = new EndpointRootPath();
                    m_EndpointRootPathEntity.AgentId = 0;
                    m_EndpointRootPathEntity.AlterDate = DateTime.UtcNow;
                    m_EndpointRootPathEntity.DesktopFolderId = m_DesktopFolderEntity.DesktopFolderId;
                    m_EndpointRootPathEntity.EndpointRootId = Guid.NewGuid();
                    m_EndpointRootPathEntity.Flags = 0;
                    m_EndpointRootPathEntity.IntervalSetId = Guid.Empty;
                    m_EndpointRootPathEntity.IsDestination = false;
                    m_EndpointRootPathEntity.IsSource = false;
                    m_EndpointRootPathEntity.Path = "";
                    m_EndpointRootPathEntity.PriorityAdjust = 0;
                    m_EndpointRootPathEntity.SchedHubId = 0;
                    m_EndpointRootPathEntity.ScheduleId = Guid.Empty;
                    m_EndpointRootPathEntity.StorageType = 0;
                    // The agent list is filled so the endpoint tab has choices; the new row's
                    // AgentId is 0 until the user picks or browses.
                    var TagForCurrentSelection = EndpointServerAgent;
                    AgentSelectionItem.LoadAgentList(AgentList, ref TagForCurrentSelection);
                    EndpointServerAgent = TagForCurrentSelection;
                }
                LoadSecurity();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Navigation state machine over m_WizardPropertyControls using WizPropertyIdx, where -1
        /// means not started or finished. Next and Finish validate the current tab and stay put on
        /// errors, setting WizNav.HasErrors. Cancel and Finish return null; other moves return the
        /// tab to show. Example with three tabs: Start gives index 0, two Next calls reach index 2
        /// where HasNext is false, and a third Next throws.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem retObj = null;
            int TraceId = 0;
            retObj = null;

            try
            {
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RunWizard", LandaRia.SPIBase.EnterExitTraceLevels.Full);
                WizNav.HasErrors = false;
                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        {
                            WizPropertyIdx = 0;
                            break;
                        }

                    case WizardNavigation.Direction.GoToNext:
                        {
                            ValidateByTab(m_WizardPropertyControls[WizPropertyIdx].TabType);
                            if (WizPropertyIdx == -1)
                            {
                                throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                            }

                            if (HasErrors)
                            {
                                Globals.g_WPFThemes.DisplayAlert("Following errors must be fixed before proceeding: " + Environment.NewLine + string.Format("{0}", Error), m_WizardWindow);
                                WizNav.HasErrors = true;
                                return retObj;
                            }
                            else
                                WizPropertyIdx = WizPropertyIdx + 1;

                            // Stepping back before throwing keeps the index on the last valid tab.
                            if (WizPropertyIdx >= m_WizardPropertyControls.Count)
                            {
                                WizPropertyIdx = WizPropertyIdx - 1;
                                throw new ArgumentException("Already at end of wizard navigation", "NextOperation");
                            }

                            break;
                        }

                    case WizardNavigation.Direction.GoToPrevious:
                        {
                            if (WizPropertyIdx == -1)
                            {
                                throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                            }

                            if (WizPropertyIdx == 0)
                            {
                                throw new ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                            }

                            WizPropertyIdx = WizPropertyIdx - 1;
                            break;
                        }

                    case WizardNavigation.Direction.Cancel:
                        {
                            // Clearing the tab list ends this run; CreateWithWizard's finally
                            // block rebuilds the tabs through SetUIProperties.
                            WizPropertyIdx = -1;

                            // clear properties
                            m_WizardPropertyControls.Clear();

                            return retObj;
                        }

                    case WizardNavigation.Direction.Finish:
                        {
                            ValidateByTab(m_WizardPropertyControls[WizPropertyIdx].TabType);
                            if (HasErrors)
                            {
                                Globals.g_WPFThemes.DisplayAlert("Following errors must be fixed before proceeding: " + Environment.NewLine + string.Format("{0}", Error), m_WizardWindow);
                                WizNav.HasErrors = true;
                                RaisePropChngOnChangedPropertyErrors();
                                return retObj;
                            }
                            else
                            {
                                // Finish resets the index and returns null like Cancel; the save
                                // itself happens in CreateWithWizard once ShowDialog returns true.
                                WizPropertyIdx = -1;
                                return retObj;
                            }
                        }
                    default:
                        {
                            throw new ArgumentException("Invalid NextOperation passed.");
                        }

                }

                // Both flags come from the new index: with three tabs, index 1 has both, index 2
                // has only HasPrevious, and index 0 has only HasNext.
                WizNav.HasNext = WizPropertyIdx < m_WizardPropertyControls.Count - 1;
                WizNav.HasPrevious = WizPropertyIdx != 0;
                // Only the general and endpoint tabs set a header; on the scheduling and security
                // tabs WizardHeader keeps whatever the previous tab set.
                switch (m_WizardPropertyControls[WizPropertyIdx].TabType)
                {

                    case PropTabItem.UIPropertyTabs.DesktopFolderGeneral:
                        {
                            WizardHeader = "Set Folder Name and Description";
                            break;
                        }
                    case PropTabItem.UIPropertyTabs.EndpointServerPath:
                        {
                            WizardHeader = "Define Endpoint Server Root Path";
                            break;
                        }
                    case PropTabItem.UIPropertyTabs.Security:
                        {                        
                            break;
                        }
                }

                retObj = m_WizardPropertyControls[WizPropertyIdx];
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceId);
            }
            return retObj;
        }
        /// <summary>
        /// Resets the change log and copies entity columns and flag bits straight into backing
        /// fields, bypassing the setters so nothing is recorded as changed, then caches each as its
        /// original value. It requires m_DesktopFolderEntity; with null the first access throws and
        /// the error is only reported.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int TraceId = 0;

            try
            {
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SetOriginalValues", LandaRia.SPIBase.EnterExitTraceLevels.Full);

                m_ChangedHash.Clear();
                m_OriginalHash.Clear();
		
                m_FolderName = m_DesktopFolderEntity.FolderName;
                CacheOriginalPropertyValue("ObjectName", RaiseChangeEvents);
                m_FolderDescription = m_DesktopFolderEntity.FolderDescription;
                CacheOriginalPropertyValue("FolderDescription", RaiseChangeEvents);
                m_PromptForEnableComment = (m_DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.PromptForEnableComment) != 0;
                CacheOriginalPropertyValue("PromptForEnableComment", RaiseChangeEvents);
                m_PromptForDisableComment = (m_DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.PromptForDisableComment) != 0;
                CacheOriginalPropertyValue("PromptForDisableComment", RaiseChangeEvents);

                m_SecurityIsInherited = (m_DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.DontInheritSecurity) != 0;
                CacheOriginalPropertyValue("SecurityIsInherited", RaiseChangeEvents);

                m_ParentFolderId = m_DesktopFolderEntity.ParentFolderId;
                CacheOriginalPropertyValue("ParentFolderId", RaiseChangeEvents);
                m_ScheduleId = m_DesktopFolderEntity.ScheduleId;
                CacheOriginalPropertyValue("ScheduleId", RaiseChangeEvents);
                m_HoldSchedule = (m_DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.HoldSchedule) != 0;
                CacheOriginalPropertyValue("HoldSchedule", RaiseChangeEvents);
                m_IsDisabled = (m_DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.Disabled) != 0;
                CacheOriginalPropertyValue("IsDisabled", RaiseChangeEvents);

                // Endpoint values are read only once m_EndpointServerRootPath is non-null, and the
                // path field is read last.
                if (m_EndpointServerRootPath != null)
                {
                    m_EndpointServerIsDestination = m_EndpointRootPathEntity.IsDestination;
                    CacheOriginalPropertyValue("EndpointServerIsDestination", RaiseChangeEvents);
                    m_EndpointServerIsSource = m_EndpointRootPathEntity.IsSource;
                    CacheOriginalPropertyValue("EndpointServerIsSource", RaiseChangeEvents);
                    m_EndpointServerIsArchive = (m_EndpointRootPathEntity.Flags & (int)SPIStdEnumLib.MFTEnums.EndpointRootPath_Flags.IsArchive) == (int)SPIStdEnumLib.MFTEnums.EndpointRootPath_Flags.IsArchive;
                    CacheOriginalPropertyValue("EndpointServerIsArchive", RaiseChangeEvents);
                    m_EndpointServerAgentId = m_EndpointRootPathEntity.AgentId;
                    CacheOriginalPropertyValue("EndpointServerAgentId", RaiseChangeEvents);
                    m_EndpointServerRootPath = m_EndpointRootPathEntity.Path;
                    CacheOriginalPropertyValue("EndpointServerRootPath", RaiseChangeEvents);
                }

                // Renames the trace prefix after the folder, for example
                // DesktopFolderObject(Sales) for a folder named Sales, so later traces identify
                // it.
                ModuleName = string.Format("DesktopFolderObject({0})", ObjectName);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceId);
            }
        }
        /// <summary>
        /// Rebuilds the tab list in a fixed order: General (selected), Endpoint Server Path for
        /// endpoint groups, Scheduling, then Security outside the wizard. Example: an endpoint
        /// group being created gets three tabs and the same group being edited gets four. Errors
        /// are rethrown.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                UIPropertyControls.Clear();
                // overview or wizard properties
                var prop = new PropTabItem(PropTabItem.UIPropertyTabs.DesktopFolderGeneral);
                prop.IsSelected = true;
                prop.MFTObject = this;
                UIPropertyControls.Add(prop);
                if (IsEndpointGroup == true)
                {
                    prop = new PropTabItem(PropTabItem.UIPropertyTabs.EndpointServerPath);
                    prop.MFTObject = this;
                    UIPropertyControls.Add(prop);
                }
                var schedProp = new PropTabItem(PropTabItem.UIPropertyTabs.DesktopFolderScheduling);
                schedProp.MFTObject = this;
                UIPropertyControls.Add(schedProp);
                if (!AsWizard)
                {
                    prop = new PropTabItem(PropTabItem.UIPropertyTabs.Security);
                    prop.MFTObject = this;
                    UIPropertyControls.Add(prop);
                }
                SetObjectImageName();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        /// <summary>
        /// Clears and then re-sets the errors for the given tab's properties; tabs with no rules do
        /// nothing. None, the default, runs the general-tab rules. Exceptions are reported and
        /// swallowed, so a failed check leaves no error recorded for that property.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType = PropTabItem.UIPropertyTabs.None)
        {
            try
            {
                switch (TabType)
                {
                    case PropTabItem.UIPropertyTabs.None:
                    case PropTabItem.UIPropertyTabs.DesktopFolderGeneral:
                        {
                            UpdatePropertyError("ObjectName", null);
                            if (string.IsNullOrEmpty(m_FolderName))
                                UpdatePropertyError("ObjectName", "You must specify a name for your Job Group. ");
                            else if (m_ChangedHash.ContainsKey("ObjectName"))
                            {
                                // The uniqueness query runs only when the name changed, so an
                                // unchanged name never matches its own row. It searches every
                                // folder in the table, not just siblings, so a name used by any
                                // folder is rejected.
                                using (MFTEntitiesWrapper Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                                {
                                    MftEntities EntitiesContext = Mw.MFTEntities;
                                    var AlreadyInUse = EntityHelper.ExecuteLinqQuery(() => (from f in EntitiesContext.DesktopFolders where f.FolderName == m_FolderName select true).FirstOrDefault(), "AlreadyInUse");
                                    if (AlreadyInUse == true)
                                        UpdatePropertyError("ObjectName", "Your new Job Group name is already in use. You must choose a different Job Group name or cancel your changes. ");
                                }
                            }
                            break;
                        }
                    case PropTabItem.UIPropertyTabs.EndpointServerPath:
                        {
                            if (m_EndpointRootPathEntity != null)
                            {
                                UpdatePropertyError("EndpointServerAgentId", null);
                                if (EndpointServerAgentId == 0)
                                    UpdatePropertyError("EndpointServerAgentId", "You must specify an agent to be used for the server path. ");
                                UpdatePropertyError("EndpointServerRootPath", null);
                                // The trimmed path is written back through the setter before its
                                // length is tested.
                                EndpointServerRootPath = (EndpointServerRootPath ?? "").Trim(' ');
                                if ((EndpointServerRootPath ?? string.Empty).Length == 0)
                                    UpdatePropertyError("EndpointServerRootPath", "You must specify server root path. ");
                                UpdatePropertyError("EndpointServerIsDestination", null);
                                // At least one role is required; archive satisfies this because
                                // setting it forces Destination true.
                                if (!EndpointServerIsDestination && !EndpointServerIsSource)
                                    UpdatePropertyError("EndpointServerIsDestination", "You must specify if the server root path is a source or destination or both. ");
                            }
                            break;
                        }
                    case PropTabItem.UIPropertyTabs.ServerFolderGeneral:
                        {                        
                            break;
                        }
                    case PropTabItem.UIPropertyTabs.Security:
                        {                        
                            break;
                        }
                    case PropTabItem.UIPropertyTabs.RootNodeGeneral:
                        {                        
                            break;
                        }
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Refuses while any folder names this one as its parent; otherwise asks for confirmation,
        /// deletes the row in a fresh context, notifies the hub and refreshes the parent's counts.
        /// Returns true only when the row was deleted; a refusal, a No answer or an error returns
        /// false.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool retVal = false;
            int TraceId = 0;
            retVal = false;

            try
            {
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteItem", LandaRia.SPIBase.EnterExitTraceLevels.Full);

                using (MFTEntitiesWrapper Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities EntitiesContext = Mw.MFTEntities;
                    var FoundChild = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.DesktopFolders.Where(f => f.ParentFolderId == m_DesktopFolderEntity.DesktopFolderId).Select(f => true).FirstOrDefault(), "HasNestedGroups");

                    if (FoundChild == true)
                    {
                        Globals.g_WPFThemes.DisplayAlert(string.Format("You cannot delete Job Group '{0}' because it contains nested Job Group(s). ", m_DesktopFolderEntity.FolderName));
                    }
                    else if (Globals.g_WPFThemes.DisplayConfirm(string.Format("You are about to delete the Job Group '{0}' and all Jobs contained within. \r\nAre you sure you want to continue? ", m_DesktopFolderEntity.FolderName)) == true)
                    {
                        // Attach followed by Remove marks the untracked entity as deleted, so
                        // SaveChanges issues the delete without reading the row first.
                        EntitiesContext.DesktopFolders.Attach(m_DesktopFolderEntity);
                        EntitiesContext.DesktopFolders.Remove(m_DesktopFolderEntity);
                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                        Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.DesktopFolder, Flags = MFTDBUpdate.MFTDBUpdate_Flags.None, KeyGUID = m_DesktopFolderEntity.DesktopFolderId });
                        retVal = true;
                        // The parent's label is refreshed so its group and job counts no longer
                        // include this group.
                        if (ParentObject!=null && ParentObject is DesktopFolderObject)
                            (ParentObject as DesktopFolderObject).UpdateTreeNodeText();
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceId);
            }

            return retVal;
        }

        /// <summary>
        /// Reacts to toggling inheritance. Turning it on rebuilds the list from the database:
        /// root-level ParentSubtree rows plus the parent folder's rows become inherited items, and
        /// direct items sharing a group name with one of them are marked deleted. Turning it off
        /// asks whether to copy the parent's security: Yes converts inherited items into direct
        /// ones for this folder, No drops them, and Cancel sets IsNowInherited back to true.
        /// Changes stay in memory until ApplyUpdates.
        /// </summary>
        protected override void InheritSecurityChanged(ref bool IsNowInherited)
        {
            int TraceId = 0;
            MessageBoxResult ans = MessageBoxResult.None;

            try
            {
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".InheritSecurityChanged", LandaRia.SPIBase.EnterExitTraceLevels.Full);
                if (IsNowInherited)
                {
                    // find any security not directly assigned to this tree node
                    using (MFTEntitiesWrapper Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                    {
                        MftEntities EntitiesContext = Mw.MFTEntities;
                        // find any inherited security from parent.
                        List<Security> InheritedSecurityList = null;
                        InheritedSecurityList = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Securities.AsNoTracking().Where(s => s.DesktopFolderId == Guid.Empty && s.DesktopRootNodeType == (byte)MFTEnums.DesktopRootNodeTypes.ParentSubtree)
                                                                        .OrderBy(s => s.GroupName).ToList(), "InheritedSecuriy");

                        // For a top-level folder the ParentFolderId test makes this list empty, so
                        // only root-level rows are inherited.
                        List<Security> GroupSecurityList = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Securities.AsNoTracking().Where(s => m_DesktopFolderEntity.ParentFolderId != Guid.Empty && s.DesktopFolderId == m_DesktopFolderEntity.ParentFolderId)
                                                                                .OrderBy(s => s.GroupName).ToList(), "GroupSecurity");

                        InheritedSecurityList.AddRange(GroupSecurityList); // merge in the group securities - they will override any inherited ones...
                        List<SecurityItem> TempSecurityList = (from si in m_SecurityItems where si.IsInherited == false select si).ToList();
                        foreach (SecurityItem SecItem in TempSecurityList)
                        {
                            // Example: a direct item for group Ops and an inherited Ops row puts
                            // the direct item in m_DeletedSecurityItems for ApplyUpdates to
                            // delete, and an inherited Ops item takes its place.
                            if ((from fn in InheritedSecurityList where fn.GroupName == SecItem.GroupName select fn).FirstOrDefault() != null)
                            { // we already have a group item - delete it, we will create a new inherited one...
                                m_DeletedSecurityItems.Add(SecItem);
                                SecItem.IsDeleted = true;

                            }
                        }
                        // Every item in m_DeletedSecurityItems, including ones marked by earlier
                        // edits, is dropped from the working list.
                        foreach (SecurityItem si in m_DeletedSecurityItems)
                        {
                            TempSecurityList.Remove(si);
                        }
                        foreach (Security newSecurityItem in InheritedSecurityList)
                        {
                            TempSecurityList.Add(new SecurityItem(newSecurityItem, true, false, this));
                        }
                        m_SecurityItems.Clear();
                        foreach (SecurityItem si in (from fn in TempSecurityList orderby fn.GroupName select fn))
                        {
                            m_SecurityItems.Add(si);
                        }
                    }
                    if (m_SecurityItems.Count != 0)
                    {
                        SelectedSecurityItem = m_SecurityItems.OrderBy(si => si.GroupName).First();
                    }
                }
                else
                {
                    ans = MessageBox.Show("Should Parent's security be copied to this object?", string.Empty, MessageBoxButton.YesNoCancel);
                    if (ans == MessageBoxResult.Yes)
                    {
                        List<SecurityItem> removeLst = new List<SecurityItem>();
                        List<SecurityItem> addLst = new List<SecurityItem>();
                        foreach (SecurityItem si in m_SecurityItems) // find the inherited securities - convert them to direct security
                        {
                            if (si.IsInherited)
                            {
                                // The clone is tied to this folder's id, so ApplyUpdates saves it
                                // as a direct row; the inherited original is only removed from the
                                // list shown.
                                SecurityItem newSi = si.Clone(MFTEnums.DesktopRootNodeTypes.UnKnown, 0, m_DesktopFolderEntity.DesktopFolderId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty);
                                addLst.Add(newSi);
                                removeLst.Add(si);
                            }
                        }
                        foreach (SecurityItem si in addLst)
                        {
                            m_SecurityItems.Add(si);
                        }
                        foreach (SecurityItem si in removeLst)
                        {
                            m_SecurityItems.Remove(si);
                        }
                    }
                    else if (ans == MessageBoxResult.No)
                    { // don't copy just have everyone have access to this item.
                        foreach (SecurityItem si in ((m_SecurityItems).ToList()))
                        {
                            if (si.IsInherited)
                                m_SecurityItems.Remove(si);
                        }
                    }
                    else
                    {
                        // Cancel flips the caller's value back so inheritance stays on and the
                        // list is left as it was.
                        IsNowInherited = true;
                    }                        
                    if (m_SecurityItems.Count != 0)
                    {
                        SelectedSecurityItem = m_SecurityItems.OrderBy(si => si.GroupName).First();
                    }
                }
                RaiseHasChanges();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceId);
            }
        }
  
        /// <summary>
        /// Only the File storage type opens a folder picker; for any other type nothing changes.
        /// </summary>
        public void BrowseForRoot(MFTEnums.StorageTypes StorageType = MFTEnums.StorageTypes.File)
        {
            try
            {
                BrowseWindow bw = new BrowseWindow();
                bw.Owner = (System.Windows.Window)Globals.g_MainWindow;
                if (StorageType == MFTEnums.StorageTypes.File)
                {
                    // Agents with a server are handed over keyed by ServerId; ToDictionary throws
                    // on a duplicate ServerId, which the catch reports.
                    var HubPathsProviders = AgentList.Where(s => s.ServerEntity != null).Select(s => s.ServerEntity).ToDictionary(x => x.ServerId);
                    var ServerId = EndpointServerAgentId;
                    string ServerPath = EndpointServerRootPath;
                    // Both branches copy back whatever GetFolder left in ServerId and ServerPath,
                    // so the result is applied whether or not the browse succeeded. Setting the id
                    // here does not update EndpointServerAgent.
                    if (bw.GetFolder(ref ServerId, ref ServerPath, HubPathsProviders, null, false))
                    {
                        EndpointServerRootPath = ServerPath;
                        EndpointServerAgentId = ServerId;
                    }
                    else
                    {
                        EndpointServerRootPath = ServerPath;
                        EndpointServerAgentId = ServerId;
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Rebuilds m_SecurityItems from the cached Globals.g_SecurityTable, not the database:
        /// inherited items from the parent chain, or root-level ParentSubtree rows for a top-level
        /// folder, then this folder's own rows, all sorted by GroupName. Pending deletions are
        /// discarded, and with no entity both lists end empty.
        /// </summary>
        private void LoadSecurity()
        {
            int TraceId = 0;
            try
            {
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadSecurity", LandaRia.SPIBase.EnterExitTraceLevels.Full);
                m_SecurityItems.Clear();
                m_DeletedSecurityItems.Clear();
                if (m_DesktopFolderEntity == null)
                    return;
                List<SecurityItem> MyTempSecLst = new List<SecurityItem>();
                if (SecurityIsInherited)
                {
                    if (m_DesktopFolderEntity.ParentFolderId != Guid.Empty)
                    {
                        LoadNestedDesktopSecurity(m_DesktopFolderEntity.ParentFolderId, MyTempSecLst);
                    }
                    else
                    {
                        // A top-level folder inherits the root-level rows marked ParentSubtree.
                        List<Security> lst = (from s in Globals.g_SecurityTable where s.DesktopFolderId == Guid.Empty && s.DesktopRootNodeType == (byte)MFTEnums.DesktopRootNodeTypes.ParentSubtree select s).ToList();
                        foreach (Security s in lst)
                        {
                            SecurityItem si = new SecurityItem(s, true, false, this);
                            MyTempSecLst.Add(si);
                        }
                    }
                }

                // Direct rows are added after inherited ones, and the sort by GroupName below
                // interleaves the two kinds.
                List<Security> ls3 = (from s in Globals.g_SecurityTable where s.DesktopFolderId == m_DesktopFolderEntity.DesktopFolderId select s).ToList();
                foreach (Security s in ls3)
                {
                    SecurityItem si = new SecurityItem(s, false, false, this);
                    MyTempSecLst.Add(si);
                }
                foreach (SecurityItem si in (from fn in MyTempSecLst orderby fn.GroupName select fn))
                {
                    m_SecurityItems.Add(si);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceId);
            }
        }
        /// <summary>
        /// Adds the parent's own rows as inherited items, then climbs further only while that
        /// parent also inherits: to the grandparent through the parent object's own call, or to
        /// root-level ParentSubtree rows at the top. The parent comes from ParentObject or, failing
        /// that, Globals.g_RuleSetGroupDictionary; if neither has it, nothing is added. Example: C
        /// and B inherit, B's parent A does not: C gets B's and A's rows but no root rows.
        /// </summary>
        private void LoadNestedDesktopSecurity(Guid ParentFolderId, List<SecurityItem> SecurityList)
        {

            try
            {
                if (ParentObject == null)
                {
                    DesktopFolderObject parentGroup;
                    if (!Globals.g_RuleSetGroupDictionary.TryGetValue(m_DesktopFolderEntity.ParentFolderId, out parentGroup))
                    {
                        return;
                    }
                    ParentObject = parentGroup;
                }

                DesktopFolderObject ParentFolder = (DesktopFolderObject)ParentObject;

                List<Security> ls3 = (from s in Globals.g_SecurityTable where s.DesktopFolderId == ParentFolder.DesktopFolderId select s).ToList();
                foreach (Security s in ls3)
                {
                    SecurityItem si = new SecurityItem(s, true, false, this);
                    SecurityList.Add(si);
                }

                if ((ParentFolder.DesktopFolderEntity.Flags & (int)SPIStdEnumLib.MFTEnums.DesktopFolder_Flags.DontInheritSecurity) != 0)
                {
                    if (ParentFolder.ParentFolderId != Guid.Empty)
                    {
                        ParentFolder.LoadNestedDesktopSecurity(ParentFolder.ParentFolderId, SecurityList);
                    }
                    else
                    {
                        List<Security> lst = (from s in Globals.g_SecurityTable where s.DesktopFolderId == Guid.Empty && s.DesktopRootNodeType == (byte)MFTEnums.DesktopRootNodeTypes.ParentSubtree select s).ToList();
                        foreach (Security s in lst)
                        {
                            SecurityItem si = new SecurityItem(s, true, false, this);
                            SecurityList.Add(si);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Rebuilds the schedule choices while keeping the current selection by id. The first entry
        /// has ID Guid.Empty: for a top-level folder it stands for the Always On interval set and
        /// is marked as one, under a parent it means inherit. With nothing selected before, the
        /// placeholder is picked; if the previous id no longer exists, the selection becomes null.
        /// </summary>
        internal void LoadSchedulingObjects()
        {
            try
            {
                Guid SchedulingId = Guid.Empty;
                if (SelectedSchedObj != null)
                    SchedulingId = SelectedSchedObj.ID;

                m_SchedulingObjs.Clear();
                SchedulingDisplayObject si = new SchedulingDisplayObject();
                si.ID = Guid.Empty;
                if (m_ParentFolderId == Guid.Empty)
                {
                    si.Name = "(\"Always On\" Interval Set used as default)";
                    si.IsIntervalSet = true;
                }
                else
                    si.Name = "(Inherit From Parents)";
                m_SchedulingObjs.Add(si);
                Globals.AddSchedulingDisplayObjects(m_SchedulingObjs, true);
                SelectedSchedObj = SchedulingObjs.Where(s => s.ID == SchedulingId).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// The stored icon and tooltip come from StatusIconInfo for a rule-set folder, using the
        /// current ObjectStatus and the endpoint flag; the current tooltip is passed in by
        /// reference and the returned text is stored.
        /// </summary>
        internal override void SetObjectImageName()
        {
            string ImgName = ObjectImageTooltipText;
            ObjectImageName = "FolderIcon";
            if (IsEndpointGroup == true)
                ObjectImageName = "EndpointGroupIcon";
            base.ObjectImageName = SPIStdEnumLib.SPIEnums.StatusIconInfo(SPIEnums.SyncObjectTypes.RuleSetFolder, base.ObjectStatus, true, false, IsEndpointGroup, ref ImgName);
            base.ObjectImageTooltipText = ImgName;
            OnPropertyChanged("TreeNodeText", true);
        }
        /// <summary>
        /// Reloads this group's rule sets from the database ordered by RuleSetSeq. Each is looked
        /// up in Globals.g_RuleSetDictionary first, so a rule set is represented by one shared
        /// RuleSetObject; only missing ones are created and registered.
        /// </summary>
        private void LoadRuleSetsCollection()
        {
            int TraceId = 0;

            try
            {
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Full);

                m_RuleSetsCollection.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(RuleSetsCollection_CollectionChanged);
                m_RuleSetsCollection.Clear();
                // Reading the id into a local makes the query compare against a plain value. An
                // unsaved folder has Guid.Empty, which the query excludes, so it loads nothing.
                Guid GroupId = DesktopFolderId;
                using (MFTEntitiesWrapper Mw = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities EntitiesContext = Mw.MFTEntities;
                    var RuleSetsInGroup = EntityHelper.ExecuteLinqQuery(() => (from rs in EntitiesContext.RuleSets.AsNoTracking() where rs.DesktopFolderId != Guid.Empty && rs.DesktopFolderId == GroupId orderby rs.RuleSetSeq select rs).ToList(), "RuleSetsInGroup");

                    foreach (var rs in RuleSetsInGroup)
                    {
                        RuleSetObject rsObj = null;
                        if (!Globals.g_RuleSetDictionary.TryGetValue(rs.RuleSetId, out rsObj))
                        {
                            rsObj = new RuleSetObject(rs, rs.DesktopFolderId, this);
                            Globals.g_RuleSetDictionary.Add(rs.RuleSetId, rsObj);
                        }
                        m_RuleSetsCollection.Add(rsObj);
                    }
                }
                UpdateTreeNodeText();
                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceId);
            }
        }

        /// <summary>
        /// On Add, renumbers every rule set 10, 20, 30 and so on in collection order, then raises
        /// HasChanges; other actions, removals included, leave the numbers unchanged. Example:
        /// adding a third item gives 10, 20, 30.
        /// </summary>
        private void RuleSetsCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                {
                    if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                    {
                        Int16 i = 10;
                        foreach (RuleSetObject rs in RuleSetsCollection)
                        {
                            rs.RuleSetSeq = i;
                            i = (Int16)(i + 10);
                        }
                        RaiseHasChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Projection target for the join in ApplyUpdates, carrying the tracked folder row and path
        /// row together.
        /// </summary>
        private class QueryCurrentValues
        {
            public DesktopFolder DesktopFolderEntity { get; set; }
            public EndpointRootPath EndpointRootPathEntity { get; set; }
        }
        #endregion
    }
}
