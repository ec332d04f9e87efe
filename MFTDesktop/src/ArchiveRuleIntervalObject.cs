/*
 * Wraps one stored archive rule interval for editing, turning its stored seconds and unit flag
 * bits into a whole count plus a unit (days, weeks, months or years) and back again.
 * SetOriginalValues reads the entity into the local fields and caches them as originals. The
 * property setters record edits through the base class's change tracking. ApplyUpdates writes only
 * the changed values back to the entity, inserting it when in wizard mode and attaching it
 * otherwise. CreateWithWizard builds a fresh entity under the parent ArchiveRuleObject so that the
 * first save inserts it. DeleteItem either runs on its own or joins a caller's context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SPIStdEnumLib;
using MFTDbHubLib;
using System.Data;

namespace MFTDesktop
{
    /// <summary>
    /// Edits go through the base MFTObject change tracking (m_ChangedHash, m_OriginalHash); the
    /// setters' property-name strings must match the case labels in ApplyUpdates.
    /// </summary>
    public class ArchiveRuleIntervalObject : MFTObject
    {
        private const string ModuleName = "ArchiveRuleIntervalObject";

        #region local variables
        /// <summary>
        /// Database entity being edited; null only between construction with null and
        /// CreateWithWizard, and SetOriginalValues needs it set.
        /// </summary>
        private ArchiveRuleInterval m_ArchiveRuleInterval = null;
        private int m_MaxVersions = 0;
        /// <summary>
        /// A count in units of m_IntervalGroupType, not seconds; for example 3 with a weeks unit
        /// means 3 × 604800 = 1814400 stored seconds.
        /// </summary>
        private int m_IntervalEnd = 0;
        /// <summary>
        /// Holds an ArchiveRuleInterval_Flags unit value as Int16, so it can be compared with
        /// IntervalUnit.IntervalFlags.
        /// </summary>
        private Int16 m_IntervalGroupType = 0;
        #endregion local variables

        #region Local class
        /// <summary>
        /// One choice in a unit picker; ToString returns the name, so a list control bound to these
        /// shows "Days", "Weeks" and so on.
        /// </summary>
        public class IntervalUnit
        {
            string _IntervalUnitName;
            public string IntervalUnitName { get { return _IntervalUnitName; } }
            Int16 _IntervalFlags;
            public Int16 IntervalFlags { get { return _IntervalFlags; } }

            public override string ToString()
            {
                return IntervalUnitName;
            }
            public IntervalUnit(string UnitName,MFTEnums.ArchiveRuleInterval_Flags Flags)
            {
                _IntervalUnitName = UnitName;
                // The flag is kept as Int16 so a selected unit's IntervalFlags can be assigned
                // straight to IntervalGroupType.
                _IntervalFlags = Convert.ToInt16(Flags);
            }
        }
        #endregion Local class

        public override string TreeNodeText
        {
            get
            {
                return ObjectName;
            }
        }

        /// <summary>
        /// Filled on first read of IntervalUnitList and reused afterwards.
        /// </summary>
        private List<IntervalUnit> m_IntervalUnitList = new List<IntervalUnit>();

        /// <summary>
        /// With a null entity nothing is loaded here; CreateWithWizard must then create the entity
        /// before any other member reads it.
        /// </summary>
        public ArchiveRuleIntervalObject(ArchiveRuleInterval ArchRuleInterval, ArchiveRuleObject ParentRuleObject)
        {
            m_ArchiveRuleInterval = ArchRuleInterval;
            ParentObject = ParentRuleObject;
            // Edits to this interval are reported upward, so the parent rule's HasChanges reflects
            // them.
            MustRaiseParentHasChanges = true;
            SetObjectImageName();

            if (m_ArchiveRuleInterval != null)
            {
                SetOriginalValues();
            }

        }

        #region Properties
        /// <summary>
        /// Display text built from the current (possibly unsaved) fields, for example IntervalEnd
        /// 2, weeks, MaxVersions 3 gives "For 2 weeks, keep 3 versions".
        /// </summary>
        public string IntervalName
        {
            get
            {
                string sRet = null;

                // A count of 1 takes the singular wording; every other count, including 0, takes
                // the plural branch, so 0 days gives "For 0 days".
                if (m_IntervalEnd==1)
                {
                    switch ((MFTEnums.ArchiveRuleInterval_Flags)m_IntervalGroupType)
                    {
                        case MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitDays:
                            sRet = "For 1 day";
                            break;
                        case MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitWeeks:
                            sRet = "For 1 week";
                            break;
                        case MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitMonths:
                            sRet = "For 1 month";
                            break;
                        case MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitYears:
                            sRet = "For 1 year";
                            break;
                        default:
                            sRet = "For 1 day";
                            break;
                    }
                }
                else
                {
                    // The n0 format adds group separators, so 1500 days reads "For 1,500 days"
                    // under a culture that uses commas.
                    switch ((MFTEnums.ArchiveRuleInterval_Flags)m_IntervalGroupType)
                    {
                        case MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitDays:
                            sRet = string.Format("For {0:n0} days",m_IntervalEnd);
                            break;
                        case MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitWeeks:
                            sRet = string.Format("For {0:n0} weeks", m_IntervalEnd);
                            break;
                        case MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitMonths:
                            sRet = string.Format("For {0:n0} months", m_IntervalEnd);
                            break;
                        case MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitYears:
                            sRet = string.Format("For {0:n0} years", m_IntervalEnd);
                            break;
                        // Any unit value outside the four known flags is shown as days, matching
                        // how ApplyUpdates and SetOriginalValues treat an unknown unit.
                        default:
                            sRet = string.Format("For {0:n0} days",(m_IntervalEnd));
                            break;
                    }
                }
                // Only exactly 1 takes the singular; 0 gives "keep 0 versions".
                if (MaxVersions == 1)
                {
                    sRet += ", keep 1 version";
                }
                else
                {
                    sRet += string.Format(", keep {0} versions", m_MaxVersions);
                }
                return sRet;
            }
        }
        public int MaxVersions
        {
            get
            {
                return m_MaxVersions;
            }
            set
            {
                // Assigning the same value records no change and raises no notification.
                if (value != m_MaxVersions)
                {
                    m_MaxVersions = value;
                    OnPropertyChanged("MaxVersions");
                    // IntervalName is derived from this value, so bound display text has to be
                    // told to refresh as well.
                    OnPropertyChanged("IntervalName",true);
                }
            }
        }
        public int IntervalEnd
        {
            get
            {
                return m_IntervalEnd;
            }
            set
            {
                if (value != m_IntervalEnd)
                {
                    m_IntervalEnd = value;
                    OnPropertyChanged("IntervalEnd");
                    OnPropertyChanged("IntervalName",true);
                }
            }
        }
        public Int16 IntervalGroupType
        {
            get
            {
                return m_IntervalGroupType;
            }
            set
            {
                if (value != m_IntervalGroupType)
                {
                    m_IntervalGroupType = value;
                    OnPropertyChanged("IntervalGroupType");
                    OnPropertyChanged("IntervalName",true);
                }
            }
        }

        /// <summary>
        /// Lists the four units in the order Days, Weeks, Months, Years; the same list instance is
        /// returned on every read.
        /// </summary>
        public List<IntervalUnit> IntervalUnitList
        {
            get
            {
                if (m_IntervalUnitList.Count == 0)
                {
                    m_IntervalUnitList.Add(new IntervalUnit("Days", MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitDays));
                    m_IntervalUnitList.Add(new IntervalUnit("Weeks", MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitWeeks));
                    m_IntervalUnitList.Add(new IntervalUnit("Months", MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitMonths));
                    m_IntervalUnitList.Add(new IntervalUnit("Years", MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitYears));
                }
                return m_IntervalUnitList;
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
            int TraceValue = 0;
            MFTEntitiesWrapper EntitiesWrapper = null;
            bool bApplied = false;

            try 
            {
                TraceValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyUpdates");

                // Validation errors stop the save before any context is opened, so nothing is
                // attached or written; the finally block still runs and leaves AsWizard unchanged
                // because bApplied stays false.
                if (HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: " + Environment.NewLine + "{0}", Error));
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }

                // When the caller passes a context, the caller owns the save; only a context
                // created here is saved and disposed here.
                MftEntities Context = PassedContext;
                if (Context == null)
                {
                    EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                    Context = EntitiesWrapper.MFTEntities;
                }

                // A wizard-created interval is not yet in the database, so it must be added for
                // insertion; an existing one is attached so that only changed columns are written.
                if (!AsWizard)
                {
                    Context.ArchiveRuleIntervals.Attach(m_ArchiveRuleInterval);
                }
                else
                {
                    Context.ArchiveRuleIntervals.Add(m_ArchiveRuleInterval);
                }

                // Only properties recorded as changed are copied to the entity; unchanged ones
                // keep the entity's stored values.
                foreach (string UpdatedPropertyName in this.m_ChangedHash.Keys.Cast<string>())
                {

                    switch (UpdatedPropertyName)
                    {
                        case "MaxVersions":
                            m_ArchiveRuleInterval.MaxVersions = m_MaxVersions;
                            break;
                        // Both keys share one case because the stored seconds and the unit bit
                        // each depend on both the count and the unit; either change recomputes
                        // both from the current fields.
                        case "IntervalEnd":
                        case "IntervalGroupType":
                            // The low four bits of Flags are cleared before the chosen unit flag
                            // is OR-ed in, so the bits above them are kept.
                            m_ArchiveRuleInterval.Flags &= ~0x0F;
                            if (m_IntervalGroupType == (Int16)MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitMonths)
                            {
                                // A month is stored as 30 days of seconds (30 × 86400 = 2592000);
                                // weeks use 7 days, years 365 days.
                                m_ArchiveRuleInterval.IntervalEnd = Convert.ToSingle((m_IntervalEnd * 2592000d));
                                m_ArchiveRuleInterval.Flags |= Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitMonths);
                            }
                            else if (m_IntervalGroupType == (Int16)MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitWeeks)
                            {
                                m_ArchiveRuleInterval.IntervalEnd = Convert.ToSingle((m_IntervalEnd * 604800d));
                                m_ArchiveRuleInterval.Flags |= Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitWeeks);
                            }
                            else if (m_IntervalGroupType == (Int16)MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitYears)
                            {
                                m_ArchiveRuleInterval.IntervalEnd = Convert.ToSingle((m_IntervalEnd * 31536000d));
                                m_ArchiveRuleInterval.Flags |= Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitYears);
                            }
                            else
                            {
                                // Days are the fallback for any unit not matched above; for
                                // example IntervalEnd 1 gives 86400 seconds.
                                m_ArchiveRuleInterval.IntervalEnd = Convert.ToSingle((m_IntervalEnd * 86400d));
                                m_ArchiveRuleInterval.Flags |= Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitDays);
                            }
                            break;
                    }
                }

                // The audit fields are stamped on every successful apply, even when no tracked
                // property changed.
                m_ArchiveRuleInterval.AlterDate = DateTime.UtcNow;
                m_ArchiveRuleInterval.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
                m_ArchiveRuleInterval.AlterHubId = Globals.g_DBHubId;

                if (PassedContext == null)
                {
                    Globals.g_cMFTDb.SaveChanges(Context);
                }
                bApplied = true;

                // After the write, the originals are rebuilt from the entity, so the next
                // HasChanges starts from the saved values.
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues();

            }
            catch (Exception Ex) 
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
                // The exception is rethrown after notification, so a parent's ApplyUpdates sharing
                // this context also stops.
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
                // next attempt still adds the new interval instead of attaching it.
                if (HasErrors==false && bApplied)
                {
                    AsWizard = false;
                }
                // Raised on every exit path, including the early return on validation errors, so
                // bound save controls refresh.
                OnPropertyChanged("HasChanges",true);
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
            bool bRet = false;
            int TraceValue = 0;

            bRet = false;
            try
            {
                TraceValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateWithWizard");
                // Set first so that a later ApplyUpdates adds the new entity instead of attaching
                // it.
                AsWizard = true;
                CreateNewArchiveInterval();

                // The originals are cached from the new entity: IntervalEnd 0, and MaxVersions 1.
                SetOriginalValues();   // copy new values to original
                // Assigned after caching, so the value differs from the original 0 and is recorded
                // as a change; the first save then writes the count and unit, for example 86400
                // seconds for 1 day.
                IntervalEnd = 1;
                bRet = true;
 
            }
            catch(Exception Ex)
            {
                // Failures are reported but swallowed; the caller sees false and does not add the
                // object.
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
            bool bRet = false;
            int TraceValue = 0;
            MFTEntitiesWrapper EntitiesWrapper = null;

            bRet = false;
            try
            {
                TraceValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteItem");
                // A prompt is shown only for a stand-alone delete; when a caller passes its
                // context, it deletes without asking and saves afterwards itself.
                if (PassedContext == null)
                {
                    if (Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete Archive Rule Interval {0}?  All archive rule intervals will also be deleted.", IntervalName)) == false)
                    {
                        return bRet;
                    }
                }

                MftEntities Context = PassedContext;
                if (Context == null)
                {
                    EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                    Context = EntitiesWrapper.MFTEntities;
                }

                // The entity is attached first so that Remove can mark it for deletion in this
                // context; the row is removed only when the context is saved.
                Context.ArchiveRuleIntervals.Attach(m_ArchiveRuleInterval);
                Context.ArchiveRuleIntervals.Remove(m_ArchiveRuleInterval);

                if (PassedContext == null)
                {
                    Globals.g_cMFTDb.SaveChanges(Context);
                }
                bRet = true;

            }
            catch (Exception Ex)
            {
                // Errors are swallowed and reported as false, which lets a caller stop its own
                // loop of deletes.
                Globals.g_WPFThemes.DebugNotify(Ex);
            }
            finally  
            {
                if (EntitiesWrapper != null)
                {
                    EntitiesWrapper.Dispose();
                    EntitiesWrapper = null;
                }
                SPIBaseSource.cSPI.SPIExit(TraceValue);
            }
            return bRet;

        }
        public override string ObjectName { get; set; }

        public override string ObjectTypeName
        {
            get
            {
                return "Archive Interval";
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
            // Always throws; this object is created through CreateWithWizard instead.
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
                TraceValue = SPIBaseSource.cSPI.SPIEnter("ArchiveRuleIntervalObject.SetOriginalValues");

                // Clearing both hashes and the errors makes the current entity values the new
                // baseline with no pending changes.
                m_OriginalHash.Clear();
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                // Fields are assigned directly rather than through the setters, so loading records
                // no changes.
                m_MaxVersions = m_ArchiveRuleInterval.MaxVersions;
                CacheOriginalPropertyValue("MaxVersions", RaiseChangeEvents);
                // Days are assumed first and are kept when none of the months, weeks or years bits
                // are set.
                m_IntervalGroupType = Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitDays);
                m_IntervalEnd = Convert.ToInt32((m_ArchiveRuleInterval.IntervalEnd / 86400d));
                // Units are tested in the order months, weeks, years, so if several bits are set,
                // months wins. Convert.ToInt32 rounds to the nearest whole count, for example
                // 1814400 seconds with the weeks bit gives 3.
                if ((m_ArchiveRuleInterval.Flags & Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitMonths)) != 0)
                {
                    m_IntervalGroupType = Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitMonths);
                    m_IntervalEnd = Convert.ToInt32((m_ArchiveRuleInterval.IntervalEnd / 2592000d));
                }
                else if ((m_ArchiveRuleInterval.Flags & Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitWeeks)) != 0)
                {
                    m_IntervalGroupType = Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitWeeks);
                    m_IntervalEnd = Convert.ToInt32((m_ArchiveRuleInterval.IntervalEnd / 604800d));
                }
                else if ((m_ArchiveRuleInterval.Flags & Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitYears)) != 0)
                {
                    m_IntervalGroupType = Convert.ToInt16(MFTEnums.ArchiveRuleInterval_Flags.ArchiveRuleInterval_Flags_UnitYears);
                    m_IntervalEnd = Convert.ToInt32((m_ArchiveRuleInterval.IntervalEnd / 31536000d));
                }
                // Unit and count are cached only after the branches above have settled their final
                // values.
                CacheOriginalPropertyValue("IntervalGroupType", RaiseChangeEvents);
                CacheOriginalPropertyValue("IntervalEnd", RaiseChangeEvents);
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

        private void CreateNewArchiveInterval()
        {
            try
            {
                m_ArchiveRuleInterval = new ArchiveRuleInterval();
                // The parent must be an ArchiveRuleObject; any other parent makes this cast throw.
                m_ArchiveRuleInterval.ArchiveRuleId = ((ArchiveRuleObject)ParentObject).ArchiveRuleId;
                m_ArchiveRuleInterval.ArchiveRuleIntervalId = Guid.NewGuid();
                // Defaults are count 0 and one kept version, with a new id so the row can be
                // inserted.
                m_ArchiveRuleInterval.Flags = 1;
                m_ArchiveRuleInterval.IntervalEnd = 0.0F;
                m_ArchiveRuleInterval.MaxVersions = 1;
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex);
                throw;
            }
        }
        /// <summary>
        /// Set properties related to image displayed.
        /// </summary>
        internal override void SetObjectImageName()
        {
            // Intervals share their icon name with archive rules.
            ObjectImageName = "ArchiveRulesIcon";
        }

        #endregion Methods
  }
}
