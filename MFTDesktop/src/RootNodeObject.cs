/*
 * Wraps a top-level tree node as an MFTObject, so the desktop can show it with a fixed name, an
 * icon and property tabs, and can edit the group security rows attached to it. The constructor
 * stores the node, picks its icon, loads its security items from the global security table, works
 * out the current user's effective rights and builds the tabs. The only edits are to those
 * security items: ApplyUpdates writes deleted items and then changed ones into a database context,
 * and when it owns that context it saves, notifies the hub, refreshes the global table and
 * reloads. CancelUpdates throws edits away by reloading, while create, wizard and delete calls
 * throw NotSupportedException.
 */
using System;
using static SPIBaseSource;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MFTDbHubLib;
using MFTConnectorLib;
using JalmeDor;
using SPIStdEnumLib;
using System.Reflection;

namespace MFTDesktop
{
    public class RootNodeObject: MFTObject
    {

        /// <summary>
        /// The wrapped node; the name, description, icon, tabs and security filter are all read
        /// from its DisplayText, RootDescription and NodeType.
        /// </summary>
        private RootNode m_RootNode;

        public override string TreeNodeText { get { return ObjectName; } }

        /// <summary>
        /// Reads through the public RootNode property, which returns m_RootNode.
        /// </summary>
        public RootNode.RootNodeTypes RootNodeType { get { return RootNode.NodeType; } }
        
        /// <summary>
        /// Prefix for the SPIEnter trace names; it is not fixed, since SetOriginalValues replaces
        /// it with "RootNodeObject(" plus the display text plus ")".
        /// </summary>
        private string ModuleName = "RootNodeObject";

        public RootNodeObject(RootNode RootNode)
        {
            int entID = 0;

            try
            {
                // The entry id from SPIEnter is handed to SPIExit in the finally block; it stays 0
                // if SPIEnter itself throws.
                entID = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                m_RootNode = RootNode;
                // The ObjectName setter ignores any value, so the name is shown as read-only.
                NameIsReadOnly = true;
                SetObjectImageName();

                LoadSecurity();
                // Only seven node types map to a desktop root node type; any other type stays None
                // and gets no Permissions from this constructor.
                MFTEnums.DesktopRootNodeTypes desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.None;

                if (m_RootNode.NodeType == RootNode.RootNodeTypes.IntervalSets)
                {
                    desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.IntervalSets;
                }
                else if (m_RootNode.NodeType == RootNode.RootNodeTypes.RuleSets)
                {
                    desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.RuleSets;
                }
                else if (m_RootNode.NodeType == RootNode.RootNodeTypes.Schedules)
                {
                    desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.Schedules;
                }
                else if (m_RootNode.NodeType == RootNode.RootNodeTypes.ComputersAndStorage)
                {
                    desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.ComputersAndStorage;
                }
                else if (m_RootNode.NodeType == RootNode.RootNodeTypes.Restores)
                {
                    desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.Restores;
                }
                else if (m_RootNode.NodeType == RootNode.RootNodeTypes.Triggers)
                {
                    desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.Triggers;
                }
                else if (m_RootNode.NodeType == RootNode.RootNodeTypes.TriggerEventGroups)
                {
                    desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.TriggerEventGroups;
                }

                if (desktopRootNodeType != MFTEnums.DesktopRootNodeTypes.None)
                {
                    // Only the root node type and the user's groups carry values here; every other
                    // identifier argument is Guid.Empty or 0.
                    Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, 
                        Guid.Empty, desktopRootNodeType, 0, 
                        Guid.Empty, Guid.Empty, 
                        Globals.CurUserSecurityGroups);
                }

                // Root nodes hide the inherit-security control.
                InheritSecurityVisibility = Visibility.Collapsed;

                // Tabs are built last, after Permissions and the security items are set.
                SetUIProperties();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so construction still returns an object,
                // possibly with security or tabs only partly set.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally {cSPI.SPIExit(entID);}
        }

