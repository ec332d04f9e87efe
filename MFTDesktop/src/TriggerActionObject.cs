/*
 * Keeps an editable, change-tracked copy of one trigger action row for the desktop, checks it, and
 * writes it back or deletes it. The constructor stores the entity, the parent trigger id and a
 * sequence number, then RefreshTriggerAction loads the m_ fields through SetOriginalValues, loads
 * the security items, works out permissions and builds the property tabs. The property setters
 * change the m_ fields only, and ApplyUpdates copies the names listed in m_ChangedHash back onto
 * the entity before saving. A new action comes from CreateWithWizard: CreateNewAction builds an
 * unsaved entity, RunWizard steps through the tabs while the dialog is open, and ApplyUpdates
 * inserts the entity because AsWizard is still set. Every save or delete then sends the hub a
 * notice keyed on the parent TriggerId.
 */
using MFTDbHubLib;
using TriggerAction = MFTDbHubLib.TriggerAction;
using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Each instance wraps one TriggerAction entity. The m_ fields hold the values being edited
    /// until ApplyUpdates copies the changed ones back onto that entity.
    /// </summary>
    public class TriggerActionObject : MFTObject
    {
        /// <summary>
        /// Prefix for the trace names passed to SPIEnter, giving names such as
        /// "TriggerActionObject.ApplyUpdates".
        /// </summary>
        private const string ModuleName = "TriggerActionObject";
        
        #region variables

        private TriggerAction m_TriggerActionEntity;  //Entity object for trigger action table
        /// <summary>
        /// Read only by CreateNewAction, which uses it for the new entity's TriggerId and to find
        /// the next sequence. The TriggerId property reads the entity instead.
        /// </summary>
        private Guid m_ParentTriggerId = Guid.Empty;
        private string m_ActionName;
        private string m_ActionDescription;
        private short m_ActionType;
        private Guid m_ScheduleId;
        private int m_SourceAgentId;
        private string m_SourcePath;
        private int m_DestAgentId;
        private string m_DestPath;
        /// <summary>
        /// Starts as the constructor's NewActionSeq. SetOriginalValues replaces it with the
        /// entity's value, so the passed number matters only when CreateNewAction builds a new
        /// entity.
        /// </summary>
        private short m_ActionSeq;
        /// <summary>
        /// Only the time-of-day part of this DateTime carries the delay; the date part is the
        /// DBDateZero base.
        /// </summary>
        private DateTime m_ActionDelay;
        private short m_PriorityAdjust;
        private bool m_OnlyOnSuccess;
        /// <summary>
        /// Empty until the ActionTypes getter first fills it.
        /// </summary>
        private ObservableCollection<ActionTypeItem> m_ActionTypes = new ObservableCollection<ActionTypeItem>();
        /// <summary>
        /// Cached for the life of this instance and filled on the first read of AvailableAgents.
        /// </summary>
        private ObservableCollection<Server> m_AvailableAgents = new ObservableCollection<Server>();
        /// <summary>
        /// Set by CreateWithWizard; RunWizard uses it as the owner of its error alerts.
        /// </summary>
        private WizardWindow m_WizardWindow;
        #endregion

        #region standard propteries

        /// <summary>
        /// Returns the same text as ObjectName, which is why the ObjectName setter also raises
        /// TreeNodeText.
        /// </summary>
        public override string TreeNodeText
        {
            get { return ObjectName; }
        }

        /// <summary>
        /// Read from the entity rather than m_ParentTriggerId, so it needs a loaded or created
        /// entity.
        /// </summary>
        public Guid TriggerId
        {
            get { return m_TriggerActionEntity.TriggerId; }
        }
        #endregion

        #region constructors

        /// <summary>
        /// The fields are set before RefreshTriggerAction because it reads the entity. An error is
        /// reported through DebugNotify and the object is still built, possibly only partly loaded.
        /// </summary>
        public TriggerActionObject(TriggerAction TriggerActionEntity, Guid ParentTriggerId, short NewActionSeq)
        {
            try
            {
                m_TriggerActionEntity = TriggerActionEntity;
                m_ParentTriggerId = ParentTriggerId;
                m_ActionSeq = NewActionSeq;
                SetObjectImageName();
                RefreshTriggerAction();
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
            } 
        }
        #endregion

        #region methods
        /// <summary>
        /// Re-reads the row by its id without tracking and then reloads the fields. The current
        /// entity must be non-null because its TriggerActionId is the key. If the row no longer
        /// exists, FirstOrDefault gives null and RefreshTriggerAction only rebuilds the tabs.
        /// </summary>
        public void RefreshTriggerActionEntity()
        {
            using (MFTEntitiesWrapper ew = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
            {
                MftEntities EntitiesContext = ew.MFTEntities;
                m_TriggerActionEntity = EntityHelper.ExecuteLinqQuery(() => (
                    from s in EntitiesContext.TriggerActions.AsNoTracking()
                    where s.TriggerActionId == m_TriggerActionEntity.TriggerActionId
                    select s).FirstOrDefault(), nameof(m_TriggerActionEntity));
            }
            RefreshTriggerAction();
        }
        /// <summary>
        /// Reloads the fields, security items and permissions from m_TriggerActionEntity. With a
        /// null entity it skips all of that and only rebuilds the property tabs.
        /// </summary>
        private void RefreshTriggerAction()
        {
            if (m_TriggerActionEntity != null)
            {
                
                SetOriginalValues();
                LoadSecurity();
                MFTEnums.DesktopRootNodeTypes DesktopRootNodeType = MFTEnums.DesktopRootNodeTypes.None;
                // When security is inherited, rights come from the TriggerActions root node;
                // otherwise the node type is None.
                if (SecurityIsInherited)
                {
                    DesktopRootNodeType = MFTEnums.DesktopRootNodeTypes.TriggerActions;
                }
                // Rights are requested with empty ids, so they depend only on the root node type
                // chosen above and the current user's security groups, not on this particular
                // action.
                Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, DesktopRootNodeType, 0, Guid.Empty, Guid.Empty, Globals.CurUserSecurityGroups);
                // Bit 1 of the effective rights allows changing inheritance.
                InheritSecurityIsEnabled = ((int)Permissions & 1) != 0;
            }
            // Runs even when the entity is null, so the two property tabs always exist after a
            // refresh.
            SetUIProperties();
         }

        /// <summary>
        /// Gates the duplicate-name query in ValidateTriggerName. The ObjectName setter and
        /// CreateWithWizard set it; SetOriginalValues and DeleteItem clear it.
        /// </summary>
        private bool ValidateName { get; set; }
        public override string ObjectName
        {
            get { return m_ActionName; }
            set
            {
                // Input is trimmed of spaces and null becomes an empty string, so "abc " and "abc"
                // count as the same name and raise no change.
                if ((value ?? string.Empty).Trim(' ') != m_ActionName)
                {
                    m_ActionName = (value ?? string.Empty).Trim(' ');
                    // Marks the name for the duplicate check, which ValidateTriggerName otherwise
                    // skips outside the wizard.
                    ValidateName = true;
                    OnPropertyChanged(nameof(ObjectName));
                    OnPropertyChanged(nameof(TreeNodeText), true);  // Notify display name property, but defer notify of "HasChanges" via main property
                }
            }
        }
        /// <summary>
        /// Only space characters are trimmed, not tabs or line breaks. null is stored as an empty
        /// string, as in the other text setters.
        /// </summary>
        public string ActionDescription
        {
            get { return m_ActionDescription; }
            set
            {
                if ((value ?? string.Empty).Trim(' ') != m_ActionDescription)
                {
                    m_ActionDescription = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged(nameof(ActionDescription));
                }
            }
        }
        /// <summary>
        /// 1 means start a schedule and 2 means run a script, as listed by ActionTypes. 0 means no
        /// type has been chosen yet.
        /// </summary>
        public short ActionType
        {
            get { return m_ActionType; }
            set
            {
                if (value != m_ActionType)
                {
                    m_ActionType = value;
                    OnPropertyChanged(nameof(ActionType));
                }
                // Runs even when the value is unchanged so the schedule and script panels always
                // follow the current type.
                SetVisibilities();
            }
        }
        /// <summary>
        /// Saved to the entity's GuidId1 column. Guid.Empty means no schedule, which
        /// ValidateActionType rejects when the type is 1.
        /// </summary>
        public Guid ScheduleId
        {
            get { return m_ScheduleId; }
            set
            {
                if (value != m_ScheduleId)
                {
                    m_ScheduleId = value;
                    OnPropertyChanged(nameof(ScheduleId));
                }
            }
        }
        /// <summary>
        /// The agent ids are not checked by ValidateByTab; any int is accepted and saved as it is.
        /// </summary>
        public int SourceAgentId
        {
            get { return m_SourceAgentId; }
            set
            {
                if (value != m_SourceAgentId)
                {
                    m_SourceAgentId = value;
                    OnPropertyChanged(nameof(SourceAgentId));
                }
            }
        }
        public int DestAgentId
        {
            get { return m_DestAgentId; }
            set
            {
                if (value != m_DestAgentId)
                {
                    m_DestAgentId = value;
                    OnPropertyChanged(nameof(DestAgentId));
                }
            }
        }
        /// <summary>
        /// Same trimming rule as the other text properties, so a path made only of spaces is stored
        /// as an empty string.
        /// </summary>
        public string SourcePath
        {
            get { return m_SourcePath; }
            set
            {
                if ((value ?? string.Empty).Trim(' ') != m_SourcePath)
                {
                    m_SourcePath = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged(nameof(SourcePath));
                }
            }
        }
        public string DestPath
        {
            get { return m_DestPath; }
            set
            {
                if ((value ?? string.Empty).Trim(' ') != m_DestPath)
                {
                    m_DestPath = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged(nameof(DestPath));
                }
            }
        }
        /// <summary>
        /// Changing this value does not move the other actions of the trigger; only DeleteItem
        /// renumbers them.
        /// </summary>
        public short ActionSeq
        {
            get { return m_ActionSeq; }
            set
            {
                if (value != m_ActionSeq)
                {
                    m_ActionSeq = value;
                    OnPropertyChanged(nameof(ActionSeq));
                }
            }
        }
        /// <summary>
        /// Any date part set here is dropped on save, because ApplyUpdates stores only TimeOfDay in
        /// seconds.
        /// </summary>
        public DateTime ActionDelay
        {
            get { return m_ActionDelay; }
            set
            {
                if (value != m_ActionDelay)
                {
                    m_ActionDelay = value;
                    OnPropertyChanged(nameof(ActionDelay));
                }
            }
        }
        /// <summary>
        /// No range check is made here; the short is copied to the entity unchanged.
        /// </summary>
        public short PriorityAdjust
        {
            get { return m_PriorityAdjust; }
            set
            {
                if (value != m_PriorityAdjust)
                {
                    m_PriorityAdjust = value;
                    OnPropertyChanged(nameof(PriorityAdjust));
                }
            }
        }
        /// <summary>
        /// Saved as bit 1 of the entity's Flags, and read back from that bit in SetOriginalValues.
        /// </summary>
        public bool OnlyOnSuccess
        {
            get { return m_OnlyOnSuccess; }
            set
            {
                if (value != m_OnlyOnSuccess)
                {
                    m_OnlyOnSuccess = value;
                    OnPropertyChanged(nameof(OnlyOnSuccess));
                }
            }
        }
        /// <summary>
        /// Used to exclude this row from the duplicate-name check.
        /// </summary>
        public Guid TriggerActionId
        {
            get { return m_TriggerActionEntity.TriggerActionId; }
        }
        /// <summary>
        /// Exposes the wrapped entity itself. After ApplyUpdates it holds the copied values, even
        /// when a passed context has not been saved yet.
        /// </summary>
        public TriggerAction TriggerAction
        {
            get { return m_TriggerActionEntity; }
        }
        public override string ObjectTypeName
        {
            get { return "Trigger Action"; }
        }

       
        /// <summary>
        /// Shown only for type 1, "Start A Schedule".
        /// </summary>
        public Visibility AvailableScheduleVisibility
        {
            // Read again each time SetVisibilities raises its change notice, so it follows the
            // current m_ActionType.
            get
            {
                Visibility ret = Visibility.Visible;

                ret = Visibility.Collapsed;
                if (m_ActionType == 1) { ret = Visibility.Visible; }
                

                return ret;
            }
        }

        /// <summary>
        /// Shown only for type 2, "Run A Script".
        /// </summary>
        public Visibility ScriptBrowseVisibility
        {
            // Same pattern as AvailableScheduleVisibility, but visible only for type 2.
            get
            {
                Visibility ret = Visibility.Visible;

                ret = Visibility.Collapsed;
                if (m_ActionType == 2) { ret = Visibility.Visible; }


                return ret;
            }
        }

        /// <summary>
        /// Built once on first read; the ids 1 and 2 match the ActionType values tested in
        /// ValidateActionType and the visibility properties.
        /// </summary>
        public ObservableCollection<ActionTypeItem> ActionTypes
        {
            // The Count check makes the two items get added once per instance; a later read
            // returns the same collection.
            get
            {
                if (m_ActionTypes.Count == 0)
                {
                    ActionTypeItem item = new ActionTypeItem();
                    item.Id = 1;
                    item.Name = "Start A Schedule";
                    m_ActionTypes.Add(item);
                    item = new ActionTypeItem();
                    item.Id = 2;
                    item.Name = "Run A Script";
                    m_ActionTypes.Add(item);
                }

                return m_ActionTypes;
            }
        }
        /// <summary>
        /// Queries the database again on every read and returns a new collection each time.
        /// </summary>
        public ObservableCollection<Schedule> AvailableSchedules
        {
            // Because a new collection is built on each read, a binding that reads this property
            // again gets a fresh list from the database.
            get
            {
                ObservableCollection<Schedule> Schedules = null;
                Schedules = new ObservableCollection<Schedule>();

                using (MFTEntitiesWrapper ew = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities EntitiesContext = ew.MFTEntities;

                    // The list stays empty, so the filter never excludes any schedule.
                    List<Guid> ReferencedScheduleIds = new List<Guid>();

                    foreach (Schedule Entity in EntityHelper.ExecuteLinqQuery(() =>
                        (from s in EntitiesContext.Schedules.AsNoTracking()
                         where !ReferencedScheduleIds.Contains(s.ScheduleId)
                         select s).ToList(), "ScheduleList"))
                    {
                        // Copied into an ObservableCollection one by one so the result can be
                        // bound directly.
                        Schedules.Add(Entity);
                    }
                }

                return Schedules;
            }
        }
        /// <summary>
        /// Loaded once and cached; ServerId 0 is skipped.
        /// </summary>
        public ObservableCollection<Server> AvailableAgents
        {
            // If the query finds no agents, the cache stays empty and the database is queried
            // again on the next read.
            get
            {
                if (m_AvailableAgents.Count == 0)
                {
                    using (MFTEntitiesWrapper ew = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                    {

                        // A server qualifies when its StorageType is 0, when its ProductUse has
                        // the Agent bit, or when its Flags has the MagicFolder bit. The results
                        // are sorted by ServerName.
                        List<MFTDbHubLib.Server> AgentList = (from fn in ew.MFTEntities.Servers
                                                             where
                                                             (
                                                                 (fn.StorageType == 0)
                                                                 ||
                                                                 ((fn.ProductUse & ((int)MFTEnums.ServerUse.Agent)) != 0  ||  (fn.Flags & (int) MFTEnums.ServerFlags.MagicFolder) != 0)
                                                             )
                                                             orderby fn.ServerName
                                                             select fn).ToList();
                        foreach (MFTDbHubLib.Server fn in AgentList)
                        {
                            if (fn.ServerId != 0)
                            {
                                m_AvailableAgents.Add(fn);
                            }
                        }
                    }
                }

                return m_AvailableAgents;
            }
        }
        #endregion

        #region MFT standard methods
        /// <summary>
        /// Validates all tabs, copies the changed fields onto the entity, stamps the audit columns
        /// and writes any security item changes. When PassedContext is null it saves, resets change
        /// tracking and notifies the hub itself. Otherwise it only stages the changes in the
        /// caller's context. Any exception is reported through DebugNotify and is not rethrown, so
        /// the caller cannot tell whether the save happened.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int Tracer = 0;
            MFTEntitiesWrapper msi = null;

            try
            {
                Tracer = SPIBaseSource.cSPI.SPIEnter(ModuleName+".ApplyUpdates");

                // None validates every tab, so saving checks the name and the action type whatever
                // tab is open.
                ValidateByTab(PropTabItem.UIPropertyTabs.None);
                // The check returns before any context is created, so nothing is staged when
                // validation fails. RaisePropChngOnChangedPropertyErrors lets the bound controls
                // show the errors.
                if (HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: " + Environment.NewLine + "{0}", Error));
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }
                // The method opens its own wrapper only when the caller passed none. That wrapper
                // is kept in msi so the finally block can dispose it.
                MftEntities EntitiesContext = PassedContext;
                if (EntitiesContext == null)
                {
                    msi = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted,0,false);
                    EntitiesContext = msi.MFTEntities;
                }
                // A wizard-created entity is new and must be Added (insert); an edited one was
                // loaded untracked and is Attached so that only the properties assigned below are
                // marked modified.
                if (AsWizard)
                {
                    EntitiesContext.TriggerActions.Add(m_TriggerActionEntity);
                }
                else
                {
                    EntitiesContext.TriggerActions.Attach(m_TriggerActionEntity);
                }
                // Only properties recorded in m_ChangedHash are copied to the entity, so unchanged
                // columns stay untouched in the UPDATE.
                foreach (string NPName in m_ChangedHash.Keys.Cast<string>())
                {
                    switch (NPName)
                    {
                        case nameof(ObjectName):
                            m_TriggerActionEntity.ActionName = m_ActionName;
                            break;
                        case nameof(ActionDescription):
                            m_TriggerActionEntity.ActionDescription = m_ActionDescription;
                            break;
                        case nameof(ActionType):
                            m_TriggerActionEntity.ActionType = m_ActionType;
                            break;
                        case nameof(ScheduleId):
                            // Cleared first so that an empty selection always stores Guid.Empty
                            // rather than keeping an earlier schedule.
                            m_TriggerActionEntity.GuidId1 = Guid.Empty;
                            if (m_ScheduleId != Guid.Empty) { m_TriggerActionEntity.GuidId1 = m_ScheduleId; }
                            break;
                        case nameof(SourceAgentId):
                            m_TriggerActionEntity.SourceAgentId = m_SourceAgentId;
                            break;
                        case nameof(SourcePath):
                            m_TriggerActionEntity.SourcePath = m_SourcePath;
                            break;
                        case nameof(DestAgentId):
                            m_TriggerActionEntity.DestAgentId = m_DestAgentId;
                            break;
                        case nameof(DestPath):
                            m_TriggerActionEntity.DestPath = m_DestPath;
                            break;
                        case nameof(ActionSeq):
                            m_TriggerActionEntity.ActionSeq = m_ActionSeq;
                            break;
                        case nameof(ActionDelay):
                            // ActionDelay is held as a time of day on the DBDateZero base date and
                            // stored as whole seconds in a short; e.g. 00:02:30 saves as 150.
                            // Convert.ToInt16 rounds the seconds and throws OverflowException
                            // above 32767 (about 9 hours 6 minutes), which the catch below reports
                            // and then nothing is saved.
                            m_TriggerActionEntity.ActionDelay = Convert.ToInt16(m_ActionDelay.TimeOfDay.TotalSeconds);
                            break;
                        case nameof(PriorityAdjust):
                            m_TriggerActionEntity.PriorityAdjust = m_PriorityAdjust;
                            break;
                        case nameof(OnlyOnSuccess):
                            // Bit 1 of Flags is OnlyOnSuccess; the other bits are kept as they
                            // are.
                            if (m_OnlyOnSuccess) { m_TriggerActionEntity.Flags |= 1; }
                            else { m_TriggerActionEntity.Flags &= ~1; }
                            break;
                        case nameof(SecurityIsInherited):
                            // Not saved as part of table
                            break;
                        default: // Skip unsupported properties
                            break;
                    }
                }
                // The audit columns are set on every call, even when m_ChangedHash is empty, so a
                // save with no edits still updates AlterDate, AlterUser and AlterHubId.
                m_TriggerActionEntity.AlterDate = DateTime.UtcNow;
                m_TriggerActionEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                m_TriggerActionEntity.AlterHubId = Globals.g_DBHubId;

                // Deleted security items are handled before changed ones. Both write into the same
                // context, so they are committed by the same SaveChanges as the action.
                if (SecurityItemsHasChanges)
                {
                    foreach (SecurityItem Sitem in m_DeletedSecurityItems)
                    {
                        Sitem.ApplyUpdates(EntitiesContext);
                    }
                    foreach (SecurityItem Item in m_SecurityItems)
                    {
                        if (Item.HasChanges)
                        {
                            Item.ApplyUpdates(EntitiesContext);
                        }
                    }
                }
                // With a passed context the caller owns the save and the disposal, so the reset of
                // change tracking and the hub notice happen only when this method saved by itself.
                if (PassedContext == null)
                {
                    // SaveChanges must succeed before the hashes are cleared and the hub notified;
                    // if it throws, the catch skips that reset so the pending edits stay visible.
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext); 
                    // Disposed here and set to null so the finally block does not dispose it a
                    // second time.
                    msi.Dispose();
                    msi = null;

                    //Special Case: Broadcast add/deletes
                    if (SecurityItemsHasChanges)
                    {
                        SecurityItem.SignalSecurityChange();
                    }

                    // The order matters: changes and errors are cleared, and then the original
                    // values are reloaded from the entity, which now holds the saved values.
                    m_ChangedHash.Clear();
                    ClearPropertyErrors();
                    SetOriginalValues();
                    // The global security table is refreshed before LoadSecurity because
                    // LoadSecurity builds the items from Globals.g_SecurityTable.
                    Globals.RefreshSecurityTable();
                    LoadSecurity();
                    // The notice is keyed on the parent TriggerId so the hub reloads the whole
                    // trigger with its actions.
                    Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.TriggerAction,
                        Flags = JalmeDor.MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = m_TriggerActionEntity.TriggerId
                    });
                    m_DeletedSecurityItems.Clear();
                }
                // Runs in both the self-saving and the passed-context paths, so the tree label
                // updates even before the caller commits.
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.TriggerAction);
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
            }
            finally
            {
                if (msi != null)
                {
                    msi.Dispose();
                    msi = null;
                }
                SPIBaseSource.cSPI.SPIExit(Tracer);
            }
        }

        /// <summary>
        /// Discards edits by reloading the fields from the entity. The security item lists are not
        /// reloaded here.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                // Restores the fields from the entity and raises change events so the bound
                // controls show the stored values again.
                SetOriginalValues(false, true);  // No New UI
                // Raised after the hash is cleared so that bindings on HasChanges see that no
                // changes remain.
                RaiseHasChanges();
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
            }
        }

        /// <summary>
        /// Builds the General tab, selected, and then the Options tab. That list order is also the
        /// page order RunWizard steps through by index. Unlike the other methods, this one rethrows
        /// after reporting.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                UIPropertyControls.Clear();

                PropTabItem pnl = new PropTabItem(PropTabItem.UIPropertyTabs.TriggerActionGeneral);
                pnl.IsSelected = true;
                pnl.MFTObject = this;
                UIPropertyControls.Add(pnl);
                pnl = new PropTabItem(PropTabItem.UIPropertyTabs.TriggerActionOptions);
                pnl.MFTObject = this;
                UIPropertyControls.Add(pnl);
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
                throw;
            }
        }

        /// <summary>
        /// Copies every mapped column of the entity into its field and records it as the original
        /// value. Each field is assigned just before its CacheOriginalPropertyValue call, which
        /// receives only the property name. A null entity throws on the first read; the catch
        /// reports it, and the finally block still refreshes the visibilities.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int Tracer = 0;
            try
            {
                Tracer = SPIBaseSource.cSPI.SPIEnter(ModuleName+".SetOriginalValues");

                m_OriginalHash.Clear();

                m_ActionName = m_TriggerActionEntity.ActionName;
                CacheOriginalPropertyValue(nameof(ObjectName), RaiseChangeEvents);
                m_ActionDescription = m_TriggerActionEntity.ActionDescription;
                CacheOriginalPropertyValue(nameof(ActionDescription), RaiseChangeEvents);
                m_ActionType = m_TriggerActionEntity.ActionType;
                CacheOriginalPropertyValue(nameof(ActionType), RaiseChangeEvents);
                m_ScheduleId = m_TriggerActionEntity.GuidId1;
                CacheOriginalPropertyValue(nameof(ScheduleId), RaiseChangeEvents);
                m_SourceAgentId = m_TriggerActionEntity.SourceAgentId;
                CacheOriginalPropertyValue(nameof(SourceAgentId), RaiseChangeEvents);
                m_DestAgentId = m_TriggerActionEntity.DestAgentId;
                CacheOriginalPropertyValue(nameof(DestAgentId), RaiseChangeEvents);
                m_SourcePath = m_TriggerActionEntity.SourcePath;
                CacheOriginalPropertyValue(nameof(SourcePath), RaiseChangeEvents);
                m_DestPath = m_TriggerActionEntity.DestPath;
                CacheOriginalPropertyValue(nameof(DestPath), RaiseChangeEvents);
                m_ActionSeq = m_TriggerActionEntity.ActionSeq;
                CacheOriginalPropertyValue(nameof(ActionSeq), RaiseChangeEvents);
                // Rebuilds the delay as DBDateZero plus the stored seconds, so only TimeOfDay
                // carries meaning; ApplyUpdates reads back TimeOfDay alone, e.g. 150 becomes
                // 00:02:30 on the base date.
                m_ActionDelay = SPIBase.DBDateZero.AddSeconds(m_TriggerActionEntity.ActionDelay);
                CacheOriginalPropertyValue(nameof(ActionDelay), RaiseChangeEvents);
                m_PriorityAdjust = m_TriggerActionEntity.PriorityAdjust;
                CacheOriginalPropertyValue(nameof(PriorityAdjust), RaiseChangeEvents);
                // Only bit 1 of Flags is read; any other bits are left on the entity and kept when
                // saving.
                m_OnlyOnSuccess = ((m_TriggerActionEntity.Flags & 1) != 0);
                CacheOriginalPropertyValue(nameof(OnlyOnSuccess), RaiseChangeEvents);
                // Security is always treated as inherited when the values are reloaded.
                m_SecurityIsInherited = true;
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
            }
            finally
            {
                SetVisibilities();
                // Fresh values from the entity need no duplicate-name check until the name is
                // edited again.
                ValidateName = false;
                SPIBaseSource.cSPI.SPIExit(Tracer);
            }
        }

        /// <summary>
        /// Asks for confirmation and then deletes the row and renumbers its siblings in a context
        /// this method opens itself. It returns false when the user declines or any step fails, and
        /// true only after SaveChanges has returned.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool Deleted = false;
            int Tracer = 0;
            Deleted = false;

            try
            {
                Tracer = SPIBaseSource.cSPI.SPIEnter(ModuleName+".DeleteItem");

                if (Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete Trigger Action '{0}'? ", m_ActionName)))
                {
                    using (MFTEntitiesWrapper ew = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                    {
                        MftEntities EntitiesContext = ew.MFTEntities;

                        // Attach must come before Remove: the entity was loaded untracked, and
                        // Remove on a detached entity throws.
                        EntitiesContext.TriggerActions.Attach(m_TriggerActionEntity);
                        EntitiesContext.TriggerActions.Remove(m_TriggerActionEntity);
                        // After the removal the remaining actions of this trigger are renumbered
                        // 1, 2, 3... in their current order so no gap is left; e.g. deleting
                        // sequence 2 of 1, 2, 3 gives 1, 2. Removal and renumbering go in one
                        // SaveChanges.
                        short NewSeq = 1;
                        // The query reads through the tracked set, so the renumbered entities are
                        // tracked and saved with the removal. This row is excluded by id because
                        // the database still holds it until SaveChanges.
                        List<TriggerAction> ActionList = EntityHelper.ExecuteLinqQuery(() => (
                                                                from a in EntitiesContext.TriggerActions
                                                                where a.TriggerId == TriggerId
                                                                  &&  a.TriggerActionId != m_TriggerActionEntity.TriggerActionId
                                                                orderby a.ActionSeq
                                                                select a).ToList(), "ActionList");
                        foreach (TriggerAction Action in ActionList)
                        {
                            Action.ActionSeq = NewSeq;
                            NewSeq += 1;
                        }
                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    }
                    // Set only after SaveChanges returned; a failure jumps to the catch and leaves
                    // it false.
                    Deleted = true;

                    Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.TriggerAction,
                        Flags = JalmeDor.MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = m_TriggerActionEntity.TriggerId
                    });

                    // Cleared so a deleted object does not trigger a duplicate-name query later.
                    ValidateName = false;
                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Tracer);
            }
            return Deleted;
        }

        /// <summary>
        /// Creates a new action through a modal wizard. It returns true when the dialog is
        /// accepted, including a nested run, which leaves the saving to its caller. It returns
        /// false on cancel or error.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool HasActions = false;
            int Tracer = 0;
            HasActions = false;

            try
            {
                Tracer = SPIBaseSource.cSPI.SPIEnter(ModuleName+".CreateWithWizard");

                // AsWizard must be set before CreateNewAction and SetOriginalValues so that
                // validation runs the name check on every page.
                AsWizard = true;
                SetUIProperties();
                CreateNewAction();

                ValidateName = true;
                SetOriginalValues(); // loads expected wizard values
                // The wizard window binds its pages to this object.
                this.BindingObject = this;
                WizardNavigation nav = new WizardNavigation();
                nav.NextOperation = WizardNavigation.Direction.Start;
                WizardFormTitle = string.Format("Create Trigger Action");

                // nav starts at Start, which RunWizard handles by moving to the first tab.
                m_WizardWindow = new WizardWindow(ref nav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                // A null dialog result counts as a cancel.
                if (m_WizardWindow.ShowDialog().GetValueOrDefault())
                {
                    // A nested wizard leaves saving to the outer wizard; only a top-level run
                    // saves and adds the tree node.
                    if ((WizardOptions & WizardOptionFlags.IsNested) == 0)
                    {
                        using (MFTEntitiesWrapper ew = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                        {
                            MftEntities EntitiesContext = ew.MFTEntities;
                            // AsWizard is still true here, so ApplyUpdates adds the entity rather
                            // than attaching it. With a passed context it only stages the insert,
                            // and the SaveChanges below commits it.
                            ApplyUpdates(EntitiesContext);
                            Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                        }
                        // Repeats the reset that ApplyUpdates skips when it is given a context:
                        // clear the changes and errors, reload the originals, notify the hub and
                        // add the tree node.
                        m_ChangedHash.Clear();
                        ClearPropertyErrors();
                        SetOriginalValues();
                        Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate
                        {
                            ChangeId = Guid.NewGuid(),
                            ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.TriggerAction,
                            Flags = JalmeDor.MFTDBUpdate.MFTDBUpdate_Flags.None,
                            KeyGUID = m_TriggerActionEntity.TriggerId
                        });
                        Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.TriggerAction, true);

                        LoadSecurity();
                    }
                    HasActions = true;
                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
            }
            finally
            {
                // Always reset, even after an error or a cancel, so later edits use Attach in
                // ApplyUpdates rather than Add.
                AsWizard = false;
                SetUIProperties();
                SPIBaseSource.cSPI.SPIExit(Tracer);
            }

            return HasActions;
        }
        /// <summary>
        /// Moves WizPropertyIdx through UIPropertyControls according to WizNav.NextOperation and
        /// returns the tab to show. It returns null for cancel, for finish, and when validation
        /// fails, setting WizNav.HasErrors in the failure cases. Errors are reported and rethrown
        /// to the wizard window.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem PropTab = null;

            int Tracer = 0;
            PropTab = null;

            try
            {
                Tracer = SPIBaseSource.cSPI.SPIEnter(ModuleName+".RunWizard");
                WizNav.HasErrors = false;

                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        WizPropertyIdx = 0;
                        break;
                    case WizardNavigation.Direction.GoToNext:
                        // The current tab is validated before moving on; an error keeps the wizard
                        // on the same page.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (WizPropertyIdx == -1)
                        {
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error),m_WizardWindow);
                            WizNav.HasErrors = true;
                            return PropTab;
                        }
                        // The step forward happens only after the current tab has passed
                        // validation.
                        WizPropertyIdx += 1;
                        // Moving past the last tab is undone before throwing so the index stays
                        // valid.
                        if (WizPropertyIdx >= UIPropertyControls.Count)
                        {
                            WizPropertyIdx -= 1;
                            throw new ArgumentException("Already at end of wizard navigation", "NextOperation");
                        }
                        break;
                    case WizardNavigation.Direction.GoToPrevious:
                        if (WizPropertyIdx == -1)
                        {
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        if (WizPropertyIdx == 0)
                        {
                            throw new ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                        }
                        WizPropertyIdx -= 1;
                        break;
                    case WizardNavigation.Direction.Cancel:
                        // The tabs are cleared here, and CreateWithWizard's finally block rebuilds
                        // them with SetUIProperties.
                        WizPropertyIdx = -1; //end wizard
                        UIPropertyControls.Clear();
                        return PropTab;
                    case WizardNavigation.Direction.Finish:
                        // Finish validates only the tab that is currently shown, not every tab.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error),m_WizardWindow);
                            WizNav.HasErrors = true;
                            RaisePropChngOnChangedPropertyErrors();
                            return PropTab;
                        }
                        // -1 marks the wizard as ended, and the returned null tells the caller
                        // there is no further page.
                        WizPropertyIdx = -1; //end wizard
                        return PropTab;
                    default:
                        throw new ArgumentException("Invalid NextOperation passed.");
                }
                // HasNext and HasPrevious are set from the new index for the wizard buttons.
                WizNav.HasNext = WizPropertyIdx < UIPropertyControls.Count - 1;
                WizNav.HasPrevious = WizPropertyIdx != 0;
                switch (UIPropertyControls[WizPropertyIdx].TabType)
                {
                    case PropTabItem.UIPropertyTabs.Security:
                        break;
                    case PropTabItem.UIPropertyTabs.DesktopFolderGeneral:
                        WizardHeader = string.Format("Create Trigger Action");
                        break;
                }
                PropTab = UIPropertyControls[WizPropertyIdx];
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Tracer);
            }
            return PropTab;

        }
        #endregion

        #region private methods

        /// <summary>
        /// Runs the checks for one tab. None and TriggerActionGeneral run the same two checks,
        /// while Options, Security and any other tab run none. Results are recorded through
        /// UpdatePropertyError and read back through HasErrors.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                switch (TabType)
                {
                    case PropTabItem.UIPropertyTabs.None:
                        // ALL
                        ValidateTriggerName();
                        ValidateActionType();
                        break;

                    case PropTabItem.UIPropertyTabs.Security:
                        break;

                    case PropTabItem.UIPropertyTabs.TriggerActionGeneral:
                        ValidateTriggerName();
                        ValidateActionType();
                        break;
                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
            }
        }
        /// <summary>
        /// The previous name error is cleared first, so a name that has since been fixed loses its
        /// message. The duplicate query has no TriggerId filter, so a name must be unique across
        /// all trigger actions, not only within one trigger.
        /// </summary>
        private void ValidateTriggerName()
        {
            try
            {
                // Special check for name due to trying to use duplicate name. Only check if part of Apply which sets .ValidateName to true
                //--------------------------------------
                if (!ValidateName && !AsWizard) { return; }

                UpdatePropertyError(nameof(ObjectName), null);
                if (string.IsNullOrEmpty(m_ActionName))
                {
                    UpdatePropertyError(nameof(ObjectName), "You must specify a name for your Trigger Action. ");
                }
                else
                {
                    using (MFTEntitiesWrapper ew = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                    {
                        MftEntities EntitiesContext = ew.MFTEntities;

                        if (EntityHelper.ExecuteLinqQuery(() =>
                              (from s in EntitiesContext.TriggerActions.AsNoTracking()
                               where s.ActionName == m_ActionName && s.TriggerActionId != TriggerActionId
                               select s).Select(s => true).FirstOrDefault(), "AlreadyExists"))
                        {
                            UpdatePropertyError(nameof(ObjectName), "Your new Trigger Action name is already in use. You must choose a different name or cancel your changes. ");
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
            }
        }

        /// <summary>
        /// Builds the security items from the cached global table for the TriggerActions root node
        /// with no folder id, sorted by group name. Every trigger action therefore gets the same
        /// list.
        /// </summary>
        private void LoadSecurity()
        {
            int Tracer = 0;
            try
            {
                Tracer = SPIBaseSource.cSPI.SPIEnter(ModuleName+".LoadSecurity");

                m_SecurityItems.Clear();
                m_DeletedSecurityItems.Clear();

                // The lists are cleared before this return, so an action with no entity ends up
                // with no security items.
                if (m_TriggerActionEntity == null) { return; }

                foreach (Security Entity in
                    (from s in Globals.g_SecurityTable
                     where s.DesktopFolderId == Guid.Empty && s.DesktopRootNodeType == (int)(MFTEnums.DesktopRootNodeTypes.TriggerActions)
                     orderby s.GroupName
                     select s).ToList())
                {
                    SecurityItem Item = new SecurityItem(Entity, true, false, this);
                    m_SecurityItems.Add(Item);
                }

            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Tracer);
            }
        }
        /// <summary>
        /// Builds an unsaved entity with empty text, zero numbers, a new TriggerActionId and the
        /// parent trigger id. The database is read only to work out the sequence. Nothing is added
        /// to the context here; ApplyUpdates does that later.
        /// </summary>
        private void CreateNewAction()
        {
            using (MFTEntitiesWrapper ew = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
            {
                MftEntities EntitiesContext = ew.MFTEntities;

                m_TriggerActionEntity = new TriggerAction();

                m_TriggerActionEntity.ActionDelay = 0;
                m_TriggerActionEntity.ActionDescription = "";
                m_TriggerActionEntity.ActionName = "";
                // A non-zero sequence from the caller is kept as given; zero means "append at the
                // end".
                if (m_ActionSeq != 0)
                {
                    // Example: a constructor value of 3 is stored as 3 even if the trigger already
                    // has an action with sequence 3.
                    m_TriggerActionEntity.ActionSeq = m_ActionSeq;
                }
                else
                {
                    // With no sequence passed in, the new action goes after the last one of the
                    // parent trigger: the highest ActionSeq plus 1, or 1 when the trigger has no
                    // actions yet, because FirstOrDefault gives 0 on an empty set.
                    m_TriggerActionEntity.ActionSeq = (short)(EntityHelper.ExecuteLinqQuery(() => ((from s in EntitiesContext.TriggerActions.AsNoTracking()
                                                                                                    where s.TriggerId == m_ParentTriggerId
                                                                                                    orderby s.ActionSeq descending
                                                                                                    select s.ActionSeq).FirstOrDefault() + 1), ".ActionSeq"));
                }
                m_TriggerActionEntity.ActionText = "";
                m_TriggerActionEntity.ActionType = 0;
                m_TriggerActionEntity.DestAgentId = 0;
                m_TriggerActionEntity.DestPath = "";
                m_TriggerActionEntity.Flags = 0;
                m_TriggerActionEntity.Flags2 = 0;
                m_TriggerActionEntity.IsBusy = false;
                m_TriggerActionEntity.PriorityAdjust = 0;
                m_TriggerActionEntity.SourceAgentId = 0;
                m_TriggerActionEntity.SourcePath = "";
                m_TriggerActionEntity.TriggerActionId = Guid.NewGuid();
                m_TriggerActionEntity.TriggerId = m_ParentTriggerId;
            }
        }
       
        /// <summary>
        /// The error for a missing schedule is stored under ActionType, not ScheduleId. Any type
        /// other than 0 and 1 passes without an error.
        /// </summary>
        private void ValidateActionType()
        {
            try
            {
                UpdatePropertyError(nameof(ActionType), null);
                switch (m_ActionType)
                {
                    // Type 0 is the "none chosen" value set by CreateNewAction and is always
                    // rejected.
                    case 0:
                        UpdatePropertyError(nameof(ActionType), "You must select a type of action to perform.");
                        break;
                    // Only type 1 (start a schedule) requires a schedule; type 2 has no extra
                    // check here.
                    case 1:
                        if (m_ScheduleId == Guid.Empty)
                        {
                            UpdatePropertyError(nameof(ActionType), "You must select the a Schedule to run.");
                        }
                        break;

                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, null);
            }
        }
        /// <summary>
        /// Called from the ActionType setter and from the finally block of SetOriginalValues, so
        /// both panels follow m_ActionType after edits and reloads.
        /// </summary>
        private void SetVisibilities()
        {
            OnPropertyChanged(nameof(AvailableScheduleVisibility), true);
            OnPropertyChanged(nameof(ScriptBrowseVisibility), true);

        }
        #endregion
        /// <summary>
        /// Called by the constructor to set the icon key for this object.
        /// </summary>
        internal override void SetObjectImageName()
        {
            ObjectImageName = "TriggerActionIcon";
        }


        #region sub classes
        /// <summary>
        /// Id holds the short value that is stored in ActionType, and Name is the text shown for
        /// it.
        /// </summary>
        public class ActionTypeItem
        {
            public short Id { get; set; }
            public string Name { get; set; }
        }
        #endregion
    }
}
