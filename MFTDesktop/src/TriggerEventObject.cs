/*
 * Wraps one TriggerEvent database row so it can be edited in the desktop's tree and property
 * panel, or created new through a wizard. Loading copies the entity's columns into backing fields
 * through SetOriginalValues, which splits the Flags column into two booleans and sends the single
 * GuidId1 column to whichever of five id fields matches the event type. The user edits those
 * fields through change-notifying properties. ApplyUpdates then walks the changed-property keys
 * and writes each one back: the booleans are packed into Flags and the one chosen id goes into
 * GuidId1, after which it saves, stamps audit columns and notifies the hub. The Available lists
 * and their matching Visibility properties feed the type-specific pickers, and
 * ValidateEventTriggerType requires a pick for every type that has one. CreateWithWizard builds a
 * blank entity, drives the wizard window through RunWizard, and saves only when the dialog returns
 * true.
 */
using MFTCommonLib;
using MFTConnectorLib;
using JalmeDor;
using MFTDbHubLib;
using Trigger = MFTDbHubLib.Trigger;
using TriggerAction = MFTDbHubLib.TriggerAction;
using MFTLicenseLib;
using MFTObjSecurityLib;
using Rebex.Net;
using static SPIBaseSource;
using MELRADEXCloudServices;
using SPIComConfigLib;
using SPIEMailLib;
using WelreRix;
using VelvaTec;
using NorriVik;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SPIWPFLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Data.DragDrop;
using Telerik.Windows.Controls.DragDrop;
using Telerik.Windows.Controls.RibbonView;

namespace MFTDesktop
{
    /// <summary>
    /// Property-panel and wizard model for one trigger event. The entity in m_TriggerEventEntity is
    /// the persisted form; the m_ fields below are the editable copies that the UI binds to.
    /// </summary>
    public class TriggerEventObject : MFTObject
    {
        #region Local members
        /// <summary>
        /// Prefix for the cSPI enter and exit trace names, giving names such as
        /// "TriggerEventObject.ApplyUpdates".
        /// </summary>
        private const string ModuleName = "TriggerEventObject";
        /// <summary>
        /// The row being edited. It is replaced by RefreshTriggerEventEntity and by CreateNewEvent,
        /// and it is attached to a fresh context each time ApplyUpdates or DeleteItem runs, because
        /// the queries that load it use AsNoTracking.
        /// </summary>
        private TriggerEvent m_TriggerEventEntity;
        private string m_EventDescription = "";
        /// <summary>
        /// Event type code, using the IDs listed in TriggerEventTypes: 1 schedule, 2 root path, 3
        /// trigger, 4 trigger action, 5 file changed, 6 event group. A freshly created entity
        /// starts at 0, which shows no picker.
        /// </summary>
        private short m_TriggerEventType = 0;
        /// <summary>
        /// Flags
        /// Bit Flag:  Description
        /// 
        /// 0x00000001 Trigger Event Group Id will only signal on triggered events that the return the result of a successful event. 
        /// 0x00000002 The Trigger logic will be opposite.  
        /// 
        /// </summary>
        private bool m_logicalNOT = false;
        /// <summary>
        /// Mirrors bit 0x00000001 of the entity's Flags, while m_logicalNOT mirrors bit 0x00000002.
        /// SetOriginalValues reads both bits, and ApplyUpdates writes each bit back only when its
        /// property key has changed.
        /// </summary>
        private bool m_OnlyOnSuccess = false; 
        /// <summary>
        /// The group that owns this event. It is stamped on a newly created entity and is left out
        /// of AvailableEventGroups.
        /// </summary>
        private Guid m_ParentEventGroupId = Guid.Empty;
        /// <summary>
        /// The five id fields that follow share one database column, GuidId1. After
        /// SetOriginalValues, only the field that matches m_TriggerEventType can be non-empty, and
        /// the TriggerEventType setter clears the fields that do not match.
        /// </summary>
        private Guid m_TriggerEventGroupId = Guid.Empty;
        private Guid m_ScheduleId = Guid.Empty;
        private Guid m_RootPathId = Guid.Empty;
        private Guid m_TriggerId = Guid.Empty;
        private Guid m_TriggerActionId = Guid.Empty;
        /// <summary>
        /// Kept so that RunWizard can make its validation alerts owned by the open wizard window.
        /// </summary>
        private WizardWindow m_WizardWindow;
        #endregion

        #region Events
        /// <summary>
        /// ObjectName is the fixed text "Trigger Event", so every trigger event node in the tree
        /// shows the same label.
        /// </summary>
        public override string TreeNodeText
        {
            get
            {
                return ObjectName;
            }
        }

        /// <summary>
        /// Reads the id directly from the entity, so it needs m_TriggerEventEntity to be non-null.
        /// </summary>
        public Guid TriggerEventId
        {
            get
            {
                return m_TriggerEventEntity.TriggerEventId;
            }
        }
        #endregion

