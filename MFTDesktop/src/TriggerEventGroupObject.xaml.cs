/*
 * Wraps one trigger event group database row so the desktop can show it, edit it, create it and
 * delete it. Name, description and flag bits are copied from the entity into editable fields.
 * ApplyUpdates writes back only the keys listed in m_ChangedHash, stamps the alter columns, and
 * saves either in its own context or in one the caller passes in. CancelUpdates reloads the fields
 * from the unchanged entity. CreateWithWizard builds a new entity with default flags and shows a
 * modal wizard, which steps through RunWizard. If the wizard finishes, it saves through
 * ApplyUpdates on a shared context and then notifies the hub and the desktop tree.
 */
using System;
using static SPIBaseSource;
using System.Collections.Generic;
using System.Linq;
using MFTDbHubLib;
using System.Windows;
using System.Windows.Controls;
using System.Data.Entity;
using System.Net.Mail;
using System.Xml.Linq;
using System.Linq.Expressions;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using MFTConnectorLib;
using JalmeDor;
using Telerik.Windows.Controls;
using SPIStdEnumLib;
using LandaRia;
using SPIStdBaseWLib;
using WelreRix;

namespace MFTDesktop
{
    /// <summary>
    /// Desktop object for a TriggerEventGroup row. Its one property tab, TriggerEventGroupGeneral,
    /// is built by SetUIProperties, and security items come from the MFTObject base.
    /// </summary>
    public class TriggerEventGroupObject: MFTObject
    {

        private const string ModuleName = "TriggerEventGroupObject";
        /// <summary>
        /// Detached entity that holds the saved values. It is replaced by
        /// RefreshTriggerEventGroupEntity and CreateNewGroup, and attached to a context only inside
        /// ApplyUpdates and DeleteItem.
        /// </summary>
        private MFTDbHubLib.TriggerEventGroup m_TriggerEventGroupEntity;
        /// <summary>
        /// Mirror the AND and OR flag bits of the entity. The two setters do not clear each other,
        /// so both or neither can be true at once.
        /// </summary>
        private bool m_ANDLogic;
        private bool m_ORLogic;

        /// <summary>
        /// Kept so that the validation alerts raised in RunWizard can be parented to the open
        /// wizard window.
        /// </summary>
        private WizardWindow m_WizardWindow;


        /// <summary>
        /// Shows the name followed by the logic mode. For example, a group named Sales with ORLogic
        /// set displays "Sales (OR)". Any state that is not OR shows AND, even when the AND bit is
        /// clear.
        /// </summary>
        public override string TreeNodeText
        {
            get
            {
                string LogicString = "AND";
                if (this.IsOrLogic)
                {
                    LogicString = "OR";
                }
                return (string.Format("{0} ({1})", ObjectName, LogicString));
            }
        }

        /// <summary>
        /// Reads the edited field, not the entity, so it reflects unsaved changes.
        /// </summary>
        public bool IsOrLogic
        {
            get { return m_ORLogic; }
        }

        public Guid TriggerEventGroupId
        {
            get { return (m_TriggerEventGroupEntity.TriggerEventGroupId); }
        }

        private string m_GroupName = "";
        private string m_GroupDescription = "";

        /// <summary>
        /// The entity may be null. RefreshTriggerEventGroup skips loading in that case but still
        /// builds the property tabs.
        /// </summary>
        public TriggerEventGroupObject(MFTDbHubLib.TriggerEventGroup TriggerEventGroupEntity)
        {
            m_TriggerEventGroupEntity = TriggerEventGroupEntity;
            SetObjectImageName();
            RefreshTriggerEventGroup();
        }

        /// <summary>
        /// Re-reads the row by its id into a short-lived context and then reloads every field from
        /// it.
        /// </summary>
        public void RefreshTriggerEventGroupEntity()
        {
            using (MFTEntitiesWrapper LocalContextWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
            {
                MftEntities EntitiesContext = LocalContextWrapper.MFTEntities;
                // The query captures the old entity's id before the assignment replaces it.
                // AsNoTracking keeps the result detached, so ApplyUpdates can attach it to another
                // context later. If the row is gone, the entity becomes null.
                m_TriggerEventGroupEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.TriggerEventGroups.AsNoTracking().Where(s => s.TriggerEventGroupId == m_TriggerEventGroupEntity.TriggerEventGroupId).FirstOrDefault(), "m_TriggerEventGroupEntity");
            }
            RefreshTriggerEventGroup();
        }

