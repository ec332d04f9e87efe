using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MFTDbHubLib;
using Trigger = MFTDbHubLib.Trigger;
using TriggerAction = MFTDbHubLib.TriggerAction;
using MFTObjSecurityLib;
using WelreRix;
using System.Data.Entity;
using SPIStdEnumLib;
using LandaRia;
using System.Reflection;

namespace MFTDesktop
{
    /// <summary>
    /// Nodes form a tree only through m_ParentMFTTreeNode and m_Children. Change notices are raised
    /// by property name through NotifyPropertyChanged, so the WPF bindings for selection,
    /// expansion, label text, children and launch status re-read their values.
    /// </summary>
    public class MFTTreeNode : INotifyPropertyChanged
    {
        // -------------------------------------------------------------------
        // --------------- public MFTTreeNode interface ---------------
        // -------------------------------------------------------------------

        string ModuleName = "MFTTreeNode";

        /// <summary>
        /// Only stores the three references and builds the trace prefix; no children, permissions
        /// or root type are computed here, since all of them are filled lazily on first read.
        /// </summary>
        public MFTTreeNode(MFTTreeNode ParentNode, MFTObject MFTObject, MFTNodeType NodeType)
        {
            try
            {
                m_ParentMFTTreeNode = ParentNode;
                m_NodeObject = MFTObject;
                m_NodeType = NodeType;
                // Reading ObjectName dereferences the object, so a null MFTObject throws at this
                // point. The catch block reports the exception and rethrows it, so the caller
                // never receives a half-built node.
                ModuleName = String.Format("MFTTreeNode[{0}]", m_NodeObject.ObjectName);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }
        /// <summary>
        /// Null for nodes created with no parent. Several members (Permissions, CanCreateRule,
        /// CanDeleteObject, EntityIsReadOnly for intervals) dereference it or its parent without a
        /// check, so those node types must sit under a parent.
        /// </summary>
        public MFTTreeNode ParentNode
        {
            get { return m_ParentMFTTreeNode; }
        }
        /// <summary>
        /// True only when at least one child is present. A node whose load produced no rows
        /// therefore still counts as not loaded: Children queries again on its next read, and a
        /// refresh with RefreshOnly set returns early for it.
        /// </summary>
        public bool ChildrenLoaded
        {
            get
            {
                return (m_Children.Count > 0);
            }
        }

        /// <summary>
        /// Read-only status is decided per node type from the wrapped object. CanDeleteObject and
        /// CanCreateInterval read it, so changing a case here changes which Delete and New Interval
        /// menu items appear.
        /// </summary>
        public bool EntityIsReadOnly
        {
            get
            {
                bool IsReadOnly = false;
                switch (NodeType)
                {
                    // A folder whose id is Guid.Empty is a placeholder rather than a stored
                    // folder, so it cannot be edited.
                    case MFTNodeType.JobGroup:
                        {
                            DesktopFolderObject Obj = (DesktopFolderObject)m_NodeObject;
                            IsReadOnly = (Obj.DesktopFolderId == Guid.Empty);
                        }
                        break;
                    // Of the folder types tested, only those outside Hub, HubInTrash, CloudFolder
                    // and Trash are editable; a Normal folder, for example, returns false.
                    case MFTNodeType.ServerFolder:
                        {
                            ServerFolderObject serverFolder = (ServerFolderObject)m_NodeObject;
                            IsReadOnly =
                                serverFolder.FolderType == MFTEnums.ServerFolder_Types.Hub ||
                                serverFolder.FolderType == MFTEnums.ServerFolder_Types.HubInTrash ||
                                serverFolder.FolderType == MFTEnums.ServerFolder_Types.CloudFolder ||
                                serverFolder.FolderType == MFTEnums.ServerFolder_Types.Trash;
                        }
                        break;
                    case MFTNodeType.Interval:
                        {
                            IntervalObject Obj = (IntervalObject)m_NodeObject;
                            // Requires a parent, which for an interval is its IntervalSet node.
                            // The parent's read-only status carries down, so every interval inside
                            // the always-on set or a placeholder set is read-only as well.
                            IsReadOnly = (Obj.IntervalId == Guid.Empty || m_ParentMFTTreeNode.EntityIsReadOnly);
                        }
                        break;
                    case MFTNodeType.IntervalSet:
                        {
                            IntervalSetObject Obj = (IntervalSetObject)m_NodeObject;
                            // A placeholder set (empty id) and the set whose id equals
                            // AlwaysOnIntervalId cannot be edited.
                            IsReadOnly = (Obj.IntervalSetId == Guid.Empty || Obj.IntervalSetId == MFTEnums.AlwaysOnIntervalId);
                        }
                        break;
                    case MFTNodeType.RuleSet:
                        {
                            IsReadOnly = false;
                        }
                        break;
                    case MFTNodeType.Schedule:
                        {
                            ScheduleObject Obj = (ScheduleObject)m_NodeObject;
                            // Only the schedule whose id equals ManualStartScheduleId is
                            // protected; every other schedule is editable.
                            IsReadOnly = (Obj.ScheduleId == MFTEnums.ManualStartScheduleId);
                        }
                        break;
                    case MFTNodeType.Rule:
                        {
                            IsReadOnly = false;
                        }
                        break;
                    case MFTNodeType.Computer:
                        {
                            ServerObject Obj = (ServerObject)m_NodeObject;
                            IsReadOnly = false;
                            // A computer that is the hub server cannot be edited; all other
                            // computers can.
                            if (Obj.IsHubServer)
                                IsReadOnly = true;
                        }
                        break;
                    case MFTNodeType.ListenConfig:
                        {
                            IsReadOnly = false;
                        }
                        break;
                    case MFTNodeType.Connection:
                        {
                            IsReadOnly = false;
                        }
                        break;
                    case MFTNodeType.RootPath:
                        {
                            IsReadOnly = false;
                        }
                        break;
                    case MFTNodeType.Volume:
                        {
                            // Volumes are never editable from the tree.
                            IsReadOnly = true;
                        }
                        break;
                    case MFTNodeType.AlertFilter:
                        {
                            IsReadOnly = false;
                        }
                        break;
                    case MFTNodeType.Trigger:
                        {
                            IsReadOnly = false;
                        }
                        break;
                    case MFTNodeType.TriggerAction:
                        {
                            IsReadOnly = false;
                        }
                        break;
                    case MFTNodeType.TriggerEventGroup:
                        {
                            IsReadOnly = false;
                        }
                        break;
                    case MFTNodeType.TriggerEvent:
                        {
                            IsReadOnly = false;
                        }
                        break;
                    // Reached by Root, None, SMTPServer, FtpProxyServer and StorageAccount nodes,
                    // so all of those are treated as read-only.
                    default:
                        IsReadOnly = true;
                        break;
                }
                return (IsReadOnly);
            }
        }
        public MFTNodeType NodeType
        {
            get { return m_NodeType; }
        }
        /// <summary>
        /// The root category of a Root node, read from its RootNodeObject and cached in
        /// m_RootNodeType. For any other node type it stays Undefined.
        /// </summary>
        public RootNode.RootNodeTypes RootNodeType
        {
            get
            {
                // Undefined marks "not yet computed". A Root node whose RootNode itself reports
                // Undefined therefore repeats this lookup on every read.
                if (m_RootNodeType == RootNode.RootNodeTypes.Undefined)
                {
                    if (NodeType == MFTNodeType.Root)
                    {
                        RootNodeObject rootNodeObject = (RootNodeObject)m_NodeObject;
                        RootNode rn = rootNodeObject.RootNode;
                        // The cast above requires a Root node to wrap a RootNodeObject; every Root
                        // node created in this class does.
                        m_RootNodeType = rn.NodeType;
                    }
                }
                return (m_RootNodeType);
            }
        }
        /// <summary>
        /// Set by the Children getter when a RuleSet node builds its three grouping nodes.
        /// RefreshChildrenForRuleSet dereferences these three without a null check, so it may only
        /// run after that load; EntityUpdated ensures this by calling it only when ChildrenLoaded
        /// is true.
        /// </summary>
        internal MFTTreeNode RuleSetRootsNode { get; set; }
        internal MFTTreeNode RuleSetRulesNode { get; set; }
        internal MFTTreeNode RuleSetAlertsNode{ get; set; }
        /// <summary>
        /// Assigning a different object calls EntityUpdated(false). That raises TreeNodeText and
        /// ShowLaunchStatus and clears the cached permissions, while leaving the children alone.
        /// Assigning the same reference does nothing.
        /// </summary>
        public MFTObject NodeObject
        {
            get { return m_NodeObject; }
            set
            {
                if (value != m_NodeObject)
                {
                    m_NodeObject = value;
                    EntityUpdated(false);
                }
            }
        }
        /// <summary>
        /// Setting true first expands the parent, whose IsExpanded setter continues upward, so the
        /// newly selected node becomes visible. ShowLaunchStatus is raised together with IsSelected
        /// so that bindings re-read it after each change of selection.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return (m_IsSelected);
            }
            set
            {
                if (value != m_IsSelected)
                {
                    if (value && m_ParentMFTTreeNode != null)
                        m_ParentMFTTreeNode.IsExpanded = true;
                    m_IsSelected = value;
                    NotifyPropertyChanged("IsSelected");
                    NotifyPropertyChanged("ShowLaunchStatus");
                }
            }
        }