        /// <summary>
        /// The order matters here: the entity and parent id must be set before RefreshTriggerEvent,
        /// because that method copies the entity into the fields, loads security and builds the
        /// property tabs.
        /// </summary>
        public TriggerEventObject(TriggerEvent TriggerEventEntity, Guid ParentEventGroupId)
        {
            m_TriggerEventEntity = TriggerEventEntity;
            m_ParentEventGroupId = ParentEventGroupId;
            SetObjectImageName();
            RefreshTriggerEvent();
        }
        /// <summary>
        /// Re-reads this event's row by its id and reloads every field from it. If the row no
        /// longer exists, FirstOrDefault yields null, and RefreshTriggerEvent then skips the field
        /// and security load but still rebuilds the tabs.
        /// </summary>
        public void RefreshTriggerEventEntity()
        {
            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
                MftEntities EntitiesContext = wrapper.MFTEntities;
                // The query runs inside the using block because the context is disposed when the
                // block ends. AsNoTracking keeps the result detached, so it can later be attached
                // to another context.
                m_TriggerEventEntity = EntityHelper.ExecuteLinqQuery<TriggerEvent>
                    (
                        () => { return
                        (
                              EntitiesContext.TriggerEvents.AsNoTracking().
                             Where(s => s.TriggerEventId == (m_TriggerEventEntity.TriggerEventId)).FirstOrDefault()
                        );
                    }
                    ,"m_TriggerEventEntity"
                    );
            };
            // Copies the newly loaded entity into the editable fields and recomputes permissions.
            RefreshTriggerEvent();
        }
        /// <summary>
        /// Loads fields, security and effective rights from the current entity, then rebuilds the
        /// property tabs. SetOriginalValues runs first, so the fields are in place before anything
        /// reads them.
        /// </summary>
        private void RefreshTriggerEvent()
        {
            if (m_TriggerEventEntity != null)
            {
                SetOriginalValues();
                LoadSecurity();
                // Rights are looked up at the trigger root only when security is inherited;
                // otherwise the root type is eNotSpecified. Every id argument is empty, so no
                // particular folder or node is involved.
                MFTEnums.DesktopRootNodeTypes DesktopRootNodeType = MFTEnums.DesktopRootNodeTypes.eNotSpecified;
                if (SecurityIsInherited) { DesktopRootNodeType = MFTEnums.DesktopRootNodeTypes.eTrigger; }
                Permissions  = Globals.g_ObjSecurity.EffectiveRights(
                                                                Guid.Empty,
                                                                Guid.Empty,
                                                                DesktopRootNodeType,
                                                                MFTEnums.DesktopTreeNodeType.DT_NONE,
                                                                Guid.Empty,
                                                                Guid.Empty,
                                                                Globals.CurUserSecurityGroups
                                                                );
                // Bit 0x00000001 of the effective rights enables the inherit-security option. For
                // example, Permissions 0x00000005 has that bit set and gives true, while
                // 0x00000004 gives false.
                InheritSecurityIsEnabled =
                    ((((int)Permissions & 0x00000001) != 0) ? true : false);

            }
            // Runs even when the entity is null, so the object always has its property tab.
            SetUIProperties();
        }

