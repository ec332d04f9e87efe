/*
 * Wraps one server-folder database row as an editable "Computer Group" for the desktop's property
 * pages and its create wizard. The row is read untracked into m_ServerFolderEntity,
 * SetOriginalValues copies it into edit fields, and the agent list is split into machines in this
 * group and machines available to add. HasChanges compares those two lists and the base change
 * hash against the stored row. ApplyUpdates validates, attaches or adds the row in a fresh
 * context, copies only the changed fields, writes security items and machine moves, saves, then
 * reloads state and notifies the hub and the tree. CreateWithWizard sets AsWizard, builds a new
 * row and shows the wizard, while RunWizard steps through the tabs that SetUIProperties builds.
 */
using MFTDbHubLib;
using MFTCommonLib;
using MFTConnectorLib;
using JalmeDor;
using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;

namespace MFTDesktop
{
    /// <summary>
    /// Works through the change hashes, property error tracking, security item lists and wizard
    /// state it inherits from MFTObject.
    /// </summary>
    public class ServerFolderObject : MFTObject
    {
        /// <summary>
        /// Prefix for the trace entry names passed to SPIEnter, giving names such as
        /// "ServerFolderObject.ApplyUpdates".
        /// </summary>
        private const string ModuleName = "ServerFolderObject";

        /// <summary>
        /// Bit masks over ServerFolder.Flags: bit 1 marks that the group inherits security, and bit
        /// 2 marks the root folder, whose name is read-only and which gets no Machines tab and no
        /// machine reassignment. Example: Flags = 3 has both bits set.
        /// </summary>
        private const int InheritSecurityFlag = 1;
        private const int RootFolderFlag = 2;

        /// <summary>
        /// The row being edited. It is null when the object is built without one, until
        /// CreateNewServerFolder or a refresh supplies it. ServerFolderId, ParentServerFolderId and
        /// FolderName read it without a null check.
        /// </summary>
        private MFTDbHubLib.ServerFolder m_ServerFolderEntity = null;
        /// <summary>
        /// Edit buffers behind ObjectName and FolderDescription. SetOriginalValues reloads them
        /// from the row, and ApplyUpdates copies them back only for keys found in m_ChangedHash.
        /// </summary>
        private string m_FolderName = "";
        private string m_FolderDescription = "";
        /// <summary>
        /// Partition of the filtered agent list built by LoadMachinesForFolder: an item goes in the
        /// first list when its stored ServerFolderId equals this group's id. Moving items between
        /// the lists does not change the stored id until a save, and HasChanges and ApplyUpdates
        /// detect moves by that difference.
        /// </summary>
        private ObservableCollection<AgentSelectionItem> m_MachinesInFolder = new ObservableCollection<AgentSelectionItem>();
        private ObservableCollection<AgentSelectionItem> m_AvailableMachines = new ObservableCollection<AgentSelectionItem>();

        /// <summary>
        /// Set by CreateWithWizard and used as the owner window of the alerts that RunWizard shows.
        /// </summary>
        private WizardWindow m_WizardWindow = null;

