/*
 * Wraps one trigger database row as an editable desktop object. The constructor and
 * RefreshTriggerEntity both run RefreshTrigger, which copies the row into backing fields, loads
 * security items from the global security table, loads the trigger's actions in sequence order and
 * rebuilds the property tabs. Property setters raise change notifications. ApplyUpdates validates,
 * copies each property named in m_ChangedHash onto the entity, saves actions and security items,
 * and saves the context itself only when it created that context. CreateWithWizard builds a blank
 * entity, runs a wizard window that drives RunWizard page by page, then saves through a shared
 * context and notifies the hub.
 */
using MFTCommonLib;
using MFTConnectorLib;
using JalmeDor;
using MFTObjSecurityLib;
using MFTDbHubLib;
using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Tree and property-sheet object for a single trigger. m_TriggerEntity is the row as loaded or
    /// created; the m_ fields below are the editable copies that SetOriginalValues fills and
    /// ApplyUpdates writes back.
    /// </summary>
    public class TriggerObject : MFTObject
    {
        private const string ModuleName = "TriggerObject";
        /// <summary>
        /// Set by the constructor, by RefreshTriggerEntity or by CreateNewTrigger.
        /// RefreshTriggerEntity can set it to null when the row no longer exists, and
        /// RefreshTrigger then leaves the field copies as they were.
        /// </summary>
        private Trigger m_TriggerEntity;   
        private string m_TriggerName = "";
        private string m_TriggerDescription = "";
        private Guid m_TriggerEventGroupId;
        private short m_TriggerType;
        /// <summary>
        /// Filled on the first read of AvailableEventGroups and not reloaded while it holds any
        /// item.
        /// </summary>
        ObservableCollection<TriggerEventGroup> m_AvailableEventGroups = new ObservableCollection<TriggerEventGroup>();
        /// <summary>
        /// Seeded with a single entry on the first read of TriggerTypes.
        /// </summary>
        ObservableCollection<TriggerObject.TriggerTypeItem> m_TriggerTypes = new ObservableCollection<TriggerObject.TriggerTypeItem>();
        ObservableCollection<TriggerActionObject> m_Actions = new ObservableCollection<TriggerActionObject>();
        /// <summary>
        /// Set by CreateWithWizard; RunWizard passes it to DisplayAlert so its alerts appear over
        /// the wizard window.
        /// </summary>
        WizardWindow m_WizardWindow = null;

        public override string TreeNodeText { get { return ObjectName; } }

        public Guid TriggerId { get { return m_TriggerEntity.TriggerId; } }

        /// <summary>
        /// RefreshTrigger skips loading when the entity is null, so a null entity still gets its
        /// tabs built; CreateWithWizard later supplies a fresh entity through CreateNewTrigger.
        /// </summary>
        public TriggerObject(Trigger TriggerEntity)
        {
            m_TriggerEntity = TriggerEntity;
            SetObjectImageName();
            RefreshTrigger();
        }
        /// <summary>
        /// Re-reads the row by its current id without tracking and replaces the held entity. If no
        /// row matches, FirstOrDefault yields null and RefreshTrigger only rebuilds the tabs.
        /// </summary>
        public void RefreshTriggerEntity()
        {
            // Refresh DB
            using (var EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
            {
                MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                Func<Trigger> GetEntityDataDelegate = delegate ()
                {
                    return EntitiesContext.Triggers.AsNoTracking().Where(s => s.TriggerId == m_TriggerEntity.TriggerId).FirstOrDefault();
                };
                m_TriggerEntity = EntityHelper.ExecuteLinqQuery<Trigger>(GetEntityDataDelegate, "m_TriggerEntity");
            }
            RefreshTrigger();
        }

        /// <summary>
        /// SetOriginalValues runs first so the field copies match the entity before security and
        /// actions are loaded. With a null entity only SetUIProperties runs.
        /// </summary>
        private void RefreshTrigger()
        {
            // Refresh Object
            if (m_TriggerEntity != null)
            {
                SetOriginalValues();
                LoadSecurity();
                LoadTriggerActions();
                // All ids passed here are Guid.Empty, so the rights depend only on the Trigger
                // root node type and the current user's groups, and each trigger gets the same
                // result for a given user.
                Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, MFTEnums.DesktopRootNodeTypes.Trigger, 0, Guid.Empty, Guid.Empty, Globals.CurUserSecurityGroups);
                // Only users with the WriteOwner right may toggle security inheritance.
                InheritSecurityIsEnabled = ((Permissions & SPIEnums.PermissionGrantedFlags.WriteOwner) != 0);
            }
            SetUIProperties();
        }

        /// <summary>
        /// Offers the choices for TriggerType. Its Id values are compared with the short
        /// TriggerType property, so the seeded entry matches a TriggerType of 1.
        /// </summary>
        public ObservableCollection<TriggerTypeItem> TriggerTypes
        {
            get
            {
                if (m_TriggerTypes.Count == 0)
                {
                    TriggerTypeItem cData = new TriggerTypeItem();
                    cData.Id = 1;
                    cData.Name = "Start A Schedule";
                    m_TriggerTypes.Add(cData);
                }
                return m_TriggerTypes;
            }
        }

        /// <summary>
        /// Loads every event group on first read. When the table is empty the collection stays
        /// empty, so each later read queries the database again; CreateWithWizard relies on this
        /// count to refuse creating a trigger.
        /// </summary>
        public ObservableCollection<TriggerEventGroup> AvailableEventGroups
        {
            get
            {
                if (m_AvailableEventGroups.Count == 0)
                {
                    using (var EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                    {
                        MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                        Func<IQueryable<TriggerEventGroup>> GetEntityDataDelegate = delegate ()
                        {
                            return EntitiesContext.TriggerEventGroups.AsNoTracking().Select(s => s);
                        };
                        // ToList runs the query while the wrapper is still open; enumerating after
                        // the using block would touch a disposed context.
                        var EventGroupList = EntityHelper.ExecuteLinqQuery<List<TriggerEventGroup>>(() => GetEntityDataDelegate().ToList(), "EventGroupList");
                        foreach (TriggerEventGroup EventGroup in EventGroupList)
                        {
                            m_AvailableEventGroups.Add(EventGroup);
                        }
                    }
                }
                return m_AvailableEventGroups;
            }
        }

        public ObservableCollection<TriggerActionObject> Actions
        {
            get { return m_Actions; }
        }

        /// <summary>
        /// Gates ValidateTriggerName. The setter of ObjectName turns it on, SetOriginalValues turns
        /// it off, and CreateWithWizard turns it on again, so a duplicate-name query runs only for
        /// names that were edited or newly created.
        /// </summary>
        private bool ValidateName { get; set; }

        public override string ObjectName
        {
            get { return m_TriggerName; }
            set
            {
                // Null becomes empty and only spaces are trimmed; tabs or line breaks stay.
                // Example: " Daily " is stored as "Daily", and setting "Daily" again is not a
                // change and raises nothing.
                if ((value ?? string.Empty).Trim(' ') != m_TriggerName)
                {
                    m_TriggerName = (value ?? string.Empty).Trim(' ');
                    // A changed name must be checked for duplicates on the next validation.
                    ValidateName = true;
                    OnPropertyChanged("ObjectName");
                    OnPropertyChanged("TreeNodeText", true);
                }
            }
        }
        /// <summary>
        /// Same trimming and null handling as ObjectName, but no duplicate check is triggered.
        /// </summary>
        public string TriggerDescription
        {
            get { return m_TriggerDescription; }
            set
            {
                if ((value ?? string.Empty).Trim(' ') != m_TriggerDescription)
                {
                    m_TriggerDescription = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("TriggerDescription");
                }
            }
        }
        /// <summary>
        /// Guid.Empty means no event group chosen; ValidateEventGroup reports that as an error.
        /// </summary>
        public Guid TriggerEventGroupId
        {
            get { return m_TriggerEventGroupId; }
            set
            {
                // Raising only on a real change keeps the notification from firing when the bound
                // value is written back unchanged.
                if (value != m_TriggerEventGroupId)
                {
                    m_TriggerEventGroupId = value;
                    OnPropertyChanged("TriggerEventGroupId");
                }
            }
        }

        public short TriggerType
        {
            get { return m_TriggerType; }
            set
            {
                if (value != m_TriggerType)
                {
                    m_TriggerType = value;
                    OnPropertyChanged("TriggerType");
                }
            }
        }

        public override string ObjectTypeName { get { return "Trigger"; } }

        /// <summary>
        /// Checks the base result first and then stops at the first action reporting changes, so
        /// edits made only inside an action still enable saving this trigger.
        /// </summary>
        public override bool HasChanges
        {
            get
            {
                // test if has any changes
                bool bChanged = false;
                bChanged = base.HasChanges;
                if (!bChanged)
                {
                    foreach (TriggerActionObject TriggerActon in m_Actions)
                    {
                        if (TriggerActon.HasChanges)
                        {
                            bChanged = true;
                            break;
                        }
                    }
                }
                return bChanged;
            }
        }
        /// <summary>
        /// Validates name and event group first and returns without saving when any error exists.
        /// When PassedContext is given, the caller owns the context and the save; the block that
        /// saves, resets baselines and notifies the hub runs only when this method created its own
        /// context.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int nLen = 0;
            MFTEntitiesWrapper w = null;
            try
            {
                nLen = SPIBaseSource.cSPI.SPIEnter("TriggerObject.ApplyUpdates");
                ValidateByTab(PropTabItem.UIPropertyTabs.None);
                if(HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert($"Following errors must be fixed before saving changes: {System.Environment.NewLine}{Error}");
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }
                MftEntities Context = PassedContext;
                if (Context == null)
                {
                    w = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false);
                    Context = w.MFTEntities;
                }
                // In wizard mode the entity is new and must be inserted; otherwise it already
                // exists. Attaching it before the assignments below lets the context record its
                // current values as the originals, so the assignments are seen as modifications
                // when the context saves.
                if (AsWizard)
                {
                    Context.Triggers.Add(m_TriggerEntity);
                }
                else
                {
                    Context.Triggers.Attach(m_TriggerEntity);
                }
                // Only properties whose names appear in m_ChangedHash are copied; the case labels
                // must match the names passed to OnPropertyChanged and CacheOriginalPropertyValue,
                // or an edit is silently dropped.
                foreach (string sProperty in m_ChangedHash.Keys.Cast<string>())
                {
                    switch (sProperty)
                    {
                        case "ObjectName":
                            m_TriggerEntity.TriggerName = m_TriggerName;
                            break;
                        case "TriggerDescription":
                            m_TriggerEntity.TriggerDescription = m_TriggerDescription;
                            break;
                        case "TriggerEventGroupId":
                            m_TriggerEntity.TriggerEventGroupId = m_TriggerEventGroupId;
                            break;
                        // Only bit 0 of Flags is touched. Example: Flags 6 with inheritance on
                        // becomes 6 | 1 = 7; Flags 7 with it off becomes 7 & ~1 = 6.
                        case "SecurityIsInherited":
                            // Flags: 1: 0x0001 = Security is Inherited
                            if (m_SecurityIsInherited)
                            {
                                m_TriggerEntity.Flags = m_TriggerEntity.Flags | 1;
                            }
                            else
                            {
                                m_TriggerEntity.Flags = m_TriggerEntity.Flags & ~1;
                            }
                            break;
                        case "TriggerType":
                            m_TriggerEntity.TriggerType = m_TriggerType;
                            break;
                    }
                }
                // The alter stamps are set on every call, even when only actions or security items
                // changed.
                m_TriggerEntity.AlterDate = DateTime.UtcNow;
                m_TriggerEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                m_TriggerEntity.AlterHubId = Globals.g_DBHubId;

                // Actions are written from the highest sequence down, and each changed action
                // calls its own ApplyUpdates without a context, so its write does not wait for
                // this trigger's save.
                foreach (var CurTriggerAction in Actions.OrderByDescending(fn => fn.ActionSeq))
                {
                    if (CurTriggerAction.HasChanges)
                    {
                        CurTriggerAction.ApplyUpdates();
                    }
                }
                // Deleted items are applied before changed ones, and all of them use this method's
                // context so they are saved together with the trigger.
                if (SecurityItemsHasChanges)
                {
                    foreach (SecurityItem DeletedSecurity in m_DeletedSecurityItems)
                    {
                        DeletedSecurity.ApplyUpdates(Context);
                    }
                    foreach (SecurityItem Security in m_SecurityItems)
                    {
                        if (Security.HasChanges)
                        {
                            Security.ApplyUpdates(Context);
                        }
                    }
                }
                if (PassedContext == null)
                {
                    Globals.g_cMFTDb.SaveChanges(Context);
                    // Disposed right after the save and set to null so the finally block does not
                    // dispose it a second time.
                    w.Dispose();
                    w = null;
                    // Read again after the save; the change signal depends on the security items
                    // still reporting changes at this point, before LoadSecurity replaces them.
                    if (SecurityItemsHasChanges)
                    {
                        SecurityItem.SignalSecurityChange();
                    }
                    // The change list is cleared before SetOriginalValues, so the saved values
                    // become the new baseline and HasChanges reports false afterward.
                    m_ChangedHash.Clear();
                    ClearPropertyErrors();
                    SetOriginalValues();
                    // LoadSecurity reads Globals.g_SecurityTable, so the table is refreshed first
                    // to pick up the security rows just saved.
                    Globals.RefreshSecurityTable();
                    LoadSecurity();
                    // Send Updates to Connector
                    Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Trigger, Flags = 0, KeyGUID = m_TriggerEntity.TriggerId });
                    m_DeletedSecurityItems.Clear();
                }

                // Runs whether or not this method saved, so a caller passing a context also gets
                // the tree display refreshed.
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.Trigger);
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                if (w != null)
                {
                    w.Dispose();
                    w = null;
                }
                RaiseHasChanges();
                SPIBaseSource.cSPI.SPIExit(nLen);
            }
        }

        /// <summary>
        /// Cancels each changed action, then reloads the field copies from the entity, which still
        /// holds the last loaded or saved values. Passing true for the second argument raises
        /// change events so bound controls show the restored values.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                // Cancel any Trigger action changes:
                foreach (TriggerActionObject TriggerAction in m_Actions)
                {
                    if (TriggerAction.HasChanges)
                    {
                        TriggerAction.CancelUpdates();
                    }
                }
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues(false, true);
                SelectedSecurityItem = null;
                LoadSecurity();
                // After reloading, the first security item by group name is selected, or none when
                // the list is empty.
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
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// The General tab is always present and selected. The Actions tab is added only outside
        /// wizard mode, so the wizard has exactly one page; CreateWithWizard calls this again after
        /// clearing AsWizard to bring the Actions tab back.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                UIPropertyControls.Clear();

                PropTabItem pData = new PropTabItem(PropTabItem.UIPropertyTabs.TriggerGeneral);
                {
                    pData.IsSelected = true;
                    pData.MFTObject = this;
                    UIPropertyControls.Add(pData);
                }

                if (!AsWizard)
                {
                    PropTabItem pData1 = new PropTabItem(PropTabItem.UIPropertyTabs.TriggerActions);
                    {
                        pData1.IsSelected = false;
                        pData1.MFTObject = this;
                        UIPropertyControls.Add(pData1);
                    }
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
                throw;
            }
        }

        /// <summary>
        /// Copies entity values straight into the backing fields, bypassing the setters so no
        /// change is recorded, and caches each as an original for later comparison. Expects a
        /// non-null entity; an exception is reported and the name check is still switched off in
        /// finally.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int nLen = 0;
            try
            {
                nLen = SPIBaseSource.cSPI.SPIEnter("TriggerObject.SetOriginalValues");
                m_OriginalHash.Clear();

                // General
                m_TriggerName = m_TriggerEntity.TriggerName;
                CacheOriginalPropertyValue("ObjectName", RaiseChangeEvents);
                m_TriggerDescription = m_TriggerEntity.TriggerDescription;
                CacheOriginalPropertyValue("TriggerDescription", RaiseChangeEvents);

                // Flags: 1: 0x0001 = Security is Inherited
                m_SecurityIsInherited = (m_TriggerEntity.Flags & 0x0001) != 0;
                CacheOriginalPropertyValue(nameof(SecurityIsInherited), RaiseChangeEvents);

                m_TriggerEventGroupId = m_TriggerEntity.TriggerEventGroupId;
                CacheOriginalPropertyValue("TriggerEventGroupId", RaiseChangeEvents);

                m_TriggerType = m_TriggerEntity.TriggerType;
                CacheOriginalPropertyValue("TriggerType", RaiseChangeEvents);
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                // Runs even when loading fails, so a name that was only loaded never fires the
                // duplicate check. CreateWithWizard sets the flag after calling this, so a new
                // trigger's name is always checked.
                ValidateName = false;
                SPIBaseSource.cSPI.SPIExit(nLen);
            }
        }

        /// <summary>
        /// Asks for confirmation, then removes the row and saves in its own context. Returns false
        /// when the user declines or when any step throws; the hub notice is sent only after a
        /// successful save because an exception skips to the catch block.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool bSuccess = false;
            int nLen = 0;
            bSuccess = false;
            try
            {
                nLen = SPIBaseSource.cSPI.SPIEnter("TriggerObject.DeleteItem");
                if (Globals.g_WPFThemes.DisplayConfirm($"Are you sure you want to delete Trigger \'{m_TriggerName}\'? "))
                {
                    using (var EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                    {
                        MftEntities Context = EntitiesWrapper.MFTEntities;
                        Context.Triggers.Attach(m_TriggerEntity);
                        Context.Triggers.Remove(m_TriggerEntity);
                        Globals.g_cMFTDb.SaveChanges(Context);
                    }
                    bSuccess = true;

                    // Send Updates to Connector
                    Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Trigger, Flags = 0, KeyGUID = m_TriggerEntity.TriggerId });
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
               SPIBaseSource.cSPI.SPIExit(nLen);
            }
            return bSuccess;
        }

        /// <summary>
        /// Returns true only when the wizard finishes and the trigger is saved. AsWizard makes
        /// SetUIProperties build only the General tab and makes ApplyUpdates insert the entity;
        /// finally resets it and rebuilds the tabs on every path, including the early return.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool bSuccess = false;
            int nLen = 0;
            bSuccess = false;
            try
            {
                nLen = SPIBaseSource.cSPI.SPIEnter("TriggerObject.CreateWithWizard");
                AsWizard = true;
                // Check for existing event groups
                if (this.AvailableEventGroups.Count == 0)
                {
                    Globals.g_WPFThemes.DisplayAlert($"You must create a Trigger Event Group before creating an Trigger.");
                    return bSuccess;
                }
                SetUIProperties();
                // Replaces any held entity with a blank one holding a new id; the next line copies
                // its empty values into the field copies.
                CreateNewTrigger();
                // Set after SetOriginalValues, which would clear it, so the new trigger's name is
                // always checked.
                SetOriginalValues();
                ValidateName = true;

                // The wizard binds its pages to this object, so edits in the wizard go through the
                // property setters and are recorded as changes.
                BindingObject = this;

                WizardNavigation WizNav = new WizardNavigation();
                WizNav.NextOperation = WizardNavigation.Direction.Start;
                WizardFormTitle = "Create Trigger";
                // The window receives the navigation state by reference and calls RunWizard with
                // it to move between pages.
                m_WizardWindow = new WizardWindow(ref WizNav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                // ShowDialog returns true only when the wizard finishes; on cancel or close
                // nothing is saved and false is returned.
                if (m_WizardWindow.ShowDialog() == true)
                {
                    // Finish Wizard
                    using (var EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                    {
                        MftEntities Context = EntitiesWrapper.MFTEntities;
                        // ApplyUpdates gets a context and therefore does not save it; the save
                        // happens on the next line. The hub notice and change cleanup inside
                        // ApplyUpdates are skipped there and done after the save.
                        ApplyUpdates(Context);
                        Globals.g_cMFTDb.SaveChanges(Context);
                    }
                    m_ChangedHash.Clear();
                    ClearPropertyErrors();
                    SetOriginalValues();
                    // Send Updates to Connector
                    Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Trigger, Flags = 0, KeyGUID = m_TriggerEntity.TriggerId });
                    // The new trigger is added to the desktop tree only after the save and hub
                    // notice.
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.Trigger, true);
                    LoadSecurity();
                    bSuccess = true;
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                AsWizard = false;
                SetUIProperties();
                SPIBaseSource.cSPI.SPIExit(nLen);
            }
            return bSuccess;
        }

        /// <summary>
        /// Moves the wizard between pages held in UIPropertyControls and returns the page to show,
        /// or null when the wizard ends or a page has errors. WizPropertyIdx of -1 means navigation
        /// has not started. Example with the single wizard page: Start sets the index to 0, HasNext
        /// is 0 &lt; 0, false, and HasPrevious is false, so only Finish is available.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem TabData = null;
            int nLen = 0;
            TabData = null;
            try
            {
                nLen = SPIBaseSource.cSPI.SPIEnter("TriggerObject.RunWizard");
                // Cleared on each call so an error from an earlier step does not block this one.
                WizNav.HasErrors = false;
                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        WizPropertyIdx = 0;
                        break;
                    case WizardNavigation.Direction.GoToNext:
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (WizPropertyIdx == -1)
                        {
                            throw new ArgumentException("Must first Start wizard navigation", nameof(WizardNavigation.NextOperation));
                        }
                        else if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert($"Following errors must be fixed before proceeding: {System.Environment.NewLine}{Error}", m_WizardWindow);
                            WizNav.HasErrors = true;
                            RaisePropChngOnChangedPropertyErrors();
                            return TabData;
                        }
                        // On moving past the last page, the index is stepped back before throwing,
                        // so the current page stays valid.
                        WizPropertyIdx += 1;
                        if (WizPropertyIdx >= UIPropertyControls.Count)
                        {
                            WizPropertyIdx -= 1;
                            throw new ArgumentException("Already at end of wizard navigation", nameof(WizardNavigation.NextOperation));
                        }
                        break;
                    case WizardNavigation.Direction.GoToPrevious:
                        if (WizPropertyIdx == -1)
                        {
                            throw new ArgumentException("Must first Start wizard navigation", nameof(WizardNavigation.NextOperation));
                        }
                        else if (WizPropertyIdx == 0)
                        {
                            throw new ArgumentException("Already at beginning of wizard navigation", nameof(WizardNavigation.NextOperation));
                        }
                        WizPropertyIdx -= 1;
                        break;
                    case WizardNavigation.Direction.Cancel:
                        // Cancel ends navigation and empties the page list; CreateWithWizard's
                        // finally rebuilds it.
                        WizPropertyIdx = -1;
                        UIPropertyControls.Clear();
                        return TabData;
                    case WizardNavigation.Direction.Finish:
                        // Finish validates the current page and, if it passes, resets the index so
                        // navigation must be started again; the window is told of errors through
                        // WizNav.HasErrors.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert($"Following errors must be fixed before proceeding: {System.Environment.NewLine}{Error}", m_WizardWindow);
                            WizNav.HasErrors = true;
                            return TabData;
                        }
                        WizPropertyIdx = -1;
                        return TabData;
                    default:
                        {
                            throw new ArgumentException("Invalid NextOperation passed.");
                        }
                }

                // Navigation flags are computed after the index moves. Example with two pages at
                // index 1: HasNext is 1 < 1, false, and HasPrevious is true.
                WizNav.HasNext = WizPropertyIdx < UIPropertyControls.Count - 1;
                WizNav.HasPrevious = WizPropertyIdx != 0;
                switch (UIPropertyControls[WizPropertyIdx].TabType)
                {
                    case PropTabItem.UIPropertyTabs.DesktopFolderGeneral:
                        WizardHeader = "Create Trigger";
                        break;
                }
                TabData = UIPropertyControls[WizPropertyIdx];
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
                // Unlike the other methods here, errors are rethrown after being reported so the
                // wizard window sees the failure.
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nLen);
            }
            return TabData;
        }

        /// <summary>
        /// Tab None, used by ApplyUpdates, and the General tab run the same name and event group
        /// checks; any other tab, such as Actions, runs no checks. Exceptions are reported and not
        /// rethrown.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                switch (TabType)
                {
                    case PropTabItem.UIPropertyTabs.None:
                        ValidateTriggerName();
                        ValidateEventGroup();
                        break;
                    case PropTabItem.UIPropertyTabs.TriggerGeneral:
                        ValidateTriggerName();
                        ValidateEventGroup();
                        break;
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Does nothing unless ValidateName is set. Clears any earlier name error first, then
        /// reports an empty name, or queries for another trigger with the same name. The TriggerId
        /// filter keeps a trigger from matching itself on rename.
        /// </summary>
        private void ValidateTriggerName()
        {
            Func<bool> ExecuteLinqDel;
            try
            {
                if (!ValidateName)
                {
                    return;
                }
                UpdatePropertyError("ObjectName", null);
                if (string.IsNullOrEmpty(m_TriggerName))
                {
                    UpdatePropertyError("ObjectName", $"You must specify a name for your Trigger. ");
                }
                else
                {
                    using (var EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                    {
                        MftEntities Context = EntitiesWrapper.MFTEntities;
                        ExecuteLinqDel = delegate ()
                        {
                            // Select(s => true) with FirstOrDefault yields true when a match
                            // exists and false, the default for bool, when none does.
                            return Context.Triggers.AsNoTracking().Where(s => s.TriggerName == m_TriggerName && s.TriggerId != this.TriggerId).Select(s => true).FirstOrDefault();
                        };
                        bool bAlreadyExists = EntityHelper.ExecuteLinqQuery<bool>(ExecuteLinqDel,"AlreadyExists");
                        if (bAlreadyExists)
                        {
                            UpdatePropertyError("ObjectName", $"Your new Trigger name is already in use. You must choose a different name or cancel your changes. ");
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Clears both the current and deleted security lists, then rebuilds the current list from
        /// the global security cache. The filter uses an empty folder id and the Trigger node type,
        /// so the items describe security for the trigger node type rather than for this trigger
        /// alone. A null entity leaves both lists empty.
        /// </summary>
        private void LoadSecurity()
        {
            int nLen = 0;
            try
            {
                nLen = SPIBaseSource.cSPI.SPIEnter("TriggerObject.LoadSecurity");
                m_SecurityItems.Clear();
                m_DeletedSecurityItems.Clear();
                if (m_TriggerEntity == null)
                {
                    return;
                }

                var SecurityInfo = from SecTab in Globals.g_SecurityTable
                              where SecTab.DesktopFolderId == Guid.Empty && SecTab.DesktopRootNodeType == (short)MFTEnums.DesktopRootNodeTypes.Trigger
                              orderby SecTab.GroupName ascending
                              select SecTab;
                foreach (Security security in SecurityInfo.ToList())
                {
                    SecurityItem oSecurity = new SecurityItem(security, true, false, this);
                    m_SecurityItems.Add(oSecurity);
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nLen);
            }
        }
        /// <summary>
        /// Starts a blank trigger with a new id. The empty name and empty event group fail
        /// ValidateTriggerName and ValidateEventGroup until the user fills them in.
        /// </summary>
        private void CreateNewTrigger()
        {
            try
            {
                m_TriggerEntity = new Trigger();
                m_TriggerEntity.Flags = 0;
                m_TriggerEntity.IsSignaled = false;
                m_TriggerEntity.TriggerDescription = "";
                m_TriggerEntity.TriggerEventGroupId = Guid.Empty;
                m_TriggerEntity.TriggerId = Guid.NewGuid();
                m_TriggerEntity.TriggerName = "";
                m_TriggerEntity.TriggerType = 0;
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Clears the earlier error first so a fixed selection removes it; only Guid.Empty is
        /// rejected, and the chosen id is not checked against AvailableEventGroups.
        /// </summary>
        private void ValidateEventGroup()
        {
            UpdatePropertyError("TriggerEventGroupId", null);
            if(m_TriggerEventGroupId == Guid.Empty)
            {
                UpdatePropertyError("TriggerEventGroupId", $"You must select a Trigger Event Group for your Trigger. ");
            }
        }

        /// <summary>
        /// Reloads the trigger's actions ordered by ActionSeq. The change handler is detached
        /// during the reload so the adds neither renumber sequences nor raise HasChanges, and it is
        /// attached again afterward. Removing before adding also keeps the handler from being
        /// attached twice on repeated loads.
        /// </summary>
        private void LoadTriggerActions()
        {
            try
            {
                m_Actions.CollectionChanged -= m_ActionsCollection_Changed;
                m_Actions.Clear();
                using (var EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    Func<IQueryable<TriggerAction>> GetEntityDataDelegate = delegate ()
                    {
                        return EntitiesContext.TriggerActions.AsNoTracking().Where(s => s.TriggerId == m_TriggerEntity.TriggerId).OrderBy(s => s.ActionSeq);
                    };
                    var ActionList = EntityHelper.ExecuteLinqQuery<List<TriggerAction>>(() => GetEntityDataDelegate().ToList(), "ActionList");
                    foreach (TriggerAction Action in ActionList)
                    {
                        m_Actions.Add(new TriggerActionObject(Action, m_TriggerEntity.TriggerId, Action.ActionSeq));
                    }
                }
                m_Actions.CollectionChanged += m_ActionsCollection_Changed;
            }
            catch(Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Only Add renumbers; Remove and every other collection action change nothing. On Add,
        /// every action is numbered from 1 in collection order. Example: sequences 1, 2, 5 plus an
        /// added item become 1, 2, 3, 4 by position, and HasChanges is raised so the new numbers
        /// can be saved.
        /// </summary>
        private void m_ActionsCollection_Changed(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (e.Action != NotifyCollectionChangedAction.Remove)
                {
                    if ((e.Action != NotifyCollectionChangedAction.Add))
                    {
                        return;
                    }
                    short NewSeqNum = 1;
                    foreach (TriggerActionObject Action in m_Actions)
                    {
                        Action.ActionSeq = NewSeqNum;
                        NewSeqNum += 1;
                    }
                    RaiseHasChanges();
                }
            }
            catch(Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Creates an action through its own wizard and saves it. NewActionSeq 0 means append after
        /// the last action in the list; any other value inserts at that position by shifting every
        /// action at or above it up by one.
        /// </summary>
        public void CreateNewAction(string CommandParm, short NewActionSeq)
        {
            int nLen = 0;
            try
            {
                nLen = SPIBaseSource.cSPI.SPIEnter("TriggerObject.CreateNewAction");
                TriggerActionObject TriggerAction;
                if(NewActionSeq == 0)
                {
                    TriggerActionObject LastTriggerAction = m_Actions.LastOrDefault();
                    if(LastTriggerAction == null)
                    {
                        NewActionSeq = 1;
                    }
                    else
                    {
                        // Example: last action with sequence 3 gives the new action sequence 4.
                        // The cast to short is needed because the addition produces an int.
                        NewActionSeq = (short)(LastTriggerAction.ActionSeq + 1);
                    }
                }
                else
                {
                    // make room for new seq
                    foreach (TriggerActionObject WkTriggerAction in m_Actions)
                    {
                        // Example: inserting at 2 into actions numbered 1, 2, 3 shifts them to 1,
                        // 3, 4, leaving 2 free for the new action.
                        if(WkTriggerAction.ActionSeq >= NewActionSeq)
                        {
                            WkTriggerAction.ActionSeq = (short)(WkTriggerAction.ActionSeq + 1);
                        }
                    }
                }
                TriggerAction = new TriggerActionObject(null, m_TriggerEntity.TriggerId, NewActionSeq);
                // When the action's wizard does not finish, the method returns before any save.
                if (TriggerAction.CreateWithWizard() == false)
                {
                    return;
                }
                // Save To DB
                using (var EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities Context = EntitiesWrapper.MFTEntities;
                    // ApplyUpdates with a context writes this trigger's changes, including shifted
                    // action sequences, without saving; the save on the next line commits them.
                    ApplyUpdates(Context);
                    Globals.g_cMFTDb.SaveChanges(Context);
                    // When the selected tree node is not this trigger, its parent node is told the
                    // entity changed so its display is refreshed.
                    if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.Trigger)
                    {
                        Globals.g_MFTDesktopRoots.SelectedTreeItem.ParentNode.EntityUpdated(true);
                    }
                }
                // Cleanup that ApplyUpdates skips when given a context: changes are cleared and
                // the saved values become the new baseline.
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues();
                LoadSecurity();
                // Send Updates to Connector
                Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Trigger, Flags = 0, KeyGUID = m_TriggerEntity.TriggerId });

                // The new action gets its own tree node once the trigger and its actions are
                // saved.
                Globals.g_MFTDesktopRoots.AddDesktopTreeNode(TriggerAction, MFTTreeNode.MFTNodeType.TriggerAction, true);
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nLen);
            }
        }

        /// <summary>
        /// Icon name used for this object in the desktop tree.
        /// </summary>
        internal override void SetObjectImageName()
        {
            ObjectImageName = "TriggerIcon";
        }

        /// <summary>
        /// Id and display name pair listed by TriggerTypes; Id is compared against the short
        /// TriggerType value.
        /// </summary>
        public class TriggerTypeItem
        {
            public Int16 Id { get; set; }
            public string Name { get; set; }
        }
    }
}
