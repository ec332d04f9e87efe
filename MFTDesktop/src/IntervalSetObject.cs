using MFTDbHubLib;
using LandaRia;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using static WelreRix.EntityHelper;
using static SPIStdEnumLib.SPIEnums;

namespace MFTDesktop
{
    /// <summary>
    /// Represents a Interval Set object.
    /// </summary>
    public class IntervalSetObject : MFTObject
    {
        #region enums
        #endregion
        #region consts
        private const string ModuleName = "IntervalSetObject";
        #endregion
        #region fields
        private MFTDbHubLib.IntervalSet m_IntervalSetEntity = null;
        private string m_IntervalSetName = "";
        private System.Collections.ObjectModel.ObservableCollection<ScheduleReference> m_ScheduleReferences = new ObservableCollection<ScheduleReference>();
        private WizardWindow m_WizardWindow;
        #endregion
        #region constructor
        /// <summary>
        /// Constructor for a Interval Set object. 
        /// </summary>
        /// <param name="IntervalSet">Interval Set to roll up to the MFT Profile tree.</param>
        public IntervalSetObject(IntervalSet IntervalSet = null)
        {
            //set the image name that represents this object on the UI
            m_IntervalSetEntity = IntervalSet;
            // The image name is set before loading so the tree can show the node even if the
            // refresh reports an error.
            SetObjectImageName();
            // No change events are raised during construction, since nothing is bound yet.
            RefreshIntervalSet();
        }
        #endregion

        /// <summary>
        /// Refreshes the member Interval Set variable from the database. Although quick, this does a SELECT query against the
        /// Profile database and should not be called in child object loops as a performance measure. 
        /// </summary>
        public void RefreshIntervalSetEntity()
        {
            //Get a fresh copy from the db
            MFTEntitiesWrapper CurrentWrapper = null;
            try
            {
                CurrentWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0);
                MftEntities EntitiesContext = CurrentWrapper.MFTEntities;
                // AsNoTracking gives a detached copy, so the context can be disposed at once. If
                // the row was deleted elsewhere, FirstOrDefault yields null. RefreshIntervalSet
                // then skips the entity-dependent steps, and later reads of IntervalSetId will
                // throw.
                m_IntervalSetEntity =ExecuteLinqQuery(() =>( from i in EntitiesContext.IntervalSets.AsNoTracking() where i.IntervalSetId == m_IntervalSetEntity.IntervalSetId select i).FirstOrDefault(), "m_IntervalSetEntity");
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                if ((object)CurrentWrapper != null)
                {
                    CurrentWrapper.Dispose();
                }
            }

            // Change events are raised here, unlike in the constructor, so bound controls pick up
            // the reloaded values.
            RefreshIntervalSet(true);
        }

        private void RefreshIntervalSet(bool RaiseChangeEvents = false)
        {
            if ((object)m_IntervalSetEntity != null)
            {
                SetOriginalValues(false, RaiseChangeEvents);
                // The name is read-only both for an unsaved set (empty id) and for the system
                // 'Always On' set, so the built-in set keeps its name.
                this.NameIsReadOnly = (m_IntervalSetEntity.IntervalSetId == Guid.Empty || m_IntervalSetEntity.IntervalSetId == MFTEnums.AlwaysOnIntervalId);
                LoadSecurity();
                // Rights are computed for the Interval Sets root node as a whole, not for this
                // set, so every interval set object gets the same permissions.
                Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, MFTEnums.DesktopRootNodeTypes.IntervalSets, 0, Guid.Empty, Guid.Empty,  Globals.CurUserSecurityGroups);
                // Bit 0 of the effective rights controls whether inheriting security can be turned
                // on.
                this.InheritSecurityIsEnabled = ((int)Permissions & 1) != 0;
            }