        /// <summary>
        /// Sets the icon first, so a null entity still gets one: FolderType gives GenericFolder,
        /// which falls to the default ServerRackIcon. The rest is loaded after that. Exceptions are
        /// reported and then rethrown, so the caller sees a failed load.
        /// </summary>
        public ServerFolderObject(MFTDbHubLib.ServerFolder ServerFolderEntity = null)
        {
            try
            {
                m_ServerFolderEntity = ServerFolderEntity;
                SetObjectImageName();
                RefreshServerFolder();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        /// <summary>
        /// Re-reads the row by its current id and rebuilds all state derived from it. The current
        /// entity must be non-null, because its id drives the query. If the row no longer exists,
        /// FirstOrDefault gives null; RefreshServerFolder then skips the entity steps, and
        /// SetUIProperties builds only the General tab.
        /// </summary>
        public void RefreshServerFolderEntity()
        {
            using (MFTDbHubLib.MFTEntitiesWrapper cMFTEw = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
                MftEntities EntitiesContext = cMFTEw.MFTEntities;

                // go get the Folder entity again...
                m_ServerFolderEntity = WelreRix.EntityHelper.ExecuteLinqQuery(() =>
                {
                    // AsNoTracking returns a detached entity, so each later save has to Attach or
                    // Add it to its own context.
                    return
                    (
                        from sf in EntitiesContext.ServerFolders.AsNoTracking()
                        where sf.ServerFolderId == m_ServerFolderEntity.ServerFolderId
                        select sf
                    ).FirstOrDefault();
                }, "m_ServerFolderEntity");
            }

            // Runs after the using block has disposed the wrapper, so the machine lists, security
            // items and tabs are rebuilt from the new row.
            RefreshServerFolder();
        }

        /// <summary>
        /// Rebuilds the edit fields, machine lists, security items and permissions from
        /// m_ServerFolderEntity, then rebuilds the property tabs. With a null row only
        /// SetUIProperties runs.
        /// </summary>
        private void RefreshServerFolder()
        {
            if (m_ServerFolderEntity != null)
            {
                SetObjectImageName();
                SetOriginalValues();

                // Root folders (Flags bit 2) get a read-only name, and ApplyUpdates also uses this
                // value to skip machine reassignment. Example: Flags = 2 or 3 gives true, and
                // Flags = 1 gives false.
                NameIsReadOnly = ((m_ServerFolderEntity.Flags & RootFolderFlag) != 0);

                LoadMachinesForFolder();

                LoadSecurity();

                // Rights are evaluated for the server-root security node with empty ids, not for
                // this folder's id, using the current user's groups. InheritSecurityIsEnabled
                // follows bit 1 of the result: a rights value of 5 enables it, and 4 does not.
                Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, MFTEnums.DesktopRootNodeTypes.SrvrRootSecurity, 0, Guid.Empty, Guid.Empty, Globals.CurUserSecurityGroups);
                InheritSecurityIsEnabled = (((int)Permissions & 1) != 0);
            }

            SetUIProperties();
        }

        public override string ObjectName
        {
            get
            {
                return m_FolderName;
            }
            set
            {
                // Null becomes empty and only spaces are trimmed, not tabs, so "  Lab  " is stored
                // as "Lab". An equal value raises no events. Otherwise both the name and the tree
                // text are announced, because the tree text returns this same value.
                if ((value ?? string.Empty).Trim(' ') != m_FolderName)
                {
                    m_FolderName = (value ?? string.Empty).Trim(' ');

                    OnPropertyChanged("ObjectName");
                    OnPropertyChanged("TreeNodeText", true);
                }
            }
        }

        public string FolderDescription
        {
            get
            {
                return m_FolderDescription;
            }
            set
            {
                // Uses the same normalisation as ObjectName: null becomes empty, spaces are
                // trimmed, and an unchanged value raises no event.
                if ((value ?? string.Empty).Trim(' ') != m_FolderDescription)
                {
                    m_FolderDescription = (value ?? string.Empty).Trim(' ');

                    OnPropertyChanged("FolderDescription");
                }
            }
        }

        public override string ObjectTypeName
        {
            get
            {
                return "Computer Group";
            }
        }

        public ObservableCollection<AgentSelectionItem> MachinesInFolder
        {
            get
            {
                return m_MachinesInFolder;
            }
        }

        public ObservableCollection<AgentSelectionItem> AvailableMachines
        {
            get
            {
                return m_AvailableMachines;
            }
        }

        public override string TreeNodeText
        {
            get
            {
                return ObjectName;
            }
        }

        /// <summary>
        /// Besides the base change tracking, a pending machine move also counts. That is an item in
        /// the group list whose stored folder id differs, or an item in the available list whose
        /// stored id still equals this group. Example: moving a machine with ServerFolderId =
        /// Guid.Empty into the group makes the first query true until ApplyUpdates writes the new
        /// id.
        /// </summary>
        public override bool HasChanges
        {
            get
            {
                bool HasChanges = false;

                HasChanges = base.HasChanges;

                if (!HasChanges)
                {
                    // Select(a => true).FirstOrDefault() yields true when any item matches and
                    // false, the default bool, when none does.
                    HasChanges = m_MachinesInFolder.Where(a => a.ServerEntity.ServerFolderId != ServerFolderId).Select(a => true).FirstOrDefault();

                    if (!HasChanges)
                    {
                        HasChanges = m_AvailableMachines.Where(a => a.ServerEntity.ServerFolderId == ServerFolderId).Select(a => true).FirstOrDefault();
                    }
                }

                return HasChanges;
            }
        }

        /// <summary>
        /// Checks for null so SetObjectImageName can run before a row exists. The stored byte is
        /// cast straight to the enum.
        /// </summary>
        public MFTEnums.ServerFolder_Types FolderType
        {
            get
            {
                if (m_ServerFolderEntity == null)
                {
                    return MFTEnums.ServerFolder_Types.GenericFolder;
                }
                else
                {
                    return (MFTEnums.ServerFolder_Types)m_ServerFolderEntity.FolderType;
                }

            }
        }

        /// <summary>
        /// These three read the row without a null check, so they need a loaded or newly created
        /// row.
        /// </summary>
        public Guid ServerFolderId
        {
            get
            {
                return m_ServerFolderEntity.ServerFolderId;
            }
        }

        public Guid ParentServerFolderId
        {
            get
            {
                return m_ServerFolderEntity.ParentServerFolderId;
            }
        }

        public string FolderName
        {
            get
            {
                return m_ServerFolderEntity.FolderName;
            }
        }

        /// <summary>
        /// Builds an unsaved row for the wizard. It gets the client-group type, a default name,
        /// Flags = 1 (inherits security, not root), no parent and a fresh id. The fresh id matters
        /// because ApplyUpdates and the machine lists compare against it, and LoadMachinesForFolder
        /// returns early on Guid.Empty. Edit fields are not copied here, so ObjectName keeps its
        /// current value.
        /// </summary>
        private void CreateNewServerFolder()
        {
            try
            {
                m_ServerFolderEntity = new MFTDbHubLib.ServerFolder();

                m_ServerFolderEntity.FolderName = "Computer Group";
                m_ServerFolderEntity.FolderType = (byte)MFTEnums.ServerFolder_Types.ClientGroup;
                m_ServerFolderEntity.FolderDescription = "";
                m_ServerFolderEntity.Flags = InheritSecurityFlag;

                m_ServerFolderEntity.ParentServerFolderId = Guid.Empty;

                m_ServerFolderEntity.ServerFolderId = Guid.NewGuid();

                // Gives the new group the same root-level security items that an existing group
                // shows.
                LoadSecurity();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        /// <summary>
        /// Copies the name, the description and the inherit bit from the row into the edit fields,
        /// and records each as the baseline in m_OriginalHash. CancelUpdates passes
        /// RaiseChangeEvents = true so the bindings show the restored values. Exceptions are
        /// reported and swallowed, and the finally block still closes the trace after the early
        /// return.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int nTraceID = 0;
            try
            {
                nTraceID = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SetOriginalValues", SPIBase.EnterExitTraceLevels.Normal);

                // Cleared first so that baselines from an earlier row or save do not survive.
                m_OriginalHash.Clear();

                m_FolderName = m_ServerFolderEntity.FolderName;
                CacheOriginalPropertyValue("ObjectName", RaiseChangeEvents);

                m_FolderDescription = m_ServerFolderEntity.FolderDescription;
                CacheOriginalPropertyValue("FolderDescription", RaiseChangeEvents);

                // set security inherit setting
                m_SecurityIsInherited = ((m_ServerFolderEntity.Flags & InheritSecurityFlag) != 0);
                CacheOriginalPropertyValue("SecurityIsInherited", RaiseChangeEvents);

                return ;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nTraceID);
            }
        }

        /// <summary>
        /// Saves pending edits in one context, in this order: validate, copy the changed fields,
        /// write security items and machine moves, and call SaveChanges. It then resets the
        /// baselines, reloads security, notifies the hub and refreshes the tree nodes. Any
        /// exception is reported and rethrown, and the finally block always raises HasChanges.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int nTraceID = 0;
            try
            {
                nTraceID = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyUpdates", SPIBase.EnterExitTraceLevels.Normal);

                // None runs the General-tab checks, which are the only checks ValidateByTab
                // performs, so an empty or duplicate name stops the save.
                ValidateByTab(PropTabItem.UIPropertyTabs.None);

                // On validation errors the method shows every message, marks the changed fields
                // that have errors, and returns before any database work.
                if (HasErrors == true)
                {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: " + Environment.NewLine + "{0}", Error),
                                                     null, null, WindowStartupLocation.CenterOwner, null, 400);
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }

                // Set when any machine row is reassigned. After the save it triggers the computer
                // refresh and the reload of both lists.
                bool HubListUpdated = false;

                using (MFTDbHubLib.MFTEntitiesWrapper cMFTEw = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = cMFTEw.MFTEntities;

                    // A wizard row is new, so it is added for insert. An edited row came from an
                    // untracked query, so it is attached, and the changes made after Attach are
                    // detected as updates. AsWizard must still be true here during
                    // CreateWithWizard, which is why that method resets it only in its finally
                    // block.
                    if (AsWizard)
                    {
                        EntitiesContext.ServerFolders.Add(m_ServerFolderEntity);
                    }
                    else
                    {
                        EntitiesContext.ServerFolders.Attach(m_ServerFolderEntity);
                    }

                    // Keys are compared in lower case, so the casing used by the change hash does
                    // not matter. Only changed fields are copied, and the other columns keep the
                    // row's values.
                    foreach (string strKey in m_ChangedHash.Keys.Cast<string>())
                    {
                        switch (strKey.ToLower())
                        {
                            case "objectname":
                                m_ServerFolderEntity.FolderName = ObjectName;
                                break;

                            case "folderdescription":
                                m_ServerFolderEntity.FolderDescription = m_FolderDescription;
                                break;

                            case "securityisinherited":
                                // set the flags indicator based upon the option selected
                                if (m_SecurityIsInherited)
                                {
                                    m_ServerFolderEntity.Flags |= InheritSecurityFlag;
                                }
                                else
                                {
                                    m_ServerFolderEntity.Flags &= ~InheritSecurityFlag;
                                }
                                break;
                        }
                    }

                    // update audit columns
                    m_ServerFolderEntity.AlterDate = DateTime.UtcNow;
                    m_ServerFolderEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                    m_ServerFolderEntity.AlterHubId = Globals.g_DBHubId;

                    // Security Changes
                    if (SecurityItemsHasChanges == true)
                    {
                        foreach (SecurityItem Security in m_DeletedSecurityItems)
                        {
                            Security.ApplyUpdates(EntitiesContext);
                        }

                        foreach (SecurityItem Security in m_SecurityItems)
                        {
                            if (Security.HasChanges == true)
                            {
                                Security.ApplyUpdates(EntitiesContext);
                            }
                        }
                    }

                    // Root folders skip machine reassignment completely, in line with the Machines
                    // tab that SetUIProperties leaves out for them.
                    if (!NameIsReadOnly)
                    {
                        // A machine whose stored folder id differs was moved into this group. Its
                        // row is attached before the edit so the change is tracked, then it is
                        // pointed at this folder and stamped.
                        foreach (AgentSelectionItem asiServer in m_MachinesInFolder)
                        {
                            if (asiServer.ServerEntity.ServerFolderId != ServerFolderId)
                            {
                                EntitiesContext.Servers.Attach(asiServer.ServerEntity);
                                asiServer.ServerEntity.ServerFolderId = ServerFolderId;
                                asiServer.ServerEntity.AlterDate = DateTime.UtcNow;
                                asiServer.ServerEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                                HubListUpdated = true;
                            }
                        }

                        // A machine in the available list whose stored id is still this group was
                        // moved out. Its folder id is cleared to Guid.Empty.
                        foreach (AgentSelectionItem asiServer in m_AvailableMachines)
                        {
                            if (asiServer.ServerEntity.ServerFolderId == ServerFolderId)
                            {
                                EntitiesContext.Servers.Attach(asiServer.ServerEntity);
                                asiServer.ServerEntity.ServerFolderId = Guid.Empty;
                                asiServer.ServerEntity.AlterDate = DateTime.UtcNow;
                                asiServer.ServerEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                                HubListUpdated = true;
                            }
                        }
                    }

                    // One save covers the folder row, the machine moves and whatever the security
                    // items put in this context.
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                }

                // Signalled only after the save has completed.
                if (SecurityItemsHasChanges == true)
                {
                    // Tell the middletier to update security cache since we changed it..
                    SecurityItem.SignalSecurityChange();
                }

                // Change tracking and errors are cleared before SetOriginalValues, so the new
                // baselines match the saved values and HasChanges becomes false.
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                // save off our current values so that we can determine if anything changes later
                SetOriginalValues();

                // Refresh Security Object
                Globals.RefreshSecurityTable();
                // Security items are rebuilt from the refreshed global table, and this also
                // empties m_DeletedSecurityItems.
                LoadSecurity();

                // The hub message is keyed by this folder's id and gets a fresh change id on each
                // save.
                Globals.SendDbUpdateToHub(new MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = MFTDBUpdate.MFTDBUpdate_Types.ServerFolder,
                    KeyGUID = m_ServerFolderEntity.ServerFolderId
                });

                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.ServerFolder, false);

