/*
 * Wraps one Security row, which holds a group's permission bit flags for a desktop tree object, so
 * it can be edited in the UI and written back through an entity context. The constructor copies
 * the entity's Permissions into a working flag set and builds the SecurityPermission rows that
 * suit the parent object's type. UpdatePermissions changes only the working flags, pushes them to
 * every row and raises HasChanges, which compares them with the entity's stored value.
 * ApplyUpdates then adds, attaches or removes the entity in a caller's context. DeleteItem deletes
 * it directly, and SignalSecurityChange refreshes local security tables and notifies the hub.
 * Clone copies group and permissions onto a new target.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using MFTCommonLib;
using MFTDbHubLib;
using SPIStdEnumLib;
using SPIFileIOShared = JalmeDor;

namespace MFTDesktop
{
    public class SecurityItem : INotifyPropertyChanged
    {
        private const string ModuleName = "SecurityItem";

        /// <summary>
        /// The database row this item edits; ApplyUpdates and DeleteItem attach this same instance
        /// to a context.
        /// </summary>
        private MFTDbHubLib.Security m_SecurityEntity;
        /// <summary>
        /// Working copy of the permission bits. It differs from m_SecurityEntity.Permissions until
        /// ApplyUpdates copies it back, and HasChanges detects that difference.
        /// </summary>
        private SPIStdEnumLib.SPIEnums.PermissionGrantedFlags m_PermissionFlags;
        private bool m_IsInherited;
        private string m_GroupName;
        /// <summary>
        /// Cache for DisplayName; an empty string means it has not been built yet.
        /// </summary>
        private string m_DisplayName = "";
        /// <summary>
        /// Filled once by SetPermissions in the constructor and never rebuilt.
        /// </summary>
        private List<SecurityPermission> m_Permissions = new List<SecurityPermission>();
        /// <summary>
        /// Object this entry is shown for; its runtime type decides ParentFolderType and so which
        /// permission rows are offered.
        /// </summary>
        private MFTObject m_ParentObject;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Marks the security tables for reload and calls ConnectToHubStatusService. When the hub
        /// is connected, it also sends an update request flagged for security rights with a fresh
        /// RequestId. Exceptions inside are reported and not rethrown.
        /// </summary>
        public static void SignalSecurityChange()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name,
                        LandaRia.SPIBase.EnterExitTraceLevels.Normal);

                Globals.g_ObjSecurity.NeedReloadOfTables(true, false);
                Globals.g_MainWindow.MFTMainControl.ConnectToHubStatusService();

                if (Globals.HubConnector.HubConnected == true)
                {
                    JalmeDor.MFTDBUpdates Updates = new JalmeDor.MFTDBUpdates();
                    Updates.Flags = JalmeDor.MFTDBUpdates.MFTDBUpdates_Flags.UpdateSecurityRights;
                    Updates.RequestId = Guid.NewGuid();

                    // The hub reports a failure by returning exception data instead of throwing;
                    // that data is only logged, and only while logging is active.
                    SPIFileIOShared.MELRADEXExceptionData ex = Globals.HubConnector.HubUIUpdates(Updates);

                    if (ex != null)
                    {
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Error notifying Hub - {0}", ex), true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

        }

        /// <summary>
        /// The entity's stored permissions become the starting working flags, so a new item shows
        /// changes only through IsNew until it is edited. m_ParentObject is assigned before
        /// SetPermissions runs because the rows are chosen from ParentFolderType.
        /// </summary>
        public SecurityItem(
            MFTDbHubLib.Security SecurityEntity, bool IsInherited, bool IsNew, MFTObject ParentObj)
        {
            this.m_SecurityEntity = SecurityEntity;
            // Permissions is stored as an int and cast to the flag enum; HasChanges uses the same
            // cast when it compares.
            this.m_PermissionFlags = (SPIEnums.PermissionGrantedFlags)m_SecurityEntity.Permissions;
            this.m_GroupName = m_SecurityEntity.GroupName;
            this.IsNew = IsNew;
            this.m_ParentObject = ParentObj;
            this.m_IsInherited = IsInherited;

            SetPermissions();
        }

        internal MFTDbHubLib.Security SecurityEntity
        {
            get
            {
                return this.m_SecurityEntity;
            }
        }

        /// <summary>
        /// Checks the parent's runtime type in a fixed order and returns the first match. A null
        /// parent or an unlisted type gives None. Because "is" also matches subclasses, an earlier
        /// check wins if one of these classes derives from another.
        /// </summary>
        public MFTTreeNode.MFTNodeType ParentFolderType
        {
            get
            {
                MFTTreeNode.MFTNodeType parentFolderType = MFTTreeNode.MFTNodeType.None;
                if (this.m_ParentObject != null)
                {
                    if (this.m_ParentObject is DesktopFolderObject)
                    {
                        parentFolderType = MFTTreeNode.MFTNodeType.JobGroup;
                    }
                    else if (this.m_ParentObject is RuleSetObject)
                    {
                        parentFolderType = MFTTreeNode.MFTNodeType.RuleSet;
                    }
                    else if (this.m_ParentObject is RootPathObject)
                    {
                        parentFolderType = MFTTreeNode.MFTNodeType.RootPath;
                    }
                    else if (this.m_ParentObject is ServerObject)
                    {
                        parentFolderType = MFTTreeNode.MFTNodeType.Computer;
                    }
                    else if (this.m_ParentObject is ScheduleObject)
                    {
                        parentFolderType = MFTTreeNode.MFTNodeType.Schedule;
                    }
                    else if (this.m_ParentObject is IntervalSetObject)
                    {
                        parentFolderType = MFTTreeNode.MFTNodeType.IntervalSet;
                    }
                    else if (this.m_ParentObject is RootNodeObject)
                    {
                        parentFolderType = MFTTreeNode.MFTNodeType.Root;
                    }
                }
                return parentFolderType;
            }
        }

        /// <summary>
        /// Built on first read from GroupNameDisplayFromSID(GroupName), plus a note saying where an
        /// inherited entry comes from. If the lookup returns an empty string, the cache stays empty
        /// and the text is rebuilt on every read.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (String.IsNullOrEmpty(this.m_DisplayName))
                {
                    this.m_DisplayName = MFTObjSecurityLib.MFTObjSecurity.GroupNameDisplayFromSID(this.m_GroupName);
                    if (this.IsInherited == true)
                    {
                        // The casts below rely on ParentFolderType returning RuleSet only for a
                        // RuleSetObject and JobGroup only for a DesktopFolderObject.
                        switch (this.ParentFolderType)
                        {
                            case MFTTreeNode.MFTNodeType.RuleSet:
                                if (((RuleSetObject)this.m_ParentObject).IsRestore == true)
                                    this.m_DisplayName += " [Inherited from \"Restores\"]";
                                else
                                    this.m_DisplayName += " [Inherited from Job Group and its parents]";
                                break;
                            case MFTTreeNode.MFTNodeType.RootPath:
                                this.m_DisplayName += " [Inherited from Job and its parents]";
                                break;
                            case MFTTreeNode.MFTNodeType.Computer:
                                this.m_DisplayName += " [Inherited from Computers and Volumes]";
                                break;
                            case MFTTreeNode.MFTNodeType.JobGroup:
                                // A job group with a parent folder inherits through that chain; a
                                // top-level group (empty ParentFolderId) gets the "Job Groups"
                                // note.
                                if (((DesktopFolderObject)this.m_ParentObject).ParentFolderId != Guid.Empty)
                                {
                                    this.m_DisplayName += " [Inherited from Job Group and its parents]";
                                }
                                else
                                {
                                    this.m_DisplayName += " [Inherited from \"Job Groups\"]";
                                }
                                break;
                            // Any other type, such as Schedule, IntervalSet, Root or None, gets
                            // the generic suffix.
                            default:
                                this.m_DisplayName += " [Inherited]";
                                break;
                        }
                    }
                }

                return this.m_DisplayName;
            }
        }

        /// <summary>
        /// Returns the list itself, so callers share the same row objects that UpdatePermissions
        /// refreshes.
        /// </summary>
        public List<SecurityPermission> Permissions
        {
            get
            {
                return this.m_Permissions;
            }
        }

        public bool IsInherited
        {
            get
            {
                return this.m_IsInherited;
            }
        }

        public string GroupName
        {
            get
            {
                return this.m_GroupName;
            }
        }

        /// <summary>
        /// True for an entity not yet in the database; ApplyUpdates adds it instead of attaching
        /// it.
        /// </summary>
        public bool IsNew { get; set; }

        /// <summary>
        /// Set by callers to mark the entry for removal. ApplyUpdates removes it, or skips it
        /// entirely when it is also new.
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// True for new or deleted items, or when the working flags differ from the entity's stored
        /// Permissions. After ApplyUpdates copies the flags into the entity, only IsNew or
        /// IsDeleted keeps this true.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                return this.IsNew == true
                    || this.IsDeleted == true
                    || this.m_PermissionFlags != (SPIStdEnumLib.SPIEnums.PermissionGrantedFlags)m_SecurityEntity.Permissions;
            }
        }

        /// <summary>
        /// Turns one checkbox change into a set mask and a remove mask. AllowChanged true works on
        /// allow bits and false on Denied bits; WasSet says whether the box became checked.
        /// Example: Read with allow checked sets Read and clears DeniedRead. The new flags are
        /// pushed to every row, then HasChanges is raised.
        /// </summary>
        public void UpdatePermissions(
            SecurityPermission.PermissionType ChangedPermission,
            bool AllowChanged, bool WasSet)
        {
            SPIStdEnumLib.SPIEnums.PermissionGrantedFlags setFlags =
                SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.NONE;
            SPIStdEnumLib.SPIEnums.PermissionGrantedFlags removeFlags =
                SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.NONE;
            try
            {
                switch (ChangedPermission)
                {
                    case SecurityPermission.PermissionType.FullControl:
                        // Example: checking allow for full control sets Read, Edit, Modify,
                        // Execute, ViewStatus, ProcessAlerts and AllowRestores, and clears all
                        // seven matching Denied bits.
                        if (AllowChanged == true)
                        {
                            if (WasSet == true)
                            {
                                setFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Edit
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Modify
                                    | SPIEnums.PermissionGrantedFlags.Execute
                                    | SPIEnums.PermissionGrantedFlags.ViewStatus
                                    | SPIEnums.PermissionGrantedFlags.ProcessAlerts
                                    | SPIEnums.PermissionGrantedFlags.AllowRestores;

                                removeFlags |=
                                    SPIEnums.PermissionGrantedFlags.DeniedRead
                                    | SPIEnums.PermissionGrantedFlags.DeniedEdit
                                    | SPIEnums.PermissionGrantedFlags.DeniedModify
                                    | SPIEnums.PermissionGrantedFlags.DeniedExecute
                                    | SPIEnums.PermissionGrantedFlags.DeniedViewStatus
                                    | SPIEnums.PermissionGrantedFlags.DeniedProcessAlerts
                                    | SPIEnums.PermissionGrantedFlags.DeniedAllowRestores;
                            }
                            else
                            {
                                // Unchecking allow for full control also clears Deleted, which
                                // checking it never sets.
                                removeFlags |=
                                    SPIEnums.PermissionGrantedFlags.Read
                                    | SPIEnums.PermissionGrantedFlags.Edit
                                    | SPIEnums.PermissionGrantedFlags.Modify
                                    | SPIEnums.PermissionGrantedFlags.Execute
                                    | SPIEnums.PermissionGrantedFlags.ViewStatus
                                    | SPIEnums.PermissionGrantedFlags.ProcessAlerts
                                    | SPIEnums.PermissionGrantedFlags.AllowRestores
                                    | SPIEnums.PermissionGrantedFlags.Deleted;
                            }
                        }
                        else
                        {
                            if (WasSet == true)
                            {
                                removeFlags |=
                                    SPIEnums.PermissionGrantedFlags.Read
                                    | SPIEnums.PermissionGrantedFlags.Edit
                                    | SPIEnums.PermissionGrantedFlags.Modify
                                    | SPIEnums.PermissionGrantedFlags.Execute
                                    | SPIEnums.PermissionGrantedFlags.ViewStatus
                                    | SPIEnums.PermissionGrantedFlags.ProcessAlerts
                                    | SPIEnums.PermissionGrantedFlags.AllowRestores;

                                setFlags |=
                                    SPIEnums.PermissionGrantedFlags.DeniedRead
                                    | SPIEnums.PermissionGrantedFlags.DeniedEdit
                                    | SPIEnums.PermissionGrantedFlags.DeniedModify
                                    | SPIEnums.PermissionGrantedFlags.DeniedExecute
                                    | SPIEnums.PermissionGrantedFlags.DeniedViewStatus
                                    | SPIEnums.PermissionGrantedFlags.DeniedProcessAlerts
                                    | SPIEnums.PermissionGrantedFlags.DeniedAllowRestores;
                            }
                            else
                            {
                                // Unchecking deny for full control clears only the Denied bits and
                                // leaves the allow bits as they were.
                                removeFlags |=
                                    SPIEnums.PermissionGrantedFlags.DeniedRead
                                    | SPIEnums.PermissionGrantedFlags.DeniedEdit
                                    | SPIEnums.PermissionGrantedFlags.DeniedModify
                                    | SPIEnums.PermissionGrantedFlags.DeniedExecute
                                    | SPIEnums.PermissionGrantedFlags.DeniedViewStatus
                                    | SPIEnums.PermissionGrantedFlags.DeniedProcessAlerts
                                    | SPIEnums.PermissionGrantedFlags.DeniedAllowRestores;
                            }
                        }
                        break;
                    case SecurityPermission.PermissionType.Modify:
                        if (AllowChanged == true)
                        {
                            if (WasSet == true)
                            {
                                // Allowing Modify sets Edit as well and clears both DeniedEdit and
                                // DeniedModify.
                                setFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Edit
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Modify;

                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedEdit
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedModify;

                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Edit;
                            }
                        }
                        else
                        {
                            if (WasSet == true)
                            {
                                setFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedEdit
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedModify;

                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Edit;


                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedEdit
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedModify;
                            }
                        }
                        break;
                    case SecurityPermission.PermissionType.Read:
                        if (AllowChanged == true)
                        {
                            if (WasSet == true)
                            {
                                setFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read;
                                removeFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedRead;
                            }
                            else
                            {
                                // Clearing allowed Read also clears Edit, Modify and Deleted in
                                // the same step.
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Edit
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Modify
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Deleted;
                            }
                        }
                        else
                        {
                            if (WasSet == true)
                            {
                                removeFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read;
                                setFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedRead;

                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Edit
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Modify
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Deleted;
                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedRead;
                            }
                        }
                        break;
                    case SecurityPermission.PermissionType.ReadAndExecute:
                        if (AllowChanged == true)
                        {
                            if (WasSet == true)
                            {
                                // Read and execute moves the Execute and Read bits together, and
                                // their Denied counterparts together.
                                setFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Execute
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read;

                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedExecute
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedRead;

                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Execute;
                            }
                        }
                        else
                        {
                            if (WasSet == true)
                            {
                                setFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedExecute
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedRead;

                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Execute;
                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedExecute
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedRead;
                            }
                        }
                        break;
                    // The StopJob row is stored in the Run and DeniedRun bits.
                    case SecurityPermission.PermissionType.StopJob:
                        if (AllowChanged == true)
                        {
                            if (WasSet == true)
                            {
                                setFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Run;

                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedRun;

                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Run;
                            }

                        }
                        else
                        {
                            if (WasSet == true)
                            {
                                setFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedRun;

                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Run;
                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedRun;
                            }
                        }
                        break;
                    case SecurityPermission.PermissionType.ViewStatus:
                        if (AllowChanged == true)
                        {
                            if (WasSet == true)
                            {
                                setFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.ViewStatus;
                                removeFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedViewStatus;
                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.ViewStatus;
                            }
                        }
                        else
                        {
                            // Checking deny here clears the allowed ViewStatus bit and also
                            // allowed Read. ProcessAlerts and AllowRestores below follow the same
                            // pattern.
                            if (WasSet == true)
                            {
                                removeFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read;
                                setFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedViewStatus;

                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.ViewStatus;
                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedViewStatus;
                            }
                        }
                        break;
                    case SecurityPermission.PermissionType.ProcessAlerts:
                        if (AllowChanged == true)
                        {
                            if (WasSet == true)
                            {
                                setFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.ProcessAlerts;
                                removeFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedProcessAlerts;
                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.ProcessAlerts;
                            }
                        }
                        else
                        {
                            if (WasSet == true)
                            {
                                removeFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read;
                                setFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedProcessAlerts;

                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.ProcessAlerts;
                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedProcessAlerts;
                            }

                        }
                        break;
                    case SecurityPermission.PermissionType.AllowRestores:
                        if (AllowChanged == true)
                        {
                            if (WasSet == true)
                            {
                                setFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.AllowRestores;
                                removeFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedAllowRestores;
                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.AllowRestores;
                            }
                        }
                        else
                        {
                            if (WasSet == true)
                            {
                                removeFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read;
                                setFlags |= SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedAllowRestores;

                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Read
                                    | SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.AllowRestores;
                            }
                            else
                            {
                                removeFlags |=
                                    SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.DeniedAllowRestores;
                            }
                        }
                        break;
                }
                // Set is applied before remove, so any bit that appears in both masks ends up
                // cleared.
                this.m_PermissionFlags |= setFlags;
                this.m_PermissionFlags &= ~removeFlags;

                // Each row recomputes its state from the combined flags, so one change can alter
                // several rows; for example, full control changes the Read row too.
                foreach (var pm in this.Permissions)
                {
                    pm.UpdateValues(this.m_PermissionFlags);
                }
                if (this.PropertyChanged != null)
                {
                    // The sender is the parent object, not this item, so listeners that cast the
                    // sender get the parent.
                    this.PropertyChanged(this.m_ParentObject, new PropertyChangedEventArgs("HasChanges"));
                }

            }
            catch (Exception ex)
            {
                // Errors are reported and swallowed; any flags already changed before the failure
                // stay changed.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Always adds Full control, Modify and Read first. Rule sets, job groups, root paths and a
        /// root node of type RuleSets also get Read and execute and StopJob. All of these except
        /// root paths then get ProcessAlerts, ViewStatus and AllowRestores. So a rule set gets
        /// eight rows, a root path five and a schedule three.
        /// </summary>
        private void SetPermissions()
        {
            try
            {
                SecurityPermission permission = new SecurityPermission(this, this.ParentFolderType, SecurityPermission.PermissionType.FullControl, m_PermissionFlags);
                this.m_Permissions.Add(permission);

                permission = new SecurityPermission(this, this.ParentFolderType, SecurityPermission.PermissionType.Modify, this.m_PermissionFlags);
                this.m_Permissions.Add(permission);

                permission = new SecurityPermission(this, this.ParentFolderType, SecurityPermission.PermissionType.Read, this.m_PermissionFlags);
                this.m_Permissions.Add(permission);

                if (this.ParentFolderType == MFTTreeNode.MFTNodeType.RuleSet
                    || this.ParentFolderType == MFTTreeNode.MFTNodeType.JobGroup
                    || (this.m_ParentObject is RootNodeObject
                        && ((RootNodeObject)this.m_ParentObject).RootNode.NodeType == RootNode.RootNodeTypes.RuleSets)
                    || this.ParentFolderType == MFTTreeNode.MFTNodeType.RootPath)
                {
                    permission = new SecurityPermission(this, this.ParentFolderType, SecurityPermission.PermissionType.ReadAndExecute, this.m_PermissionFlags);
                    this.m_Permissions.Add(permission);

                    permission = new SecurityPermission(this, this.ParentFolderType, SecurityPermission.PermissionType.StopJob, this.m_PermissionFlags);
                    this.m_Permissions.Add(permission);

                    if (this.ParentFolderType != MFTTreeNode.MFTNodeType.RootPath)
                    {
                        permission = new SecurityPermission(this, this.ParentFolderType, SecurityPermission.PermissionType.ProcessAlerts, this.m_PermissionFlags);
                        this.m_Permissions.Add(permission);

                        permission = new SecurityPermission(this, this.ParentFolderType, SecurityPermission.PermissionType.ViewStatus, this.m_PermissionFlags);
                        this.m_Permissions.Add(permission);

                        permission = new SecurityPermission(this, this.ParentFolderType, SecurityPermission.PermissionType.AllowRestores, this.m_PermissionFlags);
                        this.m_Permissions.Add(permission);
                    }
                }

            }
            catch (Exception ex)
            {
                // On failure the list keeps only the rows added so far, and nothing is rethrown.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Deletes the entity immediately in its own context instead of through ApplyUpdates, then
        /// signals the change. Errors are reported and rethrown, and SignalSecurityChange is
        /// skipped if the save fails.
        /// </summary>
        public void DeleteItem()
        {
            try
            {
                using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities context = wrapper.MFTEntities;

                    // Attaching first lets the context remove an entity it did not load.
                    context.Securities.Attach(m_SecurityEntity);
                    context.Securities.Remove(m_SecurityEntity);

                    Globals.g_cMFTDb.SaveChanges(context);
                }
                SignalSecurityChange();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        /// <summary>
        /// Queues this item's changes on the caller's context without saving; the caller must save.
        /// Errors are reported and rethrown so the caller can abandon the whole batch.
        /// </summary>
        public void ApplyUpdates(MftEntities PassedContext)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name,
                    LandaRia.SPIBase.EnterExitTraceLevels.Normal);

                // An item that is both new and deleted never reached the database, so nothing is
                // queued.
                if (this.IsDeleted == true && this.IsNew == true) { return; }

                if (this.IsDeleted == true)
                {
                    PassedContext.Securities.Attach(m_SecurityEntity);
                    PassedContext.Securities.Remove(m_SecurityEntity);
                    return;
                }

                if (this.IsNew == true)
                {
                    // New entities are added and existing ones attached before their fields are
                    // written below.
                    PassedContext.Securities.Add(m_SecurityEntity);
                }
                else
                {
                    PassedContext.Securities.Attach(m_SecurityEntity);
                }

                // After this copy, HasChanges no longer sees a flag difference.
                if (m_SecurityEntity.Permissions != (int)this.m_PermissionFlags)
                {
                    m_SecurityEntity.Permissions = (int)this.m_PermissionFlags;
                }

                // Audit fields are stamped on every applied item, even when the flags did not
                // change.
                m_SecurityEntity.AlterDate = System.DateTime.UtcNow;
                m_SecurityEntity.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
                m_SecurityEntity.AlterHubId = Globals.g_DBHubId;

                // The SID is passed through EncryptSID together with the entity, after the audit
                // fields are set.
                m_SecurityEntity.SID = Globals.g_ObjSecurity.EncryptSID(m_SecurityEntity.SID, m_SecurityEntity);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Builds a new, unsaved item for another target, located by the ids given, with a new
        /// SecurityId. Flags, Permissions and GroupName come from this item's entity, so edits not
        /// yet applied are not carried over. The clone is new and not inherited but keeps this
        /// item's parent object, so its rows follow the source's type. It returns null if any step
        /// throws.
        /// </summary>
        public SecurityItem Clone(
            SPIStdEnumLib.MFTEnums.DesktopRootNodeTypes RootNodeType, int ServerId,
            Guid DesktopFolderId, Guid ServerFolderId, Guid RuleSetId,
            Guid RootPathId, Guid ScheduleId)
        {
            SecurityItem RetVal = null;
            try
            {
                MFTDbHubLib.Security NewSecurityEntity = new MFTDbHubLib.Security();
                NewSecurityEntity.DesktopRootNodeType = (int)RootNodeType;
                NewSecurityEntity.ServerId = ServerId;
                NewSecurityEntity.DesktopFolderId = DesktopFolderId;
                NewSecurityEntity.ServerFolderId = ServerFolderId;
                NewSecurityEntity.RuleSetId = RuleSetId;
                NewSecurityEntity.RootPathId = RootPathId;
                NewSecurityEntity.ScheduleId = ScheduleId;

                NewSecurityEntity.SecurityId = System.Guid.NewGuid();
                NewSecurityEntity.Flags = m_SecurityEntity.Flags;
                NewSecurityEntity.AlterDate = System.DateTime.UtcNow;
                NewSecurityEntity.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
                NewSecurityEntity.AlterHubId = Globals.g_DBHubId;
                NewSecurityEntity.Permissions = m_SecurityEntity.Permissions;
                NewSecurityEntity.GroupName = m_SecurityEntity.GroupName;

                // The account SID is looked up again from the group name, and the lookup may
                // rewrite the name through ref; the result is written back afterwards.
                string GroupName = NewSecurityEntity.GroupName;
                NewSecurityEntity.SID = Globals.g_ObjSecurity.EncryptSID(Globals.g_ObjSecurity.GetAccountSIDFromDE(ref GroupName), NewSecurityEntity);
                NewSecurityEntity.GroupName = GroupName;
                RetVal = new SecurityItem(NewSecurityEntity, false, true, this.m_ParentObject);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }

            return RetVal;
        }
    }

}