        public RootNode RootNode { get { return m_RootNode; } }

        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int entID = 0;
            MFTEntitiesWrapper mFT_Context = null;
            try
            {
                entID = cSPI.SPIEnter(ModuleName + ".ApplyUpdates");

                // When the caller passes a context, that caller owns saving it, and this method
                // only stages the security changes into it.
                MftEntities TheContext = PassedContext;

                if (TheContext == null)
                {
                    // The method creates and owns this wrapper. It is disposed in the save branch,
                    // or by the finally block if anything fails first.
                    mFT_Context = Globals.g_cMFTDb.CreateMftEntitiesWrapper();
                    TheContext = mFT_Context.MFTEntities;
                }

                if (SecurityItemsHasChanges == true)
                {

                    // Deleted items are written before changed ones, and among the current items
                    // only those with HasChanges are written.
                    foreach (var secItem in m_DeletedSecurityItems)
                    {
                        secItem.ApplyUpdates(TheContext);
                    }

                    foreach (var secItem in m_SecurityItems)
                    {
                        if (secItem.HasChanges == true)
                        {
                            secItem.ApplyUpdates(TheContext);
                        }
                    }
                }

                // Only a call that created its own context saves and does the follow-up work; a
                // call with a passed context leaves all state and lists untouched.
                if (PassedContext == null)
                {
                    Globals.g_cMFTDb.SaveChanges(TheContext);
                    // It is nulled after disposal so the finally block does not dispose it a
                    // second time.
                    mFT_Context.Dispose();
                    mFT_Context = null;

                    // This is checked after the save but before the lists are reloaded, while the
                    // flag still reflects the edits just saved.
                    if (SecurityItemsHasChanges == true)
                    {
                        SecurityItem.SignalSecurityChange();
                    }

                    m_ChangedHash.Clear();
                    ClearPropertyErrors();
                    SetOriginalValues();

                    // Tells the hub that security changed, with a new change id, no flags and an
                    // empty key.
                    Globals.SendDbUpdateToHub(new MFTDBUpdate
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Security,
                        Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = Guid.Empty
                    });

                    m_DeletedSecurityItems.Clear();

                    // The global table is refreshed first so that LoadSecurity rebuilds the items
                    // from the rows just saved; LoadSecurity also clears the deleted list again.
                    Globals.RefreshSecurityTable();
                    LoadSecurity();
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                // The error is logged and rethrown so the caller sees the failure.
                throw;
            }
            finally
            {
                if (mFT_Context != null)
                {
                    mFT_Context.Dispose();
                    mFT_Context = null;
                }

                // HasChanges is raised on every exit, whether the save worked or failed.
                OnPropertyChanged("HasChanges", true);
                cSPI.SPIExit(entID);
            }
        }