        #region UI Properties
        /// <summary>
        /// Filled once, the first time TriggerEventTypes is read, and then reused.
        /// </summary>
        private ObservableCollection<EventType> m_TriggerEventTypes = new ObservableCollection<EventType>();
        public ObservableCollection<EventType> TriggerEventTypes
        {
            get
            {
                // Items are added in this order, which is the order the picker shows. Each ID is
                // the code stored in TriggerEventType; the codes are not in numeric order in this
                // list.
                if (m_TriggerEventTypes.Count == 0)
                {
                    EventType NewItem = new EventType();
                    NewItem.ID = 5;
                    NewItem.Name = "File Changed";
                    m_TriggerEventTypes.Add(NewItem);
                    NewItem = new EventType();
                    NewItem.ID = 2;
                    NewItem.Name = "Root Path Synchronized";
                    m_TriggerEventTypes.Add(NewItem);
                    NewItem = new EventType();
                    NewItem.ID = 1;
                    NewItem.Name = "Schedule Completed";
                    m_TriggerEventTypes.Add(NewItem);
                    NewItem = new EventType();
                    NewItem.ID = 4;
                    NewItem.Name = "Trigger Action Completed";
                    m_TriggerEventTypes.Add(NewItem);
                    NewItem = new EventType();
                    NewItem.ID = 3;
                    NewItem.Name = "Trigger Satisfied";
                    m_TriggerEventTypes.Add(NewItem);
                    NewItem = new EventType();
                    NewItem.ID = 6;
                    NewItem.Name = "Trigger Event Group";
                    m_TriggerEventTypes.Add(NewItem);
                }

                return m_TriggerEventTypes;
            }
        }
        /// <summary>
        /// Builds a new collection and queries the database on every read, so repeated bindings
        /// each make a round trip. The parent group is excluded so an event cannot select the group
        /// that contains it.
        /// </summary>
        public ObservableCollection<TriggerEventGroup> AvailableEventGroups
        {
            get
            {
                ObservableCollection<TriggerEventGroup> AvailableGroups = null;
                AvailableGroups = new ObservableCollection<TriggerEventGroup>();
                using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities;
                    var ReferencedGroupIds = new List<Guid>();
                    ReferencedGroupIds.Add(m_ParentEventGroupId);
                    // Entity Framework translates Contains on a local list into a NOT IN condition
                    // in the SQL, so the filtering happens in the database.
                    List<TriggerEventGroup> GroupsList = EntityHelper.ExecuteLinqQuery<List<TriggerEventGroup>>
                        (
                           () => { return EntitiesContext.TriggerEventGroups.AsNoTracking().Where(s => !(ReferencedGroupIds.Contains(s.TriggerEventGroupId))).ToList(); }
                           ,"EventGroups"
                        );
                    foreach (TriggerEventGroup GroupItem in GroupsList)
                    {
                        AvailableGroups.Add(GroupItem);
                    }
                }

                return AvailableGroups;
            }
        }
        /// <summary>
        /// Collapsed unless the event type is 6, the event group type. SetVisibilities raises the
        /// change for this property whenever the type changes or the fields are reloaded.
        /// </summary>
        public Visibility AvailableEventGroupVisibility
        {
            get
            {
                Visibility visibility = Visibility.Visible;
                visibility = Visibility.Collapsed;
                if (m_TriggerEventType == 6) { visibility = Visibility.Visible; }
                return visibility;
            }
        }
        /// <summary>
        /// Lists schedules for the type 1 picker. The exclusion list starts empty and nothing is
        /// added to it, so every schedule row is returned.
        /// </summary>
        public ObservableCollection<Schedule> AvailableSchedules
        {
            get
            {
                ObservableCollection<Schedule> AvailableGroups = null;
                AvailableGroups = new ObservableCollection<Schedule>();
                using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities;
                    var ReferencedScheduleIds = new List<Guid>();
                    List<Schedule> ScheduleList = EntityHelper.ExecuteLinqQuery<List<Schedule>>
                        (
                          () => { return EntitiesContext.Schedules.AsNoTracking().Where(s => !(ReferencedScheduleIds.Contains(s.ScheduleId))).ToList(); }
                          ,"ScheduleList"
                        );
                    foreach (Schedule ScheduleItem in ScheduleList)
                    {
                        AvailableGroups.Add(ScheduleItem);
                    }
                }

                return AvailableGroups;
            }
        }
        /// <summary>
        /// Shows the schedule picker only for type 1.
        /// </summary>
        public Visibility AvailableScheduleVisibility
        {
            get
            {
                Visibility visibility = Visibility.Visible;
                visibility = Visibility.Collapsed;
                if (m_TriggerEventType == 1) { visibility = Visibility.Visible; }
                return visibility;
            }
        }
        /// <summary>
        /// Lists root paths for the type 2 picker. Rows with an empty id are skipped, as are rows
        /// that have bit 0x00400000 set in Flags.
        /// </summary>
        public ObservableCollection<RootPath> AvailableRootPaths
        {
            get
            {
                ObservableCollection<RootPath> AvailableGroups = null;
                AvailableGroups = new ObservableCollection<RootPath>();
                using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities;
                    var ReferencedRootPathIds = new List<Guid>();
                    List<RootPath> RootPathList = EntityHelper.ExecuteLinqQuery<List<RootPath>>
                        (
                             () =>
                             {
                                 // For example, a root path with Flags 0x00400001 is dropped
                                 // because the bit test is non-zero, while one with Flags
                                 // 0x00000001 is kept.
                                 return EntitiesContext.RootPaths.AsNoTracking().Where(rp => (rp.RootPathId != Guid.Empty) &&
                                    (!ReferencedRootPathIds.Contains(rp.RootPathId)) &&
                                    ((rp.Flags & 0x00400000) == 0))
                                                      .ToList();
                             }
                             ,"RootList"
                        );
                    foreach (RootPath RootPathItem in RootPathList)
                    {
                        AvailableGroups.Add(RootPathItem);
                    }
                }

                return AvailableGroups;
            }
        }
        /// <summary>
        /// Shows the root path picker only for type 2.
        /// </summary>
        public Visibility AvailableRootPathsVisibility
        {
            get
            {
                Visibility visibility = Visibility.Visible;
                visibility = Visibility.Collapsed;
                if (m_TriggerEventType == 2) { visibility = Visibility.Visible; }
                return visibility;
            }
        }
        /// <summary>
        /// Lists triggers for the type 3 picker. The exclusion list is empty, so every trigger row
        /// is returned.
        /// </summary>
        public ObservableCollection<Trigger> AvailableTriggers
        {
            get
            {
                ObservableCollection<Trigger> AvailableGroups = null;
                AvailableGroups = new ObservableCollection<Trigger>();
                using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities;
                    var ReferencedTriggerIds = new List<Guid>();
                    List<Trigger> TriggerList = EntityHelper.ExecuteLinqQuery<List<Trigger>>
                        (
                               () => { return EntitiesContext.Triggers.AsNoTracking().Where(s => !(ReferencedTriggerIds.Contains(s.TriggerId))).ToList(); }
                              ,"TriggerList"
                        );
                    foreach (Trigger TriggerItem in TriggerList)
                    {
                        AvailableGroups.Add(TriggerItem);
                    }
                }

                return AvailableGroups;
            }
        }
        /// <summary>
        /// Shows the trigger picker only for type 3.
        /// </summary>
        public Visibility AvailableTriggersVisibility
        {
            get
            {
                Visibility visibility = Visibility.Visible;
                visibility = Visibility.Collapsed;
                if (m_TriggerEventType == 3) { visibility = Visibility.Visible; }
                return visibility;
            }
        }
        /// <summary>
        /// Lists trigger actions for the type 4 picker. The exclusion list is empty, so every
        /// trigger action row is returned.
        /// </summary>
        public ObservableCollection<TriggerAction> AvailableTriggerActions
        {
            get
            {
                ObservableCollection<TriggerAction> AvailableGroups = null;
                AvailableGroups = new ObservableCollection<TriggerAction>();
                using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities;
                    var ReferencedTriggerActionIds = new List<Guid>();
                    List<TriggerAction> TriggerActionList = EntityHelper.ExecuteLinqQuery<List<TriggerAction>>
                        (
                            () => { return EntitiesContext.TriggerActions.AsNoTracking().Where(s => !(ReferencedTriggerActionIds.Contains(s.TriggerActionId))).ToList(); }
                            ,"TriggerActionList"
                        );
                    foreach (TriggerAction TriggerActionItem in TriggerActionList)
                    {
                        AvailableGroups.Add(TriggerActionItem);
                    }
                }

                return AvailableGroups;
            }
        }
        /// <summary>
        /// Shows the trigger action picker only for type 4.
        /// </summary>
        public Visibility AvailableTriggerActionsVisibility
        {
            get
            {
                Visibility visibility = Visibility.Visible;
                visibility = Visibility.Collapsed;
                if (m_TriggerEventType == 4) { visibility = Visibility.Visible; }
                return visibility;
            }
        }
        /// <summary>
        /// Visible only for type 5, the file changed type, which has no id field of its own.
        /// </summary>
        public Visibility AvailableFilesVisibility
        {
            get
            {
                Visibility visibility = Visibility.Visible;
                visibility = Visibility.Collapsed;
                if (m_TriggerEventType == 5) { visibility = Visibility.Visible; }
                return visibility;
            }
        }

        #region Wizard Title
        /// <summary>
        /// string.Format with no placeholders returns "Trigger Event" unchanged. The setter
        /// discards any value, so the name cannot be changed.
        /// </summary>
        public override string ObjectName
        {
            get
            {
                return string.Format("Trigger Event", ""); ;
            }
            set
            {
            }
        }
        #endregion

        /// <summary>
        /// ApplyUpdates copies this into the entity when "EventDescription" is among the changed
        /// keys.
        /// </summary>
        public string EventDescription
        {
            get
            {
                return m_EventDescription;
            }
            set
            {
                // The incoming value is trimmed of spaces only for the comparison; null is treated
                // as empty, and the raw value is what gets stored. For example, if the stored text
                // is "abc", setting "abc " compares equal, so nothing changes and no notification
                // is raised.
                if ((value ?? "").Trim(' ') != m_EventDescription)
                {
                    m_EventDescription = value;
                    OnPropertyChanged("EventDescription");
                }
            }
        }
        /// <summary>
        /// Changing the type clears, through their own setters, every id that does not belong to
        /// the new type, so each id that actually changes raises its own notification. For example,
        /// switching from 1 to 2 clears ScheduleId; ids that are already empty raise nothing,
        /// because their setters skip equal values.
        /// </summary>
        public short TriggerEventType
        {
            get { return m_TriggerEventType; }
            set { if (value != m_TriggerEventType)
                {
                    m_TriggerEventType = value;
                    if (TriggerEventType != 6) { TriggerEventGroupId = Guid.Empty; }
                    if (TriggerEventType != 1) { ScheduleId = Guid.Empty; }
                    if (m_TriggerEventType != 2) { RootPathId = Guid.Empty; }
                    if (m_TriggerEventType != 4) { TriggerActionId = Guid.Empty; }
                    if (m_TriggerEventType != 3) { TriggerId = Guid.Empty; }
                    OnPropertyChanged("TriggerEventType");
                    // Tells the bindings to re-evaluate which picker is shown for the new type.
                    SetVisibilities();
                }
            }
        }
        /// <summary>
        /// Written into Flags bit 0x00000002 by ApplyUpdates.
        /// </summary>
        public bool LogicalNOT
        {
            get { return m_logicalNOT; }
            set
            {
                if (value != m_logicalNOT)
                {
                    m_logicalNOT = value;
                    OnPropertyChanged("LogicalNOT");
                }
            }
        }
        /// <summary>
        /// Written into Flags bit 0x00000001 by ApplyUpdates.
        /// </summary>
        public bool OnlyOnSuccess
        {
            get { return m_OnlyOnSuccess; }
            set
            {
                if (value != m_OnlyOnSuccess)
                {
                    m_OnlyOnSuccess = value;
                    OnPropertyChanged("OnlyOnSuccess");
                }
            }
        }
        /// <summary>
        /// Used only for type 6. The TriggerEventType setter empties it for any other type, and
        /// ValidateEventTriggerType requires it for type 6.
        /// </summary>
        public Guid TriggerEventGroupId
        {
            get
            {
                return m_TriggerEventGroupId;
            }
            set
            {
                if (value != m_TriggerEventGroupId)
                {
                    m_TriggerEventGroupId = value;
                    OnPropertyChanged("TriggerEventGroupId");
                }
            }
        }
        /// <summary>
        /// Used only for type 1, and required by validation for that type.
        /// </summary>
        public Guid ScheduleId
        {
            get
            {
                return m_ScheduleId;
            }
            set
            {
                if (value != m_ScheduleId)
                {
                    m_ScheduleId = value;
                    OnPropertyChanged("ScheduleId");
                }
            }
        }
        /// <summary>
        /// Used only for type 2, and required by validation for that type.
        /// </summary>
        public Guid RootPathId
        {
            get
            {
                return m_RootPathId;
            }
            set
            {
                if (value != m_RootPathId)
                {
                    m_RootPathId = value;
                    OnPropertyChanged("RootPathId");
                }
            }
        }
        /// <summary>
        /// Used only for type 3, and required by validation for that type.
        /// </summary>
        public Guid TriggerId
        {
            get
            {
                return m_TriggerId;
            }
            set
            {
                if (value != m_TriggerId)
                {
                    m_TriggerId = value;
                    OnPropertyChanged("TriggerId");
                }
            }
        }
        /// <summary>
        /// Used only for type 4, and required by validation for that type.
        /// </summary>
        public Guid TriggerActionId
        {
            get
            {
                return m_TriggerActionId;
            }
            set
            {
                if (value != m_TriggerActionId)
                {
                    m_TriggerActionId = value;
                    OnPropertyChanged("TriggerActionId");
                }
            }
        }

        public override string ObjectTypeName
        {
            get
            {
                return "Trigger Event";
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Works in two modes. With a passed context, as in the wizard path, it only stages the
        /// changes and leaves saving to the caller. Without one, it opens its own context, saves,
        /// resets change tracking, signals security changes and notifies the hub.
        /// </summary>
        public override void ApplyUpdates(MFTDbHubLib.MftEntities PassedContext = null)
        {
            int Lvl = 0;
            MFTEntitiesWrapper localWrapper = null;
            try
            {
                Lvl = cSPI.SPIEnter(ModuleName + ".ApplyUpdates");
                // ValidateByTab with None matches no case in its switch, so HasErrors here
                // reflects only errors already recorded by earlier validation.
                ValidateByTab(PropTabItem.UIPropertyTabs.None);
                if (HasErrors)
                {
                    // Nothing is saved while errors remain. The alert lists them, and the changed
                    // properties are re-raised so their error markers show.
                    Globals.g_WPFThemes.DisplayAlert("Following errors must be fixed before saving changes: " + System.Environment.NewLine + string.Format("{0}", Error));
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }

                MftEntities EntitiesContext = PassedContext;
                // A local wrapper is created only when the caller supplied no context. The finally
                // block disposes it if it is still set.
                if (EntitiesContext == null)
                {
                    localWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper();
                    EntitiesContext = localWrapper.MFTEntities;
                }

                // A wizard-created entity is new, so Add inserts it. An existing entity is
                // attached first so that the assignments below are detected as modifications when
                // the context saves.
                if (AsWizard)
                {
                    EntitiesContext.TriggerEvents.Add(m_TriggerEventEntity);
                }
                else
                {
                    EntitiesContext.TriggerEvents.Attach(m_TriggerEventEntity);
                }
                // Only properties recorded as changed are copied into the entity; unchanged
                // columns keep their loaded values.
                foreach (string key in m_ChangedHash.Keys.Cast<string>())
                {
                    switch (key)
                    {
                        case "EventDescription":
                            m_TriggerEventEntity.EventDescription = m_EventDescription;
                            break;
                        case "TriggerEventType":
                            m_TriggerEventEntity.TriggerEventType = m_TriggerEventType;
                            break;
                        case "LogicalNOT":
                            // Sets or clears only this bit and leaves the other flags alone. For
                            // example, Flags 0x3 with LogicalNOT false becomes 0x3 & ~0x2 = 0x1.
                            if (m_logicalNOT) { m_TriggerEventEntity.Flags = m_TriggerEventEntity.Flags | 0x00000002; }
                            else { m_TriggerEventEntity.Flags = m_TriggerEventEntity.Flags & ~0x00000002; }
                            break;
                        case "OnlyOnSuccess":
                            if (m_OnlyOnSuccess) { m_TriggerEventEntity.Flags = m_TriggerEventEntity.Flags | 0x00000001; }
                            else { m_TriggerEventEntity.Flags = m_TriggerEventEntity.Flags & ~0x00000001; }
                            break;
                        case "ScheduleId":
                        case "RootPathId":
                        case "TriggerEventGroupId":
                        case "TriggerId":
                        case "TriggerActionId":
                            // Any change to one id rewrites GuidId1 from all five fields. It is
                            // reset first, then set to the first non-empty id in this order:
                            // group, schedule, root path, trigger, trigger action. Because the
                            // type setter clears the ids that do not match, at most one is
                            // normally set. For example, type 2 with RootPathId R gives GuidId1 =
                            // R; if all five are empty, GuidId1 stays empty.
                            m_TriggerEventEntity.GuidId1 = Guid.Empty;
                            if (m_TriggerEventGroupId != Guid.Empty) { m_TriggerEventEntity.GuidId1 = m_TriggerEventGroupId; }
                            else if (m_ScheduleId != Guid.Empty) { m_TriggerEventEntity.GuidId1 = m_ScheduleId; }
                            else if (m_RootPathId != Guid.Empty) { m_TriggerEventEntity.GuidId1 = m_RootPathId; }
                            else if (m_TriggerId != Guid.Empty) { m_TriggerEventEntity.GuidId1 = m_TriggerId; }
                            else if (m_TriggerActionId != Guid.Empty) { m_TriggerEventEntity.GuidId1 = m_TriggerActionId; }
                            break;
                        default:
                            break;
                    }
                }

                // Audit columns are stamped on every save, whichever properties changed.
                m_TriggerEventEntity.AlterDate = DateTime.UtcNow;
                m_TriggerEventEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                m_TriggerEventEntity.AlterHubId = Globals.g_DBHubId;

                //Apply Security Update to Database
                if (SecurityItemsHasChanges)
                {
                    // Deleted security items are applied before the current items that have
                    // changes, all on the same context, so they are saved together with the event.
                    foreach (SecurityItem si in m_DeletedSecurityItems)
                    {
                        si.ApplyUpdates(EntitiesContext);
                    }
                    foreach (SecurityItem si in m_SecurityItems)
                    {
                        if (si.HasChanges) { si.ApplyUpdates(EntitiesContext); }
                    }
                }

                // The remaining steps need a completed save, so they run only when this method
                // owns the context. When a context was passed, the caller saves it and does this
                // follow-up itself.
                if (PassedContext == null)
                {
                    //Must save changes here before we lose context
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    //Please note:  The EntitiesContext is no longer good and cannot be used after this point.
                    localWrapper.Dispose();
                    // Cleared so the finally block does not dispose the wrapper a second time.
                    localWrapper = null;

                    // Security listeners are signalled only after the save has succeeded.
                    if (SecurityItemsHasChanges)
                    {
                        SecurityItem.SignalSecurityChange();
                    }

                    // Clears change tracking and re-caches the saved values as the new originals,
                    // so the object no longer reports changes.
                    m_ChangedHash.Clear();
                    ClearPropertyErrors();
                    SetOriginalValues();

                    // Tells the hub that this trigger event row changed. Each notice gets a new
                    // ChangeId and is keyed by the event's id.
                    Globals.SendDbUpdateToHub(new MFTDBUpdate
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.TriggerEvent,
                        Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = m_TriggerEventEntity.TriggerEventId,
                    });
                    m_DeletedSecurityItems.Clear();

                }
                // Refreshes the trigger event tree nodes in both modes, after a direct save or
                // after staging.
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.TriggerEvent);
            }
            catch (Exception ex)
            {
                // Exceptions are reported through DebugNotify and are not rethrown to the caller.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                if (localWrapper != null)
                {
                    localWrapper.Dispose();
                    localWrapper = null;
                }
                // Runs on every exit path, including the early return for validation errors, so
                // change state is re-announced whether or not a save happened.
                RaiseHasChanges();
                cSPI.SPIExit(Lvl);
            }

        }
        /// <summary>
        /// Discards the user's edits. The fields are reloaded from the unchanged entity with
        /// RaiseChangeEvents set, so bound controls refresh. Security items are then reloaded, and
        /// the first one by group name is selected, or none when the list is empty.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues(false, true);
                SelectedSecurityItem = null;
                LoadSecurity();
                if (m_SecurityItems.Count > 0)
                {
                    SelectedSecurityItem = m_SecurityItems.OrderBy(si => si.GroupName).First();
                }
                else
                {
                    SelectedSecurityItem = null;
                }
                RaiseHasChanges();

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }

        }
        /// <summary>
        /// Rebuilds the property tab list with a single TriggerEventGeneral tab bound to this
        /// object, so the wizard has exactly one page.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                UIPropertyControls.Clear();
                PropTabItem NewUIPropertyControl = new PropTabItem(PropTabItem.UIPropertyTabs.TriggerEventGeneral);
                NewUIPropertyControl.IsSelected = true;
                NewUIPropertyControl.MFTObject = this;
                UIPropertyControls.Add(NewUIPropertyControl);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                // Unlike most methods here, this one rethrows after reporting, so a failure to
                // build the tabs reaches the caller.
                throw;
            }
        }
        /// <summary>
        /// Copies each entity column into its backing field and caches it as the original value,
        /// optionally raising change events. Of the five ids, only the one that matches the type
        /// receives GuidId1; the others are set to empty. For example, type 3 with GuidId1 G gives
        /// m_TriggerId = G and leaves the rest empty.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int Lvl = 0;
            try
            {
                Lvl = cSPI.SPIEnter(ModuleName + ".SetOriginalValues");
                m_OriginalHash.Clear();
                m_EventDescription = m_TriggerEventEntity.EventDescription;
                CacheOriginalPropertyValue("EventDescription", RaiseChangeEvents);
                m_TriggerEventType = m_TriggerEventEntity.TriggerEventType;
                CacheOriginalPropertyValue("TriggerEventType", RaiseChangeEvents);
                // For example, Flags 0x2 gives LogicalNOT true and OnlyOnSuccess false, and Flags
                // 0x3 makes both true.
                m_logicalNOT = ((m_TriggerEventEntity.Flags & 0x00000002) > 0) ? true : false; ;
                CacheOriginalPropertyValue("LogicalNOT", RaiseChangeEvents);
                m_OnlyOnSuccess = ((m_TriggerEventEntity.Flags & 0x00000001) > 0) ? true : false; ;
                CacheOriginalPropertyValue("OnlyOnSuccess", RaiseChangeEvents);
                m_TriggerEventGroupId = Guid.Empty;
                if (m_TriggerEventType == 6) { m_TriggerEventGroupId = m_TriggerEventEntity.GuidId1; }
                CacheOriginalPropertyValue("TriggerEventGroupId", RaiseChangeEvents);
                m_ScheduleId = Guid.Empty;
                if (m_TriggerEventType == 1) { m_ScheduleId = m_TriggerEventEntity.GuidId1; }
                CacheOriginalPropertyValue("ScheduleId", RaiseChangeEvents);
                m_RootPathId = Guid.Empty;
                if (m_TriggerEventType == 2) { m_RootPathId = m_TriggerEventEntity.GuidId1; }
                CacheOriginalPropertyValue("RootPathId", RaiseChangeEvents);
                m_TriggerId = Guid.Empty;
                if (m_TriggerEventType == 3) { m_TriggerId = m_TriggerEventEntity.GuidId1; }
                CacheOriginalPropertyValue("TriggerId", RaiseChangeEvents);
                m_TriggerActionId = Guid.Empty;
                if (m_TriggerEventType == 4) { m_TriggerActionId = m_TriggerEventEntity.GuidId1; }
                CacheOriginalPropertyValue("TriggerActionId", RaiseChangeEvents);
                // The inherited-security field is reset to true on every load.
                m_SecurityIsInherited = true;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                // Runs even if loading fails partway, so the picker visibility always follows the
                // current type.
                SetVisibilities();
                cSPI.SPIExit(Lvl);
            }


        }
        /// <summary>
        /// Asks for confirmation, then deletes the row in its own context and notifies the hub. It
        /// returns true only after a successful save; a declined prompt or an exception returns
        /// false.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool DeleteDone = false;
            int Lvl = 0;
            DeleteDone = false;
            try
            {
                Lvl = cSPI.SPIEnter(ModuleName + ".DeleteItem");
                if (Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete the selected Trigger Event? " )) == true)
                {
                    using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = wrapper.MFTEntities;
                        // The entity was loaded without tracking or came from another context, so
                        // it has to be attached before Remove can mark it deleted.
                        EntitiesContext.TriggerEvents.Attach(m_TriggerEventEntity);

                        EntitiesContext.TriggerEvents.Remove(m_TriggerEventEntity);
                        //Must save changes here before we lose context
                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    }
                    DeleteDone = true;
                    Globals.SendDbUpdateToHub(new MFTDBUpdate
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.TriggerEvent,
                        Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = m_TriggerEventEntity.TriggerEventId,
                    });
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                cSPI.SPIExit(Lvl);
            }

            return DeleteDone;
        }
        /// <summary>
        /// The order of steps matters. AsWizard is set first; CreateNewEvent must run before
        /// SetOriginalValues, which reads the new entity; and the tabs must exist before the window
        /// starts navigating. The event is saved only when the dialog returns true.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool Result = false;
            int Lvl = 0;
            Result = false;
            try
            {
                Lvl = cSPI.SPIEnter(ModuleName + ".CreateWithWizard");
                //no need to validate here. If we are doing wizard, then there is never anything to validate. 
                //AsWizard was not true during this call, because the properties where being updated
                //and this call was raising property changed events. So we have to set it here to true. 
                AsWizard = true;
                SetUIProperties();
                CreateNewEvent();
                SetOriginalValues();
                BindingObject = this;
                WizardNavigation WizNav = new WizardNavigation();
                WizNav.NextOperation = WizardNavigation.Direction.Start;
                WizardFormTitle = "Create Trigger Event";
                // The window calls back into RunWizard to move between tabs and uses this object
                // as the binding source.
                m_WizardWindow = new WizardWindow(ref WizNav, this, null);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                if (m_WizardWindow.ShowDialog() == true)
                {
                    using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = wrapper.MFTEntities;

                        // Because a context is passed, ApplyUpdates adds the new entity and stages
                        // the changes without saving, which is why the save and reset steps follow
                        // here.
                        ApplyUpdates(EntitiesContext);

                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                        //Please note:  The EntitiesContext is no longer good and cannot be used after this point.
                    }
                    // Marks the newly saved values as the originals before the node is added to
                    // the tree.
                    m_ChangedHash.Clear();
                    ClearPropertyErrors();
                    SetOriginalValues();
                    Globals.SendDbUpdateToHub(new MFTDBUpdate
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.TriggerEvent,
                        Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = m_TriggerEventEntity.TriggerEventId,
                    });
                    //Please note: The LoadSecurity function sets original values again as well. We have to do it twice
                    //there so the security values are properly set. SetOriginalValues needs to be called again when returning form 
                    //wizard.
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.TriggerEvent, true);
                    // Reloads the security items after the node exists. LoadSecurity only rebuilds
                    // the security lists and does not touch the event's fields.
                    LoadSecurity();
                    Result = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                AsWizard = false; //Because the properties still need to fire
                SetUIProperties();
                cSPI.SPIExit(Lvl);
            }

            return Result;
        }
        /// <summary>
        /// Steps through the tab list for the wizard window. WizPropertyIdx is -1 before Start and
        /// after Cancel or Finish, and otherwise indexes UIPropertyControls. The method returns the
        /// tab to show, or null when the wizard ends or validation stops it.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem returnTab = null;
            int Lvl = 0;
            returnTab = null;
            try
            {
                Lvl = cSPI.SPIEnter(ModuleName + ".RunWizard");
                WizNav.HasErrors = false;
                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        WizPropertyIdx = 0;
                        break;
                    case WizardNavigation.Direction.GoToNext:
                        // The current tab is validated before moving forward, so the user cannot
                        // pass a page that has errors.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        //First some safety/robustness checkings
                        if (WizPropertyIdx == -1)
                        {
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert("Following errors must be fixed before proceeding: " + System.Environment.NewLine + string.Format("{0}", Error), m_WizardWindow);
                            WizNav.HasErrors = true;
                            return returnTab;
                        }
                        // If the step goes past the last tab, the index is moved back before
                        // throwing, so the current page stays valid.
                        WizPropertyIdx++;
                        if (WizPropertyIdx >= UIPropertyControls.Count)
                        {
                            WizPropertyIdx--;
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
                        WizPropertyIdx--;
                        break;
                    case WizardNavigation.Direction.Cancel:
                        // Cancel resets the index and empties the tab list, and returns null to
                        // end navigation.
                        WizPropertyIdx = -1;
                        UIPropertyControls.Clear();
                        return returnTab;
                    case WizardNavigation.Direction.Finish:
                        // Finish validates the current tab. When there are errors it returns null
                        // with HasErrors set; otherwise it resets the index and returns null, and
                        // the window then closes with a true result.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert("Following errors must be fixed before proceeding: " + System.Environment.NewLine + string.Format("{0}", Error), m_WizardWindow);
                            WizNav.HasErrors = true;
                            RaisePropChngOnChangedPropertyErrors();
                            return returnTab;
                        }
                        WizPropertyIdx = -1;
                        return returnTab;
                    default:
                        throw new ArgumentException("Invalid NextOperation passed.");
                }
                //Setting up the proper return values for wizard navigation.
                WizNav.HasNext = (WizPropertyIdx < (UIPropertyControls.Count - 1));
                WizNav.HasPrevious = (WizPropertyIdx != 0);
                //Now set the current tab's title on the popup, we could have processed another tab completely.
                switch (UIPropertyControls[WizPropertyIdx].TabType)
                {
                    case PropTabItem.UIPropertyTabs.Security:
                        break;
                    case PropTabItem.UIPropertyTabs.DesktopFolderGeneral:
                        WizardHeader = "Create Trigger Event";
                        break;
                }
                returnTab = UIPropertyControls[WizPropertyIdx];

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                // Rethrown so the wizard window sees navigation errors, such as stepping past
                // either end.
                throw;
            }
            finally
            {
                cSPI.SPIExit(Lvl);
            }
            return returnTab;
        }
        /// <summary>
        /// Both general tab types run the same event-type check; any other tab has no validation
        /// here. Exceptions are reported and swallowed.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                switch (TabType)
                {
                    case PropTabItem.UIPropertyTabs.TriggerEventGeneral:
                        ValidateEventTriggerType();
                        break;
                    case PropTabItem.UIPropertyTabs.TriggerGeneral:
                        ValidateEventTriggerType();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        #endregion
        #region Private Functions
        /// <summary>
        /// Builds a blank, unsaved event under the parent group with a new id. Numbers and flags
        /// are zero, ids are empty, dates are set to the database zero date, and the type is 0, so
        /// no picker is visible at first.
        /// </summary>
        private void CreateNewEvent()
        {
            m_TriggerEventEntity = new TriggerEvent();
            m_TriggerEventEntity.TriggerEventId = Guid.NewGuid();
            m_TriggerEventEntity.TriggerEventGroupId = m_ParentEventGroupId;
            m_TriggerEventEntity.EventDescription = "";
            m_TriggerEventEntity.BigIntId1 = 0;
            m_TriggerEventEntity.BigIntId2 = 0;
            m_TriggerEventEntity.FilterDate = SPIBase.DBDateZero;
            m_TriggerEventEntity.Flags = 0;
            m_TriggerEventEntity.GuidId1 = Guid.Empty;
            m_TriggerEventEntity.GuidId2 = Guid.Empty;
            m_TriggerEventEntity.IsSignaled = false;
            m_TriggerEventEntity.TriggeredTime = SPIBase.DBDateZero;
            m_TriggerEventEntity.TriggerEventType = 0;
            m_TriggerEventEntity.TriggerStartTime = SPIBase.DBDateZero;
        }
        /// <summary>
        /// Both security lists are cleared before the null check, so a missing entity leaves them
        /// empty. The entries come from the global security table: those at the trigger root with
        /// an empty folder id, sorted by group name. They are not filtered by this event's id.
        /// </summary>
        private void LoadSecurity()
        {
            int Lvl = 0;
            try
            {
                Lvl = cSPI.SPIEnter(ModuleName + ".LoadSecurity");
                m_SecurityItems.Clear();
                m_DeletedSecurityItems.Clear();
                if (m_TriggerEventEntity == null) { return; }
                var SecurityTableArray = Globals.g_SecurityTable.Where(s => (s.DesktopFolderId == Guid.Empty) &&
                                                                            (s.DesktopRootNodeType == (int)MFTEnums.DesktopRootNodeTypes.eTrigger))
                                                                            .OrderBy(s => s.GroupName).ToList();

                foreach (Security secItem in SecurityTableArray)
                {
                    //We use the constructor with the last parameter, IsNew = false, because we do not want to 
                    //process these UIProperties as new on refresh.
                    SecurityItem curItem = new SecurityItem(secItem, true, false, this);
                    m_SecurityItems.Add(curItem);
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                cSPI.SPIExit(Lvl);
            }
        }
        /// <summary>
        /// Every message is stored under the "TriggerEventType" key, so it shows against the type
        /// picker whichever id is missing. For example, type 1 with an empty ScheduleId records the
        /// schedule message.
        /// </summary>
        private void ValidateEventTriggerType()
        {
            try
            {
                UpdatePropertyError("TriggerEventType", null);
                // The error is cleared first, so a type whose selection is now valid drops its old
                // message. Types 0 and 5 have no case, so they always pass validation.
                switch (m_TriggerEventType)
                {
                    case 6:
                        if (m_TriggerEventGroupId == Guid.Empty)
                        {
                            UpdatePropertyError("TriggerEventType", "You must select the an Event Group to use as a trigger event.");
                        }
                        break;
                    case 1:
                        if (m_ScheduleId == Guid.Empty)
                        {
                            UpdatePropertyError("TriggerEventType", "You must select the a Schedule to use as a trigger event.");
                        }
                        break;
                    case 2:
                        if (m_RootPathId == Guid.Empty)
                        {
                            UpdatePropertyError("TriggerEventType", "You must select the a root path to use as a trigger event.");
                        }
                        break;
                    case 3:
                        if (m_TriggerId == Guid.Empty)
                        {
                            UpdatePropertyError("TriggerEventType", "You must select the a trigger to use as a trigger event.");
                        }
                        break;
                    case 4:
                        if (m_TriggerActionId == Guid.Empty)
                        {
                            UpdatePropertyError("TriggerEventType", "You must select the a trigger action to use as a trigger event.");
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
        /// Raises change notifications for five of the picker visibility properties so their
        /// bindings re-read them. It is called after a type change and after the fields are
        /// reloaded.
        /// </summary>
        private void SetVisibilities()
        {
            OnPropertyChanged("AvailableEventGroupVisibility", true);
            OnPropertyChanged("AvailableScheduleVisibility", true);
            OnPropertyChanged("AvailableRootPathsVisibility", true);
            OnPropertyChanged("AvailableTriggersVisibility", true);
            OnPropertyChanged("AvailableTriggerActionsVisibility", true);
        }
        #endregion
        #region Image functions

        /// <summary>
        /// Sets the icon key used for trigger event nodes in the desktop tree.
        /// </summary>
        internal override void SetObjectImageName()
        {
            ObjectImageName = "TriggerEventIcon";
        }
        #endregion

        /// <summary>
        /// One entry in the type picker: ID is the code stored in TriggerEventType, and Name is the
        /// text shown. TriggerEventTypes fills only ID and Name.
        /// </summary>
        public class EventType
        {
            public short ID
            {
                get;
                set;
            }
            public string Name
            {
                get;
                set;
            }
            public string Description
            {
                get;
                set;
            }
        }

    }
}