        /// <summary>
        /// Expanding propagates to the parent; collapsing affects only this node. The setter does
        /// nothing when the value is unchanged, so the upward walk stops at the first ancestor that
        /// is already expanded or at a node with no parent.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return (m_IsExpanded);
            }
            set
            {
                if (value != m_IsExpanded)
                {
                    m_IsExpanded = value;
                    if (m_IsExpanded)
                    {
                        if (m_ParentMFTTreeNode != null)
                            m_ParentMFTTreeNode.IsExpanded = true;
                    }

                    NotifyPropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>
        /// Effective rights of the current user for this node, cached until EntityUpdated clears
        /// _PermissionsSet. Most node types copy their parent's rights, so computing them walks up
        /// the tree, and every such node needs a parent. A node type with no branch below has no
        /// rights.
        /// </summary>
        public SPIEnums.PermissionGrantedFlags Permissions
        {
            get
            {
                // Only a node whose cache flag is clear computes anything; otherwise the value
                // from the last computation is returned unchanged.
                if (!_PermissionsSet) 
                {
                    // Each computation starts from no rights, so a right revoked since the last
                    // one is not ORed back in by the branches below.
                    _Permissions = SPIEnums.PermissionGrantedFlags.None;
                    // Top-level categories take their rights directly from the security service
                    // for their desktop root type. Grouping roots inside a job or computer
                    // (RootPaths, Rules, AlertFilters, VolumeAndShares and the connection roots)
                    // fall to the else branch and copy their parent.
                    if (NodeType == MFTNodeType.Root)
                    {
                        // This local shadows the NodeType property for the rest of this block, so
                        // inside it NodeType means the desktop root type passed to
                        // EffectiveRights, not this node's MFTNodeType.
                        MFTEnums.DesktopRootNodeTypes NodeType = MFTEnums.DesktopRootNodeTypes.Undefined;
                        if (RootNodeType == RootNode.RootNodeTypes.IntervalSets)
                            NodeType = MFTEnums.DesktopRootNodeTypes.IntervalSets;
                        else if (RootNodeType == RootNode.RootNodeTypes.RuleSets)
                            NodeType = MFTEnums.DesktopRootNodeTypes.RuleSets;
                        else if (RootNodeType == RootNode.RootNodeTypes.Schedules)
                            NodeType = MFTEnums.DesktopRootNodeTypes.Schedules;
                        else if (RootNodeType == RootNode.RootNodeTypes.ComputersAndStorage)
                            NodeType = MFTEnums.DesktopRootNodeTypes.ComputersAndStorage;
                        else if (RootNodeType == RootNode.RootNodeTypes.Restores)
                            NodeType = MFTEnums.DesktopRootNodeTypes.Restores;
                        else if (RootNodeType == RootNode.RootNodeTypes.Triggers)
                            NodeType = MFTEnums.DesktopRootNodeTypes.Triggers;
                        else if (RootNodeType == RootNode.RootNodeTypes.TriggerEventGroups)
                            NodeType = MFTEnums.DesktopRootNodeTypes.TriggerEventGroups;
                        else
                        {
                            // Returning here skips setting _PermissionsSet, so these grouping
                            // roots ask their parent again on every read. The parent normally
                            // answers from its own cache, so the cost is one call per level.
                            _Permissions = ParentNode.Permissions;
                            return (_Permissions);
                        }

                        if (RootNodeType != RootNode.RootNodeTypes.Undefined)
                        {
                            // All ids are empty and only the category is passed, so the result is
                            // the current user's rights on that whole top-level category, computed
                            // for the user's security groups.
                            _Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, NodeType,
                                                                                 0, Guid.Empty, Guid.Empty,
                                                                                 Globals.CurUserSecurityGroups);
                        }
                    }
                    else if (NodeType == MFTNodeType.AlertFilter)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.Connection)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.JobGroup)
                    {
                        DesktopFolderObject obj = (DesktopFolderObject)NodeObject;
                        // With inheritance on, the parent's rights form the base and the folder's
                        // own grants are ORed on top, so inheriting can only add rights. For
                        // example, a parent granting Read and a folder granting Write gives
                        // Read|Write. With inheritance off, only the folder's own grants apply.
                        if (obj.InheritSecurity)
                            _Permissions = ParentNode.Permissions;

                        _Permissions |= Globals.g_ObjSecurity.EffectiveRights(obj.DesktopFolderId, Guid.Empty, MFTEnums.DesktopRootNodeTypes.Undefined,
                                                                              0, Guid.Empty, Guid.Empty,
                                                                              Globals.CurUserSecurityGroups);
                    }
                    else if (NodeType == MFTNodeType.FtpProxyServer)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.Interval)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.IntervalSet)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.ListenConfig)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.RootPath)
                    {
                        // Inheritance for a root path is a bit in the entity's Flags rather than a
                        // property. Its parent node is the grouping root, which in turn copies the
                        // RuleSet node above it.
                        RootPathObject obj = (RootPathObject)NodeObject;
                        if ((obj.RootPathEntity.Flags & (int)MFTEnums.RootPathFlags.InheritRuleSetSecurity) != 0)
                            _Permissions = ParentNode.Permissions;

                        // The root path id goes in the fifth argument, so the lookup is for grants
                        // on that root path alone, which are then ORed onto any inherited rights.
                        _Permissions |= Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, MFTEnums.DesktopRootNodeTypes.Undefined,
                                                                              0, obj.RootPathId, Guid.Empty,
                                                                              Globals.CurUserSecurityGroups);
                    }
                    else if (NodeType == MFTNodeType.Rule)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.RuleSet)
                    {
                        RuleSetObject obj = (RuleSetObject)NodeObject;
                        // Same pattern as for job groups, except that the job id goes in the
                        // second argument of the lookup.
                        if (obj.InheritSecurity)
                            _Permissions = ParentNode.Permissions;

                        _Permissions |= Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, obj.RuleSetId, MFTEnums.DesktopRootNodeTypes.Undefined,
                                                                              0, Guid.Empty, Guid.Empty,
                                                                              Globals.CurUserSecurityGroups);
                    }
                    else if (NodeType == MFTNodeType.Schedule)
                    {
                        // A schedule does not read its parent node. With inheritance on, the
                        // Schedules category type is passed together with the schedule id; with
                        // inheritance off, the type stays Undefined and only the schedule id is
                        // given.
                        MFTEnums.DesktopRootNodeTypes NodeType = MFTEnums.DesktopRootNodeTypes.Undefined;
                        ScheduleObject obj = (ScheduleObject)NodeObject;
                        if (obj.InheritSecurity)
                            NodeType = MFTEnums.DesktopRootNodeTypes.Schedules;
                        
                        _Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, NodeType,
                                                                              0, Guid.Empty, obj.ScheduleId,
                                                                              Globals.CurUserSecurityGroups);
                    }
                    else if (NodeType == MFTNodeType.Computer)
                    {
                        // Same pattern as for schedules, using the ComputersAndStorage category
                        // and the integer ServerId in the fourth argument.
                        MFTEnums.DesktopRootNodeTypes NodeType = MFTEnums.DesktopRootNodeTypes.Undefined;
                        ServerObject obj = (ServerObject)NodeObject;
                        if (obj.InheritSecurity)
                            NodeType = MFTEnums.DesktopRootNodeTypes.ComputersAndStorage;

                        _Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, NodeType,
                                                                              obj.ServerId, Guid.Empty, Guid.Empty,
                                                                              Globals.CurUserSecurityGroups);
                    }
                    else if (NodeType == MFTNodeType.ServerFolder)
                        _Permissions = ParentNode.Permissions;

                    else if (NodeType == MFTNodeType.SMTPServer)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.StorageAccount)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.Volume)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.Trigger)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.TriggerAction)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.TriggerEvent)
                        _Permissions = ParentNode.Permissions;
                    else if (NodeType == MFTNodeType.TriggerEventGroup)
                        _Permissions = ParentNode.Permissions;
                 
               
                    // The flag is set after any of the branches above, including those that only
                    // copied the parent's rights. A copied value therefore stays here until this
                    // node's own EntityUpdated runs; clearing the parent's cache does not clear
                    // this node's cache.
                    _PermissionsSet = true;
                }

                return (_Permissions);
            }
        }
        /// <summary>
        /// Returns the backing collection without loading anything, unlike Children, so bindings or
        /// code that read it never cause a database query.
        /// </summary>
        public ObservableCollection<MFTTreeNode> VisibleChildren
        {
            get
            {
                return (m_Children);
            }
        }
        /// <summary>
        /// Loads children only while the collection is empty; once anything is in it, that
        /// collection is returned as it stands. To reload, clear m_Children first, as EntityUpdated
        /// does for simple types, or use a refresh method to reconcile.
        /// </summary>
        public ObservableCollection<MFTTreeNode> Children
        {
            get
            {
                ObservableCollection<MFTTreeNode> returnCollection = null;

                returnCollection = m_Children;
                // returnCollection is the same instance as m_Children, so the early return and the
                // final return hand out the same collection.
                if (m_Children.Count > 0)
                    return (returnCollection);

                int CallTrace = 0;
                try
                {
                    // SPIEnter returns a handle that SPIExit in the finally block closes;
                    // CallTrace starts at 0 so the finally block also runs if SPIEnter itself
                    // throws.
                    CallTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodInfo.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Methods);

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Loading children for NodeType={0}, ObjectName={1}",
                                                            NodeType, m_NodeObject.ObjectName), true, true);

                    // A Root node builds children of one type chosen from its root category. A
                    // category not listed below leaves ChildNodeType at its default, None.
                    if (m_NodeType == MFTNodeType.Root)
                    {
                        // -------------------------------------------------------------------
                        // --------------- Populate children for Root node list ---------------
                        // -------------------------------------------------------------------

                        MFTNodeType ChildNodeType = default(MFTNodeType);
                        // The four cloud and FTP categories all produce Computer children, so
                        // storage accounts and FTP servers appear as Computer nodes under their
                        // provider root.
                        if (RootNodeType == RootNode.RootNodeTypes.ComputersAndStorage)
                            ChildNodeType = MFTNodeType.ServerFolder;
                        else if (RootNodeType == RootNode.RootNodeTypes.RuleSets)
                            ChildNodeType = MFTNodeType.JobGroup;
                        else if (RootNodeType == RootNode.RootNodeTypes.Schedules)
                            ChildNodeType = MFTNodeType.Schedule;
                        else if (RootNodeType == RootNode.RootNodeTypes.IntervalSets)
                            ChildNodeType = MFTNodeType.IntervalSet;
                        else if (RootNodeType == RootNode.RootNodeTypes.RootPaths)
                            ChildNodeType = MFTNodeType.RootPath;
                        else if (RootNodeType == RootNode.RootNodeTypes.Rules)
                            ChildNodeType = MFTNodeType.Rule;
                        else if (RootNodeType == RootNode.RootNodeTypes.InboundConnections)
                            ChildNodeType = MFTNodeType.ListenConfig;
                        else if (RootNodeType == RootNode.RootNodeTypes.OutboundConnections)
                            ChildNodeType = MFTNodeType.Connection;
                        else if (RootNodeType == RootNode.RootNodeTypes.VolumeAndShares)
                            ChildNodeType = MFTNodeType.Volume;
                        else if (RootNodeType == RootNode.RootNodeTypes.AlertFilters)
                            ChildNodeType = MFTNodeType.AlertFilter;
                        else if (RootNodeType == RootNode.RootNodeTypes.AmazonStorage)
                            ChildNodeType = MFTNodeType.Computer;
                        else if (RootNodeType == RootNode.RootNodeTypes.AzureStorage)
                            ChildNodeType = MFTNodeType.Computer;
                        else if (RootNodeType == RootNode.RootNodeTypes.GoogleStorage)
                            ChildNodeType = MFTNodeType.Computer;
                        else if (RootNodeType == RootNode.RootNodeTypes.FTP)
                            ChildNodeType = MFTNodeType.Computer;
                        else if (RootNodeType == RootNode.RootNodeTypes.Restores)
                            ChildNodeType = MFTNodeType.RuleSet;
                        else if (RootNodeType == RootNode.RootNodeTypes.TriggerEventGroups)
                            ChildNodeType = MFTNodeType.TriggerEventGroup;
                        else if (RootNodeType == RootNode.RootNodeTypes.Triggers)
                            ChildNodeType = MFTNodeType.Trigger;

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Loading children for RootNodeType={0}, ChildType={1}",
                                                                RootNodeType, ChildNodeType), true, true); ;


                        // The objects come from RootNode.Children, which decides what each
                        // category contains; this node only wraps each one in a child node of the
                        // chosen type.
                        RootNodeObject obj = (RootNodeObject)NodeObject;
                        foreach (MFTObject mftObject in obj.RootNode.Children)
                        {
                            // Only real top-level folders are kept here: a folder with an empty id
                            // or with a parent is skipped. Nested folders appear instead under
                            // their parent's JobGroup node, which loads them in
                            // RefreshChildrenForDesktopFolder.
                            if (ChildNodeType == MFTNodeType.JobGroup)
                            {
                                DesktopFolderObject Folder = (DesktopFolderObject)mftObject;
                                if (Folder.DesktopFolderId == Guid.Empty || Folder.ParentFolderId != Guid.Empty)
                                    continue;
                            }

                            m_Children.Add(new MFTTreeNode(this, mftObject, ChildNodeType));
                        }
                    }
                    else if (NodeType == MFTNodeType.IntervalSet)
                        RefreshChildrenForIntervalSet(false);
                    else if (NodeType == MFTNodeType.JobGroup)
                        RefreshChildrenForDesktopFolder(false);
                    else if (NodeType == MFTNodeType.ServerFolder)
                        RefreshChildrenForServerFolder(false);
                    else if (NodeType == MFTNodeType.RuleSet)
                    {
                        // -------------------------------------------------------------------
                        // --------------- Populate children for RuleSet node type ---------------
                        // -------------------------------------------------------------------

                        RootNodeObject RootPathObj = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.RootPaths, m_NodeObject));
                        // Each grouping root wraps a RootNode that carries this job's object, so
                        // when the grouping node's own children load, RootNode can list the root
                        // paths, rules or alert filters belonging to this job.
                        MFTTreeNode RootPathNode = new MFTTreeNode(this, RootPathObj, MFTNodeType.Root);
                        m_Children.Add(RootPathNode);
                        // These three references let RefreshChildrenForRuleSet reach the grouping
                        // nodes directly instead of searching m_Children by category.
                        RuleSetRootsNode = RootPathNode;

                        RootNodeObject RuleObj = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.Rules, m_NodeObject));
                        RootPathNode = new MFTTreeNode(this, RuleObj, MFTNodeType.Root);
                        m_Children.Add(RootPathNode);
                        RuleSetRulesNode = RootPathNode;

                        RootNodeObject AlertFilterObj = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.AlertFilters, m_NodeObject));
                        RootPathNode = new MFTTreeNode(this, AlertFilterObj, MFTNodeType.Root);
                        m_Children.Add(RootPathNode);
                        RuleSetAlertsNode = RootPathNode;
                    }

                    else if (NodeType == MFTNodeType.Rule || NodeType == MFTNodeType.RootPath)
                        ;   //no children!
                    else if (NodeType == MFTNodeType.Computer)
                    {
                        // -------------------------------------------------------------------
                        // --------------- Populate children for Computer Node  ---------------
                        // -------------------------------------------------------------------
                        ServerObject serverObj = (ServerObject)NodeObject;

                        // Every computer gets a Volumes grouping node. The inbound and outbound
                        // connection groups are added only for storage type Unknown and when
                        // CanCreateConnection holds, which also requires write permission;
                        // UpdateServerNodes adds or removes them later when these conditions
                        // change.
                        RootNodeObject VolumesRootNodeObj = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.VolumeAndShares, m_NodeObject));
                        MFTTreeNode VolumesRootNode = new MFTTreeNode(this, VolumesRootNodeObj, MFTNodeType.Root);
                        m_Children.Add(VolumesRootNode);

                        if (serverObj.StorageType == MFTEnums.StorageTypes.Unknown && CanCreateConnection)
                        {

                            RootNodeObject ListenRootNodeObj = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.InboundConnections, m_NodeObject));
                            VolumesRootNode = new MFTTreeNode(this, ListenRootNodeObj, MFTNodeType.Root);
                            m_Children.Add(VolumesRootNode);

                            RootNodeObject ConnectionsRootNodeObj = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.OutboundConnections, m_NodeObject));
                            VolumesRootNode = new MFTTreeNode(this, ConnectionsRootNodeObj, MFTNodeType.Root);
                            m_Children.Add(VolumesRootNode);
                        }
					}
                    else if (NodeType == MFTNodeType.Volume)
                        ;   //no children!
                    else if (NodeType == MFTNodeType.Trigger)
                    {
                        // Trigger actions are read straight from the database, ordered by
                        // ActionSeq, in a context that the using block disposes once the loop
                        // ends.
                        TriggerObject TriggerItem = (TriggerObject)m_NodeObject;

                        MFTTreeNode nodeItem = null;
                        using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                        {
                            // The ascending ActionSeq order here matches the insertion order used
                            // by AddNewNode for TriggerActionObject, so actions added later fall
                            // into the same sequence.
                            foreach (TriggerAction DbActionItem in EntitiesWrapper.MFTEntities.TriggerActions.Where(fn => (fn.TriggerId == TriggerItem.TriggerId)).OrderBy(fn => fn.ActionSeq))
                            {
                                TriggerActionObject ActionItem = new TriggerActionObject(DbActionItem, DbActionItem.TriggerId, DbActionItem.ActionSeq);

                                // Create a node and add to children list                       
                                nodeItem = new MFTTreeNode(this, ActionItem, MFTNodeType.TriggerAction);
                                m_Children.Add(nodeItem);
                            }
                        }
                    }
                    else if (NodeType == MFTNodeType.TriggerAction)
                    {
                        ;
                    }
                    else if (NodeType == MFTNodeType.TriggerEventGroup)
                    {
                        // Events are read without any ordering, and AddNewNode for events appends,
                        // so their display order is whatever the query returns.
                        TriggerEventGroupObject TriggerEventGroupItem = (TriggerEventGroupObject)m_NodeObject;

                        MFTTreeNode nodeItem = null;
                        using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                        {
                            foreach (TriggerEvent DbChild in EntitiesWrapper.MFTEntities.TriggerEvents.Where(fn => (fn.TriggerEventGroupId == TriggerEventGroupItem.TriggerEventGroupId)))
                            {
                                TriggerEventObject dbItem = new TriggerEventObject(DbChild, DbChild.TriggerEventGroupId);

                                // Create a node and add to children list                       
                                nodeItem = new MFTTreeNode(this, dbItem, MFTNodeType.TriggerEvent);
                                m_Children.Add(nodeItem);
                            }
                        }
                    }
                    else if (NodeType == MFTNodeType.TriggerEvent)
                    {
                        ;
                    }
                    else
                        ;
                }
                catch (Exception ex)
                {
                    // Exceptions are reported and not rethrown. The getter then returns whatever
                    // children were added before the failure, and because the count may still be
                    // 0, the next read tries the load again.
                    Globals.g_WPFThemes.DebugNotify(ex);
                }
                finally
                {
                    SPIBaseSource.cSPI.SPIExit(CallTrace);
                }
               
                return (m_Children);
            }
        }
        /// <summary>
        /// Builds the context menu for this node from the Can* properties. Items appear in a fixed
        /// order: creation items first, then rescan, start schedule, the delete group, move, status
        /// and job log.
        /// </summary>
        public List<TreeContextMenuItem> ContextMenuItems
        {
            get
            {
                // When the flag is set, the saved list, which may be null, is returned without
                // rebuilding.
                if (ContextMenuItems_Initialized)
                    return (ContextMenuItems_SavedContextMenuItems);

                int CallTrace = 0;
                try
                {
                    CallTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ContextMenuItems", SPIBase.EnterExitTraceLevels.Methods);
                    // Each build starts from a fresh list, so items from an earlier build never
                    // carry over.
                    ContextMenuItems_SavedContextMenuItems = new List<TreeContextMenuItem>();

                    TreeContextMenuItem ContextMenuItem = null;

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        if (this.NodeType == MFTNodeType.Root)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("ContextMenuItems Root NodeObject.NodeType={0}, TreeNodeText={1}", this.RootNodeType.ToString(), this.NodeObject.TreeNodeText), true, true);
                        else if (this.NodeType == MFTNodeType.ServerFolder)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("ContextMenuItems Server.FolderType={0}, TreeNodeText={1}", ((ServerFolderObject)NodeObject).FolderType.ToString(), this.NodeObject.TreeNodeText), true, true);
                        else
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("ContextMenuItems NodeType={0}, TreeNodeText={1}", this.NodeType.ToString(), this.NodeObject.TreeNodeText), true, true);
                    }

                    // The same New Job item serves both job groups and the Restores category; only
                    // its text and icon change for Restores.
                    if (this.CanCreateRuleSet)
                    {
                        string Text = "New Job";
                        string ImageName = "RuleSetIcon";
                        if (NodeType == MFTNodeType.Root && RootNodeType == RootNode.RootNodeTypes.Restores)
                        {
                            Text = "New Restore Job";
                            ImageName = "RestoreIcon";
                        }
                        ContextMenuItem = new TreeContextMenuItem(Key: "newruleset", Text: Text, 
                            ImageName: ImageName, IsSeparator: false, ItemVisibility: Visibility.Visible, Command: RoutedCommands.NewRuleSet);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    // The write bit is tested directly here; on a Rule node, New Rule becomes a
                    // parent item with no command of its own, and both of its sub-items invoke the
                    // same NewRule command, which can tell them apart by their keys.
                    if ((SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0)
                    {
                        if (NodeType == MFTNodeType.RuleSet || (NodeType == MFTNodeType.Root && RootNodeType == RootNode.RootNodeTypes.Rules))
                        {
                            ContextMenuItem = new TreeContextMenuItem("newrule", "New Rule", "RuleIcon", 
                                false, Visibility.Visible, RoutedCommands.NewRule);
                            this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                        }
                        else if (NodeType == MFTNodeType.Rule)
                        {
                            ContextMenuItem = new TreeContextMenuItem("newrule", "New Rule", "RuleIcon", 
                                false, Visibility.Visible, null);
                            this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);

                            TreeContextMenuItem SubContextItem = new TreeContextMenuItem("insertbefore", "Insert Before", "", false, Visibility.Visible, RoutedCommands.NewRule);
                            ContextMenuItem.SubItems.Add("insertbefore", SubContextItem);
                            SubContextItem = new TreeContextMenuItem("insertafter", "Insert After", "", false, Visibility.Visible, RoutedCommands.NewRule);
                            ContextMenuItem.SubItems.Add("insertafter", SubContextItem);
                        }
                    }

                    if (this.CanCreateRootPath)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newrootpath", "New Root Path", "RootPathIcon", 
                            false, Visibility.Visible, RoutedCommands.NewRootPath);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    else if (NodeType == MFTNodeType.RuleSet || (NodeType == MFTNodeType.Root && RootNodeType == RootNode.RootNodeTypes.RuleSets))
                    {
                        ContextMenuItem = new TreeContextMenuItem("newrootpath", "New Root Path", "RootPathIcon", 
                            false, Visibility.Visible, RoutedCommands.NewRootPath);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanCreateAlertFilter)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newalertfilter", "New Alert Filter", "AlertFilterIcon", 
                            false, Visibility.Visible, RoutedCommands.NewAlertFilter);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanCreateInterval)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newinterval", "New Interval", "IntervalIcon",
                            false, Visibility.Visible, RoutedCommands.NewInterval);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    // For a ServerFolder node the folder is the node itself; for a cloud provider
                    // root it is the parent folder under which RefreshChildrenForServerFolder
                    // created that root. For a Computer node, folder stays null and no item is
                    // added here, even though CanCreateComputer is true.
                    if (CanCreateComputer)
                    {
                        // -------------------------------------------------------------------
                        // --------------- Determine the Server RootNode.NodeType ---------------
                        // -------------------------------------------------------------------
                        ServerFolderObject folder = null;
                        RootNode rootNode = null;
                        if (NodeType == MFTNodeType.ServerFolder)
                            folder = (ServerFolderObject)NodeObject;
                        else if (NodeType == MFTNodeType.Root)
                        {
                            folder = (ServerFolderObject)ParentNode.NodeObject;
                            if (NodeType == MFTNodeType.Root)
                                rootNode = ((RootNodeObject)NodeObject).RootNode;
                        }

                        if (folder != null)
                        {
                            // On the cloud folder itself rootNode is null, so every provider
                            // sub-item is offered; on a provider root only that provider's
                            // sub-item is offered. For example, on the AmazonStorage root the menu
                            // holds only "New Amazon Storage Account".
                            if (folder.FolderType == MFTEnums.ServerFolder_Types.CloudFolder)
                            {
                                ContextMenuItem = new TreeContextMenuItem("newstorageaccount", "New Storage Account", "VolumeIcon", 
                                    false, Visibility.Visible, null);                               
                                this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);

                                TreeContextMenuItem SubContextItem = null;
                                if (rootNode == null || rootNode.NodeType == RootNode.RootNodeTypes.AzureStorage)
                                {
                                    SubContextItem = new TreeContextMenuItem(Key: "azurestorage", Text: "New Azure Storage Account", ImageName: "VolumeIcon",
                                        IsSeparator: false, ItemVisibility: Visibility.Visible, Command: RoutedCommands.NewStorageAccount);
                                    ContextMenuItem.SubItems.Add(SubContextItem.Key, SubContextItem);
                                }
                                if (rootNode == null || rootNode.NodeType == RootNode.RootNodeTypes.AmazonStorage)
                                {
                                    SubContextItem = new TreeContextMenuItem(Key: "amazonstorage", Text: "New Amazon Storage Account", ImageName: "VolumeIcon",
                                        IsSeparator: false, ItemVisibility: Visibility.Visible, Command: RoutedCommands.NewStorageAccount);
                                    ContextMenuItem.SubItems.Add(SubContextItem.Key, SubContextItem);
                                }
								// The Google sub-item is offered only when alpha features are
								// displayed, matching RefreshChildrenForServerFolder, which
								// creates the Google provider root only under the same flag.
								if (Globals.g_DisplayAlphaFeatures)
								{
									if (rootNode == null || rootNode.NodeType == RootNode.RootNodeTypes.GoogleStorage)
									{
										SubContextItem = new TreeContextMenuItem(Key: "googlestorage", Text: "New Google Storage Account", ImageName: "VolumeIcon",
											IsSeparator: false, ItemVisibility: Visibility.Visible, Command: RoutedCommands.NewStorageAccount);
										ContextMenuItem.SubItems.Add(SubContextItem.Key, SubContextItem);
									}
								}
								if (rootNode == null || rootNode.NodeType == RootNode.RootNodeTypes.FTP)
                                {
                                    SubContextItem = new TreeContextMenuItem(Key: "ftp", Text: "New FTP Server", ImageName: "VolumeIcon",
                                        IsSeparator: false, ItemVisibility: Visibility.Visible, Command: RoutedCommands.NewStorageAccount);
                                    ContextMenuItem.SubItems.Add(SubContextItem.Key, SubContextItem);
                                }
                            }
                            else
                            {
                                // A folder other than the cloud folder gets a plain New Computer
                                // item.
                                ContextMenuItem = new TreeContextMenuItem("newserver", "New Computer", "ServerRackIcon", 
                                    false, Visibility.Visible, RoutedCommands.NewServer);
                                this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                            }
                        }
                    }
                    if (CanCreateListen)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newlistenconfig", "New Inbound Connection", "ListenIcon", 
                            false, Visibility.Visible, RoutedCommands.NewListenConfig);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanCreateConnection)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newconnection", "New Outbound Connection", "ConnectionIcon", 
                            false, Visibility.Visible, RoutedCommands.NewConnection);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanCreateSchedule)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newschedule", "New Schedule", "ScheduleWaitingIcon", 
                            false, Visibility.Visible, RoutedCommands.NewSchedule);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanCreateIntervalSet)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newintervalset", "New Interval Set", "IntervalSetIcon", 
                            false, Visibility.Visible, RoutedCommands.NewIntervalSet);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanCreateRuleSetFolder)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newdesktopfolder", "New Job Group", "FolderIcon", 
                            false, Visibility.Visible, RoutedCommands.NewDesktopFolder);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanCreateEndpointGroup)
                    {
                        TreeContextMenuItem temp = new TreeContextMenuItem("newendpointgroup", "New Endpoint Group", "EndpointGroupIcon",
                            false, Visibility.Visible, RoutedCommands.NewEndpointGroup);
                        this.ContextMenuItems_SavedContextMenuItems.Add(temp);
                    }
                    if (CanCreateComputerFolder)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newserverfolder", "New Computer Group", "FolderIcon", 
                            false, Visibility.Visible, RoutedCommands.NewServerFolder);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanCreateTrigger)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newtrigger", "New Trigger", "TriggerIcon",
                            false, Visibility.Visible, RoutedCommands.NewTrigger);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanCreateTriggerAction)
                    {
                        // The TriggerAction case repeats the pattern used for rules: a parent item
                        // with no command and Insert Before and Insert After sub-items, both bound
                        // to NewTriggerAction.
                        if (NodeType == MFTNodeType.Trigger)
                        {
                            ContextMenuItem = new TreeContextMenuItem("newtriggeraction", "New Trigger Action", "TriggerActionIcon",
                            false, Visibility.Visible, RoutedCommands.NewTriggerAction);
                            this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                        }
                        else if (NodeType == MFTNodeType.TriggerAction)
                        {
                            ContextMenuItem = new TreeContextMenuItem(Key: "newtriggeraction", Text: "New Trigger Action", ImageName: "TriggerActionIcon",
                                                                      IsSeparator: false, ItemVisibility: Visibility.Visible, Command: null);
                            TreeContextMenuItem SubContextItem = new TreeContextMenuItem(Key: "insertbefore", Text: "Insert Before", ImageName: "TriggerActionIcon",
                                                                      IsSeparator: false, ItemVisibility: Visibility.Visible, Command: RoutedCommands.NewTriggerAction);
                            ContextMenuItem.SubItems.Add("insertbefore", SubContextItem);
                            SubContextItem = new TreeContextMenuItem(Key: "insertafter", Text: "Insert After", ImageName: "TriggerActionIcon",
                                                                     IsSeparator: false, ItemVisibility: Visibility.Visible, Command: RoutedCommands.NewTriggerAction);
                            ContextMenuItem.SubItems.Add("insertafter", SubContextItem);

                            this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);

                        }
                    }
                    if (CanCreateTriggerEventGroups)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newtriggereventgroup", "New Trigger Event Group", "TriggerEventGroupIcon",
                            false, Visibility.Visible, RoutedCommands.NewTriggerEventGroup);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanCreateTriggerEvent)
                    {
                        ContextMenuItem = new TreeContextMenuItem("newtriggerevent", "New Trigger Event", "TriggerEventIcon",
                            false, Visibility.Visible, RoutedCommands.NewTriggerEvent);
                        this.ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    // A job gets two rescan items, one for a folder scan of its root paths and one
                    // for a state scan.
                    if (CanRescanRootPath)
                    {
                        ContextMenuItem = new TreeContextMenuItem("rescan", "Force a folder scan of each root path", "",
                            false, Visibility.Visible, RoutedCommands.RescanRootPaths);
                        ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);

                        ContextMenuItem = new TreeContextMenuItem("rescanstate", "Force a state scan of the job", "",
                            false, Visibility.Visible, RoutedCommands.StateScanRequest);
                        ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);

                    }
                    if (CanStartSchedule)
                    {
                        ContextMenuItem = new TreeContextMenuItem("startschedule", "Start Schedule", "",
                            false, Visibility.Visible, RoutedCommands.StartSchedule);
                        ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanDeleteObject)
                    {
                        // The separator is added only together with Delete in this branch, so
                        // Delete is set apart from the items above it.
                        ContextMenuItem = new TreeContextMenuItem("sep1", "", "", true, Visibility.Visible, null);
                        ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);

                        ContextMenuItem = new TreeContextMenuItem("delete", "Delete", "ActionDeleteIcon", false,
                            Visibility.Visible, ApplicationCommands.Delete);
                        ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    else if (NodeType == MFTNodeType.Rule || NodeType == MFTNodeType.RootPath || NodeType == MFTNodeType.RuleSet)
                    {
                        ContextMenuItem = new TreeContextMenuItem("delete", "Delete", "ActionDeleteIcon", false,
                            Visibility.Visible, ApplicationCommands.Delete);
                        ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }

                    if (CanMoveRuleSet)
                    {
                        ContextMenuItem = new TreeContextMenuItem("move", "Move...", "", false,
                            Visibility.Visible, RoutedCommands.MoveToFolderNode);
                        ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }


                    if (CanDisplayStatus)
                    {
                        ContextMenuItem = new TreeContextMenuItem("detailedstatus", "Detailed Status", "MFTStatusDIcon",
                            false, Visibility.Visible, RoutedCommands.LaunchDetailStatus);
                        ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }
                    if (CanDisplayJobLog)
                    {
                        ContextMenuItem = new TreeContextMenuItem("joblobdisplay", "Display Job Log", "MftStatusIcon",
                            false, Visibility.Visible, RoutedCommands.LaunchJobLog);
                        ContextMenuItems_SavedContextMenuItems.Add(ContextMenuItem);
                    }

                }
                catch (Exception ex)
                {
                    Globals.g_WPFThemes.DebugNotify(ex);
                }
                finally
                {
                    // An empty list is replaced by null, so callers and bindings receive null
                    // rather than an empty menu when no item applies.
                    if (ContextMenuItems_SavedContextMenuItems.Count == 0)
                        ContextMenuItems_SavedContextMenuItems = null;
                    SPIBaseSource.cSPI.SPIExit(CallTrace);
                }
                return (ContextMenuItems_SavedContextMenuItems);
            }
        }
        /// <summary>
        /// Only raises TreeNodeText so the bound label is re-read; children, permissions and launch
        /// status are not touched.
        /// </summary>
        public void NotifyPropChanged(bool FromOptions = false)
        {
            NotifyPropertyChanged("TreeNodeText");
        }
        /// <summary>
        /// Raises the label notice, optionally reconciles loaded children, raises ShowLaunchStatus
        /// and clears this node's permission cache, in that order. Children that were never loaded
        /// are left alone, because they load fresh when first read.
        /// </summary>
        public void EntityUpdated(bool RefreshChildren)
        {
            try
            {
                NotifyPropertyChanged("TreeNodeText");
                if (RefreshChildren && ChildrenLoaded)
                {
                    // Types with a refresh method keep their existing child nodes, including
                    // selection and expansion, and update them in place. All other types lose
                    // their children and reload them on the next read of Children.
                    if (NodeType == MFTNodeType.JobGroup)
                        RefreshChildrenForDesktopFolder(RefreshOnly: true);
                    else if (NodeType == MFTNodeType.RuleSet)
                        RefreshChildrenForRuleSet(RefreshOnly: true);
                    else if (NodeType == MFTNodeType.IntervalSet)
                        RefreshChildrenForIntervalSet(RefreshOnly: true);
                    else if (NodeType == MFTNodeType.ServerFolder)
                        RefreshChildrenForServerFolder(RefreshOnly: true);
                    else if (NodeType == MFTNodeType.Computer)
                        RefreshChildrenForServer();
                    else if (NodeType == MFTNodeType.Root && ((RootNodeObject)NodeObject).RootNodeType == RootNode.RootNodeTypes.RuleSets)
                        RefreshChildrenForRuleSetsRoot();
                    else
                    {
                        // Clearing empties the collection, so ChildrenLoaded becomes false and the
                        // Children getter runs its full load again on the next read; raising
                        // Children prompts the binding to make that read.
                        m_Children.Clear();
                        NotifyPropertyChanged("Children");
                    }
                }
                NotifyPropertyChanged("ShowLaunchStatus");

                // Only this node's cache is cleared; descendants keep their cached rights until
                // their own EntityUpdated runs.
                _PermissionsSet = false;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Reloads the wrapped object's data through its type-specific refresh method, then calls
        /// EntityUpdated. Types not listed below, such as Computer and the trigger types, skip the
        /// reload but still get the notices and, by default, the child refresh.
        /// </summary>
        public void RefreshEntity(bool RefreshChildren = true)
        {
            try
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("{0}.RefreshEntity NodeType={1}, RefreshChildren={2}", ModuleName, NodeType, RefreshChildren),
                                                    true, true);

                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    if (NodeType == MFTNodeType.ServerFolder)
                    {
                        ServerFolderObject obj = (ServerFolderObject)m_NodeObject;
                        obj.RefreshServerFolderEntity();
                    }
                    else if (NodeType == MFTNodeType.IntervalSet)
                    {
                        IntervalSetObject obj = (IntervalSetObject)m_NodeObject;
                        obj.RefreshIntervalSetEntity();
                    }
                    else if (NodeType == MFTNodeType.Interval)
                    {
                        IntervalObject obj = (IntervalObject)m_NodeObject;
                        obj.RefreshIntervalEntity();

                        // Refreshing an interval also refreshes the IntervalSet object held by the
                        // parent node, so this requires the parent to wrap an IntervalSetObject.
                        IntervalSetObject obj2 = (IntervalSetObject)m_ParentMFTTreeNode.NodeObject;
                        obj2.RefreshIntervalSetEntity();
                    }
                    else if (NodeType == MFTNodeType.RuleSet)
                    {
                        RuleSetObject obj = (RuleSetObject)m_NodeObject;
                        obj.RefreshRuleSetEntity();
                    }
                    else if (NodeType == MFTNodeType.Rule)
                    {
                        RuleObject obj = (RuleObject)this.NodeObject;
                        obj.RefreshRuleEntity();
                    }
                    else if (NodeType == MFTNodeType.Connection)
                    {
                        ConnectionObject obj = (ConnectionObject)m_NodeObject;
                        obj.RefreshAgentConectionEntity();
                    }
                    else if (m_NodeType == MFTNodeType.JobGroup)
                    {
                        DesktopFolderObject obj = (DesktopFolderObject)m_NodeObject;
                        obj.RefreshDesktopFolderEntity();
                    }
                    else if (m_NodeType == MFTNodeType.RootPath)
                    {
                        RootPathObject obj = (RootPathObject)m_NodeObject;
                        obj.RefreshRootPathEntity();
                    }
                    else if (m_NodeType == MFTNodeType.Schedule)
                    {
                        ScheduleObject obj = (ScheduleObject)m_NodeObject;
                        obj.RefreshScheduleEntity();
                    }
                    else if (m_NodeType == MFTNodeType.ListenConfig)
                    {
                        ListenObject obj = (ListenObject)m_NodeObject;
                        obj.RefreshAgentConfigEntity();
                    }
                    else if (m_NodeType == MFTNodeType.Volume)
                    {
                        VolumeObject obj = (VolumeObject)m_NodeObject;
                        obj.RefreshVolumeEntity();
                    }
                }

                // Runs after the using block has disposed its context, so EntityUpdated and the
                // refresh methods it calls open their own contexts.
                EntityUpdated(RefreshChildren);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        // To add nodes to the tree
        public void AddNewNode(ServerFolderObject NewServerFolder, bool SelectNode = true)
        {
            try
            {
                int i = 0;
                // Reading Children loads the existing children first, so the new folder is placed
                // among them instead of becoming the only child. Every child must wrap a
                // ServerFolderObject, or the cast below throws, the exception is reported and
                // nothing is added.
                if (Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        ServerFolderObject current = (ServerFolderObject)node.NodeObject;
                        if (current.ServerFolderId == Guid.Empty)
                            continue;

                        if (current.ServerFolderId == NewServerFolder.ServerFolderId)
                        {
                            // ORing with SelectNode means this can only turn selection on. With
                            // SelectNode false the same value is assigned back, and the setter
                            // does nothing.
                            node.IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            // Ordering is by name without case and only among folders of the same
                            // type; a folder of another type never stops the scan. For example,
                            // with Normal folders "alpha" and "Delta", a new Normal folder
                            // "charlie" stops at "Delta" and is inserted at index 1.
                            if (current.FolderType == NewServerFolder.FolderType &&
                                String.Compare(((ServerFolderObject)node.NodeObject).FolderName, NewServerFolder.FolderName, true) > 0)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewServerFolder, MFTNodeType.ServerFolder);
                // When the loop ran to the end, i equals the count, and Insert at that index
                // appends.
                m_Children.Insert(i, nodeItem);
                // Selecting the new node also expands this node and its ancestors through the
                // IsSelected setter.
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode ServerFolderObject ServerFolderId={0}, ObjectName={1}",
                                                        NewServerFolder.ServerFolderId, NewServerFolder.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        public void AddNewNode(DesktopFolderObject NewDesktopFolder, bool SelectNode = true)
        {
            try
            {
                // The folder is registered in the shared folder dictionary before the tree is
                // touched, so other code can find it by id even if the insertion below fails.
                if (!Globals.g_RuleSetGroupDictionary.ContainsKey(NewDesktopFolder.DesktopFolderId))
                    Globals.g_RuleSetGroupDictionary.Add(NewDesktopFolder.DesktopFolderId, NewDesktopFolder);

                int i = 0;
                // Unlike some overloads, this one reads m_Children, so it does not trigger a load.
                // On a node that has not loaded its children, the new folder becomes the only
                // child, and because Children loads only while empty, the remaining folders will
                // not be loaded afterwards; read Children first if the full list is wanted.
                if (m_Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        // Job groups sort before jobs: the scan stops at the first RuleSet child,
                        // so a new folder never lands among the jobs.
                        if (node.NodeType == MFTNodeType.RuleSet)
                            break;     // insert before ruleset items...

                        DesktopFolderObject current = (DesktopFolderObject)node.NodeObject;
                        if (current.DesktopFolderId == Guid.Empty)     // not real MFT entity
                            continue;

                        if (current.DesktopFolderId == NewDesktopFolder.DesktopFolderId)
                        {
                            node.IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            if (String.Compare(((DesktopFolderObject)node.NodeObject).ObjectName, NewDesktopFolder.ObjectName, true) > 0)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewDesktopFolder, MFTNodeType.JobGroup);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode DesktopFolderObject DesktopFolderId={0}, ObjectName={1}",
                                                        NewDesktopFolder.DesktopFolderId, NewDesktopFolder.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Interval sets are ordered by name without case, and placeholder sets with an empty id
        /// are skipped during the scan.
        /// </summary>
        public void AddNewNode(IntervalSetObject NewIntervalSet, bool SelectNode = true)
        {
            try
            {
                int i = 0;
                if (Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        IntervalSetObject current = (IntervalSetObject)node.NodeObject;
                        if (current.IntervalSetId == Guid.Empty)     // not real MFT entity
                            continue;

                        if (current.IntervalSetId == NewIntervalSet.IntervalSetId)
                        {
                            node.IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            if (String.Compare(((IntervalSetObject)node.NodeObject).ObjectName, NewIntervalSet.ObjectName, true) > 0)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewIntervalSet, MFTNodeType.IntervalSet);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode IntervalSetObject IntervalSetId={0}, ObjectName={1}",
                                                        NewIntervalSet.IntervalSetId, NewIntervalSet.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Intervals are ordered by start time and compared against every child, with no
        /// placeholder check. Equal start times go after the existing ones; for example, with
        /// children starting at 08:00 and 12:00, a new interval starting at 10:00 is inserted at
        /// index 1.
        /// </summary>
        public void AddNewNode(IntervalObject NewInterval, bool SelectNode = true)
        {
            try
            {
                int i = 0;
                if (m_Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        IntervalObject current = (IntervalObject)node.NodeObject;
                        if (current.IntervalId == NewInterval.IntervalId)
                        {
                            m_Children[i].IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            if (NewInterval.StartTime < current.StartTime)
                                break;
                        }
                    }
                }

                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewInterval, MFTNodeType.Interval);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode IntervalObject IntervalId={0}, ObjectName={1}",
                                                        NewInterval.IntervalId, NewInterval.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// The job is registered in the shared job dictionary first. The scan skips job-group
        /// children and placeholders, so new jobs are placed only among the other jobs.
        /// </summary>
        public void AddNewNode(RuleSetObject NewRuleSet, bool SelectNode = true)
        {
            try
            {
                if (!Globals.g_RuleSetDictionary.ContainsKey(NewRuleSet.RuleSetId))
                    Globals.g_RuleSetDictionary.Add(NewRuleSet.RuleSetId, NewRuleSet);

                int i = 0;
                if (m_Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        if (node.NodeType == MFTNodeType.JobGroup)
                            continue;       // skip job groups

                        RuleSetObject current = (RuleSetObject)node.NodeObject;
                        if (current.RuleSetId == Guid.Empty)     // not real MFT entity
                            continue;

                        if (current.RuleSetId == NewRuleSet.RuleSetId)
                        {
                            node.IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            // The scan stops when the current job has a higher sequence number or
                            // a name that sorts after the new one. For example, with jobs "Beta"
                            // (sequence 1) and "Gamma" (sequence 3), a new "Delta" with sequence 2
                            // passes Beta and stops at Gamma.
                            if (current.RuleSetSeq > NewRuleSet.RuleSetSeq ||
                                String.Compare(((RuleSetObject)node.NodeObject).ObjectName, NewRuleSet.ObjectName, true) > 0)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewRuleSet, MFTNodeType.RuleSet);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode RuleSetObject RuleSetId={0}, ObjectName={1}",
                                                        NewRuleSet.RuleSetId, NewRuleSet.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Rules are registered in the shared rule dictionary, and the scan orders them by
        /// RuleNumber; equal numbers go after the existing ones.
        /// </summary>
        public void AddNewNode(RuleObject NewRule, bool SelectNode = true)
        {
            try
            {
                if (!Globals.g_RuleDictionary.ContainsKey(NewRule.RuleId))
                    Globals.g_RuleDictionary.Add(NewRule.RuleId, NewRule);

                int i = 0;
                if (Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        RuleObject current = (RuleObject)node.NodeObject;

                        if(current.RuleId == NewRule.RuleId)
                        {
                            node.IsSelected |= SelectNode;
                            return;

                        }
                        else
                        {
                            if (current.RuleNumber > NewRule.RuleNumber)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewRule, MFTNodeType.Rule);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode RuleObject RuleId={0}, ObjectName={1}",
                                                        NewRule.RuleId, NewRule.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Expects to be called on a RootPaths grouping node, since the preload below casts this
        /// node's object to RootNodeObject. Root paths are appended, never sorted.
        /// </summary>
        public void AddNewNode(RootPathObject NewRootPath, bool SelectNode = true)
        {
            try
            {
                if (!Globals.g_RootPathDictionary.ContainsKey(NewRootPath.RootPathId))
                    Globals.g_RootPathDictionary.Add(NewRootPath.RootPathId, NewRootPath);

                // call LoadChildren to ensure not double add when this is called while applying new path
                if (!ChildrenLoaded && SelectNode)  // only do this when SelectNode is true
                {
                    // The preload runs only when the children are not yet loaded and SelectNode is
                    // true. Refresh code passes false, and its new path is then appended to an
                    // unloaded collection without the other paths being loaded first.
                    foreach (RootPathObject RootPathItem in ((RootNodeObject)NodeObject).RootNode.LoadRootPathsForRuleSet())
                    {
                        m_Children.Add(new MFTTreeNode(this, RootPathItem, MFTNodeType.RootPath));
                    }
                }

                if (m_Children.Count > 0)
                {
                    foreach (MFTTreeNode rpType in m_Children)
                    {
                        if (((RootPathObject)rpType.NodeObject).RootPathId == NewRootPath.RootPathId)
                        {
                            rpType.IsSelected |= SelectNode;
                            return;
                        }
                    }
                }

                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewRootPath, MFTNodeType.RootPath);
                m_Children.Add(nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode RootPathObject RootPathId={0}, ObjectName={1}",
                                                        NewRootPath.RootPathId, NewRootPath.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Schedules are ordered by name without case, with no placeholder check.
        /// </summary>
        public void AddNewNode(ScheduleObject NewSchedule, bool SelectNode = true)
        {
            try
            {
                int i = 0;
                if (Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        ScheduleObject current = (ScheduleObject)node.NodeObject;

                        if (current.ScheduleId == NewSchedule.ScheduleId)
                        {
                            node.IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            if (String.Compare(current.ObjectName, NewSchedule.ObjectName, true) > 0)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewSchedule, MFTNodeType.Schedule);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode ScheduleObject ScheduleId={0}, ObjectName={1}",
                                                        NewSchedule.ScheduleId, NewSchedule.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Computers are registered in the shared server dictionary and ordered by name without
        /// case.
        /// </summary>
        public void AddNewNode(ServerObject NewServer, bool SelectNode = true)
        {
            try
            {
                if (!Globals.g_ServerDictionary.ContainsKey(NewServer.ServerId))
                    Globals.g_ServerDictionary.Add(NewServer.ServerId, NewServer);

                int i = 0;
                if (m_Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        ServerObject current = (ServerObject)node.NodeObject;

                        if (current.ServerId == NewServer.ServerId)
                        {
                            node.IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            if (String.Compare(current.ObjectName, NewServer.ObjectName, true) > 0)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewServer, MFTNodeType.Computer);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode ServerObject ServerId={0:n0}, ObjectName={1}",
                                                        NewServer.ServerId, NewServer.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Inbound connection configurations are appended; an existing one is only selected. The
        /// scan uses m_Children directly and never triggers a load.
        /// </summary>
        public void AddNewNode(ListenObject NewListenConfig, bool SelectNode = true)
        {
            try
            {
                // Create a node and add to children list                       
                if (m_Children.Count > 0)
                {
                    foreach (MFTTreeNode rpType in m_Children)
                    {
                        if (((ListenObject)rpType.NodeObject).AgentConfigId == NewListenConfig.AgentConfigId)
                        {
                            rpType.IsSelected |= SelectNode;
                            return;
                        }
                    }
                }

                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewListenConfig, MFTNodeType.ListenConfig);
                m_Children.Add(nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode ListenObject AgentConfigId={0}, ObjectName={1}",
                                                        NewListenConfig.AgentConfigId, NewListenConfig.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Outbound connections are appended after the existing children, which are loaded first by
        /// reading Children.
        /// </summary>
        public void AddNewNode(ConnectionObject NewConnection, bool SelectNode = true)
        {
            try
            {
                // Create a node and add to children list                       
                if (Children.Count > 0)
                {
                    foreach (MFTTreeNode rpType in m_Children)
                    {
                        if (((ConnectionObject)rpType.NodeObject).ConnectionId == NewConnection.ConnectionId)
                        {
                            rpType.IsSelected |= SelectNode;
                            return;
                        }
                    }
                }

                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewConnection, MFTNodeType.Connection);
                m_Children.Add(nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode ConnectionObject ConnectionId={0}, ObjectName={1}",
                                                        NewConnection.ConnectionId, NewConnection.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Volume nodes are never selected, whatever SelectNode is, and an existing volume with the
        /// same id makes the call return without changes.
        /// </summary>
        public void AddNewNode(VolumeObject NewVolume, bool SelectNode = true)
        {
            try
            {
                int i = 0;
                if (m_Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        VolumeObject current = (VolumeObject)node.NodeObject;

                        if (current.VolumeId == NewVolume.VolumeId)
                            return;

                        if (String.Compare(current.VolumeName, NewVolume.VolumePath, true) > 1)
                            break;
                    }
                }

                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewVolume, MFTNodeType.Volume);
                m_Children.Insert(i, nodeItem);
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode VolumeObject VolumeId={0:n0}, VolumePath={1}",
                                                        NewVolume.VolumeId, NewVolume.VolumePath), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// Alert filters are ordered by AlertName using String.Compare without the ignore-case
        /// argument, so this ordering, unlike the others, is case-sensitive.
        /// </summary>
        public void AddNewNode(AlertDefnObj NewAlertDefn, bool SelectNode = true)
        {
            try
            {
                int i = 0;
                if (Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        AlertDefnObj current = (AlertDefnObj)node.NodeObject;

                        if (current.AlertDefnId == NewAlertDefn.AlertDefnId)
                        {
                            node.IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            if (String.Compare(current.AlertName, NewAlertDefn.AlertName) > 0)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewAlertDefn, MFTNodeType.AlertFilter);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode AlertDefnObj AlertDefnId={0}, ObjectName={1}",
                                                        NewAlertDefn.AlertDefnId, NewAlertDefn.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Triggers are ordered by name without case; placeholders with an empty id are skipped
        /// during the scan.
        /// </summary>
        public void AddNewNode(TriggerObject NewTrigger, bool SelectNode = true)
        {
            try
            {
                int i = 0;
                if (Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        TriggerObject current = (TriggerObject)node.NodeObject;

                        if (current.TriggerId == Guid.Empty)     // not real MFT entity
                            continue;

                        if (current.TriggerId == NewTrigger.TriggerId)
                        {
                            node.IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            if (String.Compare(((TriggerObject)node.NodeObject).ObjectName, NewTrigger.ObjectName, true) > 0)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewTrigger, MFTNodeType.Trigger);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode TriggerObject TriggerId={0}, ObjectName={1}",
                                                        NewTrigger.TriggerId, NewTrigger.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Actions are ordered by ActionSeq, the same order the Children load uses for a Trigger
        /// node. Equal sequence numbers go after the existing ones, which matters for Insert Before
        /// and Insert After.
        /// </summary>
        public void AddNewNode(TriggerActionObject NewTriggerAction, bool SelectNode = true)
        {
            try
            {
                int i = 0;
                if (Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        TriggerActionObject current = (TriggerActionObject)node.NodeObject;

                        if (current.TriggerActionId == Guid.Empty)     // not real MFT entity
                            continue;

                        if (current.TriggerActionId == NewTriggerAction.TriggerActionId)
                        {
                            node.IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            if (((TriggerActionObject)node.NodeObject).ActionSeq > NewTriggerAction.ActionSeq)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewTriggerAction, MFTNodeType.TriggerAction);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode TriggerActionObject TriggerActionId={0}, ObjectName={1}",
                                                        NewTriggerAction.TriggerActionId, NewTriggerAction.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        public void AddNewNode(TriggerEventGroupObject NewTriggerEventGroup, bool SelectNode = true)
        {
            try
            {
                int i = 0;
                if (Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        TriggerEventGroupObject current = (TriggerEventGroupObject)node.NodeObject;

                        if (current.TriggerEventGroupId == Guid.Empty)     // not real MFT entity
                            continue;

                        if (current.TriggerEventGroupId == NewTriggerEventGroup.TriggerEventGroupId)
                        {
                            node.IsSelected |= SelectNode;
                            return;
                        }
                        else
                        {
                            if (String.Compare(((TriggerEventGroupObject)node.NodeObject).ObjectName, NewTriggerEventGroup.ObjectName, true) > 0)
                                break;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewTriggerEventGroup, MFTNodeType.TriggerEventGroup);
                m_Children.Insert(i, nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode TriggerEventGroupObject TriggerEventGroupId={0}, ObjectName={1}",
                                                        NewTriggerEventGroup.TriggerEventGroupId, NewTriggerEventGroup.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Trigger events are appended; an existing one with the same id is only selected.
        /// </summary>
        public void AddNewNode(TriggerEventObject NewTriggerEvent, bool SelectNode = true)
        {
            try
            {
                int i = 0;
                if (Children.Count > 0)
                {
                    for (i = 0; i < m_Children.Count; ++i)
                    {
                        MFTTreeNode node = m_Children[i];
                        TriggerEventObject current = (TriggerEventObject)node.NodeObject;

                        if (current.TriggerEventId == NewTriggerEvent.TriggerEventId)
                        {
                            node.IsSelected |= SelectNode;
                            return;
                        }
                    }
                }
                // Create a node and add to children list                       
                MFTTreeNode nodeItem = new MFTTreeNode(this, NewTriggerEvent, MFTNodeType.TriggerEvent);
                m_Children.Add(nodeItem);
                nodeItem.IsSelected = SelectNode;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("AddNewNode TriggerEventObject TriggerEventId={0}, ObjectName={1}",
                                                        NewTriggerEvent.TriggerEventId, NewTriggerEvent.ObjectName), true, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Joins each ancestor's PathName from the top down with "|". For example, a job inside a
        /// top-level group gives "NRuleSets|G" followed by the group id, then "|RS" followed by the
        /// job id.
        /// </summary>
        public string Path
        {
            get
            {
                string path = null;
                if (m_ParentMFTTreeNode != null)
                    path = m_ParentMFTTreeNode.Path + "|" + PathName;
                else
                    path = PathName;

                return (path);
            }
        }

        /// <summary>
        /// Most types use a short prefix plus the object's id, so the segment does not change when
        /// the object is renamed. Computer and StorageAccount both use ServerId and differ only by
        /// prefix; Root uses the name of its category.
        /// </summary>
        public string PathName
        {
            get
            {
                string pathName = null;
                switch (NodeType)
                {
                    case MFTNodeType.AlertFilter:
                        pathName = "A" + ((AlertDefnObj)m_NodeObject).AlertDefnId.ToString();
                        break;
                    case MFTNodeType.Connection:
                        pathName = "Con" + ((ConnectionObject)m_NodeObject).ConnectionId.ToString();
                        break;
                    case MFTNodeType.JobGroup:
                        pathName = "G" + ((DesktopFolderObject)m_NodeObject).DesktopFolderId.ToString();
                        break;
                    case MFTNodeType.Interval:
                        pathName = "I" + ((IntervalObject)m_NodeObject).IntervalId.ToString();
                        break;
                    case MFTNodeType.IntervalSet:
                        pathName = "IS" + ((IntervalSetObject)m_NodeObject).IntervalSetId.ToString();
                        break;
                    case MFTNodeType.ListenConfig:
                        pathName = "L" + ((ListenObject)m_NodeObject).AgentConfigId.ToString();
                        break;
                    case MFTNodeType.Root:
                        pathName = "N" + ((RootNodeObject)m_NodeObject).RootNode.NodeType.ToString();
                        break;
                    case MFTNodeType.RootPath:
                        pathName = "RP" + ((RootPathObject)m_NodeObject).RootPathId.ToString();
                        break;
                    case MFTNodeType.Rule:
                        pathName = "Rule" + ((RuleObject)m_NodeObject).RuleId.ToString();
                        break;
                    case MFTNodeType.RuleSet:
                        pathName = "RS" + ((RuleSetObject)m_NodeObject).RuleSetId.ToString();
                        break;
                    case MFTNodeType.Schedule:
                        pathName = "S" + ((ScheduleObject)m_NodeObject).ScheduleId.ToString();
                        break;
                    case MFTNodeType.Computer:
                        pathName = "Server" + ((ServerObject)m_NodeObject).ServerId.ToString();
                        break;
                    case MFTNodeType.ServerFolder:
                        pathName = "SF" + ((ServerFolderObject)m_NodeObject).ServerFolderId.ToString();
                        break;
                    case MFTNodeType.StorageAccount:
                        pathName = "SA" + ((ServerObject)m_NodeObject).ServerId.ToString();
                        break;
                    case MFTNodeType.Trigger:
                        pathName = "T" + ((TriggerObject)m_NodeObject).TriggerId.ToString();
                        break;
                    case MFTNodeType.TriggerAction:
                        pathName = "TA" + ((TriggerActionObject)m_NodeObject).TriggerActionId.ToString();
                        break;
                    case MFTNodeType.TriggerEvent:
                        pathName = "TE" + ((TriggerEventObject)m_NodeObject).TriggerEventId.ToString();
                        break;
                    case MFTNodeType.TriggerEventGroup:
                        pathName = "TEG" + ((TriggerEventGroupObject)m_NodeObject).TriggerEventGroupId.ToString();
                        break;
                    case MFTNodeType.Volume:
                        pathName = "V" + ((VolumeObject)m_NodeObject).VolumeId.ToString();
                        break;
                    default:
                        // Types without a prefix fall back to their display text, with "|"
                        // replaced by "_" so the text cannot be mistaken for the separator Path
                        // uses.
                        pathName = NodeObject.TreeNodeText;
                        pathName = pathName.Replace('|', '_');
                        break;
                }
                return (pathName);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        // -------------------------------------------------------------------
        // --------------- private MFTTreeNode data and interface ---------------
        // -------------------------------------------------------------------

        private void NotifyPropertyChanged(String propname)
        {
            try
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propname));
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        bool m_IsSelected;
        bool m_IsExpanded;

        /// <summary>
        /// Fixed at construction; RootNodeType, the Children load and all the Can* checks branch on
        /// this value.
        /// </summary>
        readonly MFTNodeType m_NodeType;
        /// <summary>
        /// Starts as Undefined, which RootNodeType treats as "not yet read".
        /// </summary>
        RootNode.RootNodeTypes m_RootNodeType;

        // MFTTreeNode contained objects
        MFTTreeNode m_ParentMFTTreeNode;
        /// <summary>
        /// Replaced only through the NodeObject setter, which also raises the notices and clears
        /// the permission cache.
        /// </summary>
        MFTObject m_NodeObject;
        // MFTTreeNode contained children
        ObservableCollection<MFTTreeNode> m_Children = new ObservableCollection<MFTTreeNode>();

        // Security permissions
        SPIEnums.PermissionGrantedFlags _Permissions;
        /// <summary>
        /// Cleared by EntityUpdated and set at the end of the Permissions getter; _Permissions is
        /// meaningful only while this flag is true.
        /// </summary>
        bool _PermissionsSet = false;

        // Context menu saved items
        List<TreeContextMenuItem> ContextMenuItems_SavedContextMenuItems;
        /// <summary>
        /// The context menu getter returns the saved list without rebuilding only while this flag
        /// is true.
        /// </summary>
        bool ContextMenuItems_Initialized = false;

        /// <summary>
        /// Every Can* property below tests node type first and write, execute or read rights last.
        /// The &amp;&amp; and || short-circuit, so a cast to RootNodeObject runs only on Root nodes
        /// and a cast to a specific object type only after its node type has matched.
        /// </summary>
        internal bool CanCreateComputer
        {
            get
            {
                // Computers can be added from a server folder, from another computer, or from one
                // of the four cloud and FTP provider roots, in each case only with write
                // permission.
                return ((NodeType == MFTNodeType.ServerFolder ||
                         NodeType == MFTNodeType.Computer || 
                         (NodeType == MFTNodeType.Root && (
                            ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AmazonStorage ||
                            ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AzureStorage ||
                            ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.FTP ||
                            ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.GoogleStorage))) &&
                        (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0);
            }
        }
        /// <summary>
        /// Computer groups can be created inside a server folder or directly under the
        /// ComputersAndStorage category.
        /// </summary>
        internal bool CanCreateComputerFolder
        {
            get
            {
                return ((NodeType == MFTNodeType.ServerFolder ||
                         (NodeType == MFTNodeType.Root &&
                          ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.ComputersAndStorage)) &&
                        (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0);
            }
        }
        /// <summary>
        /// Jobs can be created in an ordinary job group, but not in an endpoint group, and restore
        /// jobs in the Restores category.
        /// </summary>
        internal bool CanCreateRuleSet
        {
            get
            {
                return ((NodeType == MFTNodeType.JobGroup && !((DesktopFolderObject)this.NodeObject).IsEndpointGroup) ||
                        (NodeType == MFTNodeType.Root &&
                         ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.Restores)) &&
                        (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;
            }
        }
        /// <summary>
        /// A computer accepts inbound configurations only if it runs the agent, the hub can reach
        /// it or it is the hub itself, and its storage type is Unknown, meaning it is not a storage
        /// account. The InboundConnections grouping root qualifies on its own.
        /// </summary>
        internal bool CanCreateListen
        {
            get
            {
                return 
                    ((NodeType == MFTNodeType.Computer && ((ServerObject)this.NodeObject).RunAgent && 
                        (((ServerObject)this.NodeObject).HubCanInitiateConnection || ((ServerObject)this.NodeObject).IsHubServer) &&
                        ((ServerObject)this.NodeObject).StorageType == MFTEnums.StorageTypes.Unknown) ||
                     (NodeType == MFTNodeType.Root &&
                      ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.InboundConnections)) &&
                        (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;
            }
        }
        /// <summary>
        /// Uses the same computer test as CanCreateListen. The Children load and UpdateServerNodes
        /// also use it to decide whether a Computer node shows its connection grouping nodes, so
        /// changing it changes the tree shape as well as the menu.
        /// </summary>
        internal bool CanCreateConnection
        {
            get
            {
                return
                   ((NodeType == MFTNodeType.Computer && ((ServerObject)this.NodeObject).RunAgent &&
                       (((ServerObject)this.NodeObject).HubCanInitiateConnection || ((ServerObject)this.NodeObject).IsHubServer) &&
                        ((ServerObject)this.NodeObject).StorageType == MFTEnums.StorageTypes.Unknown) ||
                    (NodeType == MFTNodeType.Root &&
                     ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.OutboundConnections)) &&
                       (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;
            }
        }
        /// <summary>
        /// Sub-groups can be created in ordinary job groups or at the top of the RuleSets category,
        /// but not inside an endpoint group.
        /// </summary>
        internal bool CanCreateRuleSetFolder
        {
            get
            {
                return ((NodeType == MFTNodeType.JobGroup && !((DesktopFolderObject)this.NodeObject).IsEndpointGroup) ||
				        (NodeType == MFTNodeType.Root &&
						 ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.RuleSets)) &&
				       (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;
            }
        }

		/// <summary>
		/// Unlike CanCreateRuleSetFolder, this accepts any job group, endpoint groups included.
		/// </summary>
		internal bool CanCreateEndpointGroup
		{
			get
			{
				return (NodeType == MFTNodeType.JobGroup ||
						(NodeType == MFTNodeType.Root &&
						 ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.RuleSets)) &&
					   (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;
			}
		}

		/// <summary>
		/// Only a job that already belongs to a folder, one with a non-empty DesktopFolderId, can
		/// be moved.
		/// </summary>
		internal bool CanMoveRuleSet
        {
            get
            {
                return (NodeType == MFTNodeType.RuleSet && ((RuleSetObject)NodeObject).DesktopFolderId != Guid.Empty &&
                       (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0);
            }
        }

        /// <summary>
        /// Root paths can be added from a non-restore job, from a non-restore root path (the new
        /// path being added to the same job), or from a RootPaths grouping root.
        /// </summary>
        internal bool CanCreateRootPath
        {
            get
            {
                return (((NodeType == MFTNodeType.RuleSet && !((RuleSetObject)NodeObject).IsRestore)  ||
                        (NodeType == MFTNodeType.RootPath && !((RootPathObject)NodeObject).IsRestorePath) || 
                        (NodeType == MFTNodeType.Root &&
                         ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.RootPaths)) &&
                       (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0);
            }
        }
        internal bool CanRescanRootPath
        {
            get
            {
                return (NodeType == MFTNodeType.RuleSet && (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0);
            }
        }
        /// <summary>
        /// Starting a schedule requires the execute right, not write. A job qualifies if one of its
        /// root paths has a schedule or if the job itself uses one; reading HasRootWithSchedule may
        /// query the database.
        /// </summary>
        internal bool CanStartSchedule
        {
            get
            {
                return ((NodeType == MFTNodeType.Schedule ||
                        (NodeType == MFTNodeType.RootPath && ((RootPathObject)NodeObject).ScheduleId != Guid.Empty) ||
                        (NodeType == MFTNodeType.RuleSet && (HasRootWithSchedule || ((RuleSetObject)NodeObject).UsesSchedule)) || 
                        (NodeType == MFTNodeType.JobGroup && ((DesktopFolderObject)NodeObject).UsesSchedule)                        ) &&
                       (SPIEnums.PermissionGrantedFlags.PermissionExecute & this.Permissions) != 0);
            }
        }
        /// <summary>
        /// Rules can be added only while their job is disabled. The job is reached through the tree
        /// shape: a Rule node sits under the Rules grouping root, which sits under the RuleSet
        /// node, so a rule's grandparent and a Rules root's parent must wrap a RuleSetObject.
        /// </summary>
        internal bool CanCreateRule
        {
            get
            {
                if ((SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) == 0)
                    return (false);

                if (NodeType == MFTNodeType.RuleSet)
                {
                    RuleSetObject obj = (RuleSetObject)this.NodeObject;
                    if (obj.IsEnabled)
                        return (false);
                    return (true);
                }
                else if (NodeType == MFTNodeType.Rule)
                {
                    RuleSetObject obj = (RuleSetObject)this.ParentNode.ParentNode.NodeObject;
                    if (obj.IsEnabled)
                        return (false);
                    return (true);
                }
                else if (NodeType == MFTNodeType.Root && ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.Rules)
                {
                    RuleSetObject obj = (RuleSetObject)this.ParentNode.NodeObject;
                    if (obj.IsEnabled)
                        return (false);
                    return (true);
                }
                return (false);
            }
        }
        internal bool CanCreateIntervalSet
        {
            get
            {
                return ((NodeType == MFTNodeType.IntervalSet ||
                       (NodeType == MFTNodeType.Root &&
                        ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.IntervalSets)) &&
                       (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0);
            }
        }
        /// <summary>
        /// Requires write permission and an editable interval set, taken from the node itself or
        /// from the parent of an Interval node. For example, inside the always-on set this returns
        /// false even with write permission.
        /// </summary>
        internal bool CanCreateInterval
        {
            get
            {
                bool CanCreate = false;
                if ((SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) == 0)
                    return (false);

                if ((NodeType == MFTNodeType.IntervalSet && !EntityIsReadOnly) ||
                    ((NodeType == MFTNodeType.Interval && !m_ParentMFTTreeNode.EntityIsReadOnly)))
                    return (true);

                return (CanCreate);
            }
        }
        internal bool CanCreateSchedule
        {
            get
            {
                return ((NodeType == MFTNodeType.Schedule ||
                        (NodeType == MFTNodeType.Root &&
                            ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.Schedules)) &&
                    (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0);
            }
        }
        /// <summary>
        /// Alert filters can be created from another filter, from a job, or from an AlertFilters
        /// grouping root.
        /// </summary>
        internal bool CanCreateAlertFilter
        {
            get
            {
                return ((NodeType == MFTNodeType.AlertFilter ||
                         NodeType == MFTNodeType.RuleSet ||
                        (NodeType == MFTNodeType.Root &&
                            ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AlertFilters))
                         && (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0);
            }
        }
        /// <summary>
        /// The four provider properties share one shape: the matching provider root, or the cloud
        /// folder itself, which offers every provider, plus the write right.
        /// </summary>
        internal bool CanCreateAzureStorageAccount
        {
            get
            {
                return ((NodeType == MFTNodeType.Root && ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AzureStorage) ||
                         (NodeType == MFTNodeType.ServerFolder && (((ServerFolderObject)NodeObject).FolderType == MFTEnums.ServerFolder_Types.CloudFolder)))
                         && (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;;
            }
        }
        internal bool CanCreateAmazonStorageAccount
        {
            get
            {
                return ((NodeType == MFTNodeType.Root && ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AmazonStorage) ||
                         (NodeType == MFTNodeType.ServerFolder && (((ServerFolderObject)NodeObject).FolderType == MFTEnums.ServerFolder_Types.CloudFolder)))
                         && (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;
            }
        }
        internal bool CanCreateGoogleStorageAccount
        {
            get
            {
                return ((NodeType == MFTNodeType.Root && ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.GoogleStorage) ||
                        (NodeType == MFTNodeType.ServerFolder && (((ServerFolderObject)NodeObject).FolderType == MFTEnums.ServerFolder_Types.CloudFolder)))
                        && (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0; ;
            }
        }
        internal bool CanCreateFtpStorageAccount
        {
            get
            {
                return ((NodeType == MFTNodeType.Root && ((RootNodeObject)NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.FTP) ||
                        (NodeType == MFTNodeType.ServerFolder && (((ServerFolderObject)NodeObject).FolderType == MFTEnums.ServerFolder_Types.CloudFolder))) 
                        && (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;; ;
            }
        }
        /// <summary>
        /// Always false, so no menu or command depending on it is ever enabled from this node.
        /// </summary>
        internal bool CanCreateFileCatalystStorageAccount
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Checks run in order: the write right, then read-only status, then per-type rules, and
        /// finally a list of types that may always be deleted.
        /// </summary>
        internal bool CanDeleteObject
        {
            get
            {
                if ((SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) == 0)
                    return (false);

                if (EntityIsReadOnly)
                    return (false);

                // A job is deletable only while its status is one of the three Unrunnable errors.
                // Any other job falls through to the final expression, which does not list
                // RuleSet, so it returns false.
                if (NodeType == MFTNodeType.RuleSet)
                {
                    RuleSetObject obj = (RuleSetObject)NodeObject;
                    if (obj.ObjectStatus == SPIEnums.JobObjectStatus.UnrunnableTimingError ||
                        obj.ObjectStatus == SPIEnums.JobObjectStatus.UnrunnableOptionsError ||
                        obj.ObjectStatus == SPIEnums.JobObjectStatus.UnrunnableNoRootpath)
                        return (true);
                }
                else if (NodeType == MFTNodeType.RootPath)
                {
                    // A disabled root path can always be deleted. An enabled one cannot be deleted
                    // when its grouping root sits under a Root node rather than a job, or when its
                    // job is enabled.
                    RootPathObject obj = (RootPathObject)NodeObject;
                    // No root paths allowed for restores (this if only matters if multiple main roots are defined)
                    if (obj.IsEnabled)
                    {
                        MFTTreeNode ParentnodeObj = this.ParentNode.ParentNode;
                        if (ParentnodeObj.NodeType == MFTTreeNode.MFTNodeType.Root) // restores must have more than one root path
                            return (false);
                        RuleSetObject RuleSetObj = (RuleSetObject)ParentnodeObj.NodeObject;
                        if (RuleSetObj.IsEnabled)
                            return (false);
                    }
                    return (true);
                }
                else if (NodeType == MFTNodeType.Rule)
                {
                    // As in CanCreateRule, the job is the grandparent, and its rules can be
                    // deleted only while it is disabled.
                    RuleSetObject obj = (RuleSetObject)this.ParentNode.ParentNode.NodeObject;
                    if (obj.IsEnabled)
                        return (false);
                    return (true);
                }

                return (NodeType == MFTNodeType.JobGroup || NodeType == MFTNodeType.ServerFolder
                    || NodeType == MFTNodeType.Interval || NodeType == MFTNodeType.IntervalSet || NodeType == MFTNodeType.Schedule
                    || NodeType == MFTNodeType.Computer || NodeType == MFTNodeType.ListenConfig || NodeType == MFTNodeType.Connection 
                    || NodeType == MFTNodeType.AlertFilter || NodeType == MFTNodeType.Trigger || NodeType == MFTNodeType.TriggerEventGroup
                    || NodeType == MFTNodeType.TriggerEvent || NodeType == MFTNodeType.TriggerAction);
            }
        }
        /// <summary>
        /// Feeds ShowLaunchStatus and the Detailed Status menu item.
        /// </summary>
        internal bool CanDisplayStatus
        {
            get
            {
                bool Display = false;
                // Reading Children on a RuleSet builds its three grouping nodes, so once that load
                // succeeds the count is 3 and the test reduces to the read right. A JobGroup is
                // decided by UsesSchedule alone.
                Display = (NodeType == MFTNodeType.RuleSet && this.Children.Count > 0 &&
                           (SPIEnums.PermissionGrantedFlags.PermissionRead & this.Permissions) != 0);
                if (!Display && NodeType == MFTNodeType.JobGroup)
                {
                    DesktopFolderObject folder = (DesktopFolderObject)NodeObject;
                    Display = folder.UsesSchedule;
                }

                return (Display);
            }
        }
        /// <summary>
        /// The job log is offered only for a job group or job with a non-zero ExecId and the read
        /// right; every other type leaves ExecId at 0 and returns false.
        /// </summary>
        internal bool CanDisplayJobLog
        {
            get
            {
                bool Display = false;
                Int64 ExecId = 0;
                RuleSetObject jobObject = null;
                DesktopFolderObject folder = null;

                if ((SPIEnums.PermissionGrantedFlags.PermissionRead & this.Permissions) != 0)
                {
                    if (this.NodeType == MFTNodeType.JobGroup)
                    {
                        folder = (DesktopFolderObject)this.NodeObject;
                        ExecId = folder.ExecId;
                    }
                    else if (this.NodeType == MFTNodeType.RuleSet)
                    {
                        jobObject = (RuleSetObject)this.NodeObject;
                        ExecId = jobObject.ExecId;
                    }

                    Display = (ExecId != 0);
                }

                return (Display);
            }
        }
        /// <summary>
        /// Raised by name from the IsSelected setter and from EntityUpdated, so bindings re-read it
        /// after those changes.
        /// </summary>
        internal bool ShowLaunchStatus
        {
            get
            {
                return (this.CanDisplayStatus);
            }
        }

        internal bool CanCreateTrigger
        {
            get
            {
                return (NodeType == MFTNodeType.Root && 
                        ((RootNodeObject)this.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.Triggers &&
                        (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0);
            }
        }
        /// <summary>
        /// Actions can be added from the trigger itself or next to an existing action.
        /// </summary>
        internal bool CanCreateTriggerAction
        {
            get
            {
                return (NodeType == MFTNodeType.Trigger || NodeType == MFTNodeType.TriggerAction) &&
                       (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;

            }
        }
        internal bool CanCreateTriggerEventGroups
        {
            get
            {
                return NodeType == MFTNodeType.Root &&
                       ((RootNodeObject)this.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.TriggerEventGroups && 
                       (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;

            }
        }
        internal bool CanCreateTriggerEvent
        {
            get
            {
                return NodeType == MFTNodeType.TriggerEventGroup &&
                      (SPIEnums.PermissionGrantedFlags.PermissionWrite & this.Permissions) != 0;

            }
        }
        /// <summary>
        /// True when any root path of this job has a schedule id. Returns false for types other
        /// than RuleSet, and also when nothing matches, because Select(true).FirstOrDefault() on an
        /// empty sequence gives false.
        /// </summary>
        public bool HasRootWithSchedule
        {
            get
            {
                bool Has = false;
                if (NodeType == MFTNodeType.RuleSet)
                {
                    RuleSetObject RuleSetItem = (RuleSetObject)this.NodeObject;
                    // An expanded job searches the nodes returned by AllVisibleNodes for its root
                    // paths with a schedule and makes no query. A collapsed job queries the
                    // database instead and counts only root paths without the Disabled flag.
                    if (this.IsExpanded)
                    {
                        Has = Globals.g_MFTDesktopRoots.AllVisibleNodes().Where(n => n.NodeType == MFTTreeNode.MFTNodeType.RootPath && ((RootPathObject)n.NodeObject).RuleSetId == RuleSetItem.RuleSetId && ((RootPathObject)n.NodeObject).RootPathEntity.ScheduleId != Guid.Empty).Select(n => true).FirstOrDefault();
                    }
                    else
                    {
                        using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                        {
                            Has = EntitiesWrapper.MFTEntities.RootPaths.AsNoTracking().Where(r => r.RuleSetId == RuleSetItem.RuleSetId && r.ScheduleId != Guid.Empty && (r.Flags & (int)MFTEnums.RootPathFlags.Disabled) == 0).Select(r => true).FirstOrDefault();
                        }
                    }
                }

                return (Has);
            }
        }

        // -------------------------------------------------------------------
        // --------------- Refresh Methods for JobGroups and Rulesets---------------
        // -------------------------------------------------------------------

        private void RefreshChildrenForDesktopFolder(bool RefreshOnly)
        {
            // Reconciles a job group's sub-folders and jobs with the database. The final child
            // order is folders sorted by name, followed by jobs sorted by sequence and then name.
            int CallTrace = 0;
            try
            {
                CallTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RefreshChildrenForDesktopFolder", SPIBase.EnterExitTraceLevels.Methods);
                // With RefreshOnly set, a group whose children were never loaded is skipped,
                // because its first read of Children loads everything fresh.
                if (RefreshOnly && !ChildrenLoaded)
                    return;

                // -------------------------------------------------------------------
                // --------------- query Db for pointers to up-to-date entities ---------------
                // --- we get fresh ones so we will have a ref point to update when we modify 
                // --- and add other object to the context
                // -------------------------------------------------------------------
                List<DesktopFolder> ListOfFolders = null;
                List<RuleSet> ListOfRuleSets = null;
                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    DesktopFolderObject DesktopFolderObj = (DesktopFolderObject)NodeObject;

                    // AsNoTracking returns plain entities that stay usable after the context is
                    // disposed at the end of the using block.
                    ListOfFolders = EntitiesContext.DesktopFolders.AsNoTracking()
                                                .Where(df => df.ParentFolderId == DesktopFolderObj.DesktopFolderId)
                                                .OrderBy(df => df.FolderName)
                                                .ToList();

                    ListOfRuleSets = EntitiesContext.RuleSets.AsNoTracking()
                                                    .Where(rs => rs.DesktopFolderId == DesktopFolderObj.DesktopFolderId)
                                                    .OrderBy(rs => rs.RuleSetSeq).ThenBy(rs => rs.RuleSetName)
                                                    .ToList();
                }

                // -------------------------------------------------------------------
                // --------------- migrate data to object model ---------------
                // --- when we find an object id, it already exists in cache - so we handle order by processing what comes in from the entities  
                // --- and then removing items from the dictionary - whatever is left at the end is not in the entity list and should be removed
                // -------------------------------------------------------------------
                Dictionary<Guid, MFTTreeNode> FolderDictionaryBeforeRefresh = new Dictionary<Guid, MFTTreeNode>();
                // back up node list
                if (ChildrenLoaded)
                    FolderDictionaryBeforeRefresh = Children.Where(cg => cg.NodeType == MFTTreeNode.MFTNodeType.JobGroup).ToDictionary(fn => ((DesktopFolderObject)fn.NodeObject).DesktopFolderId);

                // Process entities from Db
                List<MFTTreeNode> ListOfAddedNodes = new List<MFTTreeNode>();
                // The dictionaries are built with ToDictionary, which throws on duplicate ids;
                // such an exception is reported by the catch block, and the whole refresh stops
                // before the child list is rebuilt.
                foreach (DesktopFolder dbEntity in ListOfFolders)
                {
                    MFTTreeNode node = null;
                    // A folder that is already shown keeps its node, including selection,
                    // expansion and loaded children, and only its data is refreshed. An unseen
                    // folder reuses the shared cached object when one exists, so other parts of
                    // the tree see the same refreshed instance.
                    if (FolderDictionaryBeforeRefresh.TryGetValue(dbEntity.DesktopFolderId, out node))
                    {
                        ((DesktopFolderObject)node.NodeObject).RefreshDesktopFolderEntity(dbEntity);
                        FolderDictionaryBeforeRefresh.Remove(dbEntity.DesktopFolderId);
                        ListOfAddedNodes.Add(node);
                    }
                    else
                    {
                        DesktopFolderObject folder = null;
                        if (!Globals.g_RuleSetGroupDictionary.TryGetValue(dbEntity.DesktopFolderId, out folder))
                        {
                            folder = new DesktopFolderObject(dbEntity);
                        }
                        else
                        {
                            folder.RefreshDesktopFolderEntity(dbEntity);
                        }
                        MFTTreeNode newNode = new MFTTreeNode(this, folder, MFTNodeType.JobGroup);
                        ListOfAddedNodes.Add(newNode);
                    }
                }
                // now remove remaining items because they are no longer in the list of entities from Db
                foreach (KeyValuePair<Guid, MFTTreeNode> node in FolderDictionaryBeforeRefresh)
                {
                    // Before a vanished folder's node is removed, selection moves from it to this
                    // node, so the tree is not left without a selection.
                    if (node.Value.IsSelected)
                        node.Value.ParentNode.IsSelected = true;
                    Children.Remove(node.Value);
                    Globals.g_RuleSetGroupDictionary.Remove(((DesktopFolderObject)node.Value.NodeObject).DesktopFolderId);
                }

                Dictionary<Guid, MFTTreeNode> RuleSetDictionaryBeforeRefresh = new Dictionary<Guid, MFTTreeNode>();
                // backup node list
                if (ChildrenLoaded)
                    RuleSetDictionaryBeforeRefresh = Children.Where(rsn => rsn.NodeType == MFTTreeNode.MFTNodeType.RuleSet).ToDictionary(fn => ((RuleSetObject)fn.NodeObject).RuleSetId);

                // Process entities from Db
                foreach (RuleSet dbEntity in ListOfRuleSets)
                {
                    MFTTreeNode node = null;
                    if (RuleSetDictionaryBeforeRefresh.TryGetValue(dbEntity.RuleSetId, out node))
                    {
                        ((RuleSetObject)node.NodeObject).RefreshRuleSetEntity(dbEntity);
                        RuleSetDictionaryBeforeRefresh.Remove(dbEntity.RuleSetId);
                        ListOfAddedNodes.Add(node);
                    }
                    else
                    {
                        RuleSetObject ruleSetObj = null;
                        if (!Globals.g_RuleSetDictionary.TryGetValue(dbEntity.RuleSetId, out ruleSetObj))
                        {
                            ruleSetObj = new RuleSetObject(dbEntity, dbEntity.DesktopFolderId, (DesktopFolderObject)NodeObject);
                            Globals.g_RuleSetDictionary.Add(dbEntity.RuleSetId, ruleSetObj);
                        }
                        else
                        {
                            // entity can be refreshed if used in another section of the DT
                            ruleSetObj.RefreshRuleSetEntity(dbEntity);
                        }
                        MFTTreeNode newNode = new MFTTreeNode(this, ruleSetObj, MFTNodeType.RuleSet);
                        ListOfAddedNodes.Add(newNode);
                    }
                }

                // was any child selected before the refresh
                bool IsAnyChildSelected = m_Children.Where(c => c.IsSelected).Select(c => true).FirstOrDefault();

                // now re-add the nodes in the order of the entities from Db
                m_Children.Clear();
                // IsAnyChildSelected was read before the collection was cleared. Tracking whether
                // any re-added node is selected lets this group take over the selection when the
                // selected child was dropped; for example, if a removed job had been selected, no
                // re-added node is selected, so the group becomes selected.
                bool AnyAddChildSelectedAdded = false;
                foreach (MFTTreeNode node in ListOfAddedNodes)
                {
                    m_Children.Add(node);
                    if (!AnyAddChildSelectedAdded)
                        AnyAddChildSelectedAdded = node.IsSelected;
                }  

                // if at least one child was selected before refresh call this folder selected if no children are selected here
                if (IsAnyChildSelected && !AnyAddChildSelectedAdded)
                    IsSelected = true;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(CallTrace);
            }
        }
        /// <summary>
        /// Reconciles a job's three grouping nodes against root paths, rules and alert definitions
        /// read in one context. It has no RefreshOnly check, so it relies on being called only
        /// after the grouping references are set.
        /// </summary>
        private void RefreshChildrenForRuleSet(bool RefreshOnly)
        {
            int CallTrace = 0;
            try
            {
                CallTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RefreshChildrenForRuleSet", SPIBase.EnterExitTraceLevels.Methods);
                
                RuleSetObject RuleSetObj = (RuleSetObject)NodeObject;
                List<RootPath> ListOfRootPaths = null;
                List<Rule> ListOfRules = null;
                List<AlertDefn> ListOfAlertDefns = null;

                // -------------------------------------------------------------------
                // --------------- query Db for pointers to up-to-date entities ---------------
                // --- we get fresh ones so we will have a ref point to update when we modify 
                // --- and add other object to the context
                // -------------------------------------------------------------------
                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    // Root paths are ordered by Flags and then Path, but new ones are appended by
                    // AddNewNode, so the displayed order of an already loaded list can differ from
                    // this query order.
                    ListOfRootPaths = EntityHelper.ExecuteLinqQuery(() =>
                        EntitiesContext.RootPaths.AsNoTracking()
                        .Where(rp => rp.RuleSetId == RuleSetObj.RuleSetId)
                        .OrderBy(rp => rp.Flags)
                        .ThenBy(rp => rp.Path)
                        .ToList(), "DbRootPaths");

                    ListOfRules = EntityHelper.ExecuteLinqQuery(() =>
                        EntitiesContext.Rules.AsNoTracking().
                        Where(r => r.RuleSetId == RuleSetObj.RuleSetId)
                        .ToList(), "DbRules");

                    // Alert definitions reach a job through the AlertFilters table: filters for
                    // this job are joined to their definitions, and Distinct keeps one row per
                    // definition even when several filters point to it.
                    ListOfAlertDefns = EntityHelper.ExecuteLinqQuery(() =>
                           (EntitiesContext.AlertFilters.AsNoTracking().
                           Join(EntitiesContext.AlertDefns.AsNoTracking(),
                           af=> af.AlertDefnId,
                           ad=> ad.AlertDefnId,
                           (af, ad) => new {af, ad})
                           .Where(af=>(af.af.RuleSetId == RuleSetObj.RuleSetId))
                           .Select(af=>af.ad)
                           .Distinct()
                           .ToList()
                    ), "DbAlertDefns");
                }

                // -------------------------------------------------------------------
                // --------------- migrate data to object model ---------------
                // --- when we find an object id, it already exists in cache - so we handle order by processing what comes in from the entities  
                // --- and then removing items from the dictionary - whatever is left at the end is not in the entity list and should be removed
                // -------------------------------------------------------------------

                Dictionary<Guid, MFTTreeNode> RootPathDictionaryBeforeRefresh = new Dictionary<Guid, MFTTreeNode>();
                // A grouping node that has not loaded its children gives an empty dictionary, so
                // every row is handled as new and passed to AddNewNode.
                if (RuleSetRootsNode.ChildrenLoaded)
                    RootPathDictionaryBeforeRefresh = RuleSetRootsNode.Children.ToDictionary(fn => ((RootPathObject)fn.NodeObject).RootPathId);

                foreach (RootPath rpEntity in ListOfRootPaths)
                {
                    MFTTreeNode node = null;
                    if (RootPathDictionaryBeforeRefresh.TryGetValue(rpEntity.RootPathId, out node))
                    {
                        ((RootPathObject)node.NodeObject).RefreshRootPathEntity(rpEntity);
                        RootPathDictionaryBeforeRefresh.Remove(rpEntity.RootPathId);
                    }
                    else
                    {
                        RootPathObject RootPathObj = null;
                        if (!Globals.g_RootPathDictionary.TryGetValue(rpEntity.RootPathId, out RootPathObj))
                        {
                            RootPathObj = new RootPathObject(rpEntity, rpEntity.RuleSetId, RuleSetObj);
                            Globals.g_RootPathDictionary.Add(rpEntity.RootPathId, RootPathObj);
                        }
                        else
                        {
                            RootPathObj.RefreshRootPathEntity(rpEntity);
                        }
                        // SelectNode false keeps a refresh from moving the selection, and for root
                        // paths it also skips the preload in AddNewNode.
                        RuleSetRootsNode.AddNewNode(RootPathObj, false);
                    }
                }
                // now remove remaining items because they are no longer in the list of entities from Db
                foreach (KeyValuePair<Guid, MFTTreeNode> node in RootPathDictionaryBeforeRefresh)
                {
                    // Removed root paths are taken out of the tree only; the shared root path
                    // dictionary keeps its entries.
                    RuleSetRootsNode.Children.Remove(node.Value);
                    if (node.Value.IsSelected)
                        node.Value.ParentNode.IsSelected = true;
                }

                Dictionary<Guid, MFTTreeNode> RuleDictionaryBeforeRefresh = new Dictionary<Guid, MFTTreeNode>();
                if (RuleSetRulesNode.ChildrenLoaded)
                    RuleDictionaryBeforeRefresh = RuleSetRulesNode.Children.ToDictionary(fn => ((RuleObject)fn.NodeObject).RuleId);

                foreach (Rule ruleEntity in ListOfRules)
                {
                    MFTTreeNode node = null;
                    if (RuleDictionaryBeforeRefresh.TryGetValue(ruleEntity.RuleId, out node))
                    {
                        ((RuleObject)node.NodeObject).RefreshRuleEntity(ruleEntity);
                        RuleDictionaryBeforeRefresh.Remove(ruleEntity.RuleId);
                    }
                    else
                    {
                        RuleObject RuleObj = null;
                        if (!Globals.g_RuleDictionary.TryGetValue(ruleEntity.RuleId, out RuleObj))
                        {
                            RuleObj = new RuleObject(ruleEntity, RuleSetObj, RuleSetObj.Permissions, ruleEntity.RuleNumber);
                            Globals.g_RuleDictionary.Add(ruleEntity.RuleId, RuleObj);
                        }
                        else
                        {
                            RuleObj.RefreshRuleEntity(ruleEntity);
                        }
                        // AddNewNode for rules reads Children, so an unloaded Rules grouping node
                        // loads its rules first and then finds this rule already present, instead
                        // of adding a duplicate.
                        RuleSetRulesNode.AddNewNode(RuleObj, false);
                    }

                }
                // now remove remaining items because they are no longer in the list of entities from Db
                foreach (KeyValuePair<Guid, MFTTreeNode> node in RuleDictionaryBeforeRefresh)
                {
                    // Removed rules are dropped from both the tree and the shared rule dictionary,
                    // and selection moves to the Rules grouping node when the removed rule was
                    // selected.
                    RuleSetRulesNode.Children.Remove(node.Value);
                    Globals.g_RuleDictionary.Remove(((RuleObject)node.Value.NodeObject).RuleId);
                    if (node.Value.IsSelected)
                        node.Value.ParentNode.IsSelected = true;
                }

                Dictionary<Guid, MFTTreeNode> AlertFilterDictionaryBeforeRefresh = new Dictionary<Guid, MFTTreeNode>();
                if (RuleSetAlertsNode.ChildrenLoaded)
                    AlertFilterDictionaryBeforeRefresh = RuleSetAlertsNode.Children.ToDictionary(fn => ((AlertDefnObj)fn.NodeObject).AlertDefnId);

                foreach (AlertDefn adEntity in ListOfAlertDefns)
                {
                    MFTTreeNode node = null;
                    if (AlertFilterDictionaryBeforeRefresh.TryGetValue(adEntity.AlertDefnId, out node))
                    {
                        ((AlertDefnObj)node.NodeObject).RefreshAlertDefnEntity(adEntity);
                        AlertFilterDictionaryBeforeRefresh.Remove(adEntity.AlertDefnId);
                    }
                    else
                    {
                        // New alert definitions get a new object each time, carrying the job id,
                        // the job's permissions and the job itself; no shared cache is consulted.
                        AlertDefnObj af = new AlertDefnObj(adEntity, RuleSetObj.RuleSetId, RuleSetObj.Permissions, RuleSetObj);
                        RuleSetAlertsNode.AddNewNode(af, false);
                    }
                }
                // now remove remaining items because they are no longer in the list of entities from Db
                foreach (KeyValuePair<Guid, MFTTreeNode> node in AlertFilterDictionaryBeforeRefresh)
                {
                    RuleSetAlertsNode.Children.Remove(node.Value);
                    if (node.Value.IsSelected)
                        node.Value.ParentNode.IsSelected = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(CallTrace);
            }
        }
        /// <summary>
        /// Reconciles a set's intervals with the database, ordered by start time. The Children
        /// getter also calls this with RefreshOnly false to perform the first load.
        /// </summary>
        private void RefreshChildrenForIntervalSet(bool RefreshOnly)
        {
            int CallTrace = 0;
            try
            {
                CallTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RefreshChildrenForIntervalSet", SPIBase.EnterExitTraceLevels.Methods);
                // With RefreshOnly set, a set whose intervals were never loaded is skipped.
                if (RefreshOnly && !ChildrenLoaded)
                    return;
                IntervalSetObject IntervalSetObj = (IntervalSetObject)NodeObject;
                List<Interval> ListOfIntervals = null;

                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    ListOfIntervals = EntityHelper.ExecuteLinqQuery(() =>
                                            EntitiesContext.Intervals.AsNoTracking().
                                            Where(i => (i.IntervalSetId == IntervalSetObj.IntervalSetId))
                                            .OrderBy(i => i.StartTime).ToList(),"DbIntervals");
                }

                Dictionary<Guid, MFTTreeNode> DictionaryBeforeRefresh = new Dictionary<Guid, MFTTreeNode>();
                if (ChildrenLoaded)
                    DictionaryBeforeRefresh = Children.ToDictionary(fn => ((IntervalObject)fn.NodeObject).IntervalId);

                foreach (Interval entity in ListOfIntervals)
                {
                    MFTTreeNode node = null;
                    if(DictionaryBeforeRefresh.TryGetValue(entity.IntervalId, out node))
                    {
                        ((IntervalObject)node.NodeObject).RefreshIntervalEntity(entity);
                        DictionaryBeforeRefresh.Remove(entity.IntervalId);
                    }
                    else
                    {
                        IntervalObject interval = new IntervalObject(entity, IntervalSetObj.IntervalSetId);
                        // AddNewNode for intervals writes through m_Children, so calling it during
                        // the first load does not re-enter the Children getter. An existing
                        // interval whose start time changed keeps its old position; only new
                        // intervals are placed by start time.
                        AddNewNode(interval, false);
                    }
                }

                // now remove remaining items because they are no longer in the list of entities from Db
                foreach(MFTTreeNode node in DictionaryBeforeRefresh.Values)
                {
                    Children.Remove(node);
                    if (node.IsSelected)
                        node.ParentNode.IsSelected = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(CallTrace);
            }
        }
        /// <summary>
        /// Reconciles the top-level job groups under the RuleSets category. Only groups with a real
        /// id and no parent folder are read, the same filter the Children getter uses on
        /// RootNode.Children.
        /// </summary>
        private void RefreshChildrenForRuleSetsRoot()
        {
            int CallTrace = 0;
            try
            {
                CallTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RefreshChildrenForRuleSetsRoot", SPIBase.EnterExitTraceLevels.Methods);
                // Only a category whose groups are already shown is refreshed; otherwise the first
                // read of Children loads them.
                if (!ChildrenLoaded)
                    return;

                RootNodeObject ServerObj = (RootNodeObject)this.NodeObject;
                List<DesktopFolder> ListOfDesktopFolders = null;
                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    ListOfDesktopFolders = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.DesktopFolders.AsNoTracking()
                                            .Where(df => df.DesktopFolderId != Guid.Empty && df.ParentFolderId == Guid.Empty)
                                            .ToList(), "DbGroups");
                }

                Dictionary<Guid, MFTTreeNode> DictionaryBeforeRefresh = new Dictionary<Guid, MFTTreeNode>();
                // Every child must wrap a DesktopFolderObject here, so this method suits only the
                // RuleSets category.
                if (ChildrenLoaded)
                    DictionaryBeforeRefresh = Children.ToDictionary(fn => ((DesktopFolderObject)fn.NodeObject).DesktopFolderId);
                
                foreach (DesktopFolder entity in ListOfDesktopFolders)
                {
                    MFTTreeNode node = null;
                    if (DictionaryBeforeRefresh.TryGetValue(entity.DesktopFolderId, out node))
                    {
                        ((DesktopFolderObject)node.NodeObject).RefreshDesktopFolderEntity(entity);
                        DictionaryBeforeRefresh.Remove(entity.DesktopFolderId);
                    }
                    else
                    {
                        DesktopFolderObject folder = null;
                        if (!Globals.g_RuleSetGroupDictionary.TryGetValue(entity.DesktopFolderId, out folder))
                        {
                            folder = new DesktopFolderObject(entity);
                            Globals.g_RuleSetGroupDictionary.Add(entity.DesktopFolderId, folder);
                        }
                        else
                        {
                            folder.RefreshDesktopFolderEntity(entity);
                        }
                        // New groups are registered in the shared group dictionary before being
                        // inserted in name order, and SelectNode false leaves the current
                        // selection alone.
                        AddNewNode(folder, false);
                    }
                }

                // now remove remaining items because they are no longer in the list of entities from Db
                foreach (KeyValuePair<Guid, MFTTreeNode> node in DictionaryBeforeRefresh)
                {
                    Children.Remove(node.Value);
                    if (node.Value.IsSelected)
                        node.Value.ParentNode.IsSelected = true;
                    // A vanished group is removed from the tree and from the shared group
                    // dictionary.
                    Globals.g_RuleSetGroupDictionary.Remove(((DesktopFolderObject)node.Value.NodeObject).DesktopFolderId);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(CallTrace);
            }
        }

        // -------------------------------------------------------------------
        // --------------- Refresh Methods for Server, ServerFolder,---------------
        // -------------------------------------------------------------------

        private void RefreshChildrenForServerFolder(bool RefreshOnly)
        {
            // Chooses which servers belong in a folder by its FolderType, then reconciles Computer
            // children with those rows. The Children getter also calls this with RefreshOnly false
            // for the first load.
            int CallTrace = 0;
            try
            {
                CallTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RefreshChildrenForServerFolder", SPIBase.EnterExitTraceLevels.Methods);
                ServerFolderObject FolderObj = (ServerFolderObject)NodeObject;
                // The list starts empty, so a folder type that matches none of the branches below
                // reconciles against no rows, and every loaded computer child is removed.
                List<Server> ListOfServers = new List<Server>();
                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    if (FolderObj.FolderType == MFTEnums.ServerFolder_Types.Hub)
                    {
                        // The Hub folder shows every server that has a hub id and a non-zero
                        // server id, whatever folder it is in.
                        ListOfServers = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking()
                                                        .Where(s => 
                                                            (s.HubId != 0 && s.ServerId != 0))
                                                        .OrderBy(s => s.ServerName)
                                                        .ToList(), "DbServerEntities");
                    }
                    else if (FolderObj.FolderType == MFTEnums.ServerFolder_Types.HubInTrash)
                    {
                        ListOfServers = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking()
                                                                    .Where(s => 
                                                                        (s.Flags & (short)MFTEnums.ServerFlags.SourceServer) == 0 && 
                                                                        (s.HubId != 0 &&
                                                                         s.ServerFolderId == Guid.Empty && s.ServerId != 0))
                                                                   .OrderBy(s => s.ServerName)
                                                                  .ToList(), "DbServerEntities");
                    }
                    else if (FolderObj.FolderType == MFTEnums.ServerFolder_Types.CloudFolder)
                    {
                        // The cloud folder holds provider grouping roots instead of servers. They
                        // are created only on the first load, and the method returns before the
                        // reconcile step, so a refresh leaves them untouched.
                        if (!RefreshOnly)
                        {
                            MFTTreeNode volumesRootNode = null;

                            RootNodeObject ListenRootNodeObj = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.AmazonStorage, m_NodeObject));
                            volumesRootNode = new MFTTreeNode(this, ListenRootNodeObj, MFTNodeType.Root);
                            this.m_Children.Add(volumesRootNode);

                            RootNodeObject ListenRootNodeObj3 = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.AzureStorage, m_NodeObject));
                            volumesRootNode = new MFTTreeNode(this, ListenRootNodeObj3, MFTNodeType.Root);
                            this.m_Children.Add(volumesRootNode);

							if (Globals.g_DisplayAlphaFeatures)
							{
								RootNodeObject GoogleStorageRootNodeObj = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.GoogleStorage, m_NodeObject));
								volumesRootNode = new MFTTreeNode(this, GoogleStorageRootNodeObj, MFTNodeType.Root);
								this.m_Children.Add(volumesRootNode);
							}

                            RootNodeObject ListenRootNodeObj2 = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.FTP, m_NodeObject));
                            volumesRootNode = new MFTTreeNode(this, ListenRootNodeObj2, MFTNodeType.Root);
                            this.m_Children.Add(volumesRootNode);
                        }
                        return;
                    }
                    else
                    {
                        if (FolderObj.FolderType == MFTEnums.ServerFolder_Types.Trash)
                        {
                            // Trash shows non-source servers that have no hub id but still carry a
                            // folder id.
                            ListOfServers = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking()
                                                                        .Where(s => 
                                                                            (s.Flags & (short)MFTEnums.ServerFlags.SourceServer) == 0 && 
                                                                            (s.HubId == 0 &&
                                                                             s.ServerId != 0 && s.ServerFolderId != Guid.Empty))
                                                                       .OrderBy(s => s.ServerName)
                                                                      .ToList(), "DbServerEntities");
                        }
                        else if (FolderObj.FolderType == MFTEnums.ServerFolder_Types.Normal)
                        {
                            // Non-source servers without a hub whose folder id is this group's.
                            ListOfServers = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking()
                                                                        .Where(s => 
                                                                            (s.Flags & (short)MFTEnums.ServerFlags.SourceServer) == 0 && 
                                                                            (s.HubId == 0 &&
                                                                             s.ServerFolderId == FolderObj.ServerFolderId &&
                                                                             s.ServerId != 0))
                                                                        .OrderBy(s => s.ServerName)
                                                                        .ToList(), "DbServerEntities");
                        }
                    }
                }

                Dictionary<int, MFTTreeNode> DictionaryBeforeRefresh = new Dictionary<int, MFTTreeNode>();
                // Keyed by the integer ServerId; every child must wrap a ServerObject, or the cast
                // throws and the refresh stops in the catch block.
                if (ChildrenLoaded)
                    DictionaryBeforeRefresh = Children.ToDictionary(fn => ((ServerObject)fn.NodeObject).ServerId);

                // Add items
                foreach (Server entity in ListOfServers)
                {
                    MFTTreeNode node = null;
                    if (DictionaryBeforeRefresh.TryGetValue(entity.ServerId, out node))
                    {
                        ((ServerObject)node.NodeObject).RefreshServerEntity(entity);
                        DictionaryBeforeRefresh.Remove(entity.ServerId);
                    }
                    else
                    {
                        ServerObject server = null;
                        if(!Globals.g_ServerDictionary.TryGetValue(entity.ServerId, out server))
                        {
                            // A server not yet in the shared cache is built with its own
                            // short-lived context, registered, and inserted in name order without
                            // changing the selection.
                            using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                            {
                                MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                                server = new ServerObject(entity, EntitiesContext);
                            }
                            Globals.g_ServerDictionary.Add(entity.ServerId, server);
                        }
                        else
                        {
                            server.RefreshServerEntity(entity);
                        }                                
                        AddNewNode(server, false);
                    }
                }
                // now remove remaining items because they are no longer in the list of entities from Db
                foreach (KeyValuePair<int, MFTTreeNode> node in DictionaryBeforeRefresh)
                {
                    // Only Computer nodes are removed, and each one is also dropped from the
                    // shared server dictionary.
                    if (node.Value.NodeType == MFTNodeType.Computer)
                    {
                        m_Children.Remove(node.Value);
                        if (node.Value.IsSelected)
                            node.Value.ParentNode.IsSelected = true;
                        if (Globals.g_ServerDictionary.ContainsKey(((ServerObject)node.Value.NodeObject).ServerId))
                            Globals.g_ServerDictionary.Remove(((ServerObject)node.Value.NodeObject).ServerId);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(CallTrace);
            }
        }
        /// <summary>
        /// Reconciles the volumes, inbound configurations and outbound connections under a loaded
        /// Computer node. Each list is matched to the grouping root of the same category.
        /// </summary>
        private void RefreshChildrenForServer()
        {
            int CallTrace = 0;
            try
            {
                CallTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RefreshChildrenForServer", SPIBase.EnterExitTraceLevels.Methods);
                if (!ChildrenLoaded)
                    return;

                ServerObject ServerObj = (ServerObject)NodeObject;
                List<Volume> ListOfVolumes = null;
                List<AgentConfig> ListOfAgentConfigs = null;
                List<AgentConnection> ListOfAgentConnections = null;

                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    // Volumes flagged Excluded are never read, so a volume that becomes excluded
                    // is removed from the tree by the reconcile below.
                    ListOfVolumes = EntityHelper.ExecuteLinqQuery(() =>
                        EntitiesContext.Volumes.AsNoTracking()
                        .Where(v => v.AgentId == ServerObj.ServerId && (v.Flags & (short)MFTEnums.VolumeFlags.Excluded) == 0)
                        .ToList(), "DbVolumes");

                    ListOfAgentConfigs = EntityHelper.ExecuteLinqQuery(() =>
                        EntitiesContext.AgentConfigs.AsNoTracking()
                        .Where(a => a.AgentId == ServerObj.ServerId)
                        .ToList(), "DBAgentConfigs");

                    ListOfAgentConnections = EntityHelper.ExecuteLinqQuery(() =>
                        EntitiesContext.AgentConnections.AsNoTracking()
                                .Where(c => c.SourceAgentId == ServerObj.ServerId)
                                .OrderBy(c => c.AccessName)
                                .ToList(), "DBConnections");
                }

                // Every child of a Computer node is a grouping root, so each cast to
                // RootNodeObject here holds. A grouping root that is absent, such as the
                // connection roots for a storage account, simply receives nothing.
                foreach (MFTTreeNode subNode in this.Children)
                {
                    RootNodeObject ServerRootNodeObj = (RootNodeObject)subNode.NodeObject;
                    if (ServerRootNodeObj.RootNodeType == RootNode.RootNodeTypes.VolumeAndShares)
                    {
                        Dictionary<int, MFTTreeNode> VolumeDictionaryBeforeRefresh = new Dictionary<int, MFTTreeNode>();
                        if (subNode.ChildrenLoaded)
                            VolumeDictionaryBeforeRefresh = subNode.Children.ToDictionary(fn => ((VolumeObject)fn.NodeObject).VolumeId);

                        foreach (Volume entity in ListOfVolumes)
                        {
                            MFTTreeNode node = null;
                            if (VolumeDictionaryBeforeRefresh.TryGetValue(entity.VolumeId, out node))
                            {
                                ((VolumeObject)node.NodeObject).RefreshVolumeEntity(entity);
                                VolumeDictionaryBeforeRefresh.Remove(entity.VolumeId);
                            }
                            else
                            {
                                // New volume, listen and connection objects take the server
                                // object's permissions, not this node's cached rights.
                                VolumeObject volume = new VolumeObject(entity, ServerObj.Permissions);
                                subNode.AddNewNode(volume, false);
                            }
                        }
                        // now remove remaining items because they are no longer in the list of entities from Db
                        foreach (KeyValuePair<int, MFTTreeNode> node in VolumeDictionaryBeforeRefresh)
                        {
                            subNode.Children.Remove(node.Value);
                            if (node.Value.IsSelected)
                                node.Value.ParentNode.IsSelected = true;
                        }  
                    }
                    else if (ServerRootNodeObj.RootNodeType == RootNode.RootNodeTypes.InboundConnections)
                    {
                        Dictionary<Guid, MFTTreeNode> ListenDictionaryBeforeRefresh = new Dictionary<Guid, MFTTreeNode>();
                        if (subNode.ChildrenLoaded)
                            ListenDictionaryBeforeRefresh = subNode.Children.ToDictionary(fn => ((ListenObject)fn.NodeObject).AgentConfigId);

                        foreach (AgentConfig entity in ListOfAgentConfigs)
                        {
                            MFTTreeNode node = null;
                            if (ListenDictionaryBeforeRefresh.TryGetValue(entity.AgentConfigId, out node))
                            {
                                ((ListenObject)node.NodeObject).RefreshAgentConfigEntity(entity);
                                ListenDictionaryBeforeRefresh.Remove(entity.AgentConfigId);
                            }
                            else
                            {
                                ListenObject listenObj = new ListenObject(entity, entity.AgentId, ServerObj.Permissions);
                                subNode.AddNewNode(listenObj, false);
                            }
                        }
                        // now remove remaining items because they are no longer in the list of entities from Db
                        foreach (KeyValuePair<Guid, MFTTreeNode> node in ListenDictionaryBeforeRefresh)
                        {
                            subNode.Children.Remove(node.Value);
                            if (node.Value.IsSelected)
                                node.Value.ParentNode.IsSelected = true;
                        }
                    }
                    else if (ServerRootNodeObj.RootNodeType == RootNode.RootNodeTypes.OutboundConnections)
                    {
                        Dictionary<Guid, MFTTreeNode> ConnectionDictionaryBeforeRefresh = new Dictionary<Guid, MFTTreeNode>();
                        if (subNode.ChildrenLoaded)
                            ConnectionDictionaryBeforeRefresh = subNode.Children.ToDictionary(fn => ((ConnectionObject)fn.NodeObject).ConnectionId);

                        foreach (AgentConnection entity in ListOfAgentConnections)
                        {
                            MFTTreeNode node = null;
                            if (ConnectionDictionaryBeforeRefresh.TryGetValue(entity.ConnectionId, out node))
                            {
                                ((ConnectionObject)node.NodeObject).RefreshAgentConectionEntity(entity);
                                ConnectionDictionaryBeforeRefresh.Remove(entity.ConnectionId);
                            }
                            else
                            {
                                ConnectionObject connectObj = new ConnectionObject(entity, ServerObj.ServerId, ServerObj.Permissions);
                                subNode.AddNewNode(connectObj, false);
                            }
                        }
                        // now remove remaining items because they are no longer in the list of entities from Db
                        foreach (KeyValuePair<Guid, MFTTreeNode> node in ConnectionDictionaryBeforeRefresh)
                        {
                            subNode.Children.Remove(node.Value);
                            if (node.Value.IsSelected)
                                node.Value.ParentNode.IsSelected = true;
                        }
                    }
                }

                // Raised once after all three groups are reconciled, so the binding re-reads the
                // children a single time.
                NotifyPropertyChanged("Children");
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(CallTrace);
            }
        }
        /// <summary>
        /// Brings a loaded Computer node's grouping roots in line with the current server settings,
        /// then reconciles their contents. Unlike the other methods here, it reattaches and
        /// rethrows exceptions, so the caller sees failures.
        /// </summary>
        internal void UpdateServerNodes()
        {
            int CallTrace = 0;
            try
            {
                CallTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodInfo.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Methods);
                // A computer whose children were never loaded is skipped, because its first read
                // of Children builds the grouping roots from the current settings.
                if (m_Children.Count == 0)
                    return;

                if (((ServerObject)this.NodeObject).StorageType == MFTEnums.StorageTypes.Unknown)
                {
                    // -------------------------------------------------------------------
                    // --------------- creating inbound/outbound nodes if not exist ---------------
                    // -------------------------------------------------------------------

                    List<MFTTreeNode> ConnectionRoots = m_Children.Where(n => n.RootNodeType == RootNode.RootNodeTypes.InboundConnections ||
                                                                                    n.RootNodeType == RootNode.RootNodeTypes.OutboundConnections).ToList();
                    // When connections become allowed and neither grouping root exists, both are
                    // created; when they are no longer allowed, any existing connection roots are
                    // removed along with their contents.
                    if (CanCreateConnection)
                    {
                        if (ConnectionRoots.Count == 0)
                        {
                            RootNodeObject ListenRootNodeObj = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.InboundConnections, m_NodeObject));
                            MFTTreeNode newNode = new MFTTreeNode(this, ListenRootNodeObj, MFTNodeType.Root);
                            m_Children.Add(newNode);
                            
                            RootNodeObject ConnectionsRootNodeObj = new RootNodeObject(new RootNode(RootNode.RootNodeTypes.OutboundConnections, m_NodeObject));
                            newNode = new MFTTreeNode(this, ConnectionsRootNodeObj, MFTNodeType.Root);
                            m_Children.Add(newNode);
                        }
                    }
                    else
                    {
                        foreach (MFTTreeNode nodeItem in ConnectionRoots)
                        {
                            m_Children.Remove(nodeItem);
                        }
                    }
                    
                }
                // Runs after the grouping roots have been adjusted, so newly created connection
                // roots are filled in the same call.
                RefreshChildrenForServer();
                NotifyPropertyChanged("Children");
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(CallTrace);
            }
        }

        /// <summary>
        /// Values are set explicitly, so adding a member does not shift the others; 7 is not
        /// assigned to any member.
        /// </summary>
        public enum MFTNodeType : int
        {
            None = 0,
            Root = 1,
            ServerFolder = 2,
            Computer = 3,
            Volume = 4,
            ListenConfig = 5,
            Connection = 6,
            RuleSet = 8,
            Rule = 9,
            RootPath = 10,
            JobGroup = 11,
            Schedule = 12,
            IntervalSet = 13,
            Interval = 14,
            SMTPServer = 15,
            FtpProxyServer = 16,
            AlertFilter = 17,
            StorageAccount = 18,
            Trigger = 19,
            TriggerAction = 20,
            TriggerEventGroup = 21,
            TriggerEvent = 22,
        }
    }
}