        private void RefreshTriggerEventGroup()
        {
            if (m_TriggerEventGroupEntity != null)
            {
                // SetOriginalValues must run first, because it sets m_SecurityIsInherited, which
                // the SecurityIsInherited check below depends on.
                SetOriginalValues();
                LoadSecurity();
                // The root node type stays at its default unless security is inherited, in which
                // case the TriggerEventGroups root is used. The rights query passes empty ids for
                // every other argument.
                MFTEnums.DesktopRootNodeTypes RootNodeType = default(MFTEnums.DesktopRootNodeTypes);
                if (SecurityIsInherited)
                {
                    RootNodeType = MFTEnums.DesktopRootNodeTypes.TriggerEventGroups;
                }
                Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, RootNodeType, 0, Guid.Empty, Guid.Empty, Globals.CurUserSecurityGroups);
                // The lowest bit of the effective rights decides whether the inherit-security
                // option can be used.
                InheritSecurityIsEnabled = ((int)Permissions & 1) != 0;
            }
            // Runs even when the entity is null, so the property tabs are always rebuilt.
            SetUIProperties();
        }

        /// <summary>
        /// Gates the database name check in ValidateGroupName. It is set by a rename or by the
        /// wizard, and cleared when values are loaded and once ApplyUpdates passes validation.
        /// </summary>
        private bool ValidateName { get; set; }

        public override string ObjectName
        {
            get { return (m_GroupName); }
            set
            {
                // Null becomes empty and only spaces are trimmed, so "  Sales  " is stored as
                // "Sales". A value that trims to the current name raises nothing and does not
                // re-arm validation.
                if ((value ?? string.Empty).Trim(new char[] { ' ' }) != m_GroupName)
                {
                    m_GroupName = (value ?? string.Empty).Trim(new char[] { ' ' });
                    ValidateName = true;
                    OnPropertyChanged("ObjectName", false, false);
                    // TreeNodeText embeds the name, so it is raised too, which lets the tree label
                    // follow the edit.
                    OnPropertyChanged("TreeNodeText", true);
                }
            }
        }

        public string GroupDescription
        {
            get { return (m_GroupDescription); }
            set
            {
                // Same null and space handling as ObjectName, but with no validation flag.
                if ((value ?? string.Empty).Trim(new char[] { ' ' }) != m_GroupDescription)
                {
                    m_GroupDescription = (value ?? string.Empty).Trim(new char[] { ' ' });
                    OnPropertyChanged("GroupDescription", false, false);
                }
            }
        }

        public bool ANDLogic
        {
            get { return (m_ANDLogic); }
            set
            {
                // Notifies only on a real change, so setting the same value does not mark the
                // object as edited.
                if (value != m_ANDLogic)
                {
                    m_ANDLogic = value;
                    OnPropertyChanged("ANDLogic", false, false);
                }
            }
        }
        
        public bool ORLogic
        {
            get { return (m_ORLogic); }
            set
            {
                if (value != m_ORLogic)
                {
                    m_ORLogic = value;
                    OnPropertyChanged("ORLogic", false, false);
                }
            }
        }

        public override string ObjectTypeName
        {
            get { return "Trigger Event Group"; }
        }

        // =========================================================================================
        // Event triggered methods of TriggerEventGroupObject
        // =========================================================================================

        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            // StackID pairs with SPIExit in the finally block.
            int StackID = 0;
            MFTEntitiesWrapper LocalContextWrapper = null;