                // Machine moves change the group each computer shows under, so the computer nodes
                // are refreshed and both lists are rebuilt from the newly saved ids.
                if (HubListUpdated)
                {
                    Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.Computer, false);
                    Globals.g_MFTDesktopRoots.RefreshComputers(true);
                    LoadMachinesForFolder();
                }

                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                OnPropertyChanged("HasChanges", true);
                SPIBaseSource.cSPI.SPIExit(nTraceID);
            }
        }

        /// <summary>
        /// Drops pending edits. It clears change tracking and errors, restores the fields with
        /// change events so the bindings repaint, and rebuilds the machine lists from the stored
        /// ids, which undoes any moves. Exceptions are reported and swallowed.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                // set the changed values back to the original values and raise property changed event for the bindings to show previous value.
                SetOriginalValues(false, true);

                LoadMachinesForFolder();

                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                OnPropertyChanged("HasChanges", true);
            }
        }

        /// <summary>
        /// Creates a group through the modal wizard. It returns true only when the dialog returns
        /// true and both ApplyUpdates and the tree insert finish. A cancel or any exception gives
        /// false, because exceptions here are reported and not rethrown.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool Success = false;
            int nTraceID = 0;

            Success = false;
            try
            {
                nTraceID = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateWithWizard", SPIBase.EnterExitTraceLevels.Normal);

                this.AsWizard = true;
                // Tabs are built before the row exists. When the object was built without a row,
                // this gives only the General tab, so the wizard has one page.
                this.SetUIProperties();

                CreateNewServerFolder();

                this.BindingObject = this;

                WizardNavigation WizNav = new WizardNavigation();
                WizNav.NextOperation = WizardNavigation.Direction.Start;

                WizardFormTitle = "Create Computer Group";
                m_WizardWindow = new WizardWindow(ref WizNav, this, null);
                m_WizardWindow.Owner = Globals.g_MainWindow;

                // displays the wizard window, if the user clicks on "finish - we want to create a new
                // folder and return a value indicating that we did create a folder. If the user cancels 
                // in the middle of configuration, not folder will be created.
                if (m_WizardWindow.ShowDialog() == true)
                {
                    // ApplyUpdates runs while AsWizard is still true, so the new row is added for
                    // insert.
                    ApplyUpdates();
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.ServerFolder, true);
                    Success = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                // Always leaves wizard mode and rebuilds the tabs. If CreateNewServerFolder ran,
                // the row has Flags = 1, so the Machines tab is added from now on.
                this.AsWizard = false;
                this.SetUIProperties();
                SPIBaseSource.cSPI.SPIExit(nTraceID);
            }
            return Success;
        }

        /// <summary>
        /// Moves the page index WizPropertyIdx through UIPropertyControls and returns the tab to
        /// show. It returns null when the page must stay or the wizard is cancelled or finished,
        /// and -1 means navigation has not started. Navigation errors are reported and then
        /// rethrown as ArgumentException.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem CurrentPropertyTab = null;
            int nTraceID = 0;

            CurrentPropertyTab = null;
            try
            {
                nTraceID = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RunWizard", SPIBase.EnterExitTraceLevels.Normal);

                // Reset on every call. Only failed validation sets it, and that tells the caller
                // to stay on the current page.
                WizNav.HasErrors = false;

                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        WizPropertyIdx = 0;
                        break;

                    case WizardNavigation.Direction.GoToNext:

                        // Only the current page is validated before moving on.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);

                        if (WizPropertyIdx == -1)
                        {
                            throw new System.ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }

                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error),
                                                             m_WizardWindow, null, WindowStartupLocation.CenterOwner, null, 400);
                            WizNav.HasErrors = true;
                            return CurrentPropertyTab;
                        }
                        else
                        {
                            // go to next
                            WizPropertyIdx += 1;
                            // A step past the last page is undone before throwing, so the index
                            // stays valid. Example: with 2 pages at index 1, GoToNext makes 2,
                            // which is rolled back to 1.
                            if (WizPropertyIdx >= UIPropertyControls.Count)
                            {
                                WizPropertyIdx -= 1;
                                throw new System.ArgumentException("Already at end of wizard navigation", "NextOperation");
                            }
                        }

                        break;

                    case WizardNavigation.Direction.GoToPrevious:
                        // already at the top - throw an error
                        if (WizPropertyIdx == -1)
                        {
                            throw new System.ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        if (WizPropertyIdx == 0)
                        {
                            throw new System.ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                        }
                        // go to previous
                        WizPropertyIdx -= 1;
                        break;

                    // Cancel resets the index and empties the tab list, then returns null.
                    case WizardNavigation.Direction.Cancel:
                        WizPropertyIdx = -1;
                        UIPropertyControls.Clear();
                        return CurrentPropertyTab;

                    case WizardNavigation.Direction.Finish:
                        // Finish validates the current page again. On errors it marks the changed
                        // fields so their bindings show the messages; otherwise it ends navigation
                        // by setting the index to -1. Both cases return null.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error),
                                                             m_WizardWindow, null, WindowStartupLocation.CenterOwner, null, 400);
                            WizNav.HasErrors = true;
                            RaisePropChngOnChangedPropertyErrors();
                        }
                        else
                        {
                            WizPropertyIdx = -1;
                        }
                        return CurrentPropertyTab;

                    default:
                        throw new System.ArgumentException("Invalid NextOperation passed.");
                }


                // Example: with 2 pages at index 0, HasNext is 0 < 1, which is true, and
                // HasPrevious is false. With one page both are false.
                WizNav.HasNext = (WizPropertyIdx < UIPropertyControls.Count - 1);
                WizNav.HasPrevious = (WizPropertyIdx != 0);

                // Only the General page sets a header. The other pages keep the header already
                // set.
                switch (UIPropertyControls[WizPropertyIdx].TabType)
                {
                    case PropTabItem.UIPropertyTabs.ServerFolderGeneral:
                        WizardHeader = "Create a folder for your computer definitions";
                        break;

                    case PropTabItem.UIPropertyTabs.Security:
                        break;

                    default:
                        break;
                }

                CurrentPropertyTab = UIPropertyControls[WizPropertyIdx];
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nTraceID);
            }

            return CurrentPropertyTab;
        }

        /// <summary>
        /// Always adds the General tab, selected. The Machines tab is added only when a row exists
        /// and it is not the root folder: Flags = 1 gives both tabs, and Flags = 2 gives only
        /// General. No Security tab is added here.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                UIPropertyControls.Clear();

                PropTabItem cGenInfoTab = new PropTabItem(PropTabItem.UIPropertyTabs.ServerFolderGeneral);
                cGenInfoTab.IsSelected = true;
                cGenInfoTab.MFTObject = this;
                UIPropertyControls.Add(cGenInfoTab);

                if (m_ServerFolderEntity != null)
                {
                    if (((m_ServerFolderEntity.Flags & RootFolderFlag) == 0))
                    {
                        PropTabItem cMachinesTab = new PropTabItem(PropTabItem.UIPropertyTabs.ServerFolderMachines);
                        cMachinesTab.MFTObject = this;
                        UIPropertyControls.Add(cMachinesTab);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        /// <summary>
        /// Records errors through UpdatePropertyError for one tab. None is treated like the General
        /// tab, so ApplyUpdates gets the full check. Exceptions are reported and swallowed, so a
        /// failed query adds no error.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                switch (TabType)
                {
                    case PropTabItem.UIPropertyTabs.None:
                    case PropTabItem.UIPropertyTabs.ServerFolderGeneral:
                        {
                            // Clearing the old error first means a corrected name removes the
                            // message.
                            UpdatePropertyError("ObjectName", null);

                            // The empty check and the uniqueness query below both use the edited
                            // m_FolderName.
                            if (string.IsNullOrEmpty(m_FolderName))
                            {
                                UpdatePropertyError("ObjectName", "You must specify a name for your Folder. ");
                            }
                            else if (m_ChangedHash.ContainsKey("ObjectName"))
                            {
                                // Runs only when ObjectName is in m_ChangedHash, so an untouched
                                // name needs no database round trip. Rows with this folder's own
                                // id are excluded, so the row's own stored name never counts as a
                                // clash.
                                using (MFTDbHubLib.MFTEntitiesWrapper cMFTEw = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                                {
                                    MftEntities EntitiesContext = cMFTEw.MFTEntities;

                                    // new Folder name is already used by another Folder
                                    if (WelreRix.EntityHelper.ExecuteLinqQuery(() =>
                                    {
                                        return
                                        (
                                            from sf in EntitiesContext.ServerFolders.AsNoTracking()
                                            where
                                                (
                                                    (sf.FolderName == m_FolderName) &&
                                                    (sf.ServerFolderId != ServerFolderId)
                                                )
                                            select true
                                        ).FirstOrDefault();
                                    }, "AlreadyExists"))
                                    {
                                        UpdatePropertyError("ObjectName", "Your new Folder name is already in use. You must choose a different Folder name or cancel your changes. ");
                                    }
                                }
                            }
                            break;
                        }

                    case PropTabItem.UIPropertyTabs.ServerFolderMachines:
                    case PropTabItem.UIPropertyTabs.Security:
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Deletes the row after the user confirms. It returns false when the user declines, when
        /// another folder lists this one as its parent, or when an exception is reported. The hub
        /// is notified only after a successful save.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool Success = false;
            int nTraceID = 0;

            Success = false;
            try
            {
                nTraceID = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteItem", SPIBase.EnterExitTraceLevels.Normal);

                // User must confirm this operation
                if (Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete Computer Group '{0}'? ", m_ServerFolderEntity.FolderName) +
                                                       "Any computers in the folder will revert to being displayed in the generic folders. ") == false)
                {
                    return Success;
                }

                using (MFTDbHubLib.MFTEntitiesWrapper cMFTEw = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = cMFTEw.MFTEntities;

                    // check if this folder has any child folders....
                    if (WelreRix.EntityHelper.ExecuteLinqQuery(() =>
                    {
                        // Any row with this id as its ParentServerFolderId blocks the delete.
                        // Machines are not checked; the prompt tells the user they revert to the
                        // generic folders.
                        return
                        (
                            from f in EntitiesContext.ServerFolders
                            where (f.ParentServerFolderId == m_ServerFolderEntity.ServerFolderId)
                            select true
                        ).FirstOrDefault();
                    }, "HasSubGroups"))
                    {
                        Globals.g_WPFThemes.DisplayAlert("You cannot delete a Computer Group that contains any sub-groups. ");
                        return Success;
                    }

                    // Delete this Folder...
                    EntitiesContext.ServerFolders.Attach(m_ServerFolderEntity);
                    EntitiesContext.ServerFolders.Remove(m_ServerFolderEntity);

                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                }

                Success = true;

                // The id is still read from the in-memory object after the delete, so the hub
                // message names the removed folder.
                Globals.SendDbUpdateToHub(new MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = MFTDBUpdate.MFTDBUpdate_Types.ServerFolder,
                    KeyGUID = m_ServerFolderEntity.ServerFolderId
                });
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nTraceID);
            }

            return Success;
        }

        /// <summary>
        /// Splits the filtered agent list into this group's machines and the rest, both sorted by
        /// display name. It returns without touching the lists when the id is Guid.Empty.
        /// Exceptions are reported and swallowed, which leaves whatever the lists held at that
        /// point.
        /// </summary>
        private void LoadMachinesForFolder()
        {
            try
            {
                if (m_ServerFolderEntity.ServerFolderId == Guid.Empty)
                {
                    return;
                }

                // need to unregister for collection changed events before we clear in case we take the first case...
                m_MachinesInFolder.CollectionChanged -= m_MachinesInFolder_CollectionChanged;

                m_MachinesInFolder.Clear();
                m_AvailableMachines.Clear();

                AgentSelectionItem SelectedServerAgent = null;
                ObservableCollection<AgentSelectionItem> FullAgentList = new ObservableCollection<AgentSelectionItem>();
                AgentSelectionItem.LoadAgentList(FullAgentList, ref SelectedServerAgent);

                // Lists only agents that have a server row, a non-zero ServerId, HubId 0 and
                // StorageType 0; an agent with HubId 3 appears in neither list. ToList takes a
                // snapshot, so the loop runs over a fixed set.
                foreach (AgentSelectionItem asiServer in
                (
                    from s in FullAgentList
                    where
                    (
                        (s.ServerEntity != null) &&
                        (s.ServerEntity.ServerId != 0) &&
                        (s.ServerEntity.HubId == 0) &&
                        (s.ServerEntity.StorageType == 0)
                    )
                    orderby s.DisplayName
                    select s
                ).ToList())
                {
                    if (asiServer.ServerEntity.ServerFolderId == ServerFolderId)
                    {
                        m_MachinesInFolder.Add(asiServer);
                    }
                    else
                    {
                        m_AvailableMachines.Add(asiServer);
                    }
                }

                // Reattached after the fill, so only later adds and removes in the group list
                // raise HasChanges. The available list has no such handler.
                m_MachinesInFolder.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(m_MachinesInFolder_CollectionChanged);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Rebuilds m_SecurityItems from the global security table and empties
        /// m_DeletedSecurityItems; a null row leaves both lists empty. The filter takes rows with
        /// an empty DesktopFolderId for the server-root node, so the result does not depend on this
        /// folder's id.
        /// </summary>
        private void LoadSecurity()
        {
            int nTraceID = 0;
            try
            {
                nTraceID = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadSecurity", SPIBase.EnterExitTraceLevels.Normal);

                m_SecurityItems.Clear();
                m_DeletedSecurityItems.Clear();

                if (m_ServerFolderEntity == null)
                {
                    return;
                }

                foreach (MFTDbHubLib.Security SecRow in
                (
                    from s in Globals.g_SecurityTable
                    where
                    (
                        (s.DesktopFolderId == Guid.Empty) &&
                        (s.DesktopRootNodeType == (byte)MFTEnums.DesktopRootNodeTypes.SrvrRootSecurity)
                    )
                    orderby s.GroupName
                    select s
                ).ToList())
                {
                    // Each row becomes a SecurityItem that belongs to this object, added in
                    // GroupName order.
                    SecurityItem SecItem = new SecurityItem(SecRow, true, false, this);
                    m_SecurityItems.Add(SecItem);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nTraceID);
            }

            return;
        }

        /// <summary>
        /// IsNowInherited carries the new state of the inherit setting, and the method may set it
        /// back through the ref parameter. Turning inheritance on merges the root rows in. Turning
        /// it off asks whether to copy the inherited items as this folder's own items, drop them,
        /// or cancel. RaiseHasChanges runs after any branch that does not throw.
        /// </summary>
        protected override void InheritSecurityChanged(ref bool IsNowInherited)
        {
            int nTraceID = 0;
            MessageBoxResult bResult = MessageBoxResult.None;

            try
            {
                nTraceID = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".InheritSecurityChanged", SPIBase.EnterExitTraceLevels.Normal);

                // setting check now - add parent's security 
                if (IsNowInherited)
                {
                    using (MFTDbHubLib.MFTEntitiesWrapper cMFTEw = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = cMFTEw.MFTEntities;

                        // Root-level rows with an empty RuleSetId are the items to inherit, sorted
                        // by GroupName.
                        List<MFTDbHubLib.Security> InheritedSecurityItems = WelreRix.EntityHelper.ExecuteLinqQuery(() =>
                        {
                            return
                            (
                                from s in EntitiesContext.Securities.AsNoTracking()
                                where
                                (
                                    (s.DesktopRootNodeType == (byte)MFTEnums.DesktopRootNodeTypes.SrvrRootSecurity) &&
                                    (s.RuleSetId == Guid.Empty)
                                )
                                orderby s.GroupName
                                select s
                            ).ToList();
                        }, "InheritedSecuriy");

                        // save off all the security items we were perviously using 
                        List<SecurityItem> OldSettings =
                        (
                            from si in m_SecurityItems
                            where (si.IsInherited == false)
                            select si
                        ).ToList();

                        // iterate through deleted scopes and see whether they exist in my current
                        // list of scopes, if they do then mark them as deleted and add to deleted list
                        foreach (SecurityItem SecItem in OldSettings)
                        {
                            // An item of this folder's own is dropped only when an inherited row
                            // has the same GroupName. It then goes to m_DeletedSecurityItems, so
                            // ApplyUpdates deletes it. Example: own items {Admins, Ops} with
                            // inherited {Admins, Users} marks Admins deleted and keeps Ops.
                            MFTDbHubLib.Security objFound =
                            (
                                from fn in InheritedSecurityItems
                                where fn.GroupName == SecItem.GroupName
                                select fn
                            ).FirstOrDefault();
                            if (objFound != null)
                            {
                                m_DeletedSecurityItems.Add(SecItem);
                                SecItem.IsDeleted = true;
                            }
                        }

                        // Remove all deleted settings, it will be added from entity security
                        foreach (SecurityItem SecItem in m_DeletedSecurityItems)
                        {
                            // This removes items from the working copy only. Items that were
                            // already inherited before this call are not in OldSettings, so the
                            // Clear below drops them as well.
                            OldSettings.Remove(SecItem);
                        }

                        // now add all entity security (which is the inherited security) 
                        foreach (MFTDbHubLib.Security SecRow in InheritedSecurityItems)
                        {
                            // Inherited rows are added as new items. In the example the list
                            // becomes Admins (inherited), Ops and Users after the sort.
                            OldSettings.Add(new SecurityItem(SecRow, true, false, this));
                        }

                        // finally, clear and re-add
                        m_SecurityItems.Clear();
                        foreach (SecurityItem SecItem in
                        (
                            from fn in OldSettings
                            orderby fn.GroupName
                            select fn
                        ))
                        {
                            m_SecurityItems.Add(SecItem);
                        }
                    }

                    // Selects the first item, which is the first by GroupName because the list was
                    // just rebuilt in that order; an empty list leaves the selection unchanged.
                    if (m_SecurityItems.Count > 0)
                    {
                        SelectedSecurityItem = m_SecurityItems.First();
                    }
                }
                else
                {
                    // should we keep existing security or clear them all?
                    bResult = System.Windows.MessageBox.Show("Should Parent's security be copied to this object?", string.Empty, System.Windows.MessageBoxButton.YesNoCancel);

                    //if user says YES then we just keep a copy of existing security settings
                    if (bResult == MessageBoxResult.Yes)
                    {
                        // Changes are collected in separate lists because m_SecurityItems cannot
                        // be modified while the foreach runs over it.
                        List<SecurityItem> InheritedSecuritySettingsToDelete = new List<SecurityItem>();
                        List<SecurityItem> InheritedSecuritySettingsToAdd = new List<SecurityItem>();

                        foreach (SecurityItem inherited in m_SecurityItems)
                        {
                            if (inherited.IsInherited == true)
                            {
                                // Each inherited item is cloned with this folder's id passed in
                                // and the other ids empty, and the clone then takes the original's
                                // place in the list.
                                SecurityItem newSecItem = inherited.Clone(default(MFTEnums.DesktopRootNodeTypes), 0, Guid.Empty,
                                                                                                    m_ServerFolderEntity.ServerFolderId,
                                                                                                    Guid.Empty, Guid.Empty, Guid.Empty);
                                InheritedSecuritySettingsToAdd.Add(newSecItem);
                                InheritedSecuritySettingsToDelete.Add(inherited);
                            }
                        }

                        // add modified settings 
                        foreach (SecurityItem SecItem in InheritedSecuritySettingsToAdd)
                        {
                            m_SecurityItems.Add(SecItem);
                        }

                        // delete settings that are marked as Inherit 
                        foreach (SecurityItem SecItem in InheritedSecuritySettingsToDelete)
                        {
                            m_SecurityItems.Remove(SecItem);
                        }
                    }
                    else if (bResult == MessageBoxResult.No)
                    {
                        // remove inherited settings and set it as non-inherited.
                        foreach (SecurityItem inherited in m_SecurityItems.ToList())
                        {
                            if (inherited.IsInherited == true)
                            {
                                m_SecurityItems.Remove(inherited);
                            }
                        }
                    }
                    else
                    {
                        IsNowInherited = true; //so this property will be computed and changed to its original state
                    }
                    // Selection goes to the first item by GroupName, or stays unchanged when the
                    // list is empty.
                    if (m_SecurityItems.Count > 0)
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
                SPIBaseSource.cSPI.SPIExit(nTraceID);
            }

            return;
        }

        /// <summary>
        /// Any add, remove or reset in the group list announces HasChanges again, so bindings read
        /// it afresh.
        /// </summary>
        private void m_MachinesInFolder_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("HasChanges", true);
        }

        /// <summary>
        /// Chooses the icon key from FolderType. All six volume kinds share one icon, and any type
        /// not listed, GenericFolder included, falls to ServerRackIcon.
        /// </summary>
        internal override void SetObjectImageName()
        {
            switch (FolderType)
            {
                case MFTEnums.ServerFolder_Types.ClientHub:
                    ObjectImageName = "MFTHubIcon";
                    break;

                case MFTEnums.ServerFolder_Types.Server:
                    ObjectImageName = "ServerRackIcon";
                    break;

                case MFTEnums.ServerFolder_Types.ClientGroup:
                    ObjectImageName = "ComputerGroupIcon";
                    break;

                case MFTEnums.ServerFolder_Types.Volume:
                case MFTEnums.ServerFolder_Types.WinVolume:
                case MFTEnums.ServerFolder_Types.NetAppVolume:
                case MFTEnums.ServerFolder_Types.HitachiVolume:
                case MFTEnums.ServerFolder_Types.DataDomainVolume:
                case MFTEnums.ServerFolder_Types.PowerStoreVolume:
                    ObjectImageName = "VolumeIcon";
                    break;

                case MFTEnums.ServerFolder_Types.ClientMachine:
                    ObjectImageName = "WorkstationIcon";
                    break;

                default:
                    ObjectImageName = "ServerRackIcon";
                    break;
            }
        }

    }
}