            SetUIProperties();
            OnPropertyChanged("Intervals", true);
        }

        /// <summary>
        /// Gets the intervals in the order of their start time. 
        /// </summary>
        /// <returns>List of Interval objects.</returns>
        public List<Interval> Intervals
        {
            get
            {
                List<Interval> results = null;
                MFTEntitiesWrapper entityWrapper = null;
                try
                {
                    entityWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0);
                    // The entity is attached to a fresh context so that its Intervals navigation
                    // can be read. The context is disposed right after the list is built, so the
                    // list must be materialised here with ToList. On any failure the error is only
                    // reported and the getter returns null, so bindings must accept null.
                    entityWrapper.MFTEntities.IntervalSets.Attach(m_IntervalSetEntity);
                    results = (from fn in m_IntervalSetEntity.Intervals orderby fn.StartTime select fn).ToList();
                }
                catch (Exception ex)
                {
                    Globals.g_WPFThemes.DebugNotify(ex);
                }
                finally
                {
                    if ((object)entityWrapper != null)
                    {
                        entityWrapper.Dispose();
                    }
                }
                return results;
            }
        }

        /// <summary>
        /// Gets the references of all schedules.
        /// </summary>
        public ObservableCollection<ScheduleReference> ScheduleReferences
        {
            get
            {
                // The same collection instance is cleared and refilled on every read, so bound
                // views stay attached to it. Each read runs three database queries.
                m_ScheduleReferences.Clear();
                foreach (ScheduleReference i in LoadReferences())
                {
                    m_ScheduleReferences.Add(i);
                }
                return m_ScheduleReferences;
            }
        }

        /// <summary>
        /// Adds a new interval to the interval set. 
        /// </summary>
        public void AddNewInterval()
        {
            // The wizard runs modally. The new interval belongs to this set through its id, and
            // the entity is not modified here.
            var enterID = 0;
            try
            {
                enterID = SPIBaseSource.cSPI.SPIEnter($"IntervalSetObject.AddNewInterval", SPIBase.EnterExitTraceLevels.TrLockObjects);
                IntervalObject NewInterval = new IntervalObject(null, m_IntervalSetEntity.IntervalSetId);
                NewInterval.CreateWithWizard();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(enterID);
            }
        }

        /// <summary>
        /// Applies the pending updates changed for this interval set to the database. 
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            var enterID = 0;
            try
            {
                enterID = SPIBaseSource.cSPI.SPIEnter($"IntervalSetObject.ApplyUpdates", SPIBase.EnterExitTraceLevels.TrLockObjects);

                //Must use UIProperties and not TabControl!
                ValidateByTab(PropTabItem.UIPropertyTabs.None);

                //Have to raise this event to make sure the UI knows since we are correcting property erros.
                if (this.HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: {0}{1}", Environment.NewLine, Error));
                    this.RaisePropChngOnChangedPropertyErrors();
                    return;
                }

                MFTEntitiesWrapper CurrentWrapper = null;
                try
                {
                    //******DB Updates in this section must be directly on db, not MFT object!!!!!!!*********
                    CurrentWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0);
                    MftEntities EntitiesContext = CurrentWrapper.MFTEntities;
                    // A wizard-created entity is new, so it is added and inserted on save. An
                    // existing one is attached, so only the changed properties below are written
                    // as updates.
                    if (!AsWizard)
                    {
                        EntitiesContext.IntervalSets.Attach(m_IntervalSetEntity);
                    }
                    else
                    {
                        EntitiesContext.IntervalSets.Add(m_IntervalSetEntity);
                    }

                    // Only keys recorded as changed are copied to the entity. A name typed but
                    // never marked as changed would not be saved.
                    foreach (string Key in m_ChangedHash.Keys.Cast<string>())
                    {
                        switch (Key)
                        {
                            case "ObjectName":
                                m_IntervalSetEntity.IntervalSetName = ObjectName;
                                break;
                        }
                    }

                    // The audit fields are stamped on every save, even when no tracked property
                    // changed.
                    m_IntervalSetEntity.AlterDate = DateTime.UtcNow;
                    m_IntervalSetEntity.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
                    m_IntervalSetEntity.AlterHubId = Globals.g_DBHubId;

                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if ((object)CurrentWrapper != null)
                    {
                        CurrentWrapper.Dispose();
                    }
                }

                //Clear PropCache
                m_ChangedHash.Clear();

                //this clears BindingErrors, load and ApplyChanges errors
                ClearPropertyErrors();

                //Reset original values cache
                SetOriginalValues(false, false);

                //Have the service do deferred updates
                Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.IntervalSet,
                    Flags = JalmeDor.MFTDBUpdate.MFTDBUpdate_Flags.None,
                    KeyGUID = m_IntervalSetEntity.IntervalSetId
                });

                //Force update of any visible references to the interval set
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.IntervalSet);
                Globals.g_MFTDesktopRoots.UpdateScheduleDisplayObjects();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                // This runs even on the validation-error return and on exceptions, so HasChanges
                // is always re-evaluated by the UI.
                OnPropertyChanged("HasChanges", true);
                SPIBaseSource.cSPI.SPIExit(enterID);
            }
            //No exit or refresh logic needed. Calling form caller should
            //leave this instance, refresh or recreate as appropriate. while
            //still in the correct instance context.
        }

        /// <summary>
        /// Cancels any changes made to the interval set. This should be called when any navigation occur while there are any pending updates.
        /// Failure to call this will leave signifcant incongruities with the data cache and property values in current UI control bindings.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                //Clear PropCache
                m_ChangedHash.Clear();

                //this clears BindingErrors, load and ApplyChanges errors
                ClearPropertyErrors();

                //Reset original values cache
                SetOriginalValues(false, true);

                //Clear HasChanges property
                OnPropertyChanged("HasChanges", true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                //no rethrow on cancel.
            }
        }

        /// <summary>
        /// Creates a new Interval Set using a wizard-style interface. 
        /// </summary>
        /// <returns></returns>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool functionReturnValue = false;
            var enterID = 0;
            functionReturnValue = false;
            try
            {
                enterID = SPIBaseSource.cSPI.SPIEnter($"IntervalSetObject.CreateWithWizard", SPIBase.EnterExitTraceLevels.TrLockObjects);
                //Set pseudo cleanup state variables
                AsWizard = true;
                //Load the correct UIProperties to use for validation, etc.
                // done here and in common setter and ObjDetails constructor
                SetUIProperties();

                //Create the data object
                CreateIntervalSet();

                //Set original values
                SetOriginalValues();

                //Bind to the object
                BindingObject = this;

                //Run the wizard UI
                WizardNavigation WizNav = new WizardNavigation();

                WizNav.NextOperation = WizardNavigation.Direction.Start;
                WizardFormTitle = "Create an Interval Set";
                m_WizardWindow = new WizardWindow(ref WizNav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                //Dialog pauses here until wizard completed
                if (m_WizardWindow.ShowDialog() == true)
                {
                    ApplyUpdates();
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.IntervalSet);
                    functionReturnValue = true;
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                // This is reset in finally so that a failed or cancelled wizard leaves the object
                // in normal display mode with both tabs.
                AsWizard = false;
                m_WizardWindow = null;
                //Load the correct UIProperties to for displaying the UI
                SetUIProperties();
                SPIBaseSource.cSPI.SPIExit(enterID);
            }

            return functionReturnValue;
        }

        //Used by CreateWizard method
        private void CreateIntervalSet()
        {
            try
            {
                //Create a new ojbect
                m_IntervalSetEntity = new IntervalSet();

                //Create and populate a default object.
                m_IntervalSetEntity.IntervalSetId = Guid.NewGuid();
                m_IntervalSetEntity.IntervalSetName = "Interval Set";
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes the current interval set object.
        /// </summary>
        /// <returns></returns>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool functionReturnValue = false;
            int enterID = 0;
            functionReturnValue = false;
            try
            {
                enterID = SPIBaseSource.cSPI.SPIEnter($"IntervalSetObject.DeleteItem", SPIBase.EnterExitTraceLevels.TrLockObjects);
                //Do not allow deletion of the system defined 'Always On' Interval Set
                if (m_IntervalSetEntity.IntervalSetId == MFTEnums.AlwaysOnIntervalId)
                {
                    Globals.g_WPFThemes.DisplayAlert("You cannot delete the system defined 'Always On' Interval Set. ");
                }
                else
                {
                    MFTEntitiesWrapper CurrentWrapper = null;
                    try
                    {
                        //******DB Updates in this section must be directly on db, not MFT object!!!!!!!*********
                        CurrentWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0);
                        MftEntities EntitiesContext = CurrentWrapper.MFTEntities;

                        // ************** Do check for references ***************
                        // if there are enabled RootPaths, DesktopFolders or Jobs that currently reference this Interval Set,
                        // we will not allow the user to delete it until the references are disabled.

                        List<RootPath> RootPathListNotEnabled=new List<RootPath>();
                        List<RootPath> RootPathListEnabled=new List<RootPath>();
                        // Root paths with bit 0x400000 set in Flags are left out of this check, so
                        // they are neither listed nor blocked on, and their IntervalSetId is not
                        // cleared below.
                        List<RootPath> RootPathList = ExecuteLinqQuery(() => ( from rp in EntitiesContext.RootPaths.AsNoTracking() where rp.IntervalSetId == m_IntervalSetEntity.IntervalSetId && (rp.Flags & 0x400000) == 0 orderby rp.Path select rp).ToList(), "RootList");

                        foreach (RootPath rp in RootPathList)
                        {
                            if (rp.IsEnabled)
                            {
                                RootPathListEnabled.Add(rp);
                            }
                            else
                            {
                                RootPathListNotEnabled.Add(rp);
                            }
                        }

                        string displayMsg;
                        displayMsg = "";

                        // The checks run in order: enabled root paths, then enabled jobs, then
                        // enabled job groups. The first category with any enabled reference ends
                        // the delete with its own message, so the user may need several attempts
                        // to see all blockers.
                        if (RootPathListEnabled.Count!=0)
                        {
                            // Each line reads "[server] " + volume path + path. The bracket part
                            // is left out when no server is known, e.g. "[SRV1] D:\data\in" or
                            // just "D:\data\in".
                            displayMsg = "The following Root Paths must be disabled before deleting this Interval Set:" + Environment.NewLine;
                            foreach (RootPath rp in RootPathListEnabled)
                            {
                                string volStr;
                                volStr = "";
                                string servStr;
                                servStr = "";
                                if (rp.Volume != null)
                                {
                                    volStr = rp.Volume.VolumePath;
                                    if (rp.Volume.Server != null)
                                    {
                                        servStr = rp.Volume.Server.ServerName;
                                    }
                                }
                                string displayLine;
                                displayLine = "";
                                if (string.IsNullOrEmpty(servStr) == false)
                                {
                                    displayLine = "[" + servStr + "] ";
                                }
                                displayLine = string.Format("{0}{1}{2}", displayLine, volStr, rp.Path);
                                displayMsg = displayMsg + displayLine + Environment.NewLine;
                            }
                            displayMsg = displayMsg + Environment.NewLine;

                            Globals.g_WPFThemes.DisplayAlert(displayMsg);
                            return false;
                        }

                        List<RuleSet> RuleSetListNotEnabled = new List<RuleSet>();
                        List<RuleSet> RuleSetListEnabled = new List<RuleSet>();
                        List<RuleSet> RuleSetList = ExecuteLinqQuery(() => (from i in EntitiesContext.RuleSets.AsNoTracking() where i.ScheduleId == m_IntervalSetEntity.IntervalSetId orderby i.RuleSetName select i).ToList(), "RuleSetList");

                        foreach (RuleSet rs in RuleSetList)
                        {
                            if (rs.IsEnabled)
                            {
                                RuleSetListEnabled.Add(rs);
                            }
                            else
                            {
                                RuleSetListNotEnabled.Add(rs);
                            }
                        }

                        if (RuleSetListEnabled.Count != 0)
                        {
                            displayMsg = "The following Jobs must be disabled before deleting this Interval Set:" + Environment.NewLine;
                            foreach (RuleSet rs in RuleSetListEnabled)
                            {
                                displayMsg = displayMsg + rs.RuleSetName + Environment.NewLine;
                            }
                            displayMsg = displayMsg + Environment.NewLine;

                            Globals.g_WPFThemes.DisplayAlert(displayMsg);
                            return false;
                        }

                        List<DesktopFolder> GroupListNotEnabled = new List<DesktopFolder>();
                        List<DesktopFolder> GroupListEnabled = new List<DesktopFolder>();
                        List<DesktopFolder> GroupList = ExecuteLinqQuery(() => (from i in EntitiesContext.DesktopFolders.AsNoTracking() where i.ScheduleId == m_IntervalSetEntity.IntervalSetId orderby i.FolderName select i).ToList(), "GroupList");

                        foreach (DesktopFolder df in GroupList)
                        {
                            if ((df.Flags & 0x20) == 0) // 0x20 is the disable/enable bit flag
                            {
                                GroupListEnabled.Add(df);
                            }
                            else
                            {
                                GroupListNotEnabled.Add(df);
                            }
                        }

                        if (GroupListEnabled.Count != 0)
                        {
                            displayMsg = "The following Job Groups must be disabled before deleting this Interval Set:" + Environment.NewLine;
                            foreach (DesktopFolder df in GroupListEnabled)
                            {
                                displayMsg = displayMsg + df.FolderName + Environment.NewLine;
                            }
                            displayMsg = displayMsg + Environment.NewLine;

                            Globals.g_WPFThemes.DisplayAlert(displayMsg);
                            return false;
                        }

                        // From here displayMsg is rebuilt. This block assigns rather than appends,
                        // which drops any leftover text, and the job and group blocks below append
                        // to it.
                        if (RootPathListNotEnabled.Count != 0)
                        {
                            displayMsg = "The following Root Paths will have their reference to the Interval Set removed:" + Environment.NewLine;
                            foreach (RootPath rp in RootPathListNotEnabled)
                            {
                                string volStr;
                                volStr = "";
                                string servStr;
                                servStr = "";
                                if (rp.Volume != null)
                                {
                                    volStr = rp.Volume.VolumePath;
                                    if (rp.Volume.Server != null)
                                    {
                                        servStr = rp.Volume.Server.ServerName;
                                    }
                                }
                                string displayLine;
                                displayLine = "";
                                if (string.IsNullOrEmpty(servStr) == false)
                                {
                                    displayLine = "[" + servStr + "] ";
                                }
                                displayLine = string.Format("{0}{1}{2}", displayLine, volStr, rp.Path);
                                displayMsg = displayMsg + displayLine + Environment.NewLine;
                            }
                            displayMsg = displayMsg + Environment.NewLine;
                        }

                        if (RuleSetListNotEnabled.Count != 0)
                        {
                            displayMsg = displayMsg + "The following Jobs will have their reference to the Interval Set removed:" + Environment.NewLine;
                            foreach (RuleSet rs in RuleSetListNotEnabled)
                            {
                                displayMsg = displayMsg + rs.RuleSetName + Environment.NewLine;
                            }
                            displayMsg = displayMsg + Environment.NewLine;
                        }

                        if (GroupListNotEnabled.Count != 0)
                        {
                            displayMsg = displayMsg + "The following Job Groups will have their reference to the Interval Set removed:" + Environment.NewLine;
                            foreach (DesktopFolder df in GroupListNotEnabled)
                            {
                                displayMsg = displayMsg + df.FolderName + Environment.NewLine;
                            }
                            displayMsg = displayMsg + Environment.NewLine;
                        }

                        // The confirmation is shown even when nothing references the set; then the
                        // message holds only this question.
                        displayMsg = displayMsg + string.Format("Are you sure you want to delete Interval Set {0} and all of its intervals?", m_IntervalSetName);

                        if (Globals.g_WPFThemes.DisplayConfirm(displayMsg) == false)
                        {
                            return false;
                        }
                        
                        //end check for references

                        //remove the interval set
                        EntitiesContext.IntervalSets.Attach(m_IntervalSetEntity);
                        
                        EntitiesContext.IntervalSets.Remove(m_IntervalSetEntity);

                        //remove the reference from all root paths
                        foreach (RootPath rp in RootPathListNotEnabled)
                        {
                            RootPath trackedRp = EntitiesContext.RootPaths.Find(rp.RootPathId);
                            if (trackedRp != null)
                            {
                                trackedRp.IntervalSetId = Guid.Empty;
                            }
                        }

                        //remove the reference from all disabled jobs
                        foreach (RuleSet rs in RuleSetListNotEnabled)
                        {
                            EntitiesContext.RuleSets.Attach(rs);
                            rs.ScheduleId = Guid.Empty;
                        }

                        //remove the reference from all disabled job groups
                        foreach (DesktopFolder df in GroupListNotEnabled)
                        {
                            EntitiesContext.DesktopFolders.Attach(df);
                            df.ScheduleId = Guid.Empty;
                        }

                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);

                        //Notify the service of the change.
                        Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate
                        {
                            ChangeId = Guid.NewGuid(),
                            ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.IntervalSet,
                            Flags = JalmeDor.MFTDBUpdate.MFTDBUpdate_Flags.None,
                            KeyGUID = m_IntervalSetEntity.IntervalSetId
                        });
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        if ((object)CurrentWrapper != null)
                        {
                            CurrentWrapper.Dispose();
                        }
                    }
                    // Success is set only when no exception escaped. Early returns above leave it
                    // false, and the outer catch reports errors without rethrowing, so callers see
                    // only true or false.
                    functionReturnValue = true;
                    Globals.g_MFTDesktopRoots.UpdateScheduleDisplayObjects();
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(enterID);
            }
            return functionReturnValue;
        }

        #region methods
        #region properties
        /// <summary>
        /// Gets or sets the name of the object.
        /// </summary>
        /// <value></value>
        /// <returns></returns>
        public override string ObjectName
        {
            get
            {
                return m_IntervalSetName;
            }
            set
            {
                // Only spaces are trimmed, not tabs or other whitespace. Null becomes an empty
                // string, so the name is never null. For example, "  Nightly " is stored as
                // "Nightly". Events fire only when the trimmed value really differs.
                if ( ((value == null)? string.Empty:value).Trim(new char[] {' '}) != m_IntervalSetName)
                {
                    m_IntervalSetName = ((value == null) ? string.Empty : value).Trim(new char[] { ' ' });
                    OnPropertyChanged("ObjectName");
                    // The tree label is taken from ObjectName, so it must be refreshed with every
                    // rename.
                    OnPropertyChanged("TreeNodeText", true);
                }
            }
        }

        /// <summary>
        /// Gets the Interval Set ID.
        /// </summary>
        /// <returns></returns>
        public Guid IntervalSetId
        {
            get
            {
                return m_IntervalSetEntity.IntervalSetId;
            }
        }

        /// <summary>
        /// Gets the name of the object's type.
        /// </summary>
        public override string ObjectTypeName
        {
            get
            {
                return "Interval Set";
            }
        }

        public override string TreeNodeText
        {
            get
            {
                return ObjectName;
            }
        }
        #endregion

        /// <summary>
        /// Navigates to the next step based on the direction specified. 
        /// </summary>
        /// <param name="WizNav">Current wizard navigation object.</param>
        /// <returns>String of next tab view for display.</returns>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem functionReturnValue = null;
            int enterID = 0;
            functionReturnValue = null;
            try
            {
                enterID = SPIBaseSource.cSPI.SPIEnter($"IntervalSetObject.RunWizard", SPIBase.EnterExitTraceLevels.TrLockObjects);
                WizNav.HasErrors = false;
                switch (WizNav.NextOperation)
                {
                    //Go to first step in wizard.
                    case WizardNavigation.Direction.Start:
                        WizPropertyIdx = 0;
                        break;
                    //Move to the next step in the wizard
                    case WizardNavigation.Direction.GoToNext:
                        // This validates the step being left. Note that it indexes
                        // UIPropertyControls with WizPropertyIdx before the -1 check below.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (WizPropertyIdx == -1)
                        {
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }

                        //ensure step is complete before advancing; error message should be displayed by presenter that called us. 
                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: {0}{1}", Environment.NewLine, Error), m_WizardWindow);
                            WizNav.HasErrors = true;
                            return functionReturnValue;
                        }
                        else
                        {
                            //Go to last step if already at end.
                            WizPropertyIdx = WizPropertyIdx + 1;
                            if (WizPropertyIdx >= UIPropertyControls.Count)
                            {
                                WizPropertyIdx = WizPropertyIdx - 1;
                                throw new ArgumentException("Already at end of wizard navigation", "NextOperation");
                            }
                        }
                        break;
                    //Go to the prior step in the wizard;
                    case WizardNavigation.Direction.GoToPrevious:
                        if (WizPropertyIdx == -1)
                        {
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }

                        if (WizPropertyIdx == 0)
                        {
                            throw new ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                        }

                        WizPropertyIdx = WizPropertyIdx - 1;
                        break;
                    //Cancel wizard navigation and clear UI property tabs
                    case WizardNavigation.Direction.Cancel:
                        // After a cancel the tab list is empty. A new Start needs SetUIProperties
                        // to run first, or indexing at step 0 will fail.
                        WizPropertyIdx = -1;
                        UIPropertyControls.Clear();
                        return functionReturnValue;
                    case WizardNavigation.Direction.Finish:
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: {0}{1}", Environment.NewLine, Error), m_WizardWindow);
                            WizNav.HasErrors = true;
                            //Have to raise this event to make sure the UI knows since we are correcting property erros.
                            this.RaisePropChngOnChangedPropertyErrors();
                        }
                        else
                        {
                            // -1 marks navigation as finished; GoToNext or GoToPrevious now need a
                            // new Start.
                            WizPropertyIdx = -1;
                        }
                        return functionReturnValue;
                    default:
                        throw new ArgumentException("Invalid NextOperation passed.");

                }

                // In the wizard only the name tab exists, so both HasNext and HasPrevious come out
                // false at index 0.
                WizNav.HasNext = WizPropertyIdx < UIPropertyControls.Count - 1;
                WizNav.HasPrevious = WizPropertyIdx != 0;
                switch (UIPropertyControls[WizPropertyIdx].TabType)
                {
                    case PropTabItem.UIPropertyTabs.Security:
                        break;
                    case PropTabItem.UIPropertyTabs.IntervalSet:
                        WizardHeader = "Set Name of Interval Set";
                        break;
                }

                functionReturnValue = UIPropertyControls[WizPropertyIdx];
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(enterID);
            }
            return functionReturnValue;

        }

        /// <summary>
        ///Called when new object is created to store correct values so new properties can determine that
        //a value has been manipulated, etc.  Raise change events indicates UI values should change too. 
        /// </summary>
        /// <param name="IsNewItem">If true, then this is the initial call when first created.</param>
        /// <param name="RaiseChangeEvents">If true, then load and ApplyUpdatesProperyErrors are raised.</param>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            var enterID = 0;
            try
            {
                enterID = SPIBaseSource.cSPI.SPIEnter($"IntervalSetObject.SetOriginalValues", SPIBase.EnterExitTraceLevels.TrLockObjects);
                m_OriginalHash.Clear();
                // The entity's name is copied into the field before caching, so the original-value
                // cache holds the database value. Any later edit to ObjectName is then detected as
                // a change.
                m_IntervalSetName = m_IntervalSetEntity.IntervalSetName;
                CacheOriginalPropertyValue("ObjectName", RaiseChangeEvents);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(enterID);
            }
        }

        /// <summary>
        ///Called when user changes the selected object in the JobProfilelTreeView.  Called after InitialLoad to setup meaningful
        // property tabs when creating a new object, too.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                // The list is rebuilt from scratch on every call, so repeated calls do not
                // duplicate tabs.
                UIPropertyControls.Clear();

                PropTabItem propItem = new PropTabItem(PropTabItem.UIPropertyTabs.IntervalSet);
                propItem.IsSelected = true;
                propItem.MFTObject = this;
                UIPropertyControls.Add(propItem);

                // The usage tab is left out during the wizard, since a set that is not yet saved
                // has no references to list.
                if (!AsWizard)
                {
                    PropTabItem UsageTab = new PropTabItem(PropTabItem.UIPropertyTabs.ScheduleUsage);
                    UsageTab.MFTObject = this;
                    UIPropertyControls.Add(UsageTab);
                }
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        /// <summary>
        /// Validates the component. This should be called by the host form to confirm valid data members before attempting to save
        /// the domain component.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                switch (TabType)
                {

                    case PropTabItem.UIPropertyTabs.None:
                    case PropTabItem.UIPropertyTabs.IntervalSet:
                        //clear errors
                        UpdatePropertyError("ObjectName");
                        if (string.IsNullOrEmpty(m_IntervalSetName))
                        {
                            UpdatePropertyError("ObjectName", "You must specify a name for your interval set. ");
                        }
                        else
                        {
                            //These should only run if the user attempted to change the property
                            //otherwise don't care about error state since value is not in the
                            //edit state.
                            if (!AsWizard && !m_ChangedHash.ContainsKey("ObjectName"))
                            {
                                break;
                            }

                            //Do time consuming database work after all property errors have been
                            //completely handled, so we don't have ot handle property
                            //error changed events while the db work is going on.
                            MFTEntitiesWrapper CurrentWrapper = null;
                            try
                            {
                                CurrentWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0);
                                MftEntities EntitiesContext = CurrentWrapper.MFTEntities;
                                //No not raise hover errors here; raise when validation happends during apply changes and or wizard method
                                if (ExecuteLinqQuery(()=>EntitiesContext.IntervalSets.AsNoTracking().Where(i => i.IntervalSetName == m_IntervalSetName && i.IntervalSetId != this.IntervalSetId).Select(i => true).FirstOrDefault(), "AlreadyExists") == true)
                                {                                  
                                    UpdatePropertyError("ObjectName", "Your new Interval Set name is already in use. You must choose a different name or cancel your changes. ");
                                }
                            }
                            catch (Exception ex)
                            {
                                throw;
                            }
                            finally
                            {
                                if ((object)CurrentWrapper != null)
                                {
                                    CurrentWrapper.Dispose();
                                }
                            }
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                // Validation errors, including database failures, are only reported here. A failed
                // uniqueness query therefore leaves no property error, and a save may go ahead.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        //Call in constructur and Refresh if needed.
        private void LoadSecurity()
        {
            var enterID = 0;
            try
            {

                enterID = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.LoadSecurity", SPIBase.EnterExitTraceLevels.TrLockObjects);
                m_SecurityItems.Clear();
                m_DeletedSecurityItems.Clear();

                // The collections are cleared before the null check, so a missing entity leaves
                // empty security lists rather than stale ones.
                if (this.m_IntervalSetEntity is null) return;

                // Security rows are filtered by node type and an empty folder id, not by this
                // set's id, so all interval sets share the same security list, sorted by group
                // name.
                foreach (Security s in Globals.g_SecurityTable.Where(s => s.DesktopFolderId == Guid.Empty && s.DesktopRootNodeType == (int)MFTEnums.DesktopRootNodeTypes.IntervalSets).ToList().OrderBy(s => s.GroupName))
                {
                    //These items in the db table are already saved, create a new SPIObjDetailSecurity object to signify this state.
                    SecurityItem ob = new SecurityItem(s, true, false, this);
                    m_SecurityItems.Add(ob);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(enterID);
            }
        }
        private List<ScheduleReference> LoadReferences()
        {
            // The list is returned even when a query fails part-way, so it can hold only the
            // references loaded before the error.
            List<ScheduleReference> functionReturnValue = null;
            functionReturnValue = new List<ScheduleReference>();
            //*****DB Retrieves in this section must be directly on db, not MFT object!!!!!!***************
            MFTEntitiesWrapper CurrentWrapper = null;
            try
            {
                CurrentWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0);
                MftEntities EntitiesContext = CurrentWrapper.MFTEntities;

                foreach (DesktopFolder fn in ExecuteLinqQuery(() => ( from gp in EntitiesContext.DesktopFolders.AsNoTracking() where gp.ScheduleId == this.m_IntervalSetEntity.IntervalSetId orderby gp.FolderName select gp).ToList(), "GroupReferences"))
                {
                    ScheduleReference newScheduleReference = new ScheduleReference();
                    newScheduleReference.DisplayName = fn.FolderName;
                    string iconDescription = newScheduleReference.IconDescription;
                    newScheduleReference.DisplayImageName = SPIEnums.StatusIconInfo(SyncObjectTypes.JobGroup, JobObjectStatus.General, true, false, false, ref iconDescription);
                    newScheduleReference.IconDescription = iconDescription;
                    functionReturnValue.Add(newScheduleReference);
                }

                foreach (RuleSet fn in ExecuteLinqQuery(() => (from gp in EntitiesContext.RuleSets.AsNoTracking() where gp.ScheduleId == this.m_IntervalSetEntity.IntervalSetId orderby gp.RuleSetName select gp).ToList(), "RsRefs"))
                {
                    ScheduleReference newScheduleReference = new ScheduleReference();
                    newScheduleReference.DisplayName = fn.RuleSetName;
                    string iconDescription = newScheduleReference.IconDescription;
                    newScheduleReference.DisplayImageName = SPIEnums.StatusIconInfo(SyncObjectTypes.Job, JobObjectStatus.General, true, false, false, ref iconDescription);
                    newScheduleReference.IconDescription = iconDescription;
                    functionReturnValue.Add(newScheduleReference);
                }

                foreach (RootPathRef fn in MFTDbHubLib.ScheduleReferencesController.GetIntervalSetRootPathReferences(EntitiesContext, this.m_IntervalSetEntity.IntervalSetId))
                {
                    ScheduleReference newScheduleReference = new ScheduleReference();
                    newScheduleReference.DisplayName = fn.RootPathDisplayText;
                    string iconDescription = newScheduleReference.IconDescription;
                    newScheduleReference.DisplayImageName = SPIEnums.StatusIconInfo(SyncObjectTypes.RootPath, JobObjectStatus.General, true, false, false, ref iconDescription);
                    newScheduleReference.IconDescription = iconDescription;
                    functionReturnValue.Add(newScheduleReference);
                }

                // The placeholder keeps the usage grid from showing as blank. Callers that count
                // references must not treat this entry as a real one.
                if (functionReturnValue.Count == 0)
                {
                    ScheduleReference newScheduleReference = new ScheduleReference();
                    newScheduleReference.DisplayName = "-- No refrences found. --";
                    functionReturnValue.Add(newScheduleReference);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                if ((object)CurrentWrapper != null)
                {
                    CurrentWrapper.Dispose();
                }
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Sets the object image name display in the UI.
        /// </summary>
        internal override void SetObjectImageName()
        {
            // This must match an image resource name used by the tree.
            ObjectImageName = "IntervalSetIcon";
        }

        #endregion
    }
}
