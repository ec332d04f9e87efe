/*
 * View model for one alert definition as used by one rule set. It keeps the alert definition
 * entity and builds, on first read, one AlertFilterObject per filter type for that definition and
 * rule set. Save, cancel and delete are passed on to those filters, and when the parent rule set
 * is enabled a change message is sent to the hub. Reads use short-lived entity wrappers with
 * no-tracking queries. CreateWithWizard switches the object into wizard mode, rebuilds the
 * property tabs and opens a modal WizardWindow, which steps through the tabs by calling RunWizard.
 * Most methods report exceptions through DebugNotify and swallow them; RunWizard rethrows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandaRia;
using MFTDbHubLib;
using MFTCommonLib;
using MFTObjSecurityLib;
using MFTConnectorLib;
using JalmeDor;
using System.Collections.ObjectModel;
using WelreRix;
using SPIStdEnumLib;

namespace MFTDesktop
{
    public class AlertDefnObj : MFTObject
    {

        #region "Constructor"

        private const string ModuleName = "AlertDefnObj";
        /// <summary>
        /// Filter items for this definition and rule set, filled by LoadAlertFilters in ascending
        /// filter-type order. Stored rows are kept, and placeholder objects are added for any
        /// missing type.
        /// </summary>
        private ObservableCollection<AlertFilterObject> m_AlertFilters = new ObservableCollection<AlertFilterObject>();
        private MFTDbHubLib.AlertDefn m_AlertDefnEntity;
        /// <summary>
        /// Rule set that scopes which stored filters belong to this object, and which rule set is
        /// looked up after a save or delete.
        /// </summary>
        private Guid m_RuleSetId = Guid.Empty;
        /// <summary>
        /// Every alert definition, ordered by name, for the alert profile drop-down. It is filled
        /// on the first read of PossibleAlertDefnsForFilter and again after the options dialog
        /// closes.
        /// </summary>
        private ObservableCollection<AlertDefn> m_PossibleAlertDefnsForFilter = new ObservableCollection<AlertDefn>();
        /// <summary>
        /// Set only while CreateWithWizard has its dialog open. It is the owner window for wizard
        /// alerts and for ParentWindow.
        /// </summary>
        private WizardWindow m_WizardWindow;

        /// <summary>
        /// Builds the tab list and raises display notifications through RefreshAlertDefn. Filters
        /// are not fetched yet; they load on the next read of AlertFilters.
        /// </summary>
        public AlertDefnObj(AlertDefn AlertDefnEntity, Guid RuleSetId, SPIEnums.PermissionGrantedFlags PermissionsGranted, MFTObject ParentObject)
        {
            m_AlertDefnEntity = AlertDefnEntity;
            m_RuleSetId = RuleSetId;
            base.Permissions = PermissionsGranted;
            NameIsReadOnly = true;
            SetObjectImageName();     
            this.ParentObject = ParentObject;
            MustRaiseParentHasChanges = true;
            RefreshAlertDefn();
        }

        /// <summary>
        /// Replaces the entity with the one passed in, or re-reads the current id from the database
        /// when none is given. FirstOrDefault leaves the field null if the row no longer exists.
        /// Either way, the filter list is then reset so that it reloads for the new entity.
        /// </summary>
        public void RefreshAlertDefnEntity(MFTDbHubLib.AlertDefn NewEntitry = null)
        {
            if (NewEntitry != null) {
                m_AlertDefnEntity = NewEntitry;
                
            } else {
                using (var Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = Wrapper.MFTEntities;
                    m_AlertDefnEntity = EntityHelper.ExecuteLinqQuery(() => {
                        return EntitiesContext.AlertDefns.AsNoTracking().Where(s => s.AlertDefnId == m_AlertDefnEntity.AlertDefnId).FirstOrDefault();
                    }, "m_AlertDefnEntity");  
                }             
            }
            RefreshAlertDefn(true);           
        }

        /// <summary>
        /// Reaching Clear through the AlertFilters getter may first load the filters when the list
        /// is empty. After the Clear, the next read of AlertFilters fetches them again from the
        /// database, so bindings see filters that match the current entity.
        /// </summary>
        private void RefreshAlertDefn(bool RaiseEvents = false)
        {
            SetUIProperties();
            OnPropertyChanged("TreeNodeText");
            AlertFilters.Clear();
            OnPropertyChanged("AlertFilters");
            OnPropertyChanged("ObjectName");
        }

        #endregion

        #region "Properties"

        public Guid AlertDefnId
        {
            get { return m_AlertDefnEntity.AlertDefnId; }
        }

        public MFTDbHubLib.AlertDefn AlertDefnEntity
        {
            get { return m_AlertDefnEntity; }
        }

        /// <summary>
        /// Alerts and child dialogs are owned by the wizard window while the wizard runs, and by
        /// the main window otherwise.
        /// </summary>
        public Window ParentWindow
        {
            get {
                if (AsWizard == true) {
                    return m_WizardWindow;
                } else {
                    return Globals.g_MainWindow;
                }
            }
        }

        /// <summary>
        /// Returns an empty string when no entity is loaded, so bindings do not fail on a null
        /// entity.
        /// </summary>
        public string AlertName
        {
            get {
                string _AlertName = null;
                _AlertName = "";
                if (m_AlertDefnEntity != null) {
                    _AlertName = m_AlertDefnEntity.AlertName;
                }

                return _AlertName;
            }
        }

        public string AlertAddress
        {
            get {
                string _AlertAddress = null;
                _AlertAddress = "";
                if (m_AlertDefnEntity != null) {
                    _AlertAddress = m_AlertDefnEntity.AlertAddress;
                }
                return _AlertAddress;
            }
        }

        /// <summary>
        /// Bound by the wizard's profile selection tab. It shares the field behind AlertDefnEntity,
        /// so choosing a profile replaces the entity this object wraps. A change is raised only
        /// when a different instance is assigned.
        /// </summary>
        public AlertDefn SelectedAlertDefn
        {
            get { return m_AlertDefnEntity; }
            set {
                if (!object.ReferenceEquals(value, m_AlertDefnEntity)) {
                    m_AlertDefnEntity = value;
                    OnPropertyChanged("AlertDefn");
                }
            }
        }

        public Guid RuleSetId { get { return m_RuleSetId; } }

        /// <summary>
        /// The flag is set before the load runs, so a load that fails is not retried by later
        /// reads. ShowOptionsAsDialog is the other path that reloads the list.
        /// </summary>
        private bool PossibleAlertDefnsForFilter_HasBeenLoaded = false;
        public ObservableCollection<AlertDefn> PossibleAlertDefnsForFilter
        {
            get {
                if (PossibleAlertDefnsForFilter_HasBeenLoaded == false) {
                    PossibleAlertDefnsForFilter_HasBeenLoaded = true;
                    LoadPossibleDefnsForFilter();
                }
                return m_PossibleAlertDefnsForFilter;
            }
        }

        /// <summary>
        /// Clears and refills the shared collection in place, so existing bindings to it stay
        /// attached. On an exception the error is reported and the list may be left partly filled.
        /// </summary>
        private void LoadPossibleDefnsForFilter()
        {
            int methodTrackId = 0;
            try {
                methodTrackId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadPossibleDefnsForFilter");

                m_PossibleAlertDefnsForFilter.Clear();

                using (var Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted)) {
                    var EntitiesContext = Wrapper.MFTEntities;
                    foreach (MFTDbHubLib.AlertDefn AlertDefn in EntityHelper.ExecuteLinqQuery(() => {
                        return EntitiesContext.AlertDefns.AsNoTracking().OrderBy(a => a.AlertName).ToList();
                    }, "AlertDefnList")) {
                        m_PossibleAlertDefnsForFilter.Add(AlertDefn);
                    }
                    // Logs the number of definitions loaded.
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format( "PossibleAlertDefn Count={0}", m_PossibleAlertDefnsForFilter.Count), true, true);
                }
            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
            } finally {
                SPIBaseSource.cSPI.SPIExit(methodTrackId);
            }
        }

        /// <summary>
        /// An empty list triggers a load on every read. After a successful load the list holds an
        /// item for each filter type, so it reloads only after being cleared or when the entity is
        /// null.
        /// </summary>
        public ObservableCollection<AlertFilterObject> AlertFilters
        {
            get {
                if (m_AlertFilters.Count == 0) {
                    LoadAlertFilters();
                }
                return m_AlertFilters;
            }
        }

        /// <summary>
        /// Checks the base object's own changes first, then stops at the first filter with changes.
        /// It walks the field, not the property, so asking for HasChanges never triggers a database
        /// load.
        /// </summary>
        public override bool HasChanges
        {
            get {
                var _HasChanges = false;
                _HasChanges = base.HasChanges;
                if (_HasChanges == false) {
                    foreach (AlertFilterObject af in m_AlertFilters) {
                        _HasChanges = af.HasChanges;
                        if (_HasChanges) {
                            break;
                        }
                    }
                }
                return _HasChanges;
            }
        }

        /// <summary>
        /// Writes only the filters that have changes, then saves through the passed context, or
        /// through a wrapper created here and disposed in the finally block. It then counts filters
        /// whose state is not fsNone: with none left, the alert node is removed from the rule set
        /// tree. If the parent rule set is enabled, a RuleSet change with an empty key is sent to
        /// the hub. Errors are reported and swallowed, so callers get no failure signal.
        /// </summary>
        public override void ApplyUpdates(MFTDbHubLib.MftEntities PassedContext = null)
        {
            int methodTrackId = 0;
            MFTEntitiesWrapper Wrapper = null;
            try {
                methodTrackId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyUpdates");

                // A caller that passes its own context keeps ownership of it; only a wrapper
                // created here is disposed.
                MFTDbHubLib.MftEntities EntitiesContext = PassedContext;
                if (EntitiesContext == null) {
                    Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                    EntitiesContext = Wrapper.MFTEntities;
                }

                foreach (AlertFilterObject af in m_AlertFilters) {
                    if (af.HasChanges) {
                        af.ApplyUpdates(EntitiesContext);                    
                    }
                }

                Globals.g_cMFTDb.SaveChanges(EntitiesContext);
            
                // See if orphan.  Did this here because need to for after save.
                int cFiltersWithAlert = (from fn in AlertFilters
                    where fn.State != MFTEnums.AlertFilter_States.fsNone
                    select fn).Count();

                // The rule set is read through the same context that was just saved.
                RuleSet RuleSetItem = EntityHelper.ExecuteLinqQuery(() => {
                    return EntitiesContext.RuleSets.AsNoTracking().Where(r => r.RuleSetId == m_RuleSetId).FirstOrDefault();
                }, "ParentRuleSet");
                if (cFiltersWithAlert == 0) {
                    Globals.g_MFTDesktopRoots.RemoveRuleSetAlertNode(m_AlertDefnEntity.AlertDefnId);
                } 
                    

                if (RuleSetItem.IsEnabled) {
                    MFTDBUpdate DBUpdate = new MFTDBUpdate();
                    DBUpdate.ChangeId = Guid.NewGuid();
                    DBUpdate.ChangeType =MFTDBUpdate.MFTDBUpdate_Types.RuleSet;
                    DBUpdate.Flags = MFTDBUpdate.MFTDBUpdate_Flags.None;
                    DBUpdate.KeyGUID = Guid.Empty;
                    Globals.SendDbUpdateToHub(DBUpdate);
                }


                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.AlertFilter);
            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
            } finally {
                if (Wrapper != null) {
                    Wrapper.Dispose();
                    Wrapper = null;
                }
                SPIBaseSource.cSPI.SPIExit(methodTrackId);
            }
        }

        /// <summary>
        /// Cancels only the filters that have changes. Going through AlertFilters loads the filters
        /// first if the list is empty.
        /// </summary>
        public override void CancelUpdates()
        {
            int methodTrackId = 0;
            try {
                methodTrackId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CancelUpdates");
                foreach (AlertFilterObject af in AlertFilters) {
                    if (af.HasChanges) {
                        af.CancelUpdates();
                    }
                }
            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
            } finally {
                SPIBaseSource.cSPI.SPIExit(methodTrackId);
            }
        }

        /// <summary>
        /// Returns true only when the wizard dialog is confirmed. When IsNested is not set, the
        /// result is then saved and added to the desktop tree as an AlertFilter node, and wizard
        /// mode is switched off afterwards. When IsNested is set, neither the save nor the tree
        /// node is done here, and AsWizard stays true.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool _CreateWithWizard = false;
            int methodTrackId = 0;
            _CreateWithWizard = false;
            try {
                methodTrackId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateWithWizard");

                AsWizard = true;
                // Rebuilding the tabs with AsWizard set puts the profile selection tab ahead of
                // the filter tab, so the wizard has two pages.
                SetUIProperties();
                BindingObject = this;
                WizardNavigation WizNav = new WizardNavigation();
                WizNav.NextOperation = WizardNavigation.Direction.Start;
                WizardFormTitle = "Create Alert Filter";
                // The window drives navigation by calling RunWizard with the WizardNavigation
                // passed here, starting with Start.
                m_WizardWindow = new WizardWindow(ref WizNav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                if (m_WizardWindow.ShowDialog() == true) {
                    if ((WizardOptions & WizardOptionFlags.IsNested) == 0) {
						ApplyUpdates();
						Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.AlertFilter, true);
					}

					_CreateWithWizard = true;
                } 
            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
            } finally {
                // Restores the one-tab property layout for normal editing, but only for a
                // non-nested run.
                if ((WizardOptions & WizardOptionFlags.IsNested) == 0) {
                    AsWizard = false;
                    SetUIProperties();
                }

                m_WizardWindow = null;
                SPIBaseSource.cSPI.SPIExit(methodTrackId);
            }

            return _CreateWithWizard;
        }

        /// <summary>
        /// Asks for confirmation first and returns false if the user declines. It then deletes
        /// every filter item of this definition for this rule set through one context, saves, and
        /// reads the parent rule set. Only the filter rows are deleted here, not the alert
        /// definition entity. When the rule set exists and is enabled, an AlertDefn change keyed by
        /// the rule set id is sent to the hub. An exception leaves the result false.
        /// </summary>
        public override bool DeleteItem(MFTDbHubLib.MftEntities PassedContext = null)
        {
            bool _DeleteItem = false;
            int methodTrackId = 0;
            _DeleteItem = false;
            try {
                methodTrackId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteItem");

                RuleSet RuleSetItem = null;

                if (Globals.g_WPFThemes.DisplayConfirm("Are you sure you want to delete this Alert Filter?", null, null, WindowStartupLocation.CenterOwner, null, 400, true) == false) {
                    return _DeleteItem;
                }

                using (var Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted)) {
                    var EntitiesContext = Wrapper.MFTEntities;
                    foreach (AlertFilterObject af in AlertFilters) {
                        af.DeleteItem(EntitiesContext);
                    }
                    // Get Ruleset to be able to send alert change msg to hub
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    RuleSetItem = EntityHelper.ExecuteLinqQuery(() => {
                        return EntitiesContext.RuleSets.AsNoTracking().Where(r => r.RuleSetId == m_RuleSetId).FirstOrDefault();
                    }, "RuleSetItem");
                }
                if (RuleSetItem != null) {
                    if (RuleSetItem.IsEnabled) {
                        MFTDBUpdate DBUpdate = new MFTDBUpdate();
                        DBUpdate.ChangeId = Guid.NewGuid();
                        DBUpdate.ChangeType = MFTDBUpdate.MFTDBUpdate_Types.AlertDefn;
                        DBUpdate.Flags = MFTDBUpdate.MFTDBUpdate_Flags.None;
                        DBUpdate.KeyGUID = RuleSetItem.RuleSetId;
                        Globals.SendDbUpdateToHub(DBUpdate);
                    }
                }
                _DeleteItem = true;
            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
            } finally {
                SPIBaseSource.cSPI.SPIExit(methodTrackId);
            }

            return _DeleteItem;
        }

        /// <summary>
        /// Reads and writes the entity's AlertName directly, so a null entity throws here, unlike
        /// AlertName. A new value also raises TreeNodeText, because the tree label is the object
        /// name.
        /// </summary>
        public override string ObjectName
        {
            get { return m_AlertDefnEntity.AlertName; }
            set {
                if (value != m_AlertDefnEntity.AlertName) {
                    m_AlertDefnEntity.AlertName = value;
                    OnPropertyChanged("ObjectName", false);
                    OnPropertyChanged("TreeNodeText");
                }
            }
        }

        public override string ObjectTypeName { get { return "Alert Profile"; } }

        public override string TreeNodeText
        {
            get {
                return ObjectName;
            }
        }

        /// <summary>
        /// Moves WizPropertyIdx through UIPropertyControls, where -1 means not started. It returns
        /// the tab to show, or null when the step stopped on validation errors, was cancelled, or
        /// finished. Example in wizard mode with two tabs: Start sets the index to 0, so HasNext is
        /// 0 &lt; 1 (true) and HasPrevious is false, and the selection tab is returned. GoToNext
        /// validates that tab, moves to 1, sets HasNext false and HasPrevious true, and returns the
        /// filter tab. Exceptions are reported and rethrown, so the wizard window sees misuse such
        /// as stepping past either end.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem _RunWizard = null;
            int methodTrackId = 0;
            _RunWizard = null;
            try {
                methodTrackId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RunWizard");

                WizNav.HasErrors = false;
                switch (WizNav.NextOperation) {
                    case WizardNavigation.Direction.Start:
                        WizPropertyIdx = 0;
                        break;
                    case WizardNavigation.Direction.GoToNext:
                        // The tab being left is validated before the index moves, so errors keep
                        // the user on the current page.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (WizPropertyIdx == -1) {
                            // Not Started
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        if (HasErrors == true) {
                            Globals.g_WPFThemes.DisplayAlert(string.Format(("Following errors must be fixed before proceeding: " + Environment.NewLine  + "{0}"), Error ), m_WizardWindow);
                            WizNav.HasErrors = true;
                            RaisePropChngOnChangedPropertyErrors();
                            return _RunWizard;
                        }
                        WizPropertyIdx = WizPropertyIdx + 1;
                        if (WizPropertyIdx >= UIPropertyControls.Count) {
                            // The index is stepped back before throwing, so it still points at the
                            // last valid tab.
                            WizPropertyIdx = WizPropertyIdx - 1;
                            // Already Past end
                            throw new ArgumentException("Already at end of wizard navigation", "NextOperation");
                        }
                        break;
                    case WizardNavigation.Direction.GoToPrevious:
                        if (WizPropertyIdx == -1) {
                            // Not Started
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        if (WizPropertyIdx == 0) {
                            // Already at Start
                            throw new ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                        }
                        WizPropertyIdx = WizPropertyIdx - 1;
                        break;
                    case WizardNavigation.Direction.Cancel:
                        // Clearing the tabs ends the wizard session; SetUIProperties rebuilds them
                        // when the wizard closes.
                        WizPropertyIdx = -1;
                        UIPropertyControls.Clear();
                        return _RunWizard;
                    case WizardNavigation.Direction.Finish:
                        // Finish validates only the current tab. Earlier tabs were already checked
                        // when GoToNext left them.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (HasErrors == true) {
                            Globals.g_WPFThemes.DisplayAlert(string.Format(("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}"), Error), m_WizardWindow);
                            WizNav.HasErrors = true;
                            return _RunWizard;
                        }
                        WizPropertyIdx = -1;
                        return _RunWizard;
                    default:
                        throw new ArgumentException("Invalid NextOperation passed.");
                }
                // These flags tell the window whether to enable the Next and Previous buttons.
                WizNav.HasNext = WizPropertyIdx < (UIPropertyControls.Count - 1);
                WizNav.HasPrevious = WizPropertyIdx != 0;
                switch (UIPropertyControls[WizPropertyIdx].TabType) {
                    case PropTabItem.UIPropertyTabs.AlertFilter:
                        WizardHeader = "Set filter type and value";
                        WizardHelpTopicId = "1030";
                        break;
                    case PropTabItem.UIPropertyTabs.AlertFilterSelectDef:
                        WizardHeader = "Select Alert Profile";
                        WizardHelpTopicId = "1031";
                        break;
                    case PropTabItem.UIPropertyTabs.Security:
                        break;
                }
                _RunWizard = UIPropertyControls[WizPropertyIdx];
            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            } finally {
                SPIBaseSource.cSPI.SPIExit(methodTrackId);
            }
            return _RunWizard;
        }

        /// <summary>
        /// Empty override. Change tracking for this object comes from the base state plus each
        /// filter's HasChanges.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
        }

        /// <summary>
        /// Rebuilds the tab list from scratch. In wizard mode it holds the profile selection tab
        /// followed by the filter tab. Otherwise it holds only the filter tab, marked selected so
        /// the property view opens on it.
        /// </summary>
        protected override void SetUIProperties()
        {
            try {
                UIPropertyControls.Clear();
                if (AsWizard) {
                    PropTabItem WizPropertyTab = new PropTabItem(PropTabItem.UIPropertyTabs.AlertFilterSelectDef);
                    WizPropertyTab.MFTObject = this;
                    UIPropertyControls.Add(WizPropertyTab);
                }
                PropTabItem PropertyTab = new PropTabItem(PropTabItem.UIPropertyTabs.AlertFilter);
                PropertyTab.MFTObject = this;
                if (!base.AsWizard) {
                    PropertyTab.IsSelected = true;
                }
                UIPropertyControls.Add(PropertyTab);
            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Appends to m_AlertFilters without clearing it, so it relies on being called only while
        /// the list is empty, as the AlertFilters getter does. Stored filters for this definition
        /// and rule set are loaded in FilterType order. Then each type from NumberOfMessages
        /// through AgentLastName that has no stored row gets a new unsaved AlertFilterObject.
        /// </summary>
        private void LoadAlertFilters()
        {
            int methodTrackId = 0;
            try {
                methodTrackId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadAlertFilters");

                if (m_AlertDefnEntity == null) {
                    return;
                }

                // Store Into List
                using (var Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted)) {
                    var EntitiesContext = Wrapper.MFTEntities;
                    foreach (MFTDbHubLib.AlertFilter AlertFilter in EntityHelper.ExecuteLinqQuery(() => {
                        // Both the definition id and the rule set id must match, so the same
                        // definition used in another rule set has a separate filter set.
                        return EntitiesContext.AlertFilters.AsNoTracking().Where(af => af.AlertDefnId == m_AlertDefnEntity.AlertDefnId && af.RuleSetId == m_RuleSetId).OrderBy(af => af.FilterType).ToList();
                    }, "AlertFilters")) {
                        m_AlertFilters.Add(new AlertFilterObject(AlertFilter, this));
                    }
                }

                List<MFTEnums.AlertFilter_FilterTypes> ListAlertFiltersToAdd = new List<MFTEnums.AlertFilter_FilterTypes>();



                // Because the loaded list is sorted by type, finding a larger type before a match
                // shows that this type is missing. Reaching the end of the list without a match or
                // a larger type also means it is missing.
                for (MFTEnums.AlertFilter_FilterTypes Type = MFTEnums.AlertFilter_FilterTypes.NumberOfMessages; Type <= MFTEnums.AlertFilter_FilterTypes.AgentLastName; Type++) {
                    if (m_AlertFilters.Count == 0) {
                        ListAlertFiltersToAdd.Add(Type);
                    } else {
                        bool FilterExists = false;
                        foreach (AlertFilterObject item in m_AlertFilters) {
                            if (item.AlertFilterType == Type) {
                                FilterExists = true;
                                break;

                            } else if ((int)item.AlertFilterType > (int)Type) {
                                FilterExists = true;
                                ListAlertFiltersToAdd.Add(Type);
                                break;

                            }
                        }
                        if (FilterExists == false) {
                            ListAlertFiltersToAdd.Add(Type);
                        }
                    }
                }
                // Inserting at (int)Type - 1 in ascending order keeps the list ordered by type.
                // For example, if the range ran from 1 to 4 and rows of types 1 and 3 were stored,
                // types 2 and 4 would be marked missing. Inserting 2 at index 1 and then 4 at
                // index 3 gives the order 1, 2, 3, 4.
                foreach (MFTEnums.AlertFilter_FilterTypes Type in ListAlertFiltersToAdd) {
                    var af = new AlertFilterObject(Type, this.AlertDefnId, this.RuleSetId, this);
                    m_AlertFilters.Insert((int)Type - 1, af);
                }

            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
            } finally {
                SPIBaseSource.cSPI.SPIExit(methodTrackId);
            }
        }

        /// <summary>
        /// Only the profile selection tab has checks here. The error is cleared first, so a profile
        /// chosen after an earlier failure removes the old message.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try {
                if (TabType == PropTabItem.UIPropertyTabs.AlertFilterSelectDef) {
                    UpdatePropertyError("SelectedAlertDefn", "");
                    if (SelectedAlertDefn == null) {
                        UpdatePropertyError("SelectedAlertDefn", "You must select an alert profile.");
                    }
                }
            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Opens the global options window showing only the alert tab, so alert definitions can be
        /// edited. It then reloads the profile drop-down list so new or renamed definitions appear.
        /// </summary>
        public void ShowOptionsAsDialog()
        {
            int methodTrackId = 0;
            try {
                methodTrackId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ShowOptionsAsDialog");

                // Launch the options window.
                OptionsWindow optWin = new OptionsWindow();
                optWin.Owner = ParentWindow;

                // GlobalOptions belongs to the main window, so the tab flags changed here are
                // visible to anyone else using it until they are set back below.
                GlobalOptions optWinGlobalOps = Globals.g_MainWindow.GlobalOptionsObj;
                optWinGlobalOps.ShowAlertTab = true;
                optWinGlobalOps.ShowFtpTab = false;
                optWinGlobalOps.ShowArchiveRuleTab = false;
                optWinGlobalOps.ShowGeneralTab = false;

                optWin.ShowDialog();

                // Update the Possible Alert Defns for Alert Profile drop down.
                LoadPossibleDefnsForFilter();

                // Revert back since this is a shared object.
                optWinGlobalOps.ShowAlertTab = true;
                optWinGlobalOps.ShowFtpTab = true;
                optWinGlobalOps.ShowArchiveRuleTab = true;
                optWinGlobalOps.ShowGeneralTab = true;
            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
            } finally {
                SPIBaseSource.cSPI.SPIExit(methodTrackId);
            }
        }

        /// <summary>
        /// Sends a test email straight through the SMTP profile linked to this definition, to the
        /// definition's AlertAddress. The result, or the send error text, is shown in an alert.
        /// Nothing happens when no entity is loaded.
        /// </summary>
        public void SendTestMsg()
        {
            int methodTrackId = 0;
            try {
                methodTrackId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SendTestMsg");

                if (m_AlertDefnEntity == null) {
                    return;
                }

                SmtpProfile SmtpProfileRec = null;
                // Send Emails Directly - we won't use the queue

                using (var Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted)) {
                    // The profile is read inside the wrapper. Its values are copied into the send
                    // call after the wrapper is disposed.
                    SmtpProfileRec = Wrapper.MFTEntities.SmtpProfiles.Where(fn => fn.SMTPProfileId == m_AlertDefnEntity.SMTPProfileId).FirstOrDefault();
                }

                if (SmtpProfileRec != null) {
                    using (var SendMail = new SPIEMailLib.SendEMail(SPIBaseSource.cSPI)) {
                        SendMail.CopyToSender = false;
                        // SSL is turned on only when the profile's UseSsl bit is set in Flags;
                        // otherwise the SendEMail default is kept.
                        if ((SmtpProfileRec.Flags & (int)MFTEnums.SmtpProfileFlags.UseSsl) != 0) {
                            SendMail.EnableSsl = true;
                        }
                        string Err = "";
                        int GlobalError = 0;
                        // Profile fields, including SmtpRegister1 and SmtpRegister2, are passed as
                        // stored. Err and GlobalError are filled in by the call and used for the
                        // failure message.
                        if (SendMail.SendEmail(ref Err, "This is a test message.", m_AlertDefnEntity.AlertAddress, "", "SPIAlert Test message", SmtpProfileRec.SenderAddress, SmtpProfileRec.SenderName, SmtpProfileRec.ReplyAddress, SmtpProfileRec.SmtpAddress, SmtpProfileRec.SmtpRegister1, SmtpProfileRec.SmtpRegister2, SmtpProfileRec.SmtpPort, "", ref GlobalError)) {
                            Globals.g_WPFThemes.DisplayAlert("Test message sent successfully. ");
                        } else {
                            Globals.g_WPFThemes.DisplayAlert("Error sending test message. " + Err);
                        }
                    }
                } else {
                    Globals.g_WPFThemes.DisplayAlert("Unable to locate profile " + m_AlertDefnEntity.AlertName);
                }

            } catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex);
            } finally {
                SPIBaseSource.cSPI.SPIExit(methodTrackId);
            }
        }

        #endregion

        /// <summary>
        /// Called from the constructor to set the tree icon for this object.
        /// </summary>
        internal override void SetObjectImageName()
            {
            ObjectImageName = "AlertFilterIcon";
        }
    }
}
