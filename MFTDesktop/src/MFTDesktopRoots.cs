/*
 * Maintains the desktop's navigation tree: a fixed set of root nodes, the node currently selected,
 * and the object whose property sheet is shown for it, all exposed through INotifyPropertyChanged
 * for data binding. BuildRootCollection fills Roots. Changing SelectedTreeItem settles unsaved
 * edits, applies view permissions, and then SetPropertySheet picks and refreshes the matching
 * object. AddDesktopTreeNode and DeleteEntity keep the tree in step with local creates and
 * deletes, while UpdateObjectState and the Refresh methods reconcile it with the database and with
 * change notifications, usually locating nodes through AllVisibleNodes. SaveSelectedTreeNode
 * stores the selected path per logon id, and SelectSavedTreeNode restores it.
 */
using WelreRix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Collections.ObjectModel;
using MFTDbHubLib;
using MFTConnectorLib;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using LandaRia;
using SPIStdEnumLib;
using System.Windows.Controls;
using JalmeDor;
using System.Windows;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Media;
using SPIEMailLib;

namespace MFTDesktop
{
    /// <summary>
    /// Acts as the binding source for the main tree and the property sheet area. Many public
    /// members catch every exception and hand it to DebugNotify instead of rethrowing, so a failure
    /// part way through one of them is not visible to the caller as an exception.
    /// </summary>
    public class MFTDesktopRoots : INotifyPropertyChanged

    {
        /// <summary>
        /// Prefix for the trace names passed to SPIEnter. Each name is ModuleName, a dot and the
        /// current method name, for example MFTDesktopRoots.BuildRootCollection.
        /// </summary>
        const string ModuleName = "MFTDesktopRoots";

        // The following are used to match the configuration structure, but are not directly
        // bound to the tree hierarchy. 
        MFTTreeNode m_SelectedTreeItem;

        /// <summary>
        /// Root for folders, computers, volumes and storage. BuildRootCollection creates it, and
        /// the computer, connection, volume and listen-config paths in AddDesktopTreeNode and
        /// DeleteEntity walk its Children directly without a null check.
        /// </summary>
        MFTTreeNode m_ComputersAndStorageNode;
        
        /// <summary>
        /// Root under which job groups and rule sets hang. The root-path delete walks its children
        /// when clearing a deleted path from rule nodes.
        /// </summary>
        MFTTreeNode m_RuleSetsNode;
        
        /// <summary>
        /// Root of type Schedules, the third entry in Roots.
        /// </summary>
        MFTTreeNode m_ScheduleNode;
        
        /// <summary>
        /// Root of type IntervalSets. Interval sets sit directly below it and intervals one level
        /// further down.
        /// </summary>
        MFTTreeNode m_IntervalsNode;

        /// <summary>
        /// Root of type Restores, the fifth entry in Roots.
        /// </summary>
        MFTTreeNode m_RestoresNode;

        /// <summary>
        /// Root for triggers. It is created only when g_DisplayAlphaFeatures is true; otherwise
        /// BuildRootCollection leaves it untouched, so on the first build it stays null.
        /// </summary>
        MFTTreeNode m_TriggersNode;

        /// <summary>
        /// Root for trigger event groups. It follows the same alpha-feature rule as m_TriggersNode.
        /// </summary>
        MFTTreeNode m_TriggerEventGroupsNode;
        
        // The following are used by the property sheet.

        ObservableCollection<MFTTreeNode> m_Roots = new ObservableCollection<MFTTreeNode>();
        /// <summary>
        /// Object currently shown on the property sheet. SetPropertySheet clears this field
        /// directly and then assigns through PropertySheetsItem, so a change notification is raised
        /// for the new value.
        /// </summary>
        MFTObject m_PropertySheetItem;

        /// <summary>
        /// Builds the roots during construction, so Roots is populated before any binding reads it.
        /// BuildRootCollection also resets SelectedTreeItem to null through its setter.
        /// </summary>
        public MFTDesktopRoots()

        {
            BuildRootCollection();
           
        }

        #region Top Level Root Items the tree is bound to

        /// <summary>
        /// The exposed name differs from the field: this returns m_ComputersAndStorageNode, the
        /// first entry in Roots.
        /// </summary>
        public MFTTreeNode ComputerAndVolumesNode
        {
            
            // This node is for storing visibility settings.  
            get
            {
                return m_ComputersAndStorageNode;
            }
        }

        public MFTTreeNode RuleSetsNode
        {
            
            // This node is for storing visibility settings.  
            get
            {
                return m_RuleSetsNode;
            }
        }

        public MFTTreeNode ScheduleNode
        {

            // This node is for storing visibility settings.  
            get
            {
                return m_ScheduleNode;
            }
        }

        public MFTTreeNode IntervalsNode
        {

            // This node is for storing visibility settings.  
            get
            {
                return m_IntervalsNode;
            }
        }

        public MFTTreeNode RestoresNode
        {

            // This node is for storing visibility settings.  
            get
            {
                return m_RestoresNode;
            }
        }

        /// <summary>
        /// Null when alpha features were off at the first BuildRootCollection, because only that
        /// switch creates the trigger root.
        /// </summary>
        public MFTTreeNode TriggersNode
        {
            get
            {
                return m_TriggersNode;
            }
        }

        /// <summary>
        /// Null under the same condition as TriggersNode, since both roots are created in the same
        /// alpha-feature block.
        /// </summary>
        public MFTTreeNode TriggerEventGroupsNode
        {
            get
            {
                return m_TriggerEventGroupsNode;
            }
        }

        #endregion


        #region Property Sheets Working Item

        /// <summary>
        /// Working object of the property sheet. The setter raises PropertyChanged only when the
        /// new value differs from the stored one, so assigning the same object twice notifies once.
        /// </summary>
        public MFTObject PropertySheetsItem
        {
            get
            {
                return m_PropertySheetItem;
            }
            set
            {
                if (value != m_PropertySheetItem)
                {
                    m_PropertySheetItem = value;
                    OnPropertyChanged("PropertySheetsItem");
                }
            }
        }

        #endregion

        #region Menu Flags

        /// <summary>
        /// Recomputed from SelectedTreeItem on every read rather than cached. The SelectedTreeItem
        /// setter raises a change notification for it, so bound menu items re-query it after each
        /// selection.
        /// </summary>
        public bool SelectedItemIsRule
        {
            get
            {
                bool isRuleSelected = false;
                //Update the flag

                isRuleSelected = false;

                // First check the selected item

                if (SelectedTreeItem != null && SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Rule)
                {
                    isRuleSelected = true;
                }

                return isRuleSelected;
            }
        }

        /// <summary>
        /// True only when a node is selected, its Permissions include the CanChange bit, and it is
        /// a rule set, a rule, or a Root node whose RootNode type is Rules. For example, a rule set
        /// node with CanChange gives true, while the same node without CanChange gives false
        /// whatever its type.
        /// </summary>
        public bool SelectedItemCanCreateRule
        {
            get
            {
                bool canCreateRule = false;
                

                //Update the value of the flag

                canCreateRule = false;

                // First check the selected item

                if (SelectedTreeItem != null)
                {
                    // Any nonzero result of the mask means CanChange is among the granted flags;
                    // other bits do not matter. Because || and && short-circuit, the
                    // RootNodeObject cast is reached only for Root nodes, so other node types with
                    // different object classes never hit it.
                    if ((SelectedTreeItem.Permissions & SPIEnums.PermissionGrantedFlags.CanChange) != 0)
                    {

                        // Allow creating a rule only on Rule Sets and Rules

                        if (SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.RuleSet || SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Rule ||
                            (SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root && ((RootNodeObject)SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.Rules))
                        {
                            canCreateRule = true;
                        }
                    }
                }

                return canCreateRule;
            }
        }

        /// <summary>
        /// Same pattern as SelectedItemIsRule, but true only when the selected node is a
        /// TriggerAction.
        /// </summary>
        public bool SelectedItemIsTriggerAction
        {
            get
            {
                bool isTriggerActionSelected = false;

                //Update the flag
                isTriggerActionSelected = false;

                // First check the selected item
                if (SelectedTreeItem != null && SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.TriggerAction)
                {
                    isTriggerActionSelected = true;
                }

                return isTriggerActionSelected;
            }
        }

        #endregion

        /// <summary>
        /// Setting a different node runs these steps in order: settle unsaved edits on the current
        /// property sheet item, store the new node, show or hide the property sheet by view
        /// permission, rebuild PropertySheetsItem, notify the dependent flags, then tell the main
        /// window. The node must be stored before SetPropertySheet runs, because that helper reads
        /// m_SelectedTreeItem.
        /// </summary>
        public MFTTreeNode SelectedTreeItem
        {
            get
            {
                return m_SelectedTreeItem;
            }
            set
            {
                // An equal value does nothing, so re-selecting the current node neither prompts
                // nor rebuilds the property sheet.
                if (value != m_SelectedTreeItem)
                {
                    int iSPIRet = 0;
                    try
                    {
                        // SPIEnter returns a value that the finally block hands to SPIExit, so the
                        // trace exit is recorded even when an exception is caught below.
                        iSPIRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                        //If there is a working item then check for changes before changing selections

                        if (PropertySheetsItem != null && PropertySheetsItem.HasChanges == true)
                        {
                            // The prompt runs before m_SelectedTreeItem changes, so ApplyUpdates
                            // or CancelUpdates acts on the object of the node being left. Either
                            // way, the pending edits are resolved before the new sheet replaces
                            // it.
                            if (Globals.g_WPFThemes.DisplayConfirm("You have unsaved changes. Do you wish to save your changes?", null, null, WindowStartupLocation.CenterOwner, null, 400, true) == true)
                            {
                                PropertySheetsItem.ApplyUpdates();
                            }
                            else
                            {
                                PropertySheetsItem.CancelUpdates();
                            }
                        }

                        m_SelectedTreeItem = value;
                        if (m_SelectedTreeItem != null)
                        {
                            // Permissions is a flag set. When the CanView bit is absent, the sheet
                            // is collapsed and the not-authorized group shown; SetPropertySheet
                            // below still runs for the node.
                            if ((m_SelectedTreeItem.Permissions & SPIEnums.PermissionGrantedFlags.CanView) == 0)
                            {
                                Globals.g_MainWindow.MFTMainControl.PropertySheets.Visibility = Visibility.Collapsed;
                                Globals.g_MainWindow.MFTMainControl.grpNotAuthorized.Visibility = System.Windows.Visibility.Visible;
                                Globals.g_MainWindow.MFTMainControl.NotAuthorizedText.Text = "You are not authorized to view the properties of the selected item.";
                            }
                            else
                            {
                                // With view permission the visibility is reversed, which undoes a
                                // not-authorized state left by an earlier selection.
                                Globals.g_MainWindow.MFTMainControl.PropertySheets.Visibility = Visibility.Visible;
                                Globals.g_MainWindow.MFTMainControl.grpNotAuthorized.Visibility = System.Windows.Visibility.Collapsed;
                            }
                        }

                        // Rebuilds PropertySheetsItem for the new node. A null selection leaves
                        // the sheet item null.
                        SetPropertySheet();


                        //Notify any dependencies or flags that may depend upon this node for
                        //context sensitive changes.

                        if (PropertyChanged != null)
                        {
                            // These notifications make bindings re-read the menu flags. The flags
                            // are computed from m_SelectedTreeItem, which already holds the new
                            // node at this point.
                            PropertyChanged(this, new PropertyChangedEventArgs("SelectedItemIsRule"));
                        }

                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("SelectedItemCanCreateRule"));
                        }

                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("SelectedItemIsTrigger"));
                        }

                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("SelectedItemCanCreateTrigger"));
                        }