            try
            {
                StackID = cSPI.SPIEnter("TriggerEventGroupObject.ApplyUpdates");

                // None makes ValidateByTab run the name check. On errors the method returns before
                // any context is created, and the finally block still calls RaiseHasChanges.
                ValidateByTab(PropTabItem.UIPropertyTabs.None);
                if (HasErrors)
                {
                    // NOTE: If these errors are shown at this point, then this is a FIX-ME opportunity, because the user should discover and handle this proactively.
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: " + Environment.NewLine + "{0}", Error));
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }
               
                // Passing validation disarms the name check, so later validations skip the
                // database lookup until the name changes again.
                ValidateName = false;

                // Set up for single-shot call to database

                MftEntities CurrentContext = PassedContext;
                // Without a passed context, a local one is opened, saved and disposed here. With a
                // passed context, saving is left to the caller, as CreateWithWizard does.
                if (CurrentContext == null)
                {
                    LocalContextWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted);
                    CurrentContext = LocalContextWrapper.MFTEntities;
                }
                // In the wizard the new entity is added as an insert. Otherwise the detached
                // entity is attached as unchanged, and the property sets below mark it modified
                // when the context detects changes on save.
                if (this.AsWizard)
                {
                    CurrentContext.TriggerEventGroups.Add(m_TriggerEventGroupEntity);
                }
                else
                {
                    CurrentContext.TriggerEventGroups.Attach(m_TriggerEventGroupEntity);
                }

                // First prepare database updates that will be commtted in Globals.g_cMFTDb.SaveChanges(CurrentContext)
               
                foreach (string key in m_ChangedHash.Keys.Cast<string>())
                {
                    // Handle the Special cases that coorespond to the individual flag bits
                    switch (key)
                    {
                        // Only keys recorded in m_ChangedHash are copied, so untouched columns
                        // keep the values read from the database.
                        case "ObjectName":
                            m_TriggerEventGroupEntity.GroupName = m_GroupName;
                            break;
                        case "GroupDescription":
                            m_TriggerEventGroupEntity.GroupDescription = m_GroupDescription;
                            break;

                        // Each case sets or clears only its own bit. For example, clearing
                        // ANDLogic on flags that hold the AND and inherited-security bits leaves
                        // only the inherited-security bit.
                        case "ANDLogic":
                            if (m_ANDLogic)
                            {
                                m_TriggerEventGroupEntity.Flags |= (int)MFTEnums.MFTTriggerEventGroupFlagBits.LogicANDRule_FG;
                            }
                            else
                            {
                                m_TriggerEventGroupEntity.Flags &= ~((int)MFTEnums.MFTTriggerEventGroupFlagBits.LogicANDRule_FG);
                            }
                            break;
                        case "ORLogic":
                            if (m_ORLogic)
                            {
                                m_TriggerEventGroupEntity.Flags |= (int)MFTEnums.MFTTriggerEventGroupFlagBits.LogicORRule_FG;
                            }
                            else
                            {
                                m_TriggerEventGroupEntity.Flags &= ~((int)MFTEnums.MFTTriggerEventGroupFlagBits.LogicORRule_FG);
                            }
                            break;

                        case "SecurityIsInherited":
                            if (m_SecurityIsInherited)
                            {
                                m_TriggerEventGroupEntity.Flags |= (int)MFTEnums.MFTTriggerEventGroupFlagBits.SecurityIsInherited_FG;
                            }
                            else
                            {
                                m_TriggerEventGroupEntity.Flags &= ~((int)MFTEnums.MFTTriggerEventGroupFlagBits.SecurityIsInherited_FG);
                            }
                            break;
                    } // END of special case handling
                } // END of m_ChangedHash enumeration

                // Set other colums common to any Alter
                m_TriggerEventGroupEntity.AlterDate = DateTime.UtcNow;
                // The alter stamps are written on every apply, including one with no changed keys.
                m_TriggerEventGroupEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                m_TriggerEventGroupEntity.AlterHubId = Globals.g_DBHubId;


                // Have to check for parent security changes as well.
                if (this.SecurityItemsHasChanges)
                {
                    // Handle deleted security items first.
                    foreach (SecurityItem DeletedSecItem in m_DeletedSecurityItems)
                    {
                        DeletedSecItem.ApplyUpdates(CurrentContext);
                    }

                    // Now udpate changed and new security items.
                    foreach (SecurityItem UpdateSecItem in m_SecurityItems.Where(si => { return (si.HasChanges); }))
                    {
                        UpdateSecItem.ApplyUpdates(CurrentContext);
                    }
                }

