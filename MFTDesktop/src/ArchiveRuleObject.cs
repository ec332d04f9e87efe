using System;
using System.Collections.Generic;
using System.Linq;
using MFTDbHubLib;
using System.Collections.ObjectModel;
using System.Data;
using MFTCommonLib;

namespace MFTDesktop
{
    /// <summary>
    /// Editable view of one archive rule and the intervals that belong to it. Retention is edited
    /// in days and stored in seconds.
    /// </summary>
    public class ArchiveRuleObject : MFTObject
    {
        private const string ModuleName = "ArchiveRuleObject";
       
        #region local variables
        private ArchiveRule m_ArchiveRule = null;
        private string m_ArchiveRuleName = "";
        private int m_ArchvieRetention = 0;
        private int m_RecentVersions = 0;
        private ObservableCollection<ArchiveRuleIntervalObject> m_ArchiveIntervals = new ObservableCollection<ArchiveRuleIntervalObject>();
        private ArchiveRuleIntervalObject m_SelectedArchiveInterval = null;
        #endregion local variables


        public override string TreeNodeText
        {
            get
            {
                return ObjectName;
            }
        }

        /// <summary>
        /// A null rule leaves the object empty until CreateWithWizard. Intervals are loaded only
        /// for an existing rule.
        /// </summary>
        public ArchiveRuleObject(ArchiveRule ArchiveRuleItem, ArchiveRuleSetObject ParentSet)
        {
            m_ArchiveRule = ArchiveRuleItem;
            ParentObject = ParentSet;
            MustRaiseParentHasChanges = true;
            SetObjectImageName();

            if (m_ArchiveRule != null)
            {
                SetOriginalValues();
                LoadIntervals();
            }

        }
        /// <summary>
        /// Intervals are read in their own short-lived context and ordered by their stored length
        /// in seconds, shortest first.
        /// </summary>
        private void LoadIntervals()
        {
            try
            {
                m_ArchiveIntervals.Clear();

                // get interval list
                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    foreach (ArchiveRuleInterval ArchRuleInterval in EntitiesWrapper.MFTEntities.ArchiveRuleIntervals.Where(i => i.ArchiveRuleId == m_ArchiveRule.ArchiveRuleId).OrderBy(i => i.IntervalEnd).ToList())
                    {
                        ArchiveRuleIntervalObject ArchRuleIntervalObject = new ArchiveRuleIntervalObject(ArchRuleInterval, this);
                        m_ArchiveIntervals.Add(ArchRuleIntervalObject);
                    }
                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
                throw;
            }
        }
        #region Properties 
        /// <summary>
        /// Guid.Empty is returned while no entity is set.
        /// </summary>
        public Guid ArchiveRuleId
        {
            get
            {
                Guid gRet;

                gRet = new Guid();
                gRet = Guid.Empty;
                if (m_ArchiveRule != null)
                {
                    gRet = m_ArchiveRule.ArchiveRuleId;
                }
                return gRet;
            }
        }
        public string ArchiveRuleName
        {
            get
            {
                return m_ArchiveRuleName;
            }
            set
            {
                // Only spaces are trimmed, and null is treated as empty. This keeps "  x " and "x"
                // from counting as a change.
                if ((value ?? string.Empty).Trim(' ') != m_ArchiveRuleName)
                {
                    m_ArchiveRuleName = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("ArchiveRuleName");

                }
            }
        }
        public int ArchiveRetention
        {
            get
            {
                return m_ArchvieRetention;
            }
            set
            {
                if (value != m_ArchvieRetention)
                {
                    m_ArchvieRetention = value;
                    OnPropertyChanged("ArchiveRetention");

                }
            }
        }

        public int RecentVersions
        {
            get
            {
                return m_RecentVersions;
            }
            set
            {
                if (value != m_RecentVersions)
                {
                    m_RecentVersions = value;
                    OnPropertyChanged("RecentVersions");

                }
            }
        }

        public ObservableCollection<ArchiveRuleIntervalObject> ArchiveRuleIntervals
        {
            get
            {
                return m_ArchiveIntervals;
            }
        }