                        // Called after the property sheet and flags are set, so the main window
                        // sees the finished state.
                        Globals.g_MainWindow.TreeSelectionChanged();
                    }
                    catch (Exception exc)
                    {
                        // Exceptions from any step above are reported through DebugNotify and are
                        // not rethrown to whatever assigned the value.
                        Globals.g_WPFThemes.DebugNotify(exc);
                    }
                    finally
                    {
                        SPIBaseSource.cSPI.SPIExit(iSPIRet);
                    }
                }
            }
        }

        /// <summary>
        /// One collection instance lives as long as this object. BuildRootCollection clears and
        /// refills it instead of replacing it, so a binding to Roots keeps working after a rebuild.
        /// </summary>
        public ObservableCollection<MFTTreeNode> Roots
        {
            get
            {
                return m_Roots;
            }
        }


        /// <summary>
        /// Recreates every root node. The order matters: m_Roots[0] is the computers and storage
        /// root, which SelectSavedTreeNode and DeleteEntity fall back to as the default selection.
        /// The roots are computers and storage, rule sets, schedules, interval sets and restores,
        /// followed by triggers and trigger event groups only when alpha features are on.
        /// </summary>
        public void BuildRootCollection()
        {
            int iSPIRet = 0;
            try
            {
                iSPIRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                // Clearing the selection first goes through the setter. Unsaved edits are
                // therefore settled and the sheet item emptied before the nodes it refers to are
                // discarded.
                SelectedTreeItem = null;
                m_Roots.Clear();

                // Create this arbitrarily here because it's used for storing visiblity
                // and doesn't correspond to anything in the config so we don't know the
                //server status.

                RootNodeObject StorageNode = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.ComputersAndStorage, null));
                // A null parent marks a top-level node. Later lookups test the RootNode type; for
                // example, AddDesktopTreeNode finds this root by
                // RootNodeTypes.ComputersAndStorage.
                m_ComputersAndStorageNode = new MFTTreeNode(null, StorageNode, MFTTreeNode.MFTNodeType.Root);
                m_Roots.Add(m_ComputersAndStorageNode);

               // Create this arbitrarily here because it's used for storing visiblity
                // and doesn't correspond to anything in the config so we don't know the
                //server status.

                RootNodeObject RulesNode = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.RuleSets, null));
                // Every root after the first repeats the same pattern: a RootNodeObject wrapping a
                // RootNode of one type, a parentless tree node, then an append to Roots and an
                // assignment to its own field.
                m_RuleSetsNode = new MFTTreeNode(null, RulesNode, MFTTreeNode.MFTNodeType.Root);
                m_Roots.Add(m_RuleSetsNode);

               // Create this arbitrarily here because it's used for storing visiblity
                // and doesn't correspond to anything in the config so we don't know the
                //server status.

                RootNodeObject ScheduleNode = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.Schedules, null));
                m_ScheduleNode = new MFTTreeNode(null, ScheduleNode, MFTTreeNode.MFTNodeType.Root);
                m_Roots.Add(m_ScheduleNode);

                // Create this arbitrarily here because it's used for storing visiblity
                // and doesn't correspond to anything in the config so we don't know the
                //server status.

                RootNodeObject IntervalNode = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.IntervalSets, null));
                m_IntervalsNode = new MFTTreeNode(null, IntervalNode, MFTTreeNode.MFTNodeType.Root);
                m_Roots.Add(m_IntervalsNode);

                // Create this arbitrarily here because it's used for storing visiblity
                // and doesn't correspond to anything in the config so we don't know the
                //server status.

                RootNodeObject RestoreNode = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.Restores, null));
                m_RestoresNode = new MFTTreeNode(null, RestoreNode, MFTTreeNode.MFTNodeType.Root);
                m_Roots.Add(m_RestoresNode);

                // Create this arbitrarily here because it's used for storing visiblity
                // and doesn't correspond to anything in the config so we don't know the
                // server status.

                if(Globals.g_DisplayAlphaFeatures == true)
                {
                    // Reached only when alpha features are enabled. Otherwise Roots holds five
                    // entries and the two trigger fields are not reassigned.
                    RootNodeObject TriggersNode = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.Triggers, null));
                    m_TriggersNode = new MFTTreeNode(null, TriggersNode, MFTTreeNode.MFTNodeType.Root);
                    m_Roots.Add(m_TriggersNode);

                    // Create this arbitrarily here because it's used for storing visiblity
                    // and doesn't correspond to anything in the config so we don't know the
                    // server status.
                    RootNodeObject TriggerEventGroupsNode = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.TriggerEventGroups, null));
                    m_TriggerEventGroupsNode = new MFTTreeNode(null, TriggerEventGroupsNode, MFTTreeNode.MFTNodeType.Root);
                    m_Roots.Add(m_TriggerEventGroupsNode);
                }
               
            }
            catch (Exception exc)
            {
                // A failure while building is reported, and Roots keeps whatever nodes were added
                // before it.
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {

                SPIBaseSource.cSPI.SPIExit(iSPIRet);
            }
        }

        #region Desktop Update Code

        /// <summary>
        /// Inserts a newly created object into the tree under the parent its type implies. NodeType
        /// picks the case, and MFTObjectItem is cast to that case's object class; a mismatched
        /// class throws InvalidCastException, which the catch below reports. SelectNode is passed
        /// to AddNewNode in most cases, but the alert filter case always selects. When a parent is
        /// looked up through AllVisibleNodes and is not in that list, the object is not added.
        /// </summary>
        public void AddDesktopTreeNode(MFTObject MFTObjectItem, MFTTreeNode.MFTNodeType NodeType, bool SelectNode = true)
        {
            try
            {

                // The message is formatted only when logging is active, so string.Format is not
                // run otherwise.
                if(SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("AddDesktopTreeNode NodeType={0}", NodeType), true, true);
                }

                switch (NodeType)
                {
                    case MFTTreeNode.MFTNodeType.ServerFolder:

                        // A folder with a ParentServerFolderId nests under that folder. Guid.Empty
                        // means it belongs directly under the computers and storage root.
                        ServerFolderObject FolderObject = (ServerFolderObject)MFTObjectItem;
                        if (FolderObject.ParentServerFolderId != Guid.Empty)
                        {
                            // The parent must be among the visible nodes. If it is not, the method
                            // returns and nothing is added.
                            MFTTreeNode ParentNode = AllVisibleNodes().Where(n => n.NodeType == MFTTreeNode.MFTNodeType.ServerFolder && FolderObject.ParentServerFolderId == ((ServerFolderObject)n.NodeObject).ServerFolderId).FirstOrDefault();
                            if (ParentNode == null)
                            {
                                return;
                            }

                            ParentNode.AddNewNode(FolderObject, SelectNode);
                        }
                        else
                        {
                            // For a top-level folder, the computers and storage root is found by
                            // its RootNode type, and the loop stops at the first match.
                            foreach (MFTTreeNode RootTreeNode in m_Roots)
                            {
                                if (((RootNodeObject)RootTreeNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.ComputersAndStorage)
                                {
                                    RootTreeNode.AddNewNode(FolderObject, SelectNode);
                                    break;
                                }
                            }
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.JobGroup:

                        // Job groups follow the same rule as server folders, keyed by
                        // ParentFolderId. Top-level groups go under the rule sets root.
                        DesktopFolderObject NewDesktopFolder = (DesktopFolderObject)MFTObjectItem;
                        if (NewDesktopFolder.ParentFolderId != Guid.Empty)
                        {
                            MFTTreeNode ParentNode = AllVisibleNodes().Where(fn => fn.NodeType == MFTTreeNode.MFTNodeType.JobGroup && NewDesktopFolder.ParentFolderId == ((DesktopFolderObject)fn.NodeObject).DesktopFolderId).FirstOrDefault();
                            if (ParentNode == null)
                            {
                                return;
                            }

                            ParentNode.AddNewNode(NewDesktopFolder, SelectNode);
                        }
                        else
                        {
                            foreach (MFTTreeNode RootTreeNode in m_Roots)
                            {
                                if (((RootNodeObject)RootTreeNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.RuleSets)
                                {
                                    RootTreeNode.AddNewNode((DesktopFolderObject)MFTObjectItem, SelectNode);
                                    break;
                                }
                            }
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.IntervalSet:

                        // Interval sets always sit directly under the interval sets root.
                        foreach (MFTTreeNode RootTreeNode in m_Roots)
                        {
                            if (((RootNodeObject)RootTreeNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.IntervalSets)
                            {
                                RootTreeNode.AddNewNode((IntervalSetObject)MFTObjectItem, SelectNode);
                                break;
                            }
                        }

                        break;

                    case MFTTreeNode.MFTNodeType.Interval:

                        // An interval goes under the interval set whose IntervalSetId matches. The
                        // set object is then refreshed so its own data reflects the new interval.
                        // The inner break ends only the search of that root's children.
                        IntervalObject ViewItem = (IntervalObject)MFTObjectItem;
                        foreach (MFTTreeNode RootTreeNode in m_Roots)
                        {
                            if (((RootNodeObject)RootTreeNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.IntervalSets)
                            {
                                foreach (MFTTreeNode IntervalSetNode in RootTreeNode.Children)
                                {
                                    IntervalSetObject IntervalSetItem = (IntervalSetObject)IntervalSetNode.NodeObject;
                                    if (ViewItem.IntervalSetId == IntervalSetItem.IntervalSetId)
                                    {
                                        IntervalSetNode.AddNewNode(ViewItem, SelectNode);
                                        IntervalSetItem.RefreshIntervalSetEntity();
                                        break;
                                    }
                                }
                            }
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.RuleSet:

                        RuleSetObject NewRuleSet = (RuleSetObject)MFTObjectItem;

                        // If the rule set is not in any folder them it goes in the root list

                        if (NewRuleSet.DesktopFolderId == Guid.Empty)
                        {
                            m_RestoresNode.AddNewNode(NewRuleSet, SelectNode);
                        }
                        else
                        {
                            // When the rule set belongs to a folder, that folder must be a visible
                            // job group node with the same DesktopFolderId. If none is found,
                            // nothing is added.
                            MFTTreeNode ParentNode = AllVisibleNodes().Where(fn => fn.NodeType == MFTTreeNode.MFTNodeType.JobGroup && ((DesktopFolderObject)fn.NodeObject).DesktopFolderId == NewRuleSet.DesktopFolderId).FirstOrDefault();
                            if(ParentNode != null)
                            {
                                ParentNode.AddNewNode(NewRuleSet, SelectNode);

                                // Purge the root alerts so that it will get re-queried

                                ((DesktopFolderObject)ParentNode.NodeObject).RuleSetsCollection.Clear();
                            }

                        }
                      
                        break;

                    case MFTTreeNode.MFTNodeType.Rule:

                        RuleObject NewRule = (RuleObject)MFTObjectItem;
                        // The owning rule set is looked up among the visible nodes by RuleSetId.
                        MFTTreeNode RuleSetNode = AllVisibleNodes().Where(fn => fn.NodeType == MFTTreeNode.MFTNodeType.RuleSet && ((RuleSetObject)fn.NodeObject).RuleSetId == NewRule.RuleSetId).FirstOrDefault();

                        if (RuleSetNode != null)
                        {
                            foreach (MFTTreeNode c in RuleSetNode.Children)
                            {
                                if (((RootNodeObject)c.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.Rules)
                                {
                                    // Readd all the rules of this node to ensure they are ordered correctly since inserting at
                                    // a specific index isn't working.

                                    c.Children.Clear();
                                    foreach (MFTTreeNode cRule in c.Children)
                                    {
                                        if (((RuleObject)cRule.NodeObject).RuleNumber == NewRule.RuleNumber)
                                        {
                                            cRule.IsSelected = true;
                                        }
                                    }
                                }
                            }
                        }

                        break;

                    case MFTTreeNode.MFTNodeType.RootPath:

                        // A root path is added to each RootPaths child of the visible rule set
                        // node with the matching RuleSetId. Every child of that rule set node is
                        // read as a RootNodeObject during the search.
                        RootPathObject NewRootPath = (RootPathObject)MFTObjectItem;
                        MFTTreeNode ParentNode2 = AllVisibleNodes().Where(fn => fn.NodeType == MFTTreeNode.MFTNodeType.RuleSet && ((RuleSetObject)fn.NodeObject).RuleSetId == NewRootPath.RuleSetId).FirstOrDefault();

                        if (ParentNode2 != null)
                        {
                            foreach (MFTTreeNode c in ParentNode2.Children)
                            {
                                if (((RootNodeObject)c.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.RootPaths)
                                {
                                    c.AddNewNode(NewRootPath, SelectNode);
                                }
                            }
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.Schedule:

                         // Schedules are added under each root of type Schedules;
                         // BuildRootCollection creates exactly one such root.
                         ScheduleObject ScheduleItem = (ScheduleObject)MFTObjectItem;
                        foreach (MFTTreeNode RootTreeNode in m_Roots)
                        {
                            if (((RootNodeObject)RootTreeNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.Schedules)
                            {
                                RootTreeNode.AddNewNode(ScheduleItem, SelectNode);
                            }
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.Computer:

                        // A computer with a ServerFolderId goes into that folder, found by a
                        // recursive search of the folder hierarchy. Without one, it is filed by
                        // role.
                        ServerObject NewServer = (ServerObject)MFTObjectItem;
                        if (NewServer.ServerFolderId != Guid.Empty)
                        {
                            // FindParentComputerFolder searches Children, not VisibleChildren, at
                            // every depth below the computers and storage root. A null result
                            // means no folder with that id was found, and the computer is not
                            // added.
                            MFTTreeNode ParentNode = FindParentComputerFolder(NewServer, m_ComputersAndStorageNode);
                            if (ParentNode != null)
                            {
                                ParentNode.AddNewNode(NewServer, SelectNode);
                            }
                        }
                        else
                        {
                           // Insert the new storage locations as the first item in the second level and 
                           // computers as the first item in the 3rd level

                            if (NewServer.IsHubServer == true)
                            {
                                // The role checks run in order. A hub server goes to the Hubs
                                // folder whatever its storage type. Next, a non-workstation with
                                // local storage goes to Servers. Then any non-local storage type
                                // goes to the matching storage folder. Whatever is left, a
                                // workstation with local storage, goes to Workstations. For
                                // example, a non-hub workstation with AmazonS3 storage lands in
                                // the storage locations branch.
                                foreach (MFTTreeNode computerFolders in m_ComputersAndStorageNode.Children)
                                {
                                    if (((ServerFolderObject)computerFolders.NodeObject).FolderType == MFTEnums.ServerFolder_Types.Hubs)
                                    {
                                        computerFolders.AddNewNode(NewServer, SelectNode);
                                        break;
                                    }
                                }
                            }
                            else if (NewServer.IsWorkStation == false && NewServer.StorageType == MFTEnums.StorageTypes.Local)
                            {
                                foreach (MFTTreeNode computerFolders in m_ComputersAndStorageNode.Children)
                                {
                                    if (((ServerFolderObject)computerFolders.NodeObject).FolderType == MFTEnums.ServerFolder_Types.Servers)
                                    {
                                        computerFolders.AddNewNode(NewServer, SelectNode);
                                        break;
                                    }
                                }
                            }
                            else if (NewServer.StorageType != MFTEnums.StorageTypes.Local)
                            {
                                // if the node type is a storage server then put it in the correct
                                // folder.
                                foreach (MFTTreeNode computerFolders in m_ComputersAndStorageNode.Children)
                                {
                                    if (((ServerFolderObject)computerFolders.NodeObject).FolderType == MFTEnums.ServerFolder_Types.StorageLocations)
                                    {
                                        // Each child of the storage locations folder is a
                                        // RootNodeObject for one storage kind. The loop stops at
                                        // the child whose kind matches the server's StorageType,
                                        // pairing AmazonStorage with AmazonS3, and AzureStorage,
                                        // GoogleStorage and FTP with the types of the same name.
                                        MFTTreeNode storageFolder = null;
                                        foreach (MFTTreeNode StorageNodeItem in computerFolders.Children)
                                        {
                                            RootNode storageNode;

                                            storageFolder = StorageNodeItem;
                                            storageNode = ((RootNodeObject)StorageNodeItem.NodeObject).RootNode;
                                            if ((storageNode.NodeType == RootNode.RootNodeTypes.AmazonStorage && NewServer.StorageType == MFTEnums.StorageTypes.AmazonS3) ||
                                                 (storageNode.NodeType == RootNode.RootNodeTypes.AzureStorage && NewServer.StorageType == MFTEnums.StorageTypes.AzureStorage) ||
                                                 (storageNode.NodeType == RootNode.RootNodeTypes.GoogleStorage && NewServer.StorageType == MFTEnums.StorageTypes.GoogleStorage) ||
                                                 (storageNode.NodeType == RootNode.RootNodeTypes.FTP && NewServer.StorageType == MFTEnums.StorageTypes.FTP))
                                                {
                                                break;
                                            }                                            
                                        }

                                        storageFolder.AddNewNode(NewServer, SelectNode);
                                    }
                                }

                            }
                            else
                            {
                                foreach (MFTTreeNode computerFolders in m_ComputersAndStorageNode.Children)
                                {
                                    if (((ServerFolderObject)computerFolders.NodeObject).FolderType == MFTEnums.ServerFolder_Types.Workstations)
                                    {
                                        computerFolders.AddNewNode(NewServer, SelectNode);
                                    }
                                }
                            }
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.ListenConfig:

                        // A listen configuration belongs to the computer whose ServerId equals
                        // AgentId and goes under that computer's InboundConnections child. Only
                        // folders of the hub, server, storage host and workstation types are
                        // searched, and only their direct children.
                        ListenObject NewAgentConfig = (ListenObject)MFTObjectItem;

                        // Find the enterprise root
                        foreach (MFTTreeNode treeNode in m_ComputersAndStorageNode.Children)
                        {
                            if(treeNode.NodeType == MFTTreeNode.MFTNodeType.ServerFolder)
                            {
                                ServerFolderObject folderItem = (ServerFolderObject)treeNode.NodeObject;

                                if(folderItem.FolderType == MFTEnums.ServerFolder_Types.Hubs ||
                                   folderItem.FolderType == MFTEnums.ServerFolder_Types.Servers ||
                                    folderItem.FolderType == MFTEnums.ServerFolder_Types.StoragHosts || 
                                     folderItem.FolderType == MFTEnums.ServerFolder_Types.Workstations)
                                {
                                    // If this is the correct enterprise root - then find the agent

                                    foreach (MFTTreeNode SubTreeNode in treeNode.Children)
                                    {
                                        if(((ServerObject)SubTreeNode.NodeObject).ServerId == NewAgentConfig.AgentId)
                                        {
                                            // Find the inbound connections node
                                            foreach (MFTTreeNode ServerNode in SubTreeNode.Children)
                                            {
                                                if(((RootNodeObject)ServerNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.InboundConnections)
                                                {
                                                    ServerNode.AddNewNode(NewAgentConfig, SelectNode);
                                                    break;
                                                }
                                            }
                                            // This break stops the folder's search after the first
                                            // matching computer, whether or not that computer had
                                            // an inbound connections node.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.Connection:

                        // A connection is filed under the OutboundConnections child of the
                        // computer whose ServerId equals SourceAgentId. Unlike the listen case,
                        // every folder is searched, and the NodeType test skips children that are
                        // not computers.
                        ConnectionObject NewAgentConnection = (ConnectionObject)MFTObjectItem;

                        // Find the enterprise root
                        foreach (MFTTreeNode treeNode in m_ComputersAndStorageNode.Children)
                        {
                            // Search through the server folders
                            foreach (MFTTreeNode SubStree in treeNode.Children)
                            {
                                // See if this is the agent node that was selected
                                if (SubStree.NodeType == MFTTreeNode.MFTNodeType.Computer && ((ServerObject)SubStree.NodeObject).ServerId == NewAgentConnection.SourceAgentId)
                                {
                                    // Find the outbound connections node
                                    foreach (MFTTreeNode ServerNode in SubStree.Children)
                                    {
                                        if (((RootNodeObject)ServerNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.OutboundConnections)
                                        {
                                            ServerNode.AddNewNode(NewAgentConnection, SelectNode);
                                        }
                                    }
                                    // The break ends the search of the current folder once the
                                    // agent is found; the remaining folders are still visited.
                                    break;
                                }
                            }
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.Volume:

                        // Volumes use the same two-level walk and go under the VolumeAndShares
                        // child of the computer with the matching ServerId.
                        VolumeObject NewVolume = (VolumeObject)MFTObjectItem;

                   

                        // Find the enterprise root
                        foreach (MFTTreeNode treeNode in m_ComputersAndStorageNode.Children)
                        {
                            // Search through the server folders
                            foreach (MFTTreeNode SubStree in treeNode.Children)
                            {
                                // See if this is the server node that was selected
                                if (SubStree.NodeType == MFTTreeNode.MFTNodeType.Computer && ((ServerObject)SubStree.NodeObject).ServerId == NewVolume.ServerId)
                                {
                                    // Find the volumes and shared node
                                    foreach (MFTTreeNode ServerNode in SubStree.Children)
                                    {
                                        if (((RootNodeObject)ServerNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.VolumeAndShares)
                                        {
                                            ServerNode.AddNewNode(NewVolume, SelectNode);
                                        }
                                    }
                                    break;
                                }
                            }
                        }


                        break;

                    case MFTTreeNode.MFTNodeType.AlertFilter:

                        // Alert filters are placed relative to the current selection rather than
                        // by id. When a rule set is selected they go under its AlertFilters child;
                        // when an AlertFilters root is selected they go into that node itself.
                        AlertDefnObj AlertFilterItem = (AlertDefnObj)MFTObjectItem;

                        MFTTreeNode AlertFilterNode = null;

                        if (m_SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.RuleSet)
                        {
                            foreach (MFTTreeNode Item in m_SelectedTreeItem.Children)
                            {
                                if (((RootNodeObject)Item.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AlertFilters)
                                {
                                    AlertFilterNode = Item;
                                }
                            }
                        }
                        else
                        {

                            if (m_SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root && ((RootNodeObject)m_SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AlertFilters)
                            {
                                AlertFilterNode = m_SelectedTreeItem;
                            }
                        }

                        if (AlertFilterNode != null)
                        {
                            // j ends as the insertion index that keeps the children in name order.
                            // For example, with names Alpha and Delta and a new Beta: at j = 0
                            // Alpha sorts before Beta, and at j = 1 Delta sorts after it, so the
                            // loop breaks and Beta is inserted at 1. If no name sorts after the
                            // new one, j equals Count and the node is appended.
                            int j = 0;
                            if (AlertFilterNode.Children.Count != 0)
                            {
                                for (j = 0; j < AlertFilterNode.Children.Count; j++)
                                {
                                    MFTTreeNode CurrentAlertNode = AlertFilterNode.Children[j];
                                    AlertDefnObj CurrentAlert = (AlertDefnObj)CurrentAlertNode.NodeObject;

                                    // There should not be a node with this ID since this is new, but just in case
                                    // there are consecutive update events
                                    if(CurrentAlert.AlertDefnId == AlertFilterItem.AlertDefnId)
                                    {
                                        CurrentAlertNode.IsSelected = CurrentAlertNode.IsSelected;
                                        // Returning here leaves the existing node in place, so a
                                        // repeated add event does not create a duplicate.
                                        return;
                                    }

                                    // String.Compare with two arguments uses the current culture,
                                    // so the order follows culture rules for the names rather than
                                    // ordinal character codes.
                                    if(String.Compare(CurrentAlert.AlertName, AlertFilterItem.AlertName) > 0)
                                    {
                                        break;
                                    }
                                }
                            }
                            // The node is built and inserted directly instead of through
                            // AddNewNode so that it lands at index j. It is always selected,
                            // whatever SelectNode says.
                            MFTTreeNode NewNode = new MFTTreeNode(AlertFilterNode, AlertFilterItem, MFTTreeNode.MFTNodeType.AlertFilter);
                            AlertFilterNode.Children.Insert(j, NewNode);
                            NewNode.IsSelected = true;
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.Trigger:

                        // A trigger goes straight under the triggers root, which exists only when
                        // alpha features were on at build time.
                        TriggerObject triggerObject = (TriggerObject)MFTObjectItem;
                        m_TriggersNode.AddNewNode(triggerObject, SelectNode);
                        break;

                    case MFTTreeNode.MFTNodeType.TriggerAction:
                        TriggerActionObject triggerActionObject = (TriggerActionObject)MFTObjectItem;
                        MFTTreeNode triggerActionParent = null;
                        // The parent trigger is looked up by TriggerId among the children of the
                        // triggers root.
                        foreach (MFTTreeNode Node in m_TriggersNode.Children)
                        {
                            TriggerObject triggerActionParentObject;
                            triggerActionParent = Node;
                            triggerActionParentObject = (TriggerObject)Node.NodeObject;
                            if (triggerActionObject.TriggerId == triggerActionParentObject.TriggerId)
                            {
                                break;
                            }
                        }
                        if (triggerActionParent != null)
                        {
                            triggerActionParent.AddNewNode(triggerActionObject, SelectNode);
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.TriggerEventGroup:
                        TriggerEventGroupObject triggerEventGroupObject = (TriggerEventGroupObject)MFTObjectItem;
                        m_TriggerEventGroupsNode.AddNewNode(triggerEventGroupObject, SelectNode);
                        break;
                    case MFTTreeNode.MFTNodeType.TriggerEvent:
                        TriggerEventObject triggerEventObject = (TriggerEventObject)MFTObjectItem;
                        MFTTreeNode triggerEventGroupParent = null;

                        // A trigger event is matched to its group by TriggerEventGroupId among the
                        // children of the event groups root.
                        foreach (MFTTreeNode triggerEventGroup in m_TriggerEventGroupsNode.Children)
                        {
                            triggerEventGroupParent = triggerEventGroup;
                            if (((TriggerEventGroupObject)triggerEventGroupParent.NodeObject).TriggerEventGroupId == triggerEventObject.TriggerEventGroupId)
                                break;
                        }
                        if (triggerEventGroupParent != null)
                        {
                            triggerEventGroupParent.AddNewNode(triggerEventObject, SelectNode);
                        }
                        break;
                }
            }
            catch (Exception exc)
            {
                // Any exception, including a failed cast or a null root, is reported, and the add
                // is abandoned at that point.
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }




        #endregion
        /// <summary>
        /// Resolves a path separated by '|' to a node by matching each part against PathName,
        /// starting with Roots and then stepping into the children of the last match. For example,
        /// A|B|C finds root A, its child B, then B's child C. If a part after a match is not found,
        /// the walk stops and the deepest match so far is returned. If the first part matches no
        /// root, the next part is tried against the roots again, and null is returned when nothing
        /// matches.
        /// </summary>
        public MFTTreeNode GetTreeObjectByPath(string PathToFind)
        {
            MFTTreeNode retVal = null;

            retVal = null;
            try
            {
                // Split the path into component parts
                string[] PathParts = PathToFind.Split(new char[] { '|' });

                MFTTreeNode FoundNode = null;

                foreach (string s in PathParts)
                {
                    if (FoundNode == null)
                    {
                        // Find the first node

                        foreach (MFTTreeNode n in Roots)
                        {
                            if (n.PathName == s)
                            {
                                FoundNode = n;
                                break;
                            }
                        }
                    }
                    else
                    {
                        MFTTreeNode Tmpnode2 = null;

                        // Search the children for the next item
                        foreach (MFTTreeNode nChild in FoundNode.Children)
                        {
                            if (nChild.PathName == s)
                            {
                                Tmpnode2 = nChild;
                                break;
                            }
                        }

                        // Did we find it 
                        if (Tmpnode2 == null)
                        {
                            break;
                        }

                        // We found the node so keep going
                        FoundNode = Tmpnode2;
                    }
                }

                retVal = FoundNode;
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged, so errors such as a null PathToFind reach
                // the caller; SelectSavedTreeNode catches them.
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Stores the selected node's Path under a control key made of MFTTreeKey. plus the logon
        /// id, so each logon restores its own selection; SelectSavedTreeNode reads the same key.
        /// Nothing is written when no node is selected.
        /// </summary>
        public void SaveSelectedTreeNode()
        {

            try
            {
                

                if(m_SelectedTreeItem != null)
                {
                    string controlGroupStr = "MFT";

                    string TreeItemString = SelectedTreeItem.Path;
                    Globals.g_cMFTDb.ControlValueSet(controlGroupStr + "TreeKey." + SPIBaseSource.cSPI.SPI_GetLogonId(), TreeItemString);
                }
            }
            catch (DBConcurrencyException SaveConcurrencyException)
            {
                // A concurrency exception from the save goes to the assertion handler, and any
                // other exception is reported through DebugNotify.
                SPIBaseSource.SPI_AssertErrAttach(SaveConcurrencyException);
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
            }
        }

        /// <summary>
        /// Restores the selection saved by SaveSelectedTreeNode: the stored path is resolved with
        /// GetTreeObjectByPath and that node is selected. When nothing was stored or nothing
        /// matched, the first root, the computers and storage root, is selected instead.
        /// </summary>
        public void SelectSavedTreeNode()
        {
            int iSPIRet = 0;
            try
            {
                
                iSPIRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                // Don't bother if there are no roots - throws an exception.

                if (m_Roots.Count == 0)
                {
                    return;
                }

                // Select the item last selected

                string controlGroupStr = "MFT";
                string SelectKeyStr = string.Empty;
                // ControlValueGet receives the empty string as its second argument. The test below
                // treats both a null and an empty result as nothing stored.
                SelectKeyStr = Globals.g_cMFTDb.ControlValueGet(controlGroupStr + "TreeKey." + SPIBaseSource.cSPI.SPI_GetLogonId(), SelectKeyStr);
                if ((SelectKeyStr ?? string.Empty).Length > 0)
                {                    
                    MFTTreeNode FoundNode = GetTreeObjectByPath(SelectKeyStr);
                    
                    // Found the node - select it.

                    if (FoundNode != null)
                    {
                        // The selection is made by setting the node's IsSelected flag rather than
                        // by assigning SelectedTreeItem directly.
                        FoundNode.IsSelected = true;
                    }
                    else
                    {
                        // We didn't find it so select the first one
                        m_Roots[0].IsSelected = true;
                    }
                }
                else
                {
                    // There was nothing previously selected 
                    m_Roots[0].IsSelected = true;
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {

                SPIBaseSource.cSPI.SPIExit(iSPIRet);
            }
        }
        /// <summary>
        /// Deletes the object behind a tree node and removes the node. In each case the tree
        /// changes only after the object's DeleteItem returns true, so a refused delete leaves the
        /// nodes as they were. Most cases then select the parent, so the property sheet moves to an
        /// item that still exists. Unrecognized node types are logged and ignored.
        /// </summary>
        public void DeleteEntity(MFTTreeNode DesktopFolderItem)
        {
            int iSPIRet = 0;
            try
            {
                iSPIRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                switch (DesktopFolderItem.NodeType)
                {
                    case MFTTreeNode.MFTNodeType.JobGroup:

                        // A job group node is removed from its own parent's Children, and the
                        // parent is then selected.
                        DesktopFolderObject GrpItem = (DesktopFolderObject)DesktopFolderItem.NodeObject;
                        MFTTreeNode ParentNode = DesktopFolderItem.ParentNode;

                        if (GrpItem.DeleteItem() == true)
                        {
                            ParentNode.Children.Remove(DesktopFolderItem);
                            ParentNode.IsSelected = true;
                        }

                        break;

                    case MFTTreeNode.MFTNodeType.ServerFolder:

                        ServerFolderObject ServerFolderItem = (ServerFolderObject)DesktopFolderItem.NodeObject;

                        // Remove this folder from any servers before deleting, else the XCP screws up

                        using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                        {
                            MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                            // Parameters @P0 and @P1 take the two array values in order. Every
                            // server row in this folder gets Guid.Empty as its folder id, the
                            // value AddDesktopTreeNode treats as having no folder, before the
                            // folder itself is deleted.
                            Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Update Servers Set ServerFolderId=@P0 Where ServerFolderId=@P1 ",  new object[] {Guid.Empty, ServerFolderItem.ServerFolderId});
                        }

                        if (ServerFolderItem.DeleteItem() == true)
                        {
                            // Only direct children of the computers and storage root are searched
                            // here; Remove does nothing when the node is not among them.
                            foreach (MFTTreeNode Node in this.Roots)
                            {
                                if (((RootNodeObject)Node.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.ComputersAndStorage)
                                {
                                    Node.Children.Remove(DesktopFolderItem);
                                    break;
                                }
                            }

                            // The selection falls back to the first root when the folder has no
                            // parent node.
                            if (DesktopFolderItem.ParentNode != null)
                            {
                                DesktopFolderItem.ParentNode.IsSelected = true;
                            }
                            else
                            {
                                Roots[0].IsSelected = true;
                            }
                        }
                        break;

                    

                    case MFTTreeNode.MFTNodeType.Interval:

                        // The parent interval set is refreshed after the interval is removed,
                        // mirroring the add path, which refreshes it after inserting.
                        MFTTreeNode ParentNode2 = DesktopFolderItem.ParentNode;
                        if (((IntervalObject)DesktopFolderItem.NodeObject).DeleteItem() == true)
                        {
                            ParentNode2.Children.Remove(DesktopFolderItem);
                            ((IntervalSetObject)ParentNode2.NodeObject).RefreshIntervalSetEntity();
                            ParentNode2.IsSelected = true;
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.IntervalSet:

                        
                        ParentNode = DesktopFolderItem.ParentNode;
                        if (((IntervalSetObject)DesktopFolderItem.NodeObject).DeleteItem() == true)
                        {
                            ParentNode.Children.Remove(DesktopFolderItem);
                            ParentNode.IsSelected = true;
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.RuleSet:

                        ParentNode = DesktopFolderItem.ParentNode;
                        if (((RuleSetObject)DesktopFolderItem.NodeObject).DeleteItem() == true)
                        {
                            ParentNode.Children.Remove(DesktopFolderItem);
                            ParentNode.IsSelected = true;

                            // Purge the root alerts

                            if(ParentNode.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                            {
                                ((DesktopFolderObject)ParentNode.NodeObject).RuleSetsCollection.Clear();
                            }
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.Rule:

                        // Rule numbers are kept consecutive. After the delete, the set's rules are
                        // read in RuleNumber order and renumbered from 1, so rows numbered 1, 2
                        // and 4 become 1, 2 and 3, and all changes are saved in one SaveChanges
                        // call.
                        ParentNode = DesktopFolderItem.ParentNode;
                        if (((RuleObject)DesktopFolderItem.NodeObject).DeleteItem() == true)
                        {
                            // Remove the delete node from the tree.

                            ParentNode.Children.Remove(DesktopFolderItem);
                            // This query is tracked, unlike the AsNoTracking reads elsewhere in
                            // this class, because SaveChanges must pick up the RuleNumber
                            // assignments.
                            using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                            {
                                MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                                // Update all the RuleNumbers of the rules

                                MFTTreeNode RuleSetNode = ParentNode.ParentNode;
                                // Rule nodes sit under a grouping node, so ParentNode.ParentNode
                                // is taken as the rule set node whose RuleSetId drives the
                                // renumbering.
                                RuleSetObject RuleSetItem = (RuleSetObject)RuleSetNode.NodeObject;
                                short NewRuleNumber = 1;

                                foreach (MFTDbHubLib.Rule EntityRule in EntitiesContext.Rules.Where(fn => fn.RuleSetId == RuleSetItem.RuleSetId).OrderBy(fn => fn.RuleNumber))
                                {
                                    EntityRule.RuleNumber = NewRuleNumber;
                                    NewRuleNumber++;
                                }

                                Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                            }

                            // Sync up the tree with the new rule numbers.
                            foreach (MFTTreeNode RuleNode in ParentNode.Children)
                            {
                                // Each remaining rule node re-reads its entity, so the tree shows
                                // the numbers just saved.
                                RuleNode.RefreshEntity(true);
                            }

                            // And select the rule group
                            ParentNode.IsSelected = true;
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.RootPath:

                        // A root path is shown under its volume and under the rules that use it,
                        // so both places are searched after the delete.
                        MFTTreeNode ParentNode3 = DesktopFolderItem.ParentNode;
                        RootPathObject PathItem = (RootPathObject)DesktopFolderItem.NodeObject;

                        MFTDbHubLib.Volume VolumeEntity = null;
                        MFTDbHubLib.RulePath[] RulePathEntities = null;

                        MFTTreeNode StorageTreeItem;
                        using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                        {
                            // The entity is attached, and its Volume and RulePaths are read, with
                            // RulePaths copied to an array, before DeleteItem runs and before the
                            // context is disposed at the end of the using block.
                            MFTEntitiesContext.MFTEntities.RootPaths.Attach(PathItem.RootPathEntity);
                            VolumeEntity = PathItem.RootPathEntity.Volume;
                            RulePathEntities = PathItem.RootPathEntity.RulePaths.ToArray();

                        }
                        StorageTreeItem = null;
                        if (PathItem.DeleteItem() == true)
                        {
                            ParentNode3.Children.Remove(DesktopFolderItem);

                            // Remove the root if this was the last path

                            if (VolumeEntity != null)
                            {
                                // The walk goes folder, then the computer whose ServerId equals
                                // the volume's, its VolumeAndShares node, the volume with the
                                // matching VolumeId, and finally the root path child with the
                                // matching RootPathId.
                                foreach (MFTTreeNode RootsNode in m_ComputersAndStorageNode.Children)
                                {
                                   foreach (MFTTreeNode ServerFold in RootsNode.Children )
                                    {
                                        if (ServerFold.NodeType == MFTTreeNode.MFTNodeType.Computer && ((ServerObject)ServerFold.NodeObject).ServerId == VolumeEntity.ServerId)
                                        {
                                            foreach (MFTTreeNode Node in ServerFold.Children)
                                            {
                                                if (((RootNodeObject)Node.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.VolumeAndShares)
                                                {
                                                    foreach (MFTTreeNode Node2 in Node.Children)
                                                    {
                                                        if (((VolumeObject)Node2.NodeObject).VolumeId == VolumeEntity.VolumeId)
                                                        {
                                                            foreach (MFTTreeNode PathNode in Node2.Children)
                                                            {
                                                                if (((RootPathObject)PathNode.NodeObject).RootPathId == PathItem.RootPathId)
                                                                {
                                                                    StorageTreeItem = PathNode;
                                                                    break;
                                                                }
                                                            }
                                                            Node2.Children.Remove(StorageTreeItem);
                                                            break;
                                                        }
                                                    }
                                                    break;
                                                }
                                            }

                                            if (StorageTreeItem != null)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    StorageTreeItem = null;
                                }
                            }

                            // Now remove it from the rules

                            if (RulePathEntities != null)
                            {
                                // Each rule path record names a rule. The matching rule nodes lose
                                // their child node for this root path.
                                foreach (RulePath RulePathItem in RulePathEntities)
                                {
                                    StorageTreeItem = null;
                                    foreach (MFTTreeNode RulesNode in m_RuleSetsNode.Children)
                                    {
                                        foreach (MFTTreeNode Node in RulesNode.Children)
                                        {
                                            if (((RuleObject)Node.NodeObject).RuleId == RulePathItem.RuleId)
                                            {
                                                foreach (MFTTreeNode Node2 in Node.Children)
                                                {
                                                    if (((RootPathObject)Node2.NodeObject).RootPathId == PathItem.RootPathId)
                                                    {
                                                        StorageTreeItem = Node2;
                                                        break;
                                                    }
                                                }
                                            }

                                            if (StorageTreeItem != null)
                                            {
                                                Node.Children.Remove(StorageTreeItem);
                                                StorageTreeItem = null;
                                            }
                                        }
                                    }
                                }

                               
                            }
                        }
                        // Runs whether or not DeleteItem succeeded, and returns the selection to
                        // the parent of the node passed in.
                        ParentNode3.IsSelected = true;
                        break;

                     case MFTTreeNode.MFTNodeType.Schedule:

                        ParentNode = DesktopFolderItem.ParentNode;
                        if (((ScheduleObject)DesktopFolderItem.NodeObject).DeleteItem() == true)
                        {
                            ParentNode.Children.Remove(DesktopFolderItem);
                            ParentNode.IsSelected = true;
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.Computer:

                        ParentNode = DesktopFolderItem.ParentNode;
                        ServerObject ServerItem = (ServerObject)DesktopFolderItem.NodeObject;
                        if (ServerItem.DeleteItem() == true)
                        {
                            ParentNode.Children.Remove(DesktopFolderItem);

                            using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                            {
                                MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                                // It is also possible the server was removed from the tree because of a folder delete so just iterate through all of them and clean them up

                                foreach (MFTTreeNode ServerNode in m_Roots)
                                {
                                    if (((RootNodeObject)ServerNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.ComputersAndStorage)
                                    {
                                        MFTTreeNode foundServerNode = null;
                                        foreach (MFTTreeNode folderNode in ServerNode.Children)
                                        {
                                            ServerFolderObject ServerFold = (ServerFolderObject)folderNode.NodeObject;

                                            // Hub and workstation folders are searched only when
                                            // the server has that role, while server and storage
                                            // host folders are always searched. Within each
                                            // folder, only the first node with the same ServerId
                                            // is removed.
                                            if (ServerFold.FolderType == MFTEnums.ServerFolder_Types.Hubs)
                                            {
                                                if (ServerItem.IsHubServer == true)
                                                {
                                                    foreach (MFTTreeNode ServerNode2 in folderNode.Children)
                                                    {
                                                        if (((ServerObject)ServerNode2.NodeObject).ServerId == ServerItem.ServerId)
                                                        {
                                                            foundServerNode = ServerNode2;
                                                            break;
                                                        }
                                                    }

                                                    if (foundServerNode != null)
                                                    {
                                                        folderNode.Children.Remove(foundServerNode);
                                                        foundServerNode = null;
                                                    }
                                                }
                                            }
                                            else if (ServerFold.FolderType == MFTEnums.ServerFolder_Types.Servers)
                                            {
                                                foreach (MFTTreeNode ServerNode2 in folderNode.Children)
                                                {
                                                    if (((ServerObject)ServerNode2.NodeObject).ServerId == ServerItem.ServerId)
                                                    {
                                                        foundServerNode = ServerNode2;
                                                        break;
                                                    }
                                                }

                                                if (foundServerNode != null)
                                                {
                                                    folderNode.Children.Remove(foundServerNode);
                                                    foundServerNode = null;
                                                }
                                            }
                                            else if (ServerFold.FolderType == MFTEnums.ServerFolder_Types.Workstations )
                                            {
                                                if (ServerItem.IsWorkStation == true)
                                                {
                                                    
                                                    foreach (MFTTreeNode ServerNode2 in folderNode.Children)
                                                    {
                                                        if (((ServerObject)ServerNode2.NodeObject).ServerId == ServerItem.ServerId)
                                                        {
                                                            foundServerNode = ServerNode2;
                                                            break;
                                                        }
                                                    }

                                                    if (foundServerNode != null)
                                                    {
                                                        folderNode.Children.Remove(foundServerNode);
                                                        foundServerNode = null;
                                                    }  
                                                }
                                            }
                                            else if (ServerFold.FolderType == MFTEnums.ServerFolder_Types.StoragHosts)
                                            {
                                                foreach (MFTTreeNode ServerNode2 in folderNode.Children)
                                                {
                                                    if (((ServerObject)ServerNode2.NodeObject).ServerId == ServerItem.ServerId)
                                                    {
                                                        foundServerNode = ServerNode2;
                                                        break;
                                                    }
                                                }

                                                if (foundServerNode != null)
                                                {
                                                    folderNode.Children.Remove(foundServerNode);
                                                    foundServerNode = null;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            ParentNode.IsSelected = true;
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.ListenConfig:

                        ListenObject AgentConfigItem = (ListenObject)DesktopFolderItem.NodeObject;
                        if (AgentConfigItem.DeleteItem() == true)
                        {
                            // Find the enterprise root
                            foreach (MFTTreeNode treeNode in m_ComputersAndStorageNode.Children)
                            {
                                MFTTreeNode FoundEventLogNode = null;
                                foreach (MFTTreeNode SubTreeNode in treeNode.Children)
                                {
                                    if (SubTreeNode.NodeType != MFTTreeNode.MFTNodeType.Computer || ((ServerObject)SubTreeNode.NodeObject).ServerId == AgentConfigItem.AgentId)
                                    {
                                        // Find the inbound connections node
                                        foreach (MFTTreeNode ServerNode in SubTreeNode.Children)
                                        {
                                            if (ServerNode.NodeType == MFTTreeNode.MFTNodeType.Root && ((RootNodeObject)ServerNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.InboundConnections)
                                            {
                                                // Within an inbound connections node, the child with
                                                // the same AgentConfigId is removed, and the search
                                                // of that computer's children ends.
                                                foreach (MFTTreeNode EventNode in ServerNode.Children)
                                                {
                                                    if (((ListenObject)EventNode.NodeObject).AgentConfigId == AgentConfigItem.AgentConfigId)
                                                    {
                                                        FoundEventLogNode = EventNode;
                                                        break;
                                                    }
                                                }

                                                if (FoundEventLogNode != null)
                                                {
                                                    ServerNode.Children.Remove(FoundEventLogNode);
                                                    FoundEventLogNode = null;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            DesktopFolderItem.ParentNode.IsSelected = true;
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.Connection:

                        // Removal mirrors the add path: the connection is removed from the
                        // OutboundConnections node of the computer whose ServerId equals
                        // SourceAgentId.
                        ConnectionObject AgentConnectionItem = (ConnectionObject)DesktopFolderItem.NodeObject;
                        if (AgentConnectionItem.DeleteItem() == true)
                        {
                            // Find the enterprise root
                            foreach (MFTTreeNode treeNode in m_ComputersAndStorageNode.Children)
                            {
                                // Search through the server folders
                                MFTTreeNode foundConnectionNode = null;
                                foreach (MFTTreeNode SubStree in treeNode.Children)
                                {
                                    // See if this is the agent node that was selected
                                    if (SubStree.NodeType == MFTTreeNode.MFTNodeType.Computer && ((ServerObject)SubStree.NodeObject).ServerId == AgentConnectionItem.SourceAgentId)
                                    {
                                        // Find the outbound connections node
                                        foreach (MFTTreeNode ServerNode in SubStree.Children)
                                        {
                                            if (((RootNodeObject)ServerNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.OutboundConnections)
                                            {
                                                foreach (MFTTreeNode ConnectionNode in ServerNode.Children)
                                                {
                                                    if (((ConnectionObject)ConnectionNode.NodeObject).ConnectionId == AgentConnectionItem.ConnectionId)
                                                    {
                                                        foundConnectionNode = ConnectionNode;
                                                        break;
                                                    }
                                                }

                                                if (foundConnectionNode != null)
                                                {
                                                    ServerNode.Children.Remove(foundConnectionNode);
                                                    foundConnectionNode = null;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            DesktopFolderItem.ParentNode.IsSelected = true;
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.Volume:

                        
                        // A volume node is removed from the VolumeAndShares node of the owning
                        // computer, found first by ServerId and then by VolumeId.
                        VolumeObject Volumes = (VolumeObject)DesktopFolderItem.NodeObject;
                        if(Volumes.DeleteItem() == true)
                        {
                            // Find the enterprise root
                            foreach (MFTTreeNode treeNode in m_ComputersAndStorageNode.Children)
                            {
                                MFTTreeNode FoundVolumeNode = null;
                                // Search through the server folders
                                foreach (MFTTreeNode SubTree in treeNode.Children)
                                {
                                    // See if this is the server node that was selected
                                    if (SubTree.NodeType == MFTTreeNode.MFTNodeType.Computer && ((ServerObject)SubTree.NodeObject).ServerId == Volumes.ServerId)
                                    {
                                        // Find the volumes and shared node
                                        foreach (MFTTreeNode ServerNode in SubTree.Children)
                                        {
                                            if (((RootNodeObject)ServerNode.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.VolumeAndShares)
                                            {
                                                foreach (MFTTreeNode VolumeNode in ServerNode.Children)
                                                {
                                                    if (((VolumeObject)VolumeNode.NodeObject).VolumeId == Volumes.VolumeId)
                                                    {
                                                        FoundVolumeNode = VolumeNode;
                                                        break;
                                                    }
                                                }

                                                if (FoundVolumeNode != null)
                                                {
                                                    ServerNode.Children.Remove(FoundVolumeNode);
                                                    FoundVolumeNode = null;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Don't bother setting the selected item since it has to be defaulted based on the 
                            // relative location of the deleted volume which is no longer known.
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.AlertFilter:

                        // Alert filter nodes are placed two levels below a rule set: ParentNode is
                        // the alerts grouping, and its ParentNode holds the RuleSetObject cast
                        // here.
                        ParentNode = DesktopFolderItem.ParentNode;
                        RuleSetObject ParentItem = (RuleSetObject)ParentNode.ParentNode.NodeObject;
                        if (((AlertDefnObj)DesktopFolderItem.NodeObject).DeleteItem() == true)
                        {
                            ParentNode.Children.Remove(DesktopFolderItem);
                            ParentNode.IsSelected = true;
                        }
                        break;
                    case MFTTreeNode.MFTNodeType.TriggerEventGroup:
                        // Trigger event groups, trigger events, trigger actions and triggers all
                        // follow the same simple pattern: delete, remove from the parent, then
                        // select the parent.
                        ParentNode = DesktopFolderItem.ParentNode;
                        if (((TriggerEventGroupObject)DesktopFolderItem.NodeObject).DeleteItem() == true)
                        {
                            ParentNode.Children.Remove(DesktopFolderItem);
                            ParentNode.IsSelected = true;
                        }
                        break;
                    case MFTTreeNode.MFTNodeType.TriggerEvent:
                        ParentNode = DesktopFolderItem.ParentNode;
                        if (((TriggerEventObject)DesktopFolderItem.NodeObject).DeleteItem() == true)
                        {
                            ParentNode.Children.Remove(DesktopFolderItem);
                            ParentNode.IsSelected = true;
                        }
                        break;
                    case MFTTreeNode.MFTNodeType.TriggerAction:

                        ParentNode = DesktopFolderItem.ParentNode;
                        if (((TriggerActionObject)DesktopFolderItem.NodeObject).DeleteItem() == true)
                        {
                            ParentNode.Children.Remove(DesktopFolderItem);
                            ParentNode.IsSelected = true;
                        }
                        break;

                    case MFTTreeNode.MFTNodeType.Trigger:

                        ParentNode = DesktopFolderItem.ParentNode;
                        if (((TriggerObject)DesktopFolderItem.NodeObject).DeleteItem() == true)
                        {
                            ParentNode.Children.Remove(DesktopFolderItem);
                            ParentNode.IsSelected = true;
                        }
                        break;

                    default:
                        // Other node types cause no tree change; the message is written only when
                        // logging is active.
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Unexpected item type {0} passed to delete.  Request ignored", DesktopFolderItem.NodeType), true, true);
                        }

                        break;
                }

            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iSPIRet);
            }
        }
        #region INotificationChanged

        /// <summary>
        /// Raised for PropertySheetsItem and for the menu flags that depend on the selection.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        //Create the OnPropertyChanged method to raise the event

        void OnPropertyChanged(string name)
        {
            // Raises PropertyChanged with the given property name when a handler is attached; with
            // no handlers the call does nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }

        }
        #endregion

        #region Entity Refresh Events
        /* This function is usually called when the server role changes and the server has not been
         * added to the tree yet because it was created in another window and now is part of the roll-up.
         * In this case it will not be in the tree and the selection should not change, another event will so it.
         */
        public void UpdateRootPathDisplays(int ServerId)
        {
            // Refreshes every visible Volume, StorageAccount and FtpProxyServer node that belongs
            // to one server, skipping volumes whose Flags include Hidden.
            List<int> VolumesToUpdate = null;
            using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            { 
                MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                // The id list is materialized with ToList inside the using block, so it stays
                // usable after the context is disposed.
                VolumesToUpdate = EntityHelper.ExecuteLinqQuery( () =>
                    EntitiesContext.Volumes.
                        Where(v => v.ServerId == ServerId).
                        Where(v => (v.Flags & (int)SPIEnums.VolumeFlags.Hidden) == 0).
                        Select(v => v.VolumeId).ToList(),
                        "VolumesToUpdate");
            }

            // All three node types are read as VolumeObject when their VolumeId is compared
            // against the list, and a node is refreshed only if its id appears in VolumesToUpdate.
            List<MFTTreeNode> AllNodes = AllVisibleNodes().
                Where(n => ((n.NodeType == MFTTreeNode.MFTNodeType.Volume || n.NodeType == MFTTreeNode.MFTNodeType.StorageAccount || n.NodeType == MFTTreeNode.MFTNodeType.FtpProxyServer) &&
                            (VolumesToUpdate.Contains(((VolumeObject)n.NodeObject).VolumeId)))).ToList();


            foreach (MFTTreeNode Node in AllNodes)
            {
                Node.EntityUpdated(true);
            }
        }

        /// <summary>
        /// Refreshes the display of every visible root path node of one rule set without re-reading
        /// data; false is passed as NotifyPropChanged's FromOptions argument.
        /// </summary>
        public void UpdateRootPathDisplays(Guid RuleSetId)
        {
            // Find all the root path nodes on the tree
            List<MFTTreeNode> AllNodes = AllVisibleNodes().
                Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RootPath && ((RootPathObject)n.NodeObject).RuleSetId == RuleSetId).
                ToList();

            // For each node update the object properties.
            foreach (MFTTreeNode Node in AllNodes)
            {
                Node.NotifyPropChanged(false);
            }
        }

        /// <summary>
        /// Same as the rule set overload, but keyed by RootPathId. More than one node can match,
        /// because a root path is shown under both its volume and its rule set.
        /// </summary>
        public void UpdateRootPathDisplaysForRoot(Guid RootPathId)
        {
            // Find all the root path nodes on the tree
            List<MFTTreeNode> AllNodes = AllVisibleNodes().
                Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RootPath && ((RootPathObject)n.NodeObject).RootPathId == RootPathId).
                ToList();


            // For each node update the object properties.
            foreach (MFTTreeNode Node in AllNodes)
            {
                Node.NotifyPropChanged(false);
            }
        }

        /* This method gets called when some global option impacts the display of a specific node. This
         * might be the display format such as UTC or Local time.
         * FromOptions - if this is false, then the values don't change, else we are updating from options 
         * so they do
         */
        public void UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType NodeType, bool FromOptions = false)
        {
            // Nodes are picked by exact NodeType. Only visible nodes are updated; collapsed or
            // unloaded parts of the tree are not touched here.
            List<MFTTreeNode> AllNodes = AllVisibleNodes().
                Where(n => n.NodeType == NodeType ).
                ToList();

            // The dictionary is used to keep track of each unique interval set to refresh.

            Dictionary<Guid, IntervalSetObject> ToRefresh = new Dictionary<Guid, IntervalSetObject>();

            // For each node update the object properties.
            foreach (MFTTreeNode Node in AllNodes)
            {
                Node.NotifyPropChanged(FromOptions);

                // If this is an interval - add it to the unique list

                if(NodeType == MFTTreeNode.MFTNodeType.Interval)
                {
                    IntervalObject ThisInterval = ((IntervalObject)Node.NodeObject);

                    // Keys are IntervalSetId, so each set is refreshed once however many of its
                    // intervals changed. For example, five intervals spread over two sets produce
                    // two refreshes in the loop below.
                    if(ToRefresh.ContainsKey(ThisInterval.IntervalSetId) == false)
                    {
                        // The set object is taken from the interval node's parent node.
                        ToRefresh.Add(ThisInterval.IntervalSetId, (IntervalSetObject)Node.ParentNode.NodeObject);
                    }

                    // Nothing to do if already in it.
                }
                else if (NodeType == MFTTreeNode.MFTNodeType.Computer)
                {
                    // When the uptime is updated, the icons need to be updated to show the correct image

                    Node.UpdateServerNodes();
                }
            }

            // For each node in the dictionary update the interval set then bail.
            foreach (IntervalSetObject IntSetObject in ToRefresh.Values)
            {
                IntSetObject.RefreshIntervalSetEntity();
            }
        }

        #endregion

        /// <summary>
        /// Flattens the tree into a list in depth-first order, each parent before its children,
        /// starting from each root. For roots R1 and R2, where R1 has children A and B and A has
        /// child A1, the list is R1, A, A1, B, R2. Only VisibleChildren are followed, so lookups
        /// that use this list cannot find nodes outside it. The list is a snapshot, so later
        /// removals from the tree do not change it.
        /// </summary>
        internal List<MFTTreeNode> AllVisibleNodes()
        {
            List<MFTTreeNode> AllNodes = null;

            AllNodes = new List<MFTTreeNode>();

                        foreach (MFTTreeNode RootNode in this.Roots)
            {
                AddNodeAndChildNodes(RootNode, AllNodes);
            }

           
            return AllNodes;
        }

        /// <summary>
        /// Recursive step: the node is added, then the method recurses into VisibleChildren when
        /// that collection is not null. A null collection marks a leaf.
        /// </summary>
        private void AddNodeAndChildNodes(MFTTreeNode Node, List<MFTTreeNode> NodeList)
        {
            NodeList.Add(Node);

            if(Node.VisibleChildren != null)
            {
                foreach (MFTTreeNode ChildNode in Node.VisibleChildren)
                {
                    AddNodeAndChildNodes(ChildNode, NodeList);
                }
            }
        }

        /// <summary>
        /// Brings one rule set node in line with the database after an external change. If the rule
        /// set row no longer exists, the computers branch is reloaded instead and the method
        /// returns. Otherwise the rule set object and its roots, rules and alert subtrees are
        /// re-synchronized. If the node is selected, the property sheet is then rebuilt, after a
        /// warning that pending edits will need to be re-entered.
        /// </summary>
        public void RefreshRuleSet(Guid RuleSetId)
        {
            int iSPIRet = 0;
            try
            {
                iSPIRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                // The visible-node snapshot is taken before the query, and the rule set node is
                // found in this list afterwards.
                List<MFTTreeNode> AllNodes = AllVisibleNodes();

                // First check if the ruleset has been removed

                RuleSet NewRuleSetEntity;
                using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                    // The row is read without tracking, because it is only tested for existence
                    // here.
                    NewRuleSetEntity = EntityHelper.ExecuteLinqQuery(() =>
                    EntitiesContext.RuleSets.AsNoTracking().Where(rs => rs.RuleSetId == RuleSetId).
                    FirstOrDefault(), "NewRuleSetEntity");

                    if (NewRuleSetEntity == null)
                    {
                        // Refresh it all for now
                        RefreshComputers(false);
                        // Returning inside the try still runs the finally block, so SPIExit is
                        // always paired with SPIEnter.
                        return;
                    }
                }

                // Also, since this might be a rule set change or a display option, refresh only the RuleSet object

                MFTTreeNode FoundRuleSetNode = AllNodes.Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RuleSet && ((RuleSetObject)n.NodeObject).RuleSetId == RuleSetId).FirstOrDefault();

                if(FoundRuleSetNode != null)
                {
                    ((RuleSetObject)FoundRuleSetNode.NodeObject).RefreshRuleSetEntity();
                    // Each of the three subtree refreshes returns early when its part of the node
                    // has not been loaded.
                    RefreshRuleSetRoots(FoundRuleSetNode);
                    RefreshRuleSetRules(FoundRuleSetNode);
                    RefreshRuleSetAlerts(FoundRuleSetNode);

                    // If this node is selected, ensure the correct properties page gets displayed

                    if(FoundRuleSetNode.IsSelected == true)
                    {
                        if(PropertySheetsItem != null && PropertySheetsItem.HasChanges == true)
                        {
                            // The alert only informs the user; the sheet item is then rebuilt from
                            // the refreshed object.
                            Globals.g_WPFThemes.DisplayAlert("The selected item has changes but is now being updated by an external change.  The changes you have made will need to be reentered.", null, null, WindowStartupLocation.CenterOwner, null, 400);
                        }

                        SetPropertySheet();

                      
                    }
                }
             }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iSPIRet);
            }
        }

        /// <summary>
        /// Refreshes one root path node, found among the visible nodes by RootPathId; nodes with a
        /// null NodeObject are skipped before the cast. If the node is selected, the same
        /// warn-then-rebuild step as RefreshRuleSet follows.
        /// </summary>
        public void RefreshRoot(Guid RootPathId)
        {
            int iSPIRet = 0;
            try
            {
                iSPIRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                List<MFTTreeNode> AllNodes = AllVisibleNodes();

                MFTTreeNode FoundRootNode = AllNodes.Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RootPath && n.NodeObject != null && ((RootPathObject)n.NodeObject).RootPathId == RootPathId).FirstOrDefault();

                if(FoundRootNode != null)
                {
                    FoundRootNode.RefreshEntity(true);

                    if (FoundRootNode.IsSelected == true)
                    {
                        if (PropertySheetsItem != null && PropertySheetsItem.HasChanges == true)
                        {
                            Globals.g_WPFThemes.DisplayAlert("The selected item has changes but is now being updated by an external change.  The changes you have made will need to be reentered.", null, null, WindowStartupLocation.CenterOwner, null, 400);
                        }

                        SetPropertySheet();
                    }
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iSPIRet);
            }
        }

        /// <summary>
        /// Reloads the computer lists of the hub, server, workstation and storage host folders
        /// under the computers and storage root, optionally selecting that root first. Returns
        /// immediately if the roots have not been built.
        /// </summary>
        public void RefreshComputers(bool SelectAllComputers)
        {
            int iSPIRet = 0;
            try
            {
                iSPIRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                if(m_ComputersAndStorageNode == null)
                {
                    return;
                }

                // If the computers and storage node is not selected then need to set the computer Node
                if (SelectAllComputers == true)
                {
                    m_ComputersAndStorageNode.IsSelected = true;
                }

                // Update the children if the folder node has been loaded

                foreach(MFTTreeNode Node in m_ComputersAndStorageNode.Children)
                {
                    ServerFolderObject ServerFolder = (ServerFolderObject)Node.NodeObject;

                    if(ServerFolder.FolderType == MFTEnums.ServerFolder_Types.Hubs ||
                        ServerFolder.FolderType == MFTEnums.ServerFolder_Types.Servers ||
                        ServerFolder.FolderType == MFTEnums.ServerFolder_Types.Workstations || 
                        ServerFolder.FolderType == MFTEnums.ServerFolder_Types.StoragHosts)
                    {
                        // The expansion state is saved, the node is collapsed while its children
                        // are cleared and reloaded, and then the state is restored, so an open
                        // folder stays open and a closed one stays closed.
                        bool savedExpanded = Node.IsExpanded;

                        // Collapse the node then clear the children and reload
                        Node.IsExpanded = false;

                        Node.Children.Clear();

                        // accessing the children will trigger the server query and expand the node
                        int childCount = Node.Children.Count;

                        // Restore the previous expansion state
                        Node.IsExpanded = savedExpanded;
                    }
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iSPIRet);
            }
        }


        /// <summary>
        /// Syncs one job group node with the database: the node is removed when the group row is
        /// gone and refreshed otherwise. A group that is not among the visible nodes is left alone.
        /// </summary>
        public void RefreshRuleSetGroups(Guid GroupId)
        {
            int iSPIRet = 0;
            try
            {
                iSPIRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                // Make sure
                List<MFTTreeNode> AllNodes = AllVisibleNodes();
                DesktopFolder GroupEntity = null;

                using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                    // Read without tracking; the result only decides between removing and
                    // refreshing the node.
                    GroupEntity = EntityHelper.ExecuteLinqQuery(() =>
                        EntitiesContext.DesktopFolders.AsNoTracking().Where(rs => rs.DesktopFolderId == GroupId).
                        FirstOrDefault(), "GroupEntity");
                }

                MFTTreeNode FoundGroupNode = AllNodes.Where(n => n.NodeType == MFTTreeNode.MFTNodeType.JobGroup && ((DesktopFolderObject)n.NodeObject).DesktopFolderId == GroupId).FirstOrDefault();

                if (FoundGroupNode != null)
                {
                    // If null - the node was deleted so remove it
                    if (GroupEntity == null)
                    {
                        FoundGroupNode.ParentNode.Children.Remove(FoundGroupNode);
                    }
                    else
                    {
                        FoundGroupNode.RefreshEntity(true);
                    }
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iSPIRet);
            }
        }
        /// <summary>
        /// Moves or replaces a root path in the tree; either argument may be null. The removal pass
        /// deletes every visible node of RootPathEntityToRemove, wherever it sits. The insert pass
        /// adds the new path, unselected, under each visible volume with the same VolumeId, then
        /// through AddDesktopTreeNode under its rule set's RootPaths node, where SelectNode keeps
        /// its default of true.
        /// </summary>
        public void AddAndRemoveRootPathFromTree(RootPathObject RootPathEntityToAdd, RootPathObject RootPathEntityToRemove)
        {
            try
            {
                List<MFTTreeNode> AllNodes = AllVisibleNodes();

                // Delete from any volume that may apply

                if (RootPathEntityToRemove != null)
                {
                    // Removal uses the snapshot taken at the start of the method; removing a node
                    // from its parent's Children does not alter that list.
                    foreach (MFTTreeNode VolNode in AllNodes.Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RootPath).ToList())
                    {
                        if (((RootPathObject)VolNode.NodeObject).RootPathId == RootPathEntityToRemove.RootPathId)
                        {
                            VolNode.ParentNode.Children.Remove(VolNode);
                        }
                    }
                }

                // Now insert

                if (RootPathEntityToAdd != null)
                {
                    foreach (MFTTreeNode VolNode in AllNodes.Where(n => n.NodeType == MFTTreeNode.MFTNodeType.Volume).ToList())
                    {
                        if (((VolumeObject)VolNode.NodeObject).VolumeId == RootPathEntityToAdd.VolumeId)
                        {
                            VolNode.AddNewNode(RootPathEntityToAdd, false);
                        }
                    }

                    // Add to the rule set

                    AddDesktopTreeNode(RootPathEntityToAdd, MFTTreeNode.MFTNodeType.RootPath);
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Removes the visible rule set node with the given id from its parent, without changing
        /// the selection.
        /// </summary>
        public void RemoveRuleSetNode(Guid RuleSetId)
        {
            try
            {
                // Find the matching rule set node and remove it.

                MFTTreeNode FoundRuleSetNode = AllVisibleNodes().
                    Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RuleSet && ((RuleSetObject)n.NodeObject).RuleSetId == RuleSetId).
                    FirstOrDefault();

                if(FoundRuleSetNode != null)
                {
                    FoundRuleSetNode.ParentNode.Children.Remove(FoundRuleSetNode);
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Removes the visible alert filter node with the given AlertDefnId and, if that node was
        /// selected, selects its parent. Only the first match is removed, even if the definition
        /// appears in more than one place.
        /// </summary>
        public void RemoveRuleSetAlertNode(Guid AlertDefnId)
        {
            try
            {
                // Find the matching rule set node and remove it.

                MFTTreeNode FoundAlertNode = AllVisibleNodes().
                    Where(n => n.NodeType == MFTTreeNode.MFTNodeType.AlertFilter && ((AlertDefnObj)n.NodeObject).AlertDefnId == AlertDefnId).
                    FirstOrDefault();

                if (FoundAlertNode != null)
                {
                    FoundAlertNode.ParentNode.Children.Remove(FoundAlertNode);

                    // Select the parent node

                    if(FoundAlertNode.IsSelected == true)
                    {
                        // IsSelected still reports the removed node's state, so it is read after
                        // the removal to decide whether the selection must move.
                        FoundAlertNode.ParentNode.IsSelected = true;
                    }
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }
        /// <summary>
        /// Applies a change notification for one object to the in-memory caches and the tree.
        /// PropertyType chooses rule set, root path or job group handling. Each branch looks the
        /// object up in its global dictionary and, on a miss, reads it from the database; it then
        /// either removes the node for a delete or copies the execution fields carried by the
        /// change. Early returns still run the finally block, which calls TreeSelectionChanged and
        /// closes the trace.
        /// </summary>
        public void UpdateObjectState(ObjectChange ObjectChange)
        {
            int ret = 0;
            try
            {
                ret = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                // One context serves all queries in this call and is disposed when the method
                // leaves the using block, including on an early return.
                using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                    // If this is a job group object the groupId will have been set in the object change object so
                    // that we don't have to query for the associated rule set if it is not locally cached and can be
                    // properly associated.

                    if(ObjectChange.JobGroup != null)
                    {
                        DesktopFolderObject groupItem = null;
                        // A group referenced by the change is looked up in the group cache and
                        // otherwise read from the database; the object built here is not added to
                        // the cache.
                        if (Globals.g_RuleSetGroupDictionary.TryGetValue(ObjectChange.JobGroup.GroupIdGuid, out groupItem) == false)
                        {
                            DesktopFolder GroupEntity = EntityHelper.ExecuteLinqQuery(() =>
                                EntitiesContext.DesktopFolders.AsNoTracking().Where(rs => rs.DesktopFolderId == ObjectChange.JobGroup.GroupIdGuid).
                                FirstOrDefault(), "GroupEntity");

                            if (GroupEntity != null)
                            {
                                // We don't need to insert the group in the cache because any rule set changes will be added

                                groupItem = new DesktopFolderObject(GroupEntity);
                            }
                        }
                    }

                    if (ObjectChange.PropertyType == SPIEnums.PropertyPageTypes.RuleSetProperties ||
                        ObjectChange.PropertyType == SPIEnums.PropertyPageTypes.RuleSetSchedule ||
                        ObjectChange.PropertyType == SPIEnums.PropertyPageTypes.RuleSetIntelligence)
                    {
                        // Find the item in the cache

                        RuleSetObject RuleSetItem = null;
                        // The change's RuleSetId keys g_RuleSetDictionary. A miss for a change
                        // that is not a delete means a rule set this desktop has not cached yet.
                        if (Globals.g_RuleSetDictionary.TryGetValue(ObjectChange.RuleSetId, out RuleSetItem) == false)
                        {
                            // If this is a delete event - just ignore the cache

                            if (((int)ObjectChange.Flags & 2) != 0)
                            {
                                return;
                            }

                            // Not found - then query the db and add it and update the tree

                            RuleSet RuleSetEntity = EntityHelper.ExecuteLinqQuery(() =>
                                EntitiesContext.RuleSets.AsNoTracking().Where(rs => rs.RuleSetId == ObjectChange.RuleSetId).
                                FirstOrDefault(), "RuleSetEntity");

                            if (RuleSetEntity == null)
                            {
                                return;
                            }

                            // The new object is cached under the same id, so later changes for
                            // this rule set take the cache-hit path.
                            RuleSetItem = new RuleSetObject(RuleSetEntity, RuleSetEntity.DesktopFolderId);

                            Globals.g_RuleSetDictionary.Add(ObjectChange.RuleSetId, RuleSetItem);

                            // Need to find the associated job group so that we can refresh it

                            MFTTreeNode FoundRuleSetGroup = AllVisibleNodes().
                                Where(n => n.NodeType == MFTTreeNode.MFTNodeType.JobGroup && ((DesktopFolderObject)n.NodeObject).DesktopFolderId == RuleSetEntity.DesktopFolderId).
                                FirstOrDefault();
                            
                            // Refreshing the visible job group that owns the rule set lets that
                            // node pick up its new member. If the group is not visible, no node is
                            // refreshed.
                            if(FoundRuleSetGroup != null)
                            {
                                FoundRuleSetGroup.RefreshEntity(true);
                            }
                        }

                        // If this is a delete event, remove it from the tree and return

                        if(((int)ObjectChange.Flags & 2) != 0)
                        {
                            // Find the matching rule set node and remove it.
                            MFTTreeNode FoundRuleSetNode = AllVisibleNodes().
                                Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RuleSet && ((RuleSetObject)n.NodeObject).RuleSetId == RuleSetItem.RuleSetId).
                                FirstOrDefault();

                            if (FoundRuleSetNode != null)
                            {
                                FoundRuleSetNode.ParentNode.Children.Remove(FoundRuleSetNode);
                            }
                        }
                        else
                        {
                            // See if we MUST refresh the entity, which means this was not just an execution state
                            bool ForceEntityRefresh = RuleSetItem.ObjectStatus != ObjectChange.NewStatus ? true : false;

                            // For performance a new DB query is not done, only the serialized fields updated.
                            RuleSetItem.ExecId = ObjectChange.ExecId;
                            RuleSetItem.LastStarted = ObjectChange.LastStarted;
                            RuleSetItem.NextExecution = ObjectChange.NextExecution;
                            RuleSetItem.ObjectStatus = ObjectChange.NewStatus;
                            // SetObjectImageName runs after the fields are copied, so the icon
                            // reflects the new status. ForceEntityRefresh was computed from the
                            // status before it was overwritten, so only a status change causes the
                            // full RefreshRuleSetEntity read below; a change with the same status
                            // updates only the copied fields.
                            RuleSetItem.SetObjectImageName();

                            if(ForceEntityRefresh == true)
                            {
                                RuleSetItem.RefreshRuleSetEntity();
                            }
                        }
                    }
                    else if (ObjectChange.PropertyType == SPIEnums.PropertyPageTypes.RootPathSettings)
                    {
                        // For root path changes, JobId carries the RootPathId that keys
                        // g_RootPathDictionary.
                        RootPathObject RootPathItem = null;
                        if (Globals.g_RootPathDictionary.TryGetValue(ObjectChange.JobId, out RootPathItem) == false)
                        {
                            // If this is a delete event - just ignore the cache

                            if (((int)ObjectChange.Flags & 2) != 0)
                            {
                                return;
                            }

                            // Not found - then query the db and add it and update the tree

                            RootPath RootPathEntity = EntityHelper.ExecuteLinqQuery(() =>
                                EntitiesContext.RootPaths.AsNoTracking().Where(rp => rp.RootPathId == ObjectChange.JobId && (rp.Flags & (int)SPIEnums.RootPathFlags.MarkedForDELETE) == 0).
                                FirstOrDefault(), "RootPathEntity");

                            // The query skips rows carrying the MarkedForDELETE flag, so a root
                            // path pending deletion returns here without being cached.
                            if (RootPathEntity == null)
                            {
                                return;
                            }

                            RuleSetObject RootPathRuleSet = null;

                            // The root path's rule set is resolved through the cache, and on a
                            // miss it is loaded and cached as well, because RootPathObject is
                            // constructed with its rule set object.
                            if(Globals.g_RuleSetDictionary.TryGetValue(RootPathEntity.RuleSetId, out RootPathRuleSet) == false)
                            {
                                // Not found - then query the db and add it and update the tree

                                RuleSet RuleSetEntity = EntityHelper.ExecuteLinqQuery(() =>
                                    EntitiesContext.RuleSets.AsNoTracking().Where(rs => rs.RuleSetId == ObjectChange.RuleSetId).
                                    FirstOrDefault(), "RuleSetEntity");

                                if (RuleSetEntity == null)
                                {
                                    return;
                                }

                                RootPathRuleSet = new RuleSetObject(RuleSetEntity, RuleSetEntity.DesktopFolderId);

                                Globals.g_RuleSetDictionary.Add(RootPathEntity.RuleSetId, RootPathRuleSet);
                            }

                            RootPathItem = new RootPathObject(RootPathEntity, RootPathEntity.RootPathId, RootPathRuleSet);

                            // The new object is cached under its RootPathId before the owning rule
                            // set node is refreshed to show it.
                            Globals.g_RootPathDictionary.Add(RootPathEntity.RootPathId, RootPathItem);

                            // Need to find the associated job group so that we can refresh it

                            MFTTreeNode FoundNode = AllVisibleNodes().
                                Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RuleSet && ((RuleSetObject)n.NodeObject).RuleSetId == RootPathItem.RuleSetId).
                                FirstOrDefault();

                            if (FoundNode != null)
                            {
                                FoundNode.RefreshEntity(true);
                            }
                        }

                        // If this is a delete event, remove it from the tree and return

                        if (((int)ObjectChange.Flags & 2) != 0)
                        {
                            // Find the matching rule set node and remove it.
                            MFTTreeNode FoundRootNode = AllVisibleNodes().
                                Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RootPath && ((RootPathObject)n.NodeObject).RootPathId == RootPathItem.RootPathId).
                                FirstOrDefault();

                            if (FoundRootNode != null)
                            {
                                FoundRootNode.ParentNode.Children.Remove(FoundRootNode);
                            }
                        }
                        else
                        {
                            // See if we MUST refresh the entity, which means this was not just an execution state
                            bool ForceEntityRefresh = RootPathItem.ObjectStatus != ObjectChange.NewStatus ? true : false;

                            // For performance a new DB query is not done, only the serialized fields updated.
                            RootPathItem.LastStarted = ObjectChange.LastStarted;
                            RootPathItem.NextExecution = ObjectChange.NextExecution;
                            RootPathItem.ObjectStatus = ObjectChange.NewStatus;
                            // Same status comparison as the rule set branch; a status change
                            // re-reads the root path entity.
                            RootPathItem.SetObjectImageName();

                            if(ForceEntityRefresh == true)
                            {
                                RootPathItem.RefreshRootPathEntity();
                            }
                        }
                    }
                    else if (ObjectChange.PropertyType == SPIEnums.PropertyPageTypes.JobGroupSchedule)
                    {
                        // Save this for establishing parents if the job group in the tree hasn't been loaded. SHOULD never happen since
                        // the group can't be created on the client.

                        Guid GroupId = ObjectChange.JobId;
                        // JobId is the default group id, replaced by the JobGroup's GroupIdGuid
                        // when the change carries one.
                        if(ObjectChange.JobGroup != null)
                        {
                            GroupId = ObjectChange.JobGroup.GroupIdGuid;
                        }
                        DesktopFolderObject groupItem = null;
                        if (Globals.g_RuleSetGroupDictionary.TryGetValue(GroupId, out groupItem) == false)
                        {
                            // If this is a delete event - just ignore the cache

                            if (((int)ObjectChange.Flags & 2) != 0)
                            {
                                return;
                            }

                            // Not found - then query the db and add it and update the tree

                            DesktopFolder DesktopFolderEntity = EntityHelper.ExecuteLinqQuery(() =>
                                EntitiesContext.DesktopFolders.AsNoTracking().Where(df => df.DesktopFolderId == GroupId).
                                FirstOrDefault(), "DesktopFolderEntity");

                            if (DesktopFolderEntity == null)
                            {
                                return;
                            }

                            // On a cache miss, the tree is refreshed at the right level and the
                            // method returns without updating cached state. An existing group node
                            // re-reads itself. Otherwise the parent group is refreshed, or the
                            // rule sets root when there is no parent, so the new group appears;
                            // that root is refreshed only if its children are already loaded.
                            List<MFTTreeNode> AllNodes = AllVisibleNodes();
                            // First see if this job group already exists in the tree.

                            MFTTreeNode FoundNode = AllNodes.
                                Where(n => n.NodeType == MFTTreeNode.MFTNodeType.JobGroup && ((DesktopFolderObject)n.NodeObject).DesktopFolderId == DesktopFolderEntity.DesktopFolderId).
                                FirstOrDefault();

                            // This happens if someone else creates a job group and sends this to all connections.

                            if (FoundNode != null)
                            {
                                FoundNode.RefreshEntity(true);
                            }
                            else
                            {
                                // If this has a parent then find the parent
                                if (DesktopFolderEntity.ParentFolderId != Guid.Empty)
                                {
                                    MFTTreeNode FoundParentNode = AllNodes.
                                        Where(n => n.NodeType == MFTTreeNode.MFTNodeType.JobGroup && ((DesktopFolderObject)n.NodeObject).DesktopFolderId == DesktopFolderEntity.ParentFolderId).
                                        FirstOrDefault();

                                    // If found
                                    if (FoundParentNode != null)
                                    {
                                        FoundParentNode.RefreshEntity(true);
                                    }
                                }
                                else  // Else to the default folder
                                {
                                    MFTTreeNode FoundParentNode = AllNodes.
                                        Where(n => n.NodeType == MFTTreeNode.MFTNodeType.Root && ((RootNodeObject)n.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.RuleSets).
                                        FirstOrDefault();

                                    // If found and loaded.
                                    if (FoundParentNode != null && FoundParentNode.ChildrenLoaded == true)
                                    {
                                        FoundParentNode.RefreshEntity(true);
                                    }
                                }
                            }



                            return;
                        }
                        
                        // If this is a delete event, remove it from the tree and return

                        if (((int)ObjectChange.Flags & 2) != 0)
                        {
                            // Find the matching rule set node and remove it.
                            MFTTreeNode FoundJobGroupNode = AllVisibleNodes().
                                Where(n => n.NodeType == MFTTreeNode.MFTNodeType.JobGroup && ((DesktopFolderObject)n.NodeObject).DesktopFolderId == GroupId).
                                FirstOrDefault();

                            if (FoundJobGroupNode != null)
                            {
                                FoundJobGroupNode.ParentNode.Children.Remove(FoundJobGroupNode);
                            }
                        }
                        else
                        {
                            // See if we MUST refresh the entity, which means this was not just an execution state
                            bool ForceEntityRefresh = groupItem.ObjectStatus != ObjectChange.NewStatus ? true : false;

                            // For performance a new DB query is not done, only the serialized fields updated.
                            groupItem.ExecId = ObjectChange.ExecId;
                            groupItem.LastStarted = ObjectChange.LastStarted;
                            groupItem.NextExecution = ObjectChange.NextExecution;
                            groupItem.ObjectStatus = ObjectChange.NewStatus;
                            // The status comparison, field copy and icon update follow the same
                            // pattern as the rule set branch.
                            groupItem.SetObjectImageName();

                            if(ForceEntityRefresh == true)
                            {
                                groupItem.RefreshDesktopFolderEntity();
                            }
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
                // Let the main form know it might need to change the toolbar

                Globals.g_MainWindow.TreeSelectionChanged();

                SPIBaseSource.cSPI.SPIExit(ret);
            }
        }

        #region Item Refreshers

        /// <summary>
        /// Re-synchronizes a rule set's root path nodes with the database by diffing. Nothing
        /// happens unless both the rule set node and its roots node have loaded children. Rows are
        /// keyed by RootPathId: nodes with no row are removed, matching ones are refreshed and
        /// dropped from the dictionary, and rows left over become new nodes. For example, nodes A
        /// and B against rows B and C remove A, refresh B and add C.
        /// </summary>
        public void RefreshRuleSetRoots(MFTTreeNode RuleSetNode)
        {
            try
            {
                // If the rule set roots were not loaded, then bail now.

                if(RuleSetNode.ChildrenLoaded == false || RuleSetNode.RuleSetRootsNode.ChildrenLoaded == false)
                {
                    return;
                }

                // First, create a dictionary of all the roots defined for this rule set.

                MFTTreeNode RootsNode = RuleSetNode.RuleSetRootsNode;
                RuleSetObject RuleSetItem = (RuleSetObject)RuleSetNode.NodeObject;

                if (RootsNode != null)
                {
                    if (RootsNode.ChildrenLoaded == true)
                    {
                        Dictionary<Guid, RootPath> RootPathDictionary = null;
                        using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                        {
                            MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                            // Backup roots and rows marked for deletion are excluded, so they
                            // count as absent and their nodes are removed.
                            RootPathDictionary = EntityHelper.ExecuteLinqQuery(() =>
                            EntitiesContext.RootPaths.AsNoTracking().
                            Where(rp => rp.RuleSetId == RuleSetItem.RuleSetId && !rp.IsBackupRoot && (rp.Flags & (int)SPIEnums.RootPathFlags.MarkedForDELETE) == 0).
                            ToDictionary(x => x.RootPathId),
                            "DbRootPaths");

                            if (RootPathDictionary.Count == 0)
                            {
                                // No rows means no root paths remain, so all nodes are dropped at
                                // once.
                                RootsNode.Children.Clear();
                                return;
                            }
                        }

                        // Also need to update the volume objects - but only update once.

                        List<long> ProcessedVolumes = new List<long>();

                        // If there are any existing node then sync them up first.

                        foreach (MFTTreeNode RootNode in RootsNode.Children.ToList())
                        {
                            // The loop iterates a ToList copy so nodes can be removed from
                            // Children inside it; enumerating the ObservableCollection itself
                            // while removing would throw.
                            RootPathObject CurrentRootPath = (RootPathObject)RootNode.NodeObject;

                            // Update the volume

                            if (!ProcessedVolumes.Contains(CurrentRootPath.VolumeId))
                            {
                                // ProcessedVolumes makes RefreshVolume run once per VolumeId, even
                                // when several root paths share a volume.
                                ProcessedVolumes.Add(CurrentRootPath.VolumeId);
                                RefreshVolume(CurrentRootPath.VolumeId);
                            }

                            // See if the root path is still in the config
                            RootPath DbRootPath = null;
                            if (!RootPathDictionary.TryGetValue(CurrentRootPath.RootPathId, out DbRootPath))
                            {
                                // Not found, so remove it.

                               RootsNode.Children.Remove(RootNode);
                            }
                            else
                            {
                                RootPathObject SyncRootItem = (RootPathObject)RootNode.NodeObject;
                                SyncRootItem.RefreshRootPathEntity();
                                // A surviving node's object is added to g_RootPathDictionary when
                                // absent, so the cache covers every root path shown here.
                                if(Globals.g_RootPathDictionary.ContainsKey(SyncRootItem.RootPathId) == false)
                                {
                                    Globals.g_RootPathDictionary.Add(SyncRootItem.RootPathId, SyncRootItem);
                                }
                                // Remove it from the dictionary since we don't need to add it
                                RootPathDictionary.Remove(DbRootPath.RootPathId);
                            }
                        }

                        // Any items left in the dictionary have to be added nodes to the tree

                        foreach (RootPath NewRoot in RootPathDictionary.Values)
                        {
                            // Make sure the volume gets refreshed

                            if (!ProcessedVolumes.Contains(NewRoot.VolumeId))
                            {
                                ProcessedVolumes.Add(NewRoot.VolumeId);
                                RefreshVolume(NewRoot.VolumeId);
                            }

                            // Instantiate or retrieve from the dictionary the root path item

                            RootPathObject FileItem = null;
                            // New rows reuse a cached RootPathObject when one exists, so one
                            // object per root path is kept across the tree; otherwise one is
                            // created and cached.
                            if (Globals.g_RootPathDictionary.TryGetValue(NewRoot.RootPathId, out FileItem) == false)
                            {
                                FileItem = new RootPathObject(NewRoot, NewRoot.RuleSetId, RuleSetItem);
                                Globals.g_RootPathDictionary.Add(NewRoot.RootPathId, FileItem);
                            }

                            // Added unselected, so the sync does not move the user's selection.
                            RootsNode.AddNewNode(FileItem, false);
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
        /// Applies the same diff as RefreshRuleSetRoots to the rules node, keyed by RuleId: stale
        /// nodes are removed, matching rule objects are refreshed, and the remaining rows become
        /// nodes. New RuleObjects take the rule set's permissions and the row's RuleNumber and are
        /// cached in g_RuleDictionary.
        /// </summary>
        public void RefreshRuleSetRules(MFTTreeNode RuleSetNode)
        {
            try
            {
                // If the rule set roots were not loaded, then bail now.

                if (RuleSetNode.ChildrenLoaded == false || RuleSetNode.RuleSetRulesNode.ChildrenLoaded == false)
                {
                    return;
                }

                // First, create a dictionary of all the roots defined for this rule set.

                MFTTreeNode RulesNode = RuleSetNode.RuleSetRulesNode;
                RuleSetObject RuleSetItem = (RuleSetObject)RuleSetNode.NodeObject;

                if (RulesNode != null)
                {
                    if (RulesNode.ChildrenLoaded == true)
                    {
                        Dictionary<Guid, MFTDbHubLib.Rule> RuleDictionary = null;
                        using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                        {
                            MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                            // All rules of the set are read, with no flag filter.
                            RuleDictionary = EntityHelper.ExecuteLinqQuery(() =>
                                EntitiesContext.Rules.AsNoTracking().
                                Where(r => r.RuleSetId == RuleSetItem.RuleSetId).
                                ToDictionary(x => x.RuleId),
                                "DbRules");


                            if (RuleDictionary.Count == 0)
                            {
                                RulesNode.Children.Clear();
                                return;
                            }
                        }

                        // If there are any existing node then sync them up first.

                        foreach (MFTTreeNode RuleNode in RulesNode.Children.ToList())
                        {
                            RuleObject CurrentRuleItem = (RuleObject)RuleNode.NodeObject;

                            // See if the Rule is still in the config
                            MFTDbHubLib.Rule DbRuleItem = null;
                            if (!RuleDictionary.TryGetValue(CurrentRuleItem.RuleId, out DbRuleItem))
                            {
                                // Not found, so remove it.
                                RulesNode.Children.Remove(RuleNode);
                            }
                            else
                            {
                                ((RuleObject)RuleNode.NodeObject).RefreshRuleEntity();
                                // Remove it from the dictionary since we don't need to add it
                                RuleDictionary.Remove(DbRuleItem.RuleId);
                            }
                        }

                        // Any items left in the dictionary have to be added nodes to the tree

                        foreach (MFTDbHubLib.Rule NewRule in RuleDictionary.Values)
                        {
                            // Instantiate or retrieve from the dictionary the root path item

                            RuleObject RuleItem = null;
                            // A cached rule object is reused rather than recreated when its RuleId
                            // is already in g_RuleDictionary.
                            if (Globals.g_RuleDictionary.TryGetValue(NewRule.RuleId, out RuleItem) == false)
                            {
                                RuleItem = new RuleObject(NewRule, RuleSetItem, RuleSetItem.Permissions, NewRule.RuleNumber);
                                Globals.g_RuleDictionary.Add(NewRule.RuleId, RuleItem);
                            }

                            RulesNode.AddNewNode(RuleItem, false);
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
        /// Diffs the rule set's alert nodes against the alert definitions linked to it through
        /// AlertFilters. Like the other refreshers, it does nothing until the rule set and its
        /// alerts node have loaded children, clears the node when no definitions remain, and adds
        /// new nodes unselected.
        /// </summary>
        public void RefreshRuleSetAlerts(MFTTreeNode RuleSetNode)
        {
            int ret = 0;
            try
            {
                ret = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                // If the rule set roots were not loaded, then bail now.

                if (RuleSetNode.ChildrenLoaded == false || RuleSetNode.RuleSetAlertsNode.ChildrenLoaded == false)
                {
                    return;
                }

                // First, create a dictionary of all the roots defined for this rule set.

                RuleSetObject RuleSetItem = (RuleSetObject)RuleSetNode.NodeObject;

   
                Dictionary<Guid, AlertDefn> AlertDefnDictionary = null;
                using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                    // The join yields one row per matching filter, so a definition with several
                    // filters for this set appears more than once. Distinct collapses those
                    // duplicates before ToDictionary, which would otherwise throw on the repeated
                    // AlertDefnId key.
                    AlertDefnDictionary = EntityHelper.ExecuteLinqQuery(() =>
                        EntitiesContext.AlertDefns.AsNoTracking().
                        Join(EntitiesContext.AlertFilters.AsNoTracking(), ad => ad.AlertDefnId, af => af.AlertDefnId, (ad, af) => new { ad, af }).
                        Where(h => h.af.RuleSetId == RuleSetItem.RuleSetId).Select(h => h.ad).Distinct().
                        ToDictionary(x => x.AlertDefnId),
                        "DbRules");
                
                    if (AlertDefnDictionary.Count == 0)
                    {
                        RuleSetNode.RuleSetAlertsNode.Children.Clear();
                        return;
                    }
                }

                // If there are any existing node then sync them up first.

                foreach (MFTTreeNode RuleSetNode2 in RuleSetNode.RuleSetAlertsNode.Children.ToList())
                {
                    AlertDefnObj CurrentAlertItem = (AlertDefnObj)RuleSetNode2.NodeObject;

                    // See if the Rule is still in the config
                    AlertDefn DbAlertItem = null;
                    if (!AlertDefnDictionary.TryGetValue(CurrentAlertItem.AlertDefnId, out DbAlertItem))
                    {
                        // Not found, so remove it.
                        RuleSetNode.RuleSetAlertsNode.Children.Remove(RuleSetNode2);
                    }
                    else
                    {
                        ((AlertDefnObj)RuleSetNode2.NodeObject).RefreshAlertDefnEntity();
                        // Remove it from the dictionary since we don't need to add it
                        AlertDefnDictionary.Remove(DbAlertItem.AlertDefnId);
                    }
                }

                // Any items left in the dictionary have to be added nodes to the tree

                foreach (AlertDefn NewAlert in AlertDefnDictionary.Values)
                {
                    AlertDefnObj AlertDefnItem = null;
                    // New alert definitions are not taken from any cache; each gets a fresh
                    // AlertDefnObj that inherits the rule set's permissions.
                    SPIEnums.PermissionGrantedFlags inheritedPermissions = RuleSetItem.Permissions;

                    AlertDefnItem = new AlertDefnObj(NewAlert, RuleSetItem.RuleSetId, inheritedPermissions, RuleSetItem);


                    RuleSetNode.RuleSetAlertsNode.AddNewNode(AlertDefnItem, false);
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(ret);
            }
        }

        /// <summary>
        /// Given a volume id, this refreshes, through EntityUpdated(true), the visible computer
        /// nodes whose ServerId matches the volume's server. A volume id with no row returns
        /// without changes.
        /// </summary>
        public void RefreshVolume(long VolumeId)
        {
            int iSPIRet = 0;
            try
            {
                iSPIRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.TraceLevel_1);

                List<MFTTreeNode> AllNodes = AllVisibleNodes();

                Volume VolEntity = null;
                using (MFTEntitiesWrapper MFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MFTEntitiesContext.MFTEntities;

                    // Read without tracking; only ServerId is used afterwards, to find the
                    // computer nodes.
                    VolEntity = EntityHelper.ExecuteLinqQuery(() =>
                    EntitiesContext.Volumes.AsNoTracking().Where(v => v.VolumeId == VolumeId).
                    FirstOrDefault(), "VolEntity");

                }
                if (VolEntity == null)
                {
                    return;
                }

                // Also, since this might be a rule set change or a display option, refresh only the object
                //here

                List<MFTTreeNode> FoundVolumNodes = AllNodes.Where(n => n.NodeType == MFTTreeNode.MFTNodeType.Computer && n.NodeObject != null &&  ((ServerObject)n.NodeObject).ServerId == VolEntity.ServerId).ToList();

                foreach (MFTTreeNode FoundNode in FoundVolumNodes)
                {
                    FoundNode.EntityUpdated(true);
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iSPIRet);
            }
        }

        /// <summary>
        /// Finds the visible job group node with the given id and calls EntityUpdated(true) on it.
        /// The trace name here is written as a literal rather than taken by reflection, in the same
        /// ModuleName-dot-method form.
        /// </summary>
        public void RefreshDesktopChildren(Guid DesktopFolderId)
        {
            int iSPIRet = 0;
            try
            {
                iSPIRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RefreshDesktopChildren", SPIBase.EnterExitTraceLevels.TraceLevel_1);

                List<MFTTreeNode> AllNodes = AllVisibleNodes();

                // First locate the target desktop folder

                MFTTreeNode FoundDestinationNode = AllNodes.Where(d => d.NodeType == MFTTreeNode.MFTNodeType.JobGroup && ((DesktopFolderObject)d.NodeObject).DesktopFolderId == DesktopFolderId).FirstOrDefault();
                FoundDestinationNode.EntityUpdated(true);
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iSPIRet);
            }
        }
        #endregion
        #region Helpers

        /// <summary>
        /// Chooses the property sheet object for the selected node by NodeType, in most cases
        /// refreshing its entity first so the sheet shows current data. The field is cleared
        /// directly and the value then assigned through PropertySheetsItem. Because the field is
        /// null at that point, the setter sees a change and notifies for any non-null object, even
        /// when the same object is selected again.
        /// </summary>
        private void SetPropertySheet()
        {
            try
            {

                m_PropertySheetItem = null;
                if (m_SelectedTreeItem != null)
                {
                    switch (m_SelectedTreeItem.NodeType)
                    {
                        case MFTTreeNode.MFTNodeType.Root:
                            PropertySheetsItem = (RootNodeObject)m_SelectedTreeItem.NodeObject;
                            break;

                        case MFTTreeNode.MFTNodeType.ServerFolder:
                            ServerFolderObject ServerItem = (ServerFolderObject)m_SelectedTreeItem.NodeObject;
                            ServerItem.RefreshServerFolderEntity();
                            PropertySheetsItem = ServerItem;
                            break;

                        case MFTTreeNode.MFTNodeType.JobGroup:
                            DesktopFolderObject RulesItem = (DesktopFolderObject)m_SelectedTreeItem.NodeObject;
                            RulesItem.RefreshDesktopFolderEntity();
                            PropertySheetsItem = RulesItem;
                            break;

                        // Interval sets, like root objects, are assigned without a refresh call.
                        case MFTTreeNode.MFTNodeType.IntervalSet:
                            IntervalSetObject ViewItem = (IntervalSetObject)m_SelectedTreeItem.NodeObject;
                            PropertySheetsItem = ViewItem;
                            break;

                        case MFTTreeNode.MFTNodeType.Interval:
                            IntervalObject IView = (IntervalObject)SelectedTreeItem.NodeObject;
                            IView.RefreshIntervalEntity();
                            PropertySheetsItem = IView;
                            break;

                        case MFTTreeNode.MFTNodeType.RuleSet:
                            RuleSetObject RProp = (RuleSetObject)m_SelectedTreeItem.NodeObject;
                            RProp.RefreshRuleSetEntity();
                            PropertySheetsItem = RProp;
                            break;

                        case MFTTreeNode.MFTNodeType.Rule:
                            RuleObject RuleItem = (RuleObject)SelectedTreeItem.NodeObject;
                            RuleItem.RefreshRuleEntity();
                            PropertySheetsItem = RuleItem;
                            break;

                        case MFTTreeNode.MFTNodeType.Schedule:
                            ScheduleObject ScheduleItem = (ScheduleObject)SelectedTreeItem.NodeObject;
                            ScheduleItem.RefreshScheduleEntity();
                            PropertySheetsItem = ScheduleItem;
                            break;

                        case MFTTreeNode.MFTNodeType.Computer:
                            ServerObject CompItem = (ServerObject)SelectedTreeItem.NodeObject;
                            CompItem.RefreshServerEntity();
                            PropertySheetsItem = CompItem;
                            break;

                        case MFTTreeNode.MFTNodeType.ListenConfig:
                            ListenObject ConfigItem = (ListenObject)SelectedTreeItem.NodeObject;
                            ConfigItem.RefreshAgentConfigEntity();
                            PropertySheetsItem = ConfigItem;
                            break;

                        case MFTTreeNode.MFTNodeType.Connection:
                            ConnectionObject ConnItem = (ConnectionObject)SelectedTreeItem.NodeObject;
                            ConnItem.RefreshAgentConectionEntity();
                            PropertySheetsItem = ConnItem;
                            break;

                        case MFTTreeNode.MFTNodeType.RootPath:
                            RootPathObject PathItem = (RootPathObject)SelectedTreeItem.NodeObject;
                            PathItem.RefreshRootPathEntity();
                            PropertySheetsItem = PathItem;
                            break;

                        case MFTTreeNode.MFTNodeType.Volume:
                            VolumeObject VolumeItem = (VolumeObject)SelectedTreeItem.NodeObject;
                            VolumeItem.RefreshVolumeEntity();
                            PropertySheetsItem = VolumeItem;
                            break;

                        case MFTTreeNode.MFTNodeType.AlertFilter:

                            // This node is on the tree in multiple locations but the context only needs the filter name
                            // and lookup for the properties
                            if(m_SelectedTreeItem.ParentNode.ParentNode.NodeType != MFTTreeNode.MFTNodeType.RuleSet)
                            {
                                // Returning here leaves PropertySheetsItem as the null set
                                // directly in the field above, without a change notification.
                                return;
                            }

                            AlertDefnObj AFilterItem = (AlertDefnObj)SelectedTreeItem.NodeObject;
                            AFilterItem.RefreshAlertDefnEntity();
                            PropertySheetsItem = AFilterItem;

                            break;

                        case MFTTreeNode.MFTNodeType.Trigger:
                            TriggerObject TriggerItem = (TriggerObject)m_SelectedTreeItem.NodeObject;
                            TriggerItem.RefreshTriggerEntity();
                            PropertySheetsItem = TriggerItem;
                            break;

                        case MFTTreeNode.MFTNodeType.TriggerAction:
                            TriggerActionObject TriggerActionItem = (TriggerActionObject)m_SelectedTreeItem.NodeObject;
                            TriggerActionItem.RefreshTriggerActionEntity();
                            PropertySheetsItem = TriggerActionItem;
                            break;

                        case MFTTreeNode.MFTNodeType.TriggerEvent:
                            TriggerEventObject TriggerEventItem = (TriggerEventObject)m_SelectedTreeItem.NodeObject;
                            TriggerEventItem.RefreshTriggerEventEntity();
                            PropertySheetsItem = TriggerEventItem;
                            break;

                        case MFTTreeNode.MFTNodeType.TriggerEventGroup:
                            TriggerEventGroupObject TriggerEventGroupItem = (TriggerEventGroupObject)m_SelectedTreeItem.NodeObject;
                            TriggerEventGroupItem.RefreshTriggerEventGroupEntity();
                            PropertySheetsItem = TriggerEventGroupItem;
                            break;

                        default:
                            PropertySheetsItem = null;
                            break;
                    }
                }
                else
                {
                    PropertySheetsItem = null;
                }

            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Depth-first search for the folder whose ServerFolderId equals the server's. It starts
        /// from the children of ParentFolderNode and descends into each non-matching server folder
        /// before trying the next sibling. Nodes that are not server folders are neither matched
        /// nor descended into. Returns null when no folder matches.
        /// </summary>
        private MFTTreeNode FindParentComputerFolder(ServerObject NewServer, MFTTreeNode ParentFolderNode)
        {
            // Seek the list for the next folder level

            MFTTreeNode retVal = null;
            foreach (MFTTreeNode Node in ParentFolderNode.Children)
            {
                if (Node.NodeType == MFTTreeNode.MFTNodeType.ServerFolder)
                {
                    if (((ServerFolderObject)Node.NodeObject).ServerFolderId == NewServer.ServerFolderId)
                    {
                        retVal = Node;
                        break;
                    }
                    else
                    {
                        // Not found here, search lower levels
                        retVal = FindParentComputerFolder(NewServer, Node);
                        if (retVal != null)
                        {
                            break;
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reloads the scheduling objects of every visible rule set, root path and job group node;
        /// nodes not in the visible list are skipped.
        /// </summary>
        public void UpdateScheduleDisplayObjects()
        {
            foreach (MFTTreeNode NodeItem in AllVisibleNodes().Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RootPath || n.NodeType == MFTTreeNode.MFTNodeType.RuleSet ||
                                                                            n.NodeType == MFTTreeNode.MFTNodeType.JobGroup).ToList())
            {

                // ToList fixes the set of nodes before the loop, and the same NodeType that
                // selected each node decides which object class it is cast to.
                if (NodeItem.NodeType == MFTTreeNode.MFTNodeType.RuleSet)
                {
                    ((RuleSetObject)NodeItem.NodeObject).LoadSchedulingObjects();
                }
                else if (NodeItem.NodeType == MFTTreeNode.MFTNodeType.RootPath)
                {
                    ((RootPathObject)NodeItem.NodeObject).LoadSchedulingObjects();
                }
                else if (NodeItem.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                {
                    ((DesktopFolderObject)NodeItem.NodeObject).LoadSchedulingObjects();
                }
            }
        }
        #endregion
    }
}