                // The cleanup below runs only when this method owns the context. A caller that
                // passes its own context has to clear m_ChangedHash itself.
                if (PassedContext == null)
                {
                    Globals.g_cMFTDb.SaveChanges(CurrentContext);
                    // Set to null so the finally block does not dispose the wrapper a second time.
                    LocalContextWrapper.Dispose();
                    LocalContextWrapper = null;

                    // Do this once we are done trying to save changes to security items (changed)
                    if (this.SecurityItemsHasChanges)
                    {
                        // Signalled only after the save has succeeded.
                        SecurityItem.SignalSecurityChange();
                    }


                    // Post-SubmitChanges cleanup
                    m_ChangedHash.Clear();
                    ClearPropertyErrors();

                    // Rebases the original values on the entity that was just saved, so the object
                    // no longer reports changes.
                    SetOriginalValues();
                   

                    Globals.RefreshSecurityTable();  // Forces a read of Security table to work better with multiple concurrent updaters
                    LoadSecurity();

                    // Tells the hub that this group changed, keyed by its id.
                    Globals.SendDbUpdateToHub(new MFTDBUpdate()
                    {
                        ChangeId = (Guid.NewGuid()),
                        ChangeType = (MFTDBUpdate.MFTDBUpdate_Types.TriggerEventGroup),
                        Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = this.m_TriggerEventGroupEntity.TriggerEventGroupId,
                    });
                    m_DeletedSecurityItems.Clear();
                }

                // Runs in both branches, so the tree label updates even when the caller is still
                // to save.
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.TriggerEventGroup);
            }
            catch (Exception ex)
            {
                // Exceptions are reported and swallowed, so a caller cannot tell from this method
                // whether the save failed.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                if (LocalContextWrapper != null)
                {
                    LocalContextWrapper.Dispose();
                    LocalContextWrapper = null;
                }
                // Runs on every exit path, including the early return on validation errors, so the
                // Save and Cancel buttons always refresh.
                RaiseHasChanges();
                cSPI.SPIExit(StackID);
            }
        }

        public override void CancelUpdates()
        {
            try
            {
                // Clear m_ChangedHash and call RaiseHasChanges to make sure Save and Cancel buttons update
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                // Reloads every field from the entity, which this object never edits directly, and
                // raises change events so bound controls show the saved values.
                SetOriginalValues(false, true);

                this.SelectedSecurityItem = null;
                // Discards pending security edits. The first item by group name is selected
                // afterwards, or none when the list is empty.
                this.LoadSecurity();
                if (m_SecurityItems.Count != 0)
                {
                    this.SelectedSecurityItem = m_SecurityItems.OrderBy(si => si.GroupName).First();
                }
                else
                {
                    this.SelectedSecurityItem = null;
                }
              
                RaiseHasChanges();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

#region Support routines

        /// <summary>
        /// Cut down version of SetUIProperties that sets the UI Property tabs for
        /// TriggerEventGroup Properties window 
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                // Cleared first so that repeated calls, such as the one in the CreateWithWizard
                // finally block, do not add duplicate tabs.
                UIPropertyControls.Clear();

                // Note in .NET, a definition of a class and instantiation of objects thereof takes
                // care of the linking of data objects to UI objects (unlike MFC), via the "Binding"
                // that occurs in MFTObject.PropertiesEditor.

                PropTabItem IndexingTab = new PropTabItem(PropTabItem.UIPropertyTabs.TriggerEventGroupGeneral);
                // The only tab, so the wizard has a single page at index 0.
                IndexingTab.IsSelected = true;
                IndexingTab.MFTObject = this;

                UIPropertyControls.Add(IndexingTab);

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                // Unlike the other handlers here, this one rethrows, so a failure reaches the
                // constructor or the wizard caller.
                throw;
            }
        }