        /// <summary>
        /// Changing the selection raises HasChanges on this object.
        /// </summary>
        public ArchiveRuleIntervalObject SelectedArchiveRuleInterval
        {
            get
            {
                return m_SelectedArchiveInterval;
            }
            set
            {
                if (value != m_SelectedArchiveInterval)
                {
                    m_SelectedArchiveInterval = value;
                    OnPropertyChanged("SelectedArchiveRuleInterval", true);
                    RaiseHasChanges();
                }
            }
        }

        /// <summary>
        /// The rule counts as changed when it has its own edits or any of its intervals has edits.
        /// </summary>
        public override bool HasChanges
        {
            get
            {
                bool bRet = false;

                bRet = base.HasChanges;
                if (!bRet)
                {
                    foreach (ArchiveRuleIntervalObject ArchInterval in m_ArchiveIntervals)
                    {
                        bRet = ArchInterval.HasChanges;
                        if (bRet)
                        {
                            break;
                        }
                    }
                }
                return bRet;
            }
        }

        #endregion Properties 
        #region Methods
        /// <summary>
        /// Applys any changes made to this object to the SQL database.
        /// </summary>
        /// <param name="PassedContext">Passed context of entities from caller.</param>
        /// <remarks> Assumes caller will call SaveChanges on Context. </remarks>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            // Saves the rule and its changed intervals in one context. Only when this method
            // created the context is it saved, and the hub notified, here.
            int TraceValue = 0;
            MFTEntitiesWrapper EntitiesWrapper = null;
            bool bApplied = false;