        public override void CancelUpdates()
        {
            int entID = 0;
            try
            {
                entID = cSPI.SPIEnter(ModuleName + ".CancelUpdates");

                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues();

                // The selection is cleared before the reload so it never points at an item from
                // the discarded list.
                SelectedSecurityItem = null;
                LoadSecurity();
                if (m_SecurityItems.Count != 0)
                {
                    // Selects the alphabetically first group; for example, with groups "Admins"
                    // and "Users" it picks "Admins".
                    SelectedSecurityItem = m_SecurityItems.OrderBy(si => si.GroupName).First();
                }
                else
                {
                    SelectedSecurityItem = null;
                }

                // Nothing stays changed after the reload, and raising HasChanges lets bound
                // controls update.
                RaiseHasChanges();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                OnPropertyChanged("HasChanges", true);
                cSPI.SPIExit(entID);
            }
        }

        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            throw new NotSupportedException();
        }

        public override string ObjectName
        {
            get
            {
                // The name always comes from the node; the setter below drops any assigned value.
                return m_RootNode.DisplayText;
            }
            set
            {
                
            }
        }

        public string RootDescription { get { return m_RootNode.RootDescription; } }

        public override string ObjectTypeName
        {
            get
            {
                return "";
            }
        }

        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No field values are snapshotted here. The only change is to the trace prefix, and
        /// ApplyUpdates and CancelUpdates get a fresh baseline by reloading the security items.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            ModuleName = $"RootNodeObject({ObjectName})";
        }

        protected override void SetUIProperties()
        {
            try
            {
                // The tab list is rebuilt from empty on each call, so calling it again does not
                // duplicate tabs.
                UIPropertyControls.Clear();

                // Every node gets a General tab, selected by default.
                var tabGeneral = new PropTabItem(PropTabItem.UIPropertyTabs.RootNodeGeneral) {IsSelected = true};
                tabGeneral.MFTObject = this;
                UIPropertyControls.Add(tabGeneral);

                // The Security tab is added for the same seven types that get a desktop root node
                // type; others, such as RootPaths or FTP, show only the General tab.
                if (m_RootNode.NodeType == RootNode.RootNodeTypes.IntervalSets
                    || m_RootNode.NodeType == RootNode.RootNodeTypes.IntervalSets
                    || m_RootNode.NodeType == RootNode.RootNodeTypes.Schedules
                    || m_RootNode.NodeType == RootNode.RootNodeTypes.RuleSets
                    || m_RootNode.NodeType == RootNode.RootNodeTypes.ComputersAndStorage
                    || m_RootNode.NodeType == RootNode.RootNodeTypes.Restores
                    || m_RootNode.NodeType == RootNode.RootNodeTypes.Triggers
                    || m_RootNode.NodeType == RootNode.RootNodeTypes.TriggerEventGroups
                   )
                {
                    var tabSecurity = new PropTabItem(PropTabItem.UIPropertyTabs.Security);
                    tabSecurity.MFTObject = this;

                    UIPropertyControls.Add(tabSecurity);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Rebuilds m_SecurityItems from Globals.g_SecurityTable and empties
        /// m_DeletedSecurityItems.
        /// </summary>
        private void LoadSecurity()
        {
            int entID = 0;

            try
            {
                entID = cSPI.SPIEnter(ModuleName + ".LoadSecurity");

                // Both lists are cleared before the type check, so node types without security end
                // up with an empty list.
                m_SecurityItems.Clear();
                m_DeletedSecurityItems.Clear();

                MFTEnums.DesktopRootNodeTypes desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.None;

                switch (m_RootNode.NodeType)
                {
                    case RootNode.RootNodeTypes.IntervalSets:
                        desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.IntervalSets;
                        break;
                    case RootNode.RootNodeTypes.RuleSets:
                        desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.RuleSets;
                        break;
                    case RootNode.RootNodeTypes.Schedules:
                        desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.Schedules;
                        break;
                    case RootNode.RootNodeTypes.ComputersAndStorage:
                        desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.ComputersAndStorage;
                        break;
                    case RootNode.RootNodeTypes.Restores:
                        desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.Restores;
                        break;
                    case RootNode.RootNodeTypes.Triggers:
                        desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.Triggers;
                        break;
                    case RootNode.RootNodeTypes.TriggerEventGroups:
                        desktopRootNodeType = MFTEnums.DesktopRootNodeTypes.TriggerEventGroups;
                        break;
                    default:
                        return;
                }
                // Keeps only root-level rows, with empty folder, rule set and root path ids and a
                // server id of 0, whose DesktopRootNodeType matches; for example, a Schedules row
                // that has a RuleSetId is left out. The rows are sorted by GroupName.
                var SecurityGroups = (from s in Globals.g_SecurityTable where s.DesktopFolderId == Guid.Empty && s.RuleSetId == Guid.Empty && s.ServerId == 0 && s.RootPathId == Guid.Empty && s.DesktopRootNodeType == (int)desktopRootNodeType select s).OrderBy(s => s.GroupName).ToList();

                foreach (var theSecurityItem in SecurityGroups)
                {
                    // Each row is wrapped with this object as the owner.
                    var SecurityItem = new SecurityItem(theSecurityItem, false, false, this);
                    
                    m_SecurityItems.Add(SecurityItem);
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the list may be left partly filled.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                cSPI.SPIExit(entID);
            }
        }

        /// <summary>
        /// Picks the icon key from the node type. Azure, Amazon, Google and FTP storage share
        /// VolumeIcon with VolumeAndShares, and any type not listed falls back to FolderIcon.
        /// </summary>
        internal override void SetObjectImageName()
        {
            switch (RootNode.NodeType)
            {
                case RootNode.RootNodeTypes.ComputersAndStorage:
                    ObjectImageName = "ServerRackIcon";
                    break;
                case RootNode.RootNodeTypes.RootPaths:
                    ObjectImageName = "RootPathIcon";
                    break;
                case RootNode.RootNodeTypes.Rules:
                    ObjectImageName = "RuleIcon";
                    break;
                case RootNode.RootNodeTypes.AzureStorage:
                case RootNode.RootNodeTypes.AmazonStorage:
                case RootNode.RootNodeTypes.GoogleStorage:
                case RootNode.RootNodeTypes.FTP:
                    ObjectImageName = "VolumeIcon";
                    break;
                case RootNode.RootNodeTypes.IntervalSets:
                    ObjectImageName = "IntervalSetIcon";
                    break;
                case RootNode.RootNodeTypes.RuleSets:
                    ObjectImageName = "RuleSetIcon";
                    break;
                case RootNode.RootNodeTypes.Schedules:
                    ObjectImageName = "SchedulesIcon";
                    break;
                case RootNode.RootNodeTypes.AlertFilters:
                    ObjectImageName = "AlertFilterIcon";
                    break;
                case RootNode.RootNodeTypes.OutboundConnections:
                    ObjectImageName = "ConnectionIcon";
                    break;
                case RootNode.RootNodeTypes.InboundConnections:
                    ObjectImageName = "ListenIcon";
                    break;
                case RootNode.RootNodeTypes.VolumeAndShares:
                    ObjectImageName = "VolumeIcon";
                    break;
                case RootNode.RootNodeTypes.Restores:
                    ObjectImageName = "RestoreIcon";
                    break;
                case RootNode.RootNodeTypes.TriggerEventGroups:
                    ObjectImageName = "TriggerEventGroupsIcon";
                    break;
                case RootNode.RootNodeTypes.Triggers:
                    ObjectImageName = "TriggersIcon";
                    break;
                default:
                    ObjectImageName = "FolderIcon";
                    break;
            }
        }
        
    }
}