#endregion


        // =========================================================================================
        // MFTObject INTERFACE IMPLEMENTATION
        // =========================================================================================

        #region MFTObject interface implementation
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            // Requires a non-null entity. Otherwise the first read throws and is reported by the
            // catch, leaving the fields partly loaded.
            int StackID = 0;

            try
            {
                StackID = cSPI.SPIEnter("TriggerEventGroupObject.SetOriginalValues");

                // Make sure our cached values are clear
                m_OriginalHash.Clear();

                // Each field is loaded and then cached as an original value, which later edits are
                // compared against. Loading disarms the name check.
                m_GroupName = m_TriggerEventGroupEntity.GroupName;
                CacheOriginalPropertyValue("ObjectName", RaiseChangeEvents);
                ValidateName = false;

                m_GroupDescription = m_TriggerEventGroupEntity.GroupDescription;
                CacheOriginalPropertyValue("GroupDescription", RaiseChangeEvents);

            // For MFTObject properties, evaluate explicit and inherited UI settings now
            m_SecurityIsInherited = (m_TriggerEventGroupEntity.Flags & (int)MFTEnums.MFTTriggerEventGroupFlagBits.SecurityIsInherited_FG) != 0;
            CacheOriginalPropertyValue("SecurityIsInherited", RaiseChangeEvents);

            m_ANDLogic = (m_TriggerEventGroupEntity.Flags & (int)MFTEnums.MFTTriggerEventGroupFlagBits.LogicANDRule_FG) != 0;
                CacheOriginalPropertyValue("ANDLogic", RaiseChangeEvents);

            m_ORLogic = (m_TriggerEventGroupEntity.Flags & (int)MFTEnums.MFTTriggerEventGroupFlagBits.LogicORRule_FG) != 0;
                CacheOriginalPropertyValue("ORLogic", RaiseChangeEvents);

        }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                cSPI.SPIExit(StackID);
            }

        }


        /// <summary>
        /// Returns true only when the user confirms and the delete is saved. Cancelling returns
        /// false, and so does an exception, because the catch swallows it.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool DeleteAccepted = false;
            int StackNumber = 0;
            DeleteAccepted = false;
            try
            {
                StackNumber = cSPI.SPIEnter("TriggerEventGroupObject.DeleteItem");

                if (Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete Trigger Event Group '{0}'? ", m_GroupName)))
                {
                    using (MFTEntitiesWrapper LocalContextWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                    {
                        MftEntities BackEndConfiguration = LocalContextWrapper.MFTEntities;
                        // The entity must be attached before Remove, so that the context issues a
                        // delete on SaveChanges.
                        BackEndConfiguration.TriggerEventGroups.Attach(m_TriggerEventGroupEntity);

                        // Works for single item.
                        BackEndConfiguration.TriggerEventGroups.Remove(m_TriggerEventGroupEntity);

                        Globals.g_cMFTDb.SaveChanges(BackEndConfiguration);
                    }

                    DeleteAccepted = true;
                    // The hub is notified only after the delete has been saved.
                    Globals.SendDbUpdateToHub(new MFTDBUpdate()
                    {
                        ChangeId = (Guid.NewGuid()),
                        ChangeType = (MFTDBUpdate.MFTDBUpdate_Types.TriggerEventGroup),
                        Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = this.m_TriggerEventGroupEntity.TriggerEventGroupId,
                    });
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            // Placed after the try block, which is still reached because the catch does not
            // rethrow.
            cSPI.SPIExit(StackNumber);

            return (DeleteAccepted);
        }
#endregion

        #region MFTObject Wizard implementation



        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {

            bool CreateSucceeded;
            int StackID = 0;

            CreateSucceeded = false;

            try
            {
                StackID = cSPI.SPIEnter("TriggerEventGroupObject.CreateWithWizard");

                // AsWizard must be set before ApplyUpdates runs, so the entity is added rather
                // than attached. It is reset in the finally block whatever the outcome.
                this.AsWizard = true;
                this.SetUIProperties();

                // The default entity is created first so that SetOriginalValues loads its empty
                // name and default flags into the fields.
                this.CreateNewGroup();
                this.SetOriginalValues();
                // A new group must always have its name checked, even if it is never typed.
                this.ValidateName = true;

                this.BindingObject = this;

                // Run trigger event group wizard

             WizardNavigation WizNav = new WizardNavigation();
                WizNav.NextOperation = WizardNavigation.Direction.Start;
                this.WizardFormTitle = "Create Trigger Event Group";
                // RunWizard steps through the pages of this window.
                this.m_WizardWindow = new WizardWindow(ref WizNav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;

                // For Modal dialog, use this:
                if (m_WizardWindow.ShowDialog() == true)
                {
                    // ApplyUpdates is given this context, so it stages the insert and security
                    // items without saving. The save happens on the next line.
                    using (MFTEntitiesWrapper LocalContextWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                    {
                        MftEntities BackEndConfiguration = LocalContextWrapper.MFTEntities;
                        // Use MFTObject.ApplyUpdates to write to database
                        this.ApplyUpdates(BackEndConfiguration);
                        Globals.g_cMFTDb.SaveChanges(BackEndConfiguration);
                    }
                    // Needed here because ApplyUpdates skips its own cleanup when a context is
                    // passed in.
                    m_ChangedHash.Clear();
                    this.SetOriginalValues();
                    Globals.SendDbUpdateToHub(new MFTDBUpdate()
                    {
                        ChangeId = (Guid.NewGuid()),
                        ChangeType = (MFTDBUpdate.MFTDBUpdate_Types.TriggerEventGroup),
                        Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = this.m_TriggerEventGroupEntity.TriggerEventGroupId,
                    });
                    // The new node is added only after the row exists, so the tree never shows an
                    // unsaved group.
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.TriggerEventGroup, true);

                    // How about loading up the security stuff too
                    this.LoadSecurity();
                    CreateSucceeded = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                this.AsWizard = false;
                // Rebuilds the tabs with AsWizard false, which restores them even after a Cancel
                // in RunWizard has cleared them.
                this.SetUIProperties();
                cSPI.SPIExit(StackID);
            }
            return (CreateSucceeded);


        }

        /// <summary>
        /// Called by MFTObjectTriggerEventGroupProps.RunWizard
        /// </summary>
        /// <param name="WizNav"></param>
        /// <returns></returns>

        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem NewTabItem = null; 
            int StackID = 0;

            NewTabItem = null;

            try
            {
                StackID = cSPI.SPIEnter("TriggerEventGroupObject.RunWizard");

                WizNav.HasErrors = false;
                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        {
                            // Start is required before GoToNext or GoToPrevious, which treat index
                            // -1 as not started.
                            WizPropertyIdx = 0; // This is the first wizard navigation panel
                            break;
                        }
                    case WizardNavigation.Direction.GoToNext:
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (WizPropertyIdx == -1) // Must go thru first navigation step prior to GoToNext
                        {
                            throw new System.ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }

                        if (HasErrors)
                        {
                            // NOTE: If these errors are shown at this point, then this is a FIX-ME opportunity, because the user should discover and handle this proactively.
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error), this.m_WizardWindow);
                            WizNav.HasErrors = true;
                            return (NewTabItem);
                        }

                        // The index is moved forward first and then moved back before throwing
                        // when it passes the last tab. With the single tab here, GoToNext always
                        // ends in that throw.
                        WizPropertyIdx++;
                        if (WizPropertyIdx >= UIPropertyControls.Count) // Must go thru first navigation step prior to GoToNext
                        {
                            WizPropertyIdx--;
                            throw new System.ArgumentException("Already at end of wizard navigation", "NextOperation");
                        }
                        break;
                    case WizardNavigation.Direction.GoToPrevious:

                        if (WizPropertyIdx == -1) // Must go thru first navigation step prior to GoToNext
                        {
                            throw new System.ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        if (WizPropertyIdx == 0)
                        {
                            throw new System.ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                        }
                        WizPropertyIdx--;
                        break;

                    case WizardNavigation.Direction.Cancel:
                        // Will probably drop out of the main thread of the wizard loop.
                        WizPropertyIdx = -1;
                        UIPropertyControls.Clear();
                        return (null);

                    case WizardNavigation.Direction.Finish:
                        // Will probably jump us to the end of the main thread of the wizard.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);

                        if (HasErrors)
                        {
                            // NOTE: If these errors are shown at this point, then this is a FIX-ME opportunity, because the user should discover and handle this proactively.
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error), this.m_WizardWindow);
                            WizNav.HasErrors = true;
                            RaisePropChngOnChangedPropertyErrors();
                            return (NewTabItem);
                        }

                        // Ends navigation. The caller decides what to save.
                        WizPropertyIdx = -1;
                        return (null);

                    default:
                        throw new System.ArgumentException("Invalid NextOperation passed.");
                }


                // With one tab at index 0, HasNext is 0 < 0, which is false, and HasPrevious is
                // false, so only Finish and Cancel apply.
                WizNav.HasNext = (WizPropertyIdx < UIPropertyControls.Count - 1);
                WizNav.HasPrevious = (WizPropertyIdx != 0);

                // Do last preparations for specific UIPropertyControls[WizPropertyIdx]

                switch (UIPropertyControls[WizPropertyIdx].TabType)
                {
                    case PropTabItem.UIPropertyTabs.DesktopFolderGeneral:
                        this.WizardHeader = "Create Trigger Event Group";
                        break;
                }
                NewTabItem = UIPropertyControls[WizPropertyIdx];
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                // Rethrows after reporting, so navigation errors reach the wizard window.
                throw;
            }
            finally
            {
                cSPI.SPIExit(StackID);
            }
            return (NewTabItem);
        }

        /// <summary>
        /// Both None, used by ApplyUpdates, and the general tab run the name check. The security
        /// tab and any other tab validate nothing.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {

                switch (TabType)
                {

                    case PropTabItem.UIPropertyTabs.None:
                        ValidateGroupName();
                        break;

                    case PropTabItem.UIPropertyTabs.TriggerEventGroupGeneral:
                        ValidateGroupName();
                        break;

                    case PropTabItem.UIPropertyTabs.Security:
                        break;

                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
          }

 #endregion

        #region Filter validation

        // Filter Validation Methods - called only from ValidateByTab()
        private void ValidateGroupName()
        {
            try
            {
                // Skipped when the name is unchanged since loading, so saving an existing group
                // does not query the database.
                if (!ValidateName)
                {
                    return;
                }

                // The previous error is cleared first, so a corrected name drops the stale
                // message.
                UpdatePropertyError("ObjectName", null);
                if (String.IsNullOrEmpty(m_GroupName))
                {
                    // Null and empty are treated alike. The setter trims spaces, so a name made
                    // only of spaces also lands here.
                    UpdatePropertyError("ObjectName", "You must specify a name for your Trigger Event Group. ");

                }
                else
                {
                    using (MFTEntitiesWrapper LocalContextWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                    {
                        MftEntities EntitiesContext = LocalContextWrapper.MFTEntities;

                        // Looks for another row with the same name, leaving out this group by its
                        // id. Select(true).FirstOrDefault() gives false when there is no match.
                        // For example, renaming a group to "B" while a different group is already
                        // named "B" sets the error.
                        if (EntityHelper.ExecuteLinqQuery(() => EntitiesContext.TriggerEventGroups.AsNoTracking().Where(s => s.GroupName == m_GroupName && s.TriggerEventGroupId != TriggerEventGroupId).Select(s => true).FirstOrDefault(), "AlreadyExists"))
                        {
                            UpdatePropertyError("ObjectName", "Your new Trigger Event Group name is already in use. You must choose a different name or cancel your changes. ");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
#endregion

#region Accept changes routines

        /// <summary>
        /// Fills the required columns so the new entity can be saved. The id is a fresh Guid, both
        /// strings are empty, and the flags turn on inherited security and AND logic.
        /// </summary>
        private void CreateNewGroup()
        {
           try
            {
                // So we don't get errors for required fields, fill in the following, and update them when saving.
                m_TriggerEventGroupEntity = new MFTDbHubLib.TriggerEventGroup();
                m_TriggerEventGroupEntity.TriggerEventGroupId = System.Guid.NewGuid();
                m_TriggerEventGroupEntity.GroupName = "";
                m_TriggerEventGroupEntity.GroupDescription = "";
                m_TriggerEventGroupEntity.Flags = (int)(MFTEnums.MFTTriggerEventGroupFlagBits.SecurityIsInherited_FG | MFTEnums.MFTTriggerEventGroupFlagBits.LogicANDRule_FG);
                
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        private void LoadSecurity()
        {
            int StackID = 0;

            try
            {
                StackID = cSPI.SPIEnter("TriggerEventGroupObject.LoadSecurity");

                // Both security lists are emptied, which drops any pending security edits.
                // CancelUpdates and ApplyUpdates rely on this to reset.
                m_SecurityItems.Clear();
                m_DeletedSecurityItems.Clear();
                if (this.m_TriggerEventGroupEntity == null)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                cSPI.SPIExit(StackID);
            }
        }

#endregion



        internal override void SetObjectImageName()
        {
            // Called from the constructor before any values load.
            this.ObjectImageName = "TriggerEventGroupIcon";
        }

 
    } // END of TriggerEventGroupObject class

} // END of MFTDesktop namespace