            try
            {
                TraceValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyUpdates");

                //validate rule for this object
                ValidateRule();
                if (HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: " + Environment.NewLine + "{0}", Error));
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }


                MftEntities Context = PassedContext;
                if (Context == null)
                {
                    EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                    Context = EntitiesWrapper.MFTEntities;
                }

                if (!AsWizard)
                {
                    Context.ArchiveRules.Attach(m_ArchiveRule);
                }
                else
                {
                    Context.ArchiveRules.Add(m_ArchiveRule);
                }

                foreach (string UpdatedPropertyName in this.m_ChangedHash.Keys.Cast<string>())
                {

                    switch (UpdatedPropertyName)
                    {
                        case "ArchiveRuleName":
                            m_ArchiveRule.ArchiveRuleName = m_ArchiveRuleName;
                            break;

                        case "ArchiveRetention":
                            // Retention days are stored as seconds. For example, 30 days becomes
                            // 2,592,000.
                            m_ArchiveRule.ArchiveRetention = Convert.ToSingle((m_ArchvieRetention * 86400d));
                            break;

                        case "RecentVersions":
                            m_ArchiveRule.RecentVersions = m_RecentVersions;
                            break;
                    }
                }

                


                m_ArchiveRule.AlterDate = DateTime.UtcNow;
                m_ArchiveRule.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
                m_ArchiveRule.AlterHubId = Globals.g_DBHubId;


                // Each interval receives this context, so its changes are saved by the same
                // SaveChanges call as the rule.
                foreach (ArchiveRuleIntervalObject ArchInterval in m_ArchiveIntervals)
                {
                    if (ArchInterval.HasChanges)
                    {
                        ArchInterval.ApplyUpdates(Context);  
                    }
                }

                if (PassedContext == null)
                {
                    Globals.g_cMFTDb.SaveChanges(Context);
                }
                bApplied = true;

                m_ChangedHash.Clear();
                ClearPropertyErrors();
                // The hub is notified only after the save and the reset have both succeeded,
                // because an exception skips this call.
                SetOriginalValues();
                Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.ArchiveRule,
                    KeyGUID = m_ArchiveRule.ArchiveRuleId
                });

            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
                throw;
            }
            finally
            {
                if (EntitiesWrapper != null)
                {
                    EntitiesWrapper.Dispose();
                    EntitiesWrapper = null;
                }
                // Wizard mode is kept while validation errors remain or the save failed, so the
                // next attempt still adds the new rule instead of attaching it.
                if (HasErrors==false && bApplied)
                {
                    AsWizard = false;
                }
                OnPropertyChanged("HasChanges", true);
                SPIBaseSource.cSPI.SPIExit(TraceValue);
            }
        }
        /// <summary>
        /// Cancel any changes made for this object.
        /// </summary>
        /// <remarks> Overrides MFTObject.CancelUpdates()  </remarks>
        public override void CancelUpdates()
        {
        }
        /// <summary>
        /// Create object of this type with wizard.
        /// </summary>
        /// <param name="WizardOptions"> Determines the wizard options which are valid for this object type (if object is from parent wizard). - 
        /// For example, if CanGoBack is set, backup should be enabled.  If CanAddAnother is set, add another button should be shown automatically.  
        /// If CanCancel is set, cancel button should be enabled.    If CanModify is set, then the GoBack option can be used to enter modify mode - or
        /// to cancel modify mode.   Set WizardOptions to MFTObject.WizardOptionFlags.None to enable all options on the screen.  Child object sets these
        /// values via the WizNav parameter.</param>
        /// <returns>True if wizard has completed successfully.</returns>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            // The method returns true when it succeeds. Setting ArchiveRuleName
            // after the originals are cached marks it as changed, so it is written on the first
            // save.
            bool bRet = false;
            int TraceValue = 0;

            bRet = false;
            try
            {
                TraceValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateWithWizard");
                AsWizard = true;
                CreateArchiveRule();

                SetOriginalValues();   // copy new values to original

                this.ArchiveRuleName = "New Rule";
                bRet = true;
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceValue);
            }
            return bRet;

        }
        /// <summary>
        /// Delete the CurrentObject from SQL table.
        /// </summary>
        /// <param name="PassedContext">Passed context of entities from caller.</param>
        /// <returns>True is successful.</returns>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            // Deletes the intervals and then the rule in one context with a single save.
            // Confirmation is asked only when intervals exist. The return value is false on cancel
            // or on an exception.
            bool bRet = false;
            int TraceValue = 0;
            

            bRet = false;
            try
            {
                TraceValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteItem");
                if (m_ArchiveIntervals.Count>0)
                {
                    if (Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete this Archive Rule?  All archive rule intervals will also be deleted.")) == false)
                    {
                        return bRet;
                    }

                }

                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities Context = EntitiesWrapper.MFTEntities;
                    // Passing a context suppresses each interval's own confirmation and save. If
                    // any interval fails, the method returns before saving, so nothing is deleted.
                    foreach (ArchiveRuleIntervalObject ArchRuleInterval in m_ArchiveIntervals)
                    {
                        // delete archive rule intervals
                        if (ArchRuleInterval.DeleteItem(Context) == false)
                        {
                            return bRet;
                        }
                    }
                    Context.ArchiveRules.Attach(m_ArchiveRule);
                    Context.ArchiveRules.Remove(m_ArchiveRule);
                    Globals.g_cMFTDb.SaveChanges(Context);
                }
                bRet = true;

                Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.ArchiveRule,
                    KeyGUID = m_ArchiveRule.ArchiveRuleId
                });

            }
            catch(Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceValue);
            }
            return bRet;

        }
        public override string ObjectName { get; set; }

        public override string ObjectTypeName
        {
            get
            {
                return "Archive Rule";
            }
        }
        /// <summary>
        /// Run wizard to create server object.
        /// </summary>
        /// <param name="WizNav">Wizard navigation object which tells the wizard what to show next and what to enable.  
        /// Child objects and save the wizard state in this object before navigating from the current wizard to the next wizard.
        /// When returning from the child wizard, child object may access STATE_xxx in WizNav to determine how to proceed - for
        /// exmple if updates are needed, how wizard was exited, and action updates to take.</param>
        /// <returns>Tab Item that runs the wizard.</returns>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Sets original property values to current values. 
        /// May also be used to set new object values to current object values.
        /// </summary>
        /// <param name="IsNewItem">In case current object is being created, indicate if this is a new item.</param>
        /// <param name="RaiseChangeEvents">Do not set this true - avoid raising events till prop value is complete and property-specific errors are checked.</param>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int TraceValue = 0;

            try
            {
                TraceValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SetOriginalValues");

                m_OriginalHash.Clear();
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                m_ArchiveRuleName = m_ArchiveRule.ArchiveRuleName;
                CacheOriginalPropertyValue("ArchiveRuleName", RaiseChangeEvents);

                // Seconds are converted to whole days. For example, 604,800 becomes 7.
                m_ArchvieRetention = Convert.ToInt32((m_ArchiveRule.ArchiveRetention / 86400d));
                CacheOriginalPropertyValue("ArchiveRetention", RaiseChangeEvents);

                m_RecentVersions = m_ArchiveRule.RecentVersions;
                CacheOriginalPropertyValue("RecentVersions", RaiseChangeEvents);

            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceValue);
            }
        }
        /// <summary>
        /// Copy local property values to UI view source.   Affects the Get only properties - called during Create process.
        /// </summary>
        /// <remarks>Overrides MFTObject.SetUIProperties()</remarks>
        protected override void SetUIProperties()
        {
        }

        private void CreateArchiveRule()
        {
            try
            {
                m_ArchiveRule = new ArchiveRule();
                m_ArchiveRule.ArchiveRetention = 0.0F;
                m_ArchiveRule.ArchiveRuleId = Guid.NewGuid();
                m_ArchiveRule.ArchiveRuleName = "";
                m_ArchiveRule.Flags = 0;
                m_ArchiveRule.RecentVersions = 0;
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
                throw;
            }
        }

        public void CreateNewArchiveRuleInterval()
        {
            int TraceValue = 0;

            try
            {
                TraceValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateNewArchiveRuleInterval");

                // The interval starts with no entity, and CreateWithWizard builds it with this
                // rule's id.
                ArchiveRuleIntervalObject ArchRuleIntervalObject = new ArchiveRuleIntervalObject(null, this);    // set local variable before going into wizard so we can check if new
                if (ArchRuleIntervalObject.CreateWithWizard(MFTObject.WizardOptionFlags.None)==true)
                {
                    m_ArchiveIntervals.Add(ArchRuleIntervalObject);
                }
                // The new interval is selected even when the wizard fails and it was not added to
                // the list.
                SelectedArchiveRuleInterval = ArchRuleIntervalObject;

            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceValue);
            }
        }
        public void DeleteSelectedArchiveRuleInterval()
        {
            int TraceValue = 0;

            try
            {
                TraceValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteSelectedArchiveRule");

                if (SelectedArchiveRuleInterval == null)
                {
                    return;
                }
                // DeleteItem asks for confirmation and saves on its own, so the row is removed
                // from the list only after the database delete succeeds.
                if (SelectedArchiveRuleInterval.DeleteItem()==true)
                {
                    m_ArchiveIntervals.Remove(SelectedArchiveRuleInterval);
                }
                SelectedArchiveRuleInterval = null;

                // The hub is notified even when the delete was cancelled or failed.
                Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.ArchiveRule,
                    KeyGUID = m_ArchiveRule.ArchiveRuleId
                });              // notify system update is complete

            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceValue);
            }
        }

        private void ValidateRule()
        {
            try
            {
                // Any earlier error on ArchiveRuleIntervals is cleared first, so adding an
                // interval lets a later save go through.
                UpdatePropertyError("ArchiveRuleIntervals");
                if (ArchiveRuleIntervals.Count==0)
                {
                    UpdatePropertyError("ArchiveRuleIntervals", "You must define or select an archive interval before saving the archive rule");
                    return;
                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
            }
        }

        /// <summary>
        /// Set properties related to image displayed.
        /// </summary>
        internal override void SetObjectImageName()
        {
            ObjectImageName = "ArchiveRulesIcon";
        }


        #endregion Methods
    }
}
