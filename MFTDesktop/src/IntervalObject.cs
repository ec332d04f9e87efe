using LandaRia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using SPIStdBaseWLib;
using JalmeDor;
using VelvaTec;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using SPIWPFLib;
using System.DirectoryServices;
using WelreRix;
using MFTCommonLib;
using SPIStdEnumLib;
using MFTObjSecurityLib;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Collections.ObjectModel;
using SPIEMailLib;
using SPIComConfigLib;
using MFTConnectorLib;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;
using Telerik.Windows.Data;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using MFTDbHubLib;
using MFTLicenseLib;
using SPIComServiceSetLib;
using NorriVik;
using MELRADEXCloudServices;
using SPICryptoLib;
using Telerik.Windows.Controls.GridView;
using Rebex.Net;

namespace MFTDesktop
{
    //################################################################################################################################################
    public class IntervalObject : MFTObject
    {
        //################################################################################################################################################
        private const string ModuleName = "IntervalObject";

        /// <summary>
        /// The database row being edited. It is null until CreateInterval runs on the wizard's
        /// create path, or after RefreshIntervalEntity finds no row with this id. SetOriginalValues
        /// loads every field below from it, and ApplyUpdates writes them back to it.
        /// </summary>
        private MFTDbHubLib.Interval m_IntervalEntity = null;

        /// <summary>
        /// Both times sit on the date of SPIBase.DBDateZero. ValidateProperty keeps m_EndTime no
        /// earlier than m_StartTime by moving it to the next day, which is how an interval running
        /// past midnight is represented.
        /// </summary>
        private DateTime m_StartTime = SPIBase.DBDateZero;
        private DateTime m_EndTime = SPIBase.DBDateZero;

        /// <summary>
        /// Set only for the lifetime of CreateWithWizard. RunWizard uses it as the owner of its
        /// error alerts, and ApplyUpdates uses its presence to choose between inserting and
        /// attaching.
        /// </summary>
        private WizardWindow m_WizardWindow = null;

        // Local UI properties

        private bool m_UseOnMonday = false;
        private bool m_UseOnTuesday = false;
        private bool m_UseOnWednesday = false;
        private bool m_UseOnThursday = false;
        private bool m_UseOnFriday = false;
        private bool m_UseOnSaturday = false;
        private bool m_UseOnSunday = false;
        /// <summary>
        /// Copied straight to and from the entity's PriorityAdjust column; no range check is made
        /// here.
        /// </summary>
        private short m_PriorityAdjust = 0;
        /// <summary>
        /// Holds the limit in megabits per second for the UI, while the entity stores bytes per
        /// millisecond. SetOriginalValues and ApplyUpdates convert between the two, so 1 Mbps is
        /// 125 bytes/ms.
        /// </summary>
        private float _IntervalMegabitsPerSecond = 0.0f;
        /// <summary>
        /// Kept as a fraction, the same value the entity stores; IntervalLimitPercent exposes it
        /// multiplied by 100.
        /// </summary>
        private float _IntervalLimitPercentOfNet = 0.0f;
        /// <summary>
        /// Interval set this interval belongs to. CreateInterval uses the constructor's value for a
        /// new row. RefreshInterval overwrites it with the entity's IntervalSetId, and CanUpdate
        /// compares it with MFTEnums.AlwaysOnIntervalId.
        /// </summary>
        private Guid m_ParentIntervalSetId = Guid.Empty;

        /// <summary>
        /// Wrappers for this interval's file size filter rows. The FileSizeFilters getter refills
        /// it from the database on every read, while HasChanges, ApplyUpdates and CancelUpdates
        /// walk the field as it currently stands.
        /// </summary>
        private ObservableCollection<IntervalSizeFilterObject> m_FileSizeFilters = new ObservableCollection<IntervalSizeFilterObject>();

        //################################################################################################################################################
        public IntervalObject(MFTDbHubLib.Interval IntervalEntity, Guid ParentIntervalSetId)
        {
            // IntervalEntity may be null, as on the wizard's create path. RefreshInterval then
            // skips all entity-based loading and only builds the tabs, leaving CreateWithWizard to
            // make the row.
            m_IntervalEntity = IntervalEntity;
            m_ParentIntervalSetId = ParentIntervalSetId;
            SetObjectImageName();
            RefreshInterval();
        }

        //################################################################################################################################################
        public override string TreeNodeText
        {
            get
            {
                string rValue = "";
                if (m_IntervalEntity != null)
                {
                    // Built from the entity's own start time and day texts in two bracketed parts.
                    // With no entity the node text is empty, and ObjectName returns this same
                    // text.
                    rValue = string.Format("[{0}] [{1}]", m_IntervalEntity.StartTimeText, m_IntervalEntity.DaysText);
                }
                return (rValue);
            }
        }

        //################################################################################################################################################
        public Guid IntervalSetId
        {
            // Reads straight from the entity, so unlike IntervalId it has no fallback and needs
            // m_IntervalEntity to be set.
            get { return (m_IntervalEntity.IntervalSetId); }
        }

        //################################################################################################################################################
        public void RefreshIntervalEntity(MFTDbHubLib.Interval NewEntity = null)
        {
            // A supplied entity replaces the current one without a database read; otherwise the
            // row is read again by the current IntervalId.
            if(NewEntity != null)
            {
                m_IntervalEntity = NewEntity;
            }
            else
            {
                using (MFTEntitiesWrapper w = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = w.MFTEntities;
                    m_IntervalEntity = EntityHelper.ExecuteLinqQuery(() =>
                   {
                       // AsNoTracking returns the row without a tracking context, and ApplyUpdates
                       // and DeleteItem later attach it to their own contexts. If the row no
                       // longer exists, FirstOrDefault yields null and RefreshInterval skips its
                       // entity work.
                       return (from i in EntitiesContext.Intervals.AsNoTracking() where i.IntervalId == m_IntervalEntity.IntervalId select i).FirstOrDefault();
                   }
                     , "m_IntervalEntity");
                }
            }            

            // Passing true forwards RaiseChangeEvents to every CacheOriginalPropertyValue call in
            // SetOriginalValues, so the reloaded values are announced.
            RefreshInterval(true);
        }

        //################################################################################################################################################
        private void RefreshInterval(bool RaiseChangeEvents = false)
        {
            // With no entity only the tabs are rebuilt; security, permissions and the field values
            // stay as they were.
            if (m_IntervalEntity != null)
            {
                // The entity's own set id takes precedence over the one passed to the constructor.
                m_ParentIntervalSetId = m_IntervalEntity.IntervalSetId;
                SetOriginalValues(false, RaiseChangeEvents);
                LoadSecurity();
                // Rights are computed for the Interval root node type with empty ids for every
                // other argument. The result therefore depends only on the current user's groups
                // and not on this particular interval.
                Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, MFTEnums.DesktopRootNodeTypes.Interval, 0, Guid.Empty, Guid.Empty, Globals.CurUserSecurityGroups);
                // Only users holding the Administer bit may change security inheritance. The name
                // is never editable, since ObjectName is derived from the time and days.
                InheritSecurityIsEnabled = (Permissions & MFTEnums.PermBits.Administer) != 0;
                NameIsReadOnly = true;
            }
            SetUIProperties();
        }

        //################################################################################################################################################
        public Guid IntervalId
        {
            get
            {
                // Returns Guid.Empty when there is no entity, so callers can test for an unset
                // interval without a null check.
                Guid ret = new Guid();
                ret = Guid.Empty;
                if (m_IntervalEntity != null)
                {
                    ret = m_IntervalEntity.IntervalId;
                }
                return ret;
            }
        }

        //################################################################################################################################################
        public override bool CanUpdate
        {
            get
            {
                // Intervals of the set identified by MFTEnums.AlwaysOnIntervalId are read-only
                // here, whatever the base rights allow.
                return base.CanUpdate && m_ParentIntervalSetId != MFTEnums.AlwaysOnIntervalId;
            }
        }

        //################################################################################################################################################
        public bool UseOnMonday
        {
            get { return (m_UseOnMonday); }
            set
            {
                // Like the other six day flags, only a real change raises a notification. It is
                // raised under the property's own name, the same name ApplyUpdates switches on to
                // copy the flag to the entity.
                if (value != m_UseOnMonday)
                {
                    m_UseOnMonday = value;
                    OnPropertyChanged("UseOnMonday");
                }
            }
        }

        //################################################################################################################################################
        public bool UseOnTuesday
        {
            get { return (m_UseOnTuesday); }
            set
            {
                if (value != m_UseOnTuesday)
                {
                    m_UseOnTuesday = value;
                    OnPropertyChanged("UseOnTuesday");
                }
            }
        }

        //################################################################################################################################################
        public bool UseOnWednesday
        {
            get { return (m_UseOnWednesday); }
            set
            {
                if (value != m_UseOnWednesday)
                {
                    m_UseOnWednesday = value;
                    OnPropertyChanged("UseOnWednesday");
                }
            }
        }

        //################################################################################################################################################
        public bool UseOnThursday
        {
            get { return (m_UseOnThursday); }
            set
            {
                if (value != m_UseOnThursday)
                {
                    m_UseOnThursday = value;
                    OnPropertyChanged("UseOnThursday");
                }
            }
        }

        //################################################################################################################################################
        public bool UseOnFriday
        {
            get { return (m_UseOnFriday); }
            set
            {
                if (value != m_UseOnFriday)
                {
                    m_UseOnFriday = value;
                    OnPropertyChanged("UseOnFriday");
                }
            }
        }

        //################################################################################################################################################
        public bool UseOnSaturday
        {
            get { return (m_UseOnSaturday); }
            set
            {
                if (value != m_UseOnSaturday)
                {
                    m_UseOnSaturday = value;
                    OnPropertyChanged("UseOnSaturday");
                }
            }
        }

        //################################################################################################################################################
        public bool UseOnSunday
        {
            get { return (m_UseOnSunday); }
            set
            {
                if (value != m_UseOnSunday)
                {
                    m_UseOnSunday = value;
                    OnPropertyChanged("UseOnSunday");
                }
            }
        }

        //################################################################################################################################################
        public bool AllDays
        {
            // True only when all seven flags are set. IntervalsOverlap uses it to print "(All
            // Days)" for this interval instead of listing day names.
            get { return (m_UseOnSunday && m_UseOnMonday && m_UseOnTuesday && m_UseOnWednesday && m_UseOnThursday && m_UseOnFriday && m_UseOnSaturday); }
        }

        //########################################################################################################################################
        public override bool HasChanges
        {
            get
            {
                bool rValue = false;
                rValue = base.HasChanges;

                // Filters are only checked when the base reports no changes. The loop stops at the
                // first filter with changes, so the result is true if this object or any filter
                // has unsaved edits.
                if (rValue == false)
                {
                    foreach (IntervalSizeFilterObject f in m_FileSizeFilters)
                    {
                        rValue = f.HasChanges;
                        if (rValue)
                        {
                            break;
                        }
                    }
                }
                return (rValue);
            }
        }

        //################################################################################################################################################
        public float IntervalMegabitsPerSecond
        {
            get { return (_IntervalMegabitsPerSecond); }
            set
            {
                // Only an actual change raises IntervalMegabitsPerSecond, the key that
                // ApplyUpdates converts to bytes per millisecond.
                if (value != _IntervalMegabitsPerSecond)
                {
                    _IntervalMegabitsPerSecond = value;
                    OnPropertyChanged("IntervalMegabitsPerSecond");
                }
            }
        }

        //################################################################################################################################################
        public float IntervalLimitPercent
        {
            // Percent view of the same backing fraction: a stored 0.25 reads as 25, and setting 25
            // stores 0.25.
            get { return (IntervalLimitPercentOfNet * 100); }
            set
            {
                // This setter writes without comparing against the current value and always raises
                // both names. IntervalLimitPercentOfNet is the name the ApplyUpdates switch
                // handles, so raising it covers percent edits too.
                _IntervalLimitPercentOfNet = value / 100;
                OnPropertyChanged("IntervalLimitPercent");
                OnPropertyChanged("IntervalLimitPercentOfNet");
            }
        }

        //################################################################################################################################################
        public float IntervalLimitPercentOfNet
        {
            get { return (_IntervalLimitPercentOfNet); }
            set
            {
                if (value != _IntervalLimitPercentOfNet)
                {
                    _IntervalLimitPercentOfNet = value;
                    OnPropertyChanged("IntervalLimitPercent");
                    OnPropertyChanged("IntervalLimitPercentOfNet");
                }
            }
        }

        //################################################################################################################################################
        public DateTime StartTime
        {
            get { return (m_StartTime); }
            set
            {
                if (value != m_StartTime)
                {
                    m_StartTime = value;
                    // ValidateProperty runs before the notifications. It rebases the new start
                    // onto the base date and may move EndTime by a day through the EndTime setter,
                    // so the end's own notifications fire before StartTime's.
                    ValidateProperty("StartTime");
                    OnPropertyChanged("StartTime");
                    OnPropertyChanged("IntervalTimeDisplayText", true);
                }
            }
        }

        //################################################################################################################################################
        public DateTime EndTime
        {
            get { return (m_EndTime); }
            set
            {
                if (value != m_EndTime)
                {
                    m_EndTime = value;
                    // The change test compares the raw value. ValidateProperty then rebases it
                    // onto the base date, and onto the next day if it falls before the start. For
                    // example, with a 22:00 start, a picked end of 02:00 becomes 02:00 on the
                    // following day.
                    ValidateProperty("EndTime");
                    OnPropertyChanged("EndTime");
                    OnPropertyChanged("IntervalTimeDisplayText", true);
                }
            }
        }

        //################################################################################################################################################
        public short PriorityAdjust
        {
            get { return (m_PriorityAdjust); }
            set
            {
                if (value != m_PriorityAdjust)
                {
                    m_PriorityAdjust = value;
                    OnPropertyChanged("PriorityAdjust");
                }
            }
        }

        //################################################################################################################################################
        public string DisplayText
        {
            // Shows the interval's id as text and dereferences the entity, so it needs one to be
            // set.
            get { return (string.Format("{0}", m_IntervalEntity.IntervalId)); }
        }

        //################################################################################################################################################
        public ObservableCollection<IntervalSizeFilterObject> FileSizeFilters
        {
            get 
            {
                try
                {
                    // Every read clears the collection and rebuilds it from stored rows. Each
                    // access therefore replaces the wrapper objects with new ones.
                    m_FileSizeFilters.Clear();
                    using (MFTDbHubLib.MFTEntitiesWrapper w = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        // Rows are ordered by FilterFileSize, then by Flags, and each wrapper
                        // receives this object as its parent.
                        foreach (MFTDbHubLib.IntervalSizeFilter f in w.MFTEntities.IntervalSizeFilters
                            .Where(f => f.IntervalId == m_IntervalEntity.IntervalId)
                            .OrderBy(f => f.FilterFileSize)
                            .ThenBy(f => f.Flags)
                            .ToList())
                        {
                            m_FileSizeFilters.Add(new IntervalSizeFilterObject(f, this));
                        }
                    }
                }
                catch (Exception EX)
                {
                    // On failure the collection is returned as far as it was filled, possibly
                    // empty, and nothing is thrown to the binding.
                    Globals.g_WPFThemes.DebugNotify(EX);
                }

                return (m_FileSizeFilters); 
            }
        }

        //########################################################################################################################################
        public override void ApplyUpdates(MFTDbHubLib.MftEntities PassedContext = null)
        {
            int jj = 0;
            try
            {
                jj = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyUpdates");

                //validate again so the end date is ok
                ValidateIntervals();

                // A failed overlap check ends the save here. An alert lists the errors, nothing is
                // written and no exception is raised, but the finally block still raises its
                // notifications.
                if (HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: " + Environment.NewLine + "{0}", Error));
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }


                // A fresh context is created for the whole save, so the PassedContext argument is
                // not used. Interval and filter changes go through this one context and a single
                // SaveChanges.
                using (MFTEntitiesWrapper w = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = w.MFTEntities;

                    // m_WizardWindow is set only while CreateWithWizard is running. So the wizard
                    // inserts an interval not yet stored, while its Edit path and property-page
                    // edits attach the existing row.
                    if (m_WizardWindow != null && EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Intervals.AsNoTracking().Any(i => i.IntervalId == m_IntervalEntity.IntervalId), "IntervalExists") == false)
                    {
                        EntitiesContext.Intervals.Add(m_IntervalEntity);
                    }
                    else
                    {
                        // Attaching registers the detached entity as an existing row before the
                        // changed properties are assigned below. Those assignments are then what
                        // the context sees as modifications.
                        EntitiesContext.Intervals.Attach(m_IntervalEntity);
                    }

                    // Only properties recorded in m_ChangedHash are copied. The keys match the
                    // names the setters pass to OnPropertyChanged, and a name without a case here,
                    // such as IntervalLimitPercent, is ignored.
                    foreach (string s in m_ChangedHash.Keys.Cast<string>())
                    {
                        switch (s)
                        {
                            case "UseOnMonday":
                                m_IntervalEntity.UseOnMonday = m_UseOnMonday;
                                break;
                            case "UseOnTuesday":
                                m_IntervalEntity.UseOnTuesday = m_UseOnTuesday;
                                break;
                            case "UseOnWednesday":
                                m_IntervalEntity.UseOnWednesday = m_UseOnWednesday;
                                break;
                            case "UseOnThursday":
                                m_IntervalEntity.UseOnThursday = m_UseOnThursday;
                                break;
                            case "UseOnFriday":
                                m_IntervalEntity.UseOnFriday = m_UseOnFriday;
                                break;
                            case "UseOnSaturday":
                                m_IntervalEntity.UseOnSaturday = m_UseOnSaturday;
                                break;
                            case "UseOnSunday":
                                m_IntervalEntity.UseOnSunday = m_UseOnSunday;
                                break;
                            case "StartTime":
                                // Stored as seconds from midnight, so 22:00 becomes 79200.
                                m_IntervalEntity.StartTime = (float)m_StartTime.TimeOfDay.TotalSeconds;
                                break;
                            case "EndTime":
                                m_IntervalEntity.EndTime = (float)m_EndTime.TimeOfDay.TotalSeconds;
                                // An end that ValidateProperty carried to the next day is stored
                                // past 86400. For example, 22:00 to 02:00 stores 7200 + 86400 =
                                // 93600, and IntervalsOverlap reads values above 86400 as crossing
                                // midnight.
                                if (m_EndTime.Date > m_StartTime.Date)
                                {
                                    m_IntervalEntity.EndTime += (float)TimeSpan.FromDays(1).TotalSeconds;
                                }
                                break;
                            case "PriorityAdjust":
                                m_IntervalEntity.PriorityAdjust = m_PriorityAdjust;
                                break;
                            case "IntervalMegabitsPerSecond":
                                // Converts megabits per second to bytes per millisecond: 8 Mbps
                                // becomes 8 * 1000 / 8 = 1000.
                                m_IntervalEntity.IntervalLimitBytesPerMS = ((IntervalMegabitsPerSecond * 1000) / 8);
                                break;
                            case "IntervalLimitPercentOfNet":
                                m_IntervalEntity.IntervalLimitPercentOfNet = IntervalLimitPercentOfNet;
                                break;
                        }
                    }

                    // The audit columns are stamped on every save, whether or not any listed
                    // property changed.
                    m_IntervalEntity.AlterDate = DateTime.UtcNow;
                    m_IntervalEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                    m_IntervalEntity.AlterHubId = Globals.g_DBHubId;

                    // Each changed filter writes into the same context, so its rows are saved
                    // together with the interval in the one SaveChanges below.
                    foreach (IntervalSizeFilterObject f in m_FileSizeFilters)
                    {
                        if (f.HasChanges)
                        {
                            f.ApplyUpdates(EntitiesContext);
                        }
                    }

                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                }

                // After a successful save the current values become the new baseline. The change
                // list and errors are cleared, and SetOriginalValues reloads the fields from the
                // updated entity.
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues();

                // The hub is told about the interval set, not the single interval, because KeyGUID
                // carries IntervalSetId.
                Globals.SendDbUpdateToHub(new MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Interval,
                    Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                    KeyGUID = m_IntervalEntity.IntervalSetId
                });

                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.Interval);
            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
                // Errors are reported and rethrown, and CreateWithWizard catches them and returns
                // false.
                throw;
            }
            finally
            {
                // These run on every exit, including the early return after validation errors, so
                // the tree text and change state shown stay current.
                OnPropertyChanged("DisplayText", true);
                OnPropertyChanged("TreeNodeText", true);
                OnPropertyChanged("HasChanges", true); 
                SPIBaseSource.cSPI.SPIExit(jj);
            }
        }

        //################################################################################################################################################
        public override void CancelUpdates()
        {
            try
            {
                // Discards this object's edits by clearing the change list and errors. Every field
                // is then reloaded from the entity with change events raised, so bound controls
                // show the restored values.
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues(false, true);

                List<IntervalSizeFilterObject> NewObjects = new List<IntervalSizeFilterObject>();

                // bind doesn't seem to work with cancel when there are multiple objects.  I'm removing new objects and restoring
                foreach (IntervalSizeFilterObject f in m_FileSizeFilters)
                {
                    // Each filter with edits is rolled back, and those that were never saved are
                    // collected for removal.
                    if (f.HasChanges)
                    {
                        f.CancelUpdates();
                        if (f.IsNewObject)
                        {
                            NewObjects.Add(f);
                        }
                    }
                }

                if (NewObjects.Count > 0)
                {
                    foreach (IntervalSizeFilterObject f in NewObjects)
                    {
                        FileSizeFilters.Remove(f);
                    }
                }

                // Raised after the filters are handled, so HasChanges is read again once
                // everything has been rolled back. Failures here are only reported and never
                // rethrown.
                OnPropertyChanged("HasChanges", true);
            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
            }
            finally
            {
                OnPropertyChanged("DisplayText", true);
                OnPropertyChanged("TreeNodeText", true);
            }
        }

        //################################################################################################################################################
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool bResult = false;
            int jj = 0;
            bResult = false;
            try
            {
                jj = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateWithWizard");
                // AsWizard is set before SetUIProperties rebuilds the tabs and stays set for the
                // whole dialog; IntervalsOverlap also reads it.
                AsWizard = true ;
                SetUIProperties();

                // With no entity, a new row with defaults is built in memory and loaded into the
                // fields as the baseline. The dialog then starts from an all-days interval with
                // zero start and end. With an existing entity, the wizard edits that row.
                if (m_IntervalEntity == null)
                {
                    CreateInterval();
                    SetOriginalValues();
                    WizardFormTitle = "Create an Interval";
                }
                else
                {
                    WizardFormTitle = "Edit an Interval";
                }

                // The wizard window receives this object and the navigation state. NextOperation
                // starts at Direction.Start, the case in which RunWizard selects the first tab.
                BindingObject = this;

                WizardNavigation WizNav = new WizardNavigation();

                WizNav.NextOperation = WizardNavigation.Direction.Start;
                m_WizardWindow = new WizardWindow(ref WizNav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;

                // Only a result of true saves and adds the tree node. Cancelling or closing leaves
                // the database and the tree untouched, and bResult stays false.
                if (m_WizardWindow.ShowDialog() == true)
                {
                    ApplyUpdates();
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.Interval, true);
                    bResult = true;
                }
            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
            }
            finally
            {
                // Cleanup always runs. Wizard mode ends, the window reference is dropped and the
                // tabs are rebuilt for property-page use, so later saves attach rather than
                // insert.
                AsWizard = false;
                m_WizardWindow = null;
                SetUIProperties();
                SPIBaseSource.cSPI.SPIExit(jj);
            }
            return bResult;
        }

        //################################################################################################################################################
        public override bool DeleteItem(MFTDbHubLib.MftEntities PassedContext = null)
        {
            bool rValue = false;
            int jj = 0;
            rValue = false;
            try
            {
                jj = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteItem");

                using (MFTEntitiesWrapper w = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = w.MFTEntities;
                    List<RootPath> enabledRootPaths = new List<RootPath>();
                    List<RootPath> disabledRootPaths = new List<RootPath>();

                    // Root paths of the same interval set are read untracked for the warning and
                    // split by IsEnabled. Rows whose Flags have the 0x400000 bit set are skipped.
                    foreach (RootPath r in EntityHelper.ExecuteLinqQuery(() => { return ( (from r in EntitiesContext.RootPaths.AsNoTracking() where r.IntervalSetId == m_IntervalEntity.IntervalSetId && (r.Flags & 0x400000) == 0 select r).ToList()); }, "m_IntervalEntity"))
                    {
                        if (r.IsEnabled)
                        {
                            enabledRootPaths.Add(r);
                        }
                        else
                        {
                            disabledRootPaths.Add(r);
                        }
                    }

                    string warning = "";

                    // The header is added when any root path was found; with none, the prompt is
                    // only the closing question.
                    if (disabledRootPaths.Count > 0 || enabledRootPaths.Count > 0)
                    {
                        warning = "The following enabled Root Paths will be affected:" + Environment.NewLine;
                    }


                    if (enabledRootPaths.Count > 0)
                    {
                        warning += Environment.NewLine + "Enabled Root Paths:" + Environment.NewLine;

                        foreach (RootPath r in enabledRootPaths)
                        {
                            string volPath = "";
                            string serverName = "";

                            // Volume and server are optional. Each listed line is the bracketed
                            // server name followed by the volume path and the root path, and the
                            // bracket part is left out when no server name is known.
                            if (r.Volume != null)
                            {
                                volPath = r.Volume.VolumePath;

                                if (r.Volume.Server != null)
                                {
                                    serverName = r.Volume.Server.ServerName;
                                }
                            }

                            string serverText = "";

                            if (!string.IsNullOrEmpty(serverName))
                            {
                                serverText = "[" + serverName + "] ";
                            }

                            serverText = string.Format("{0}{1}{2}", serverText, volPath, r.Path);
                            warning += serverText + Environment.NewLine;
                        }
                        warning += Environment.NewLine;
                    }
                    if (disabledRootPaths.Count > 0)
                    {
                        warning += Environment.NewLine + "Disabled Root Paths:" + Environment.NewLine;

                        foreach (RootPath r in disabledRootPaths)
                        {
                            string volPath = "";
                            string serverName = "";

                            if (r.Volume != null)
                            {
                                volPath = r.Volume.VolumePath;

                                if (r.Volume.Server != null)
                                {
                                    serverName = r.Volume.Server.ServerName;
                                }
                            }

                            string serverText = "";

                            if (!string.IsNullOrEmpty(serverName))
                            {
                                serverText = "[" + serverName + "] ";
                            }

                            serverText = string.Format("{0}{1}{2}", serverText, volPath, r.Path);
                            warning += serverText + Environment.NewLine;
                        }
                        warning += Environment.NewLine;
                    }
                    warning += "Are you sure you want to delete the selected Interval?";

                    // Declining returns false before anything is changed, and the using block
                    // still disposes the context.
                    if (Globals.g_WPFThemes.DisplayConfirm(warning) == false)
                    {
                        return (false);
                    }

                    // The context will overide the passed context because in this case we need to save to the DB now from the desktop
                    EntitiesContext.Intervals.Attach(m_IntervalEntity);
                    // The untracked entity has to be attached before Remove, because the context
                    // can only delete an entity it tracks. The row is then deleted at once through
                    // this context.
                    EntitiesContext.Intervals.Remove(m_IntervalEntity);
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);

                    // As in ApplyUpdates, the hub is notified for the whole interval set.
                    Globals.SendDbUpdateToHub(new MFTDBUpdate()
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Interval,
                        Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = m_IntervalEntity.IntervalSetId
                    });
                }
                rValue = true;
            }
            catch (Exception EX)
            {
                // Any failure is reported, and the method returns false instead of throwing.
                Globals.g_WPFThemes.DebugNotify(EX);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(jj);
            }
            return (rValue);
        }

        //################################################################################################################################################
        public override string ObjectName
        {
            // The setter ignores assignments, so the name always follows the start time and days.
            get { return TreeNodeText; }
            set { }
        }

        //########################################################################################################################################
        public override string ObjectTypeName
        {
            get { return ("Interval"); }
        }

        //########################################################################################################################################
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem rValue = null;
            int jj = 0;
            rValue = null;
            try
            {
                jj = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RunWizard");

                // The wizard position is kept in WizPropertyIdx, an index into UIPropertyControls,
                // where -1 means not started. HasErrors is reset on every call and set only when
                // validation blocks a move.
                WizNav.HasErrors = false;

                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        // Start always begins at the first tab, General, without validating.
                        WizPropertyIdx = 0;
                        break;
                    case WizardNavigation.Direction.GoToNext:
                        // Next validates the tab being left before moving on. Only the General tab
                        // has a check, the overlap test.
                        ValidateByTab(UIPropertyControls[this.WizPropertyIdx].TabType);

                        if (this.WizPropertyIdx == -1)
                        {
                            throw (new ArgumentException("Must first Start wizard navigation", "NextOperation"));
                        }

                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error), m_WizardWindow);
                            WizNav.HasErrors = true;
                            return (null);
                        }
                        this.WizPropertyIdx++;

                        // Stepping past the last tab is undone before throwing, so the index stays
                        // on a valid tab. With the three tabs that SetUIProperties builds, the
                        // last valid index is 2.
                        if (this.WizPropertyIdx >= UIPropertyControls.Count)
                        {
                            this.WizPropertyIdx--;
                            throw (new ArgumentException("Already at end of wizard navigation", "NextOperation"));
                        }
                        break;
                    case WizardNavigation.Direction.GoToPrevious:
                        if (this.WizPropertyIdx == -1)
                        {
                            throw (new ArgumentException("Must first Start wizard navigation", "NextOperation"));
                        }

                        // Previous does no validation and only refuses to move before the first
                        // tab.
                        if (this.WizPropertyIdx == 0)
                        {
                            throw (new ArgumentException("Already at beginning of wizard navigation", "NextOperation"));
                        }
                        this.WizPropertyIdx--;
                        break;
                    case WizardNavigation.Direction.Cancel:
                        // Cancel ends navigation and empties the tab list, which SetUIProperties
                        // in CreateWithWizard's finally block rebuilds.
                        this.WizPropertyIdx = -1;
                        UIPropertyControls.Clear();
                        return (null);
                    case WizardNavigation.Direction.Finish:
                        // Finish validates the current tab like Next does. Both the blocked and
                        // the successful outcomes return null and are told apart by
                        // WizNav.HasErrors; on success the index goes back to -1.
                        ValidateByTab(UIPropertyControls[this.WizPropertyIdx].TabType);

                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error), m_WizardWindow);
                            WizNav.HasErrors = true;
                            RaisePropChngOnChangedPropertyErrors();
                            return (null);
                        }
                        this.WizPropertyIdx = -1;
                        return (null);
                    default:
                        throw (new ArgumentException("Invalid NextOperation passed."));
                }
                // With three tabs, index 0 has Next only, index 1 has both and index 2 has
                // Previous only.
                WizNav.HasNext = (this.WizPropertyIdx < (UIPropertyControls.Count - 1));
                WizNav.HasPrevious = (this.WizPropertyIdx != 0);

                // Only the General tab sets a header, so on the other tabs WizardHeader keeps
                // whatever it held before.
                switch (UIPropertyControls[this.WizPropertyIdx].TabType)
                {
                    case PropTabItem.UIPropertyTabs.IntervalGeneral:
                        WizardHeader = "Set Time and Days to apply Interval";
                        break;
                }

                rValue = UIPropertyControls[this.WizPropertyIdx];
            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
                // Exceptions are reported and rethrown to the caller, including the navigation
                // ArgumentExceptions.
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(jj);
            }
            return (rValue);
        }
        //################################################################################################################################################
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int jj = 0;
            try
            {
                jj = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SetOriginalValues");
                // Loads every UI field from the entity and records it as the original value. The
                // backing fields are set directly, so no setter validation or per-field
                // notification runs. A null entity makes this fail, and the failure is only
                // reported.
                m_OriginalHash.Clear();

                m_UseOnMonday = m_IntervalEntity.UseOnMonday;
                CacheOriginalPropertyValue("UseOnMonday", RaiseChangeEvents);

                m_UseOnTuesday = m_IntervalEntity.UseOnTuesday;
                CacheOriginalPropertyValue("UseOnTuesday", RaiseChangeEvents);

                m_UseOnWednesday = m_IntervalEntity.UseOnWednesday;
                CacheOriginalPropertyValue("UseOnWednesday", RaiseChangeEvents);

                m_UseOnThursday = m_IntervalEntity.UseOnThursday;
                CacheOriginalPropertyValue("UseOnThursday", RaiseChangeEvents);

                m_UseOnFriday = m_IntervalEntity.UseOnFriday;
                CacheOriginalPropertyValue("UseOnFriday", RaiseChangeEvents);

                m_UseOnSaturday = m_IntervalEntity.UseOnSaturday;
                CacheOriginalPropertyValue("UseOnSaturday", RaiseChangeEvents);

                m_UseOnSunday = m_IntervalEntity.UseOnSunday;
                CacheOriginalPropertyValue("UseOnSunday", RaiseChangeEvents);

                // Seconds become a DateTime offset from DBDateZero. An end stored as 93600 lands
                // exactly one day after one stored as 7200, which keeps the overnight carry.
                m_StartTime = SPIBase.DBDateZero.AddSeconds((double)m_IntervalEntity.StartTime);
                CacheOriginalPropertyValue("StartTime", RaiseChangeEvents);

                m_EndTime = SPIBase.DBDateZero.AddSeconds((double)m_IntervalEntity.EndTime);
                CacheOriginalPropertyValue("EndTime", RaiseChangeEvents);

                m_PriorityAdjust = m_IntervalEntity.PriorityAdjust;
                CacheOriginalPropertyValue("PriorityAdjust", RaiseChangeEvents);

                // Converts bytes per millisecond back to megabits per second: 125 becomes 125 * 8
                // / 1000 = 1.
                _IntervalMegabitsPerSecond = m_IntervalEntity.IntervalLimitBytesPerMS * 8 / 1000;
                CacheOriginalPropertyValue("IntervalMegabitsPerSecond", RaiseChangeEvents);

                _IntervalLimitPercentOfNet = (float)m_IntervalEntity.IntervalLimitPercentOfNet;
                CacheOriginalPropertyValue("IntervalLimitPercentOfNet", RaiseChangeEvents);

                // EndTime is validated last, which rebases it onto the base date and carries it
                // past the start when it would otherwise precede it.
                ValidateProperty("EndTime");
            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(jj);
            }
        }

        //################################################################################################################################################
        protected override void SetUIProperties()
        {
            try
            {
                // The tab list is rebuilt from scratch in a fixed order: General, file size
                // filter, throttle. RunWizard walks the tabs by this index order, and General
                // starts selected.
                UIPropertyControls.Clear();

                PropTabItem tabIntervalGeneral = new PropTabItem(PropTabItem.UIPropertyTabs.IntervalGeneral);
                tabIntervalGeneral.IsSelected = true;
                tabIntervalGeneral.MFTObject = this;
                UIPropertyControls.Add(tabIntervalGeneral);

                PropTabItem tabIntervalFileSizeFilter = new PropTabItem(PropTabItem.UIPropertyTabs.IntervalFileSizeFilter);
                tabIntervalFileSizeFilter.MFTObject = this;
                UIPropertyControls.Add(tabIntervalFileSizeFilter);

                PropTabItem tabIntervalThrottle = new PropTabItem(PropTabItem.UIPropertyTabs.IntervalThrottle);
                tabIntervalThrottle.MFTObject = this;
                UIPropertyControls.Add(tabIntervalThrottle);
            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
            }
        }

        //################################################################################################################################################
        private void CreateInterval()
        {
            try
            {
                // Builds an unsaved row with a new id in the parent set, all seven days on, zero
                // times and no throughput limits. It exists only in memory until ApplyUpdates
                // inserts it.
                m_IntervalEntity = new MFTDbHubLib.Interval();
                m_IntervalEntity.IntervalId = Guid.NewGuid();
                m_IntervalEntity.IntervalSetId = m_ParentIntervalSetId;
                m_IntervalEntity.FilterFileSize = 0;
                m_IntervalEntity.Flags = 0;
                m_IntervalEntity.UseOnMonday = true;
                m_IntervalEntity.UseOnTuesday = true;
                m_IntervalEntity.UseOnWednesday = true;
                m_IntervalEntity.UseOnThursday = true;
                m_IntervalEntity.UseOnFriday = true;
                m_IntervalEntity.UseOnSaturday = true;
                m_IntervalEntity.UseOnSunday = true;
                m_IntervalEntity.PriorityAdjust = 0;
                m_IntervalEntity.StartTime = 0.0f;
                m_IntervalEntity.EndTime = 0.0f;
                m_IntervalEntity.IntervalLimitBytesPerMS = 0.0f;
                m_IntervalEntity.IntervalLimitPercentOfNet = 0.0f;
            }

            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
                // Unlike most methods here, a failure is rethrown, so CreateWithWizard does not
                // open the dialog without an entity.
                throw;
            }
        }

        //################################################################################################################################################
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                // Only the General tab has a check; other tab types pass without validation.
                switch (TabType)
                {
                    case PropTabItem.UIPropertyTabs.IntervalGeneral:
                        ValidateIntervals();
                        break;
                }
            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
            }
        }

        //################################################################################################################################################
        private void ValidateProperty(string PropName)
        {
            try
            {
                switch (PropName)
                {
                    case "StartTime":
                        // The start is rebased onto the base date, keeping only its time of day,
                        // and the end is then shifted through the EndTime setter so it stays after
                        // the start. For example, a start of 08:00 with an end of 06:00 on the
                        // same date moves the end to 06:00 on the next day.
                        m_StartTime = SPIBase.DBDateZero.Date + m_StartTime.TimeOfDay;

                        if (m_EndTime < m_StartTime)
                        {
                            EndTime = m_EndTime.AddDays(1);
                        }
                        else if (m_EndTime > m_StartTime.AddDays(1))
                        {
                            // An end on the next day that would leave more than a day after the
                            // new start moves back a day, so the interval stays within 24 hours.
                            EndTime = m_EndTime.AddDays(-1);
                        }
                        break;
                    case "EndTime":
                        // The end is rebased to the base date as well and carried one day forward
                        // only when it is earlier than the start. An end equal to the start stays
                        // on the same date.
                        m_EndTime = SPIBase.DBDateZero.Date + m_EndTime.TimeOfDay;

                        if (m_EndTime < m_StartTime)
                        {
                            m_EndTime = m_EndTime.AddDays(1);
                        }
                        break;
                }
            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
            }
        }

        //################################################################################################################################################
        public IntervalSizeFilterObject GetNewSizeFilter()
        {
            IntervalSizeFilterObject NewFilter = null;

            try
            {
                // The filter gets no entity and this object as its parent, then creates its own
                // row. It is not added to m_FileSizeFilters here, and the method returns null if
                // creation fails.
                NewFilter = new IntervalSizeFilterObject(null, this);
                NewFilter.CreateIntervalSizeFilter();

                OnPropertyChanged("HasChanges", true);

            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
            }
            return (NewFilter);
        }

        //########################################################################################################################################
        private void ValidateIntervals()
        {
            int jj = 0;
            try
            {
                jj = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ValidateIntervals");

                // The Intervals error is first set to an empty message. IntervalsOverlap replaces
                // it with the overlap text only when it finds a clash, and both outcomes raise the
                // error notifications.
                UpdatePropertyError("Intervals", "");
                if (IntervalsOverlap())
                {
                    RaisePropChngOnChangedPropertyErrors();
                }
                else
                {
                    RaisePropChngOnChangedPropertyErrors();
                }
            }
            catch (Exception EX)
            {
                // The ArgumentException that IntervalsOverlap throws on a failed query ends up
                // here and is only reported.
                Globals.g_WPFThemes.DebugNotify(EX);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(jj);
            }
        }

        //########################################################################################################################################
        private bool IntervalsOverlap()
        {
            bool rValue = false;
            string mesg = null;
            bool overlap = false;
            string dPresent = null;
            string dOther = null;
            string tPresent = null;
            string tOther = null;
            int jj = 0;
            rValue = false;

            try
            {
                jj = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".IntervalsOverlap");

                List<MFTDbHubLib.Interval> IntervalList = null;
                using (MFTEntitiesWrapper w = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = w.MFTEntities;

                    // Compares against the other stored intervals of the same set, read untracked
                    // and ordered by start. This interval's own stored row is excluded by id, so
                    // its current unsaved field values are what get checked.
                    IntervalList = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return ((from r in EntitiesContext.Intervals.AsNoTracking()

                                 where r.IntervalSetId == m_IntervalEntity.IntervalSetId && r.IntervalId != m_IntervalEntity.IntervalId
                                 orderby r.StartTime
                                 select r).ToList());
                    }, "IntervalList");

                }
                // With no other intervals there is nothing to clash with, and false is returned
                // without setting an error.
                if (IntervalList.Count == 0)
                {
                    return (rValue);
                }
                mesg = "The following intervals have overlapping time periods:" + Environment.NewLine;
                // This interval's end in seconds from DBDateZero, as ApplyUpdates stores it: an end
                // past midnight falls on the next day, so its time of day never reaches 86400.
                double EndSeconds = (m_EndTime - SPIBase.DBDateZero).TotalSeconds;

                foreach (MFTDbHubLib.Interval r in IntervalList)
                {
                    if (AsWizard || r != m_IntervalEntity)
                    {
                        overlap = false;
                        //###################################################################  Same Days

                        if ((m_UseOnSunday && r.UseOnSunday) || (m_UseOnMonday && r.UseOnMonday) || (m_UseOnTuesday && r.UseOnTuesday) || (m_UseOnWednesday && r.UseOnWednesday) || (m_UseOnThursday && r.UseOnThursday) || (m_UseOnFriday && r.UseOnFriday) || (m_UseOnSaturday && r.UseOnSaturday))
                        {
                            // The same-day check is split by whether each interval ends past
                            // midnight, that is, beyond 86400 seconds.
                            if (EndSeconds > 86400 && r.EndTime > 86400)
                            {
                                overlap = true;  //overlaps since they both count past midnight
                            } 
                            else if (EndSeconds > 86400 && r.EndTime <= 86400)
                            {
                                // This interval runs past midnight and the other does not. They
                                // clash when this start is earlier than the other's end, as with a
                                // 22:00 start (79200) against an interval ending at 23:00 (82800).
                                if ((float)m_StartTime.TimeOfDay.TotalSeconds < r.EndTime)
                                {
                                    overlap = true; 
                                }
                            }
                            else if (EndSeconds <= 86400 && r.EndTime > 86400)
                            {
                                // The other interval runs past midnight and this one does not.
                                // They clash when this end is later than the other's start.
                                if ((float)EndSeconds > r.StartTime)
                                {
                                    overlap = true; 
                                }
                            }
                            else if (EndSeconds <= 86400 && r.EndTime <= 86400)
                            {
                                // Both end by midnight, and the three tests catch a start inside
                                // the other range, an end inside it, or this range covering it.
                                // Touching ranges do not clash: 08:00-12:00 against 12:00-14:00
                                // fails all three tests, because the shared 43200 is excluded on
                                // one side.
                                if (((float)m_StartTime.TimeOfDay.TotalSeconds >= r.StartTime) && ((float)m_StartTime.TimeOfDay.TotalSeconds < r.EndTime))
                                {
                                    overlap = true; //overlaps since startTime is between r.StartTime and r.EndTime
                                }
                                else if (((float)EndSeconds > r.StartTime) && ((float)EndSeconds <= r.EndTime))
                                {
                                    overlap = true; //ovelaps since m_EndTime is between r.StartTime and r.EndTime
                                }
                                else if (((float)m_StartTime.TimeOfDay.TotalSeconds <= r.StartTime) && ((float)EndSeconds >= r.EndTime))
                                {
                                    overlap = true; //overlaps since m_Starttime and m_Endtime are outside of temp range
                                }


                            }
                        }


                        //###################################################################  Yesterday Carried Days
                        if (!overlap)
                        {
                            // An overnight interval of the other on the day before one of this
                            // interval's days spills into that day. It clashes when its spill,
                            // EndTime - 86400, extends past this start. Each of this interval's
                            // days is paired with the other's previous day, Sunday with Saturday.
                            if (((m_UseOnSunday && r.UseOnSaturday) || (m_UseOnMonday && r.UseOnSunday) || (m_UseOnTuesday && r.UseOnMonday) || (m_UseOnWednesday && r.UseOnTuesday) || (m_UseOnThursday && r.UseOnWednesday) || (m_UseOnFriday && r.UseOnThursday) || (m_UseOnSaturday && r.UseOnFriday)) && (r.EndTime >= 86400))
                            {
                                if ((r.EndTime - 86400) > m_StartTime.TimeOfDay.TotalSeconds)
                                {
                                    overlap = true; //overlaps 
                                }

                            }
                        }

                        //###################################################################  Tomorrow Carried Days
                        if (!overlap)
                        {
                            // In the mirror case, this interval spills into a next day on which
                            // the other runs. Example: this Monday 22:00-02:00 stores 93600 and
                            // the other starts Tuesday at 01:00 (3600). The spill end 93600 -
                            // 86400 = 7200 is later than 3600, so they overlap.
                            if (((m_UseOnSunday && r.UseOnMonday) || (m_UseOnMonday && r.UseOnTuesday) || (m_UseOnTuesday && r.UseOnWednesday) || (m_UseOnWednesday && r.UseOnThursday) || (m_UseOnThursday && r.UseOnFriday) || (m_UseOnFriday && r.UseOnSaturday) || (m_UseOnSaturday && r.UseOnSunday))
                                && (EndSeconds >= 86400))
                            {
                                if (((float)EndSeconds - 86400) > r.StartTime)
                                {
                                    overlap = true; //overlaps
                                }
                            }
                        }

                        if (overlap)
                        {
                            dOther = "";
                            tOther = "";

                            // Builds the message text for this interval, using the current
                            // culture's abbreviated day names from Sunday onward, or "(All Days)".
                            if (this.AllDays)
                            {
                                dOther = "(All Days)";
                            }
                            else
                            {
                                if (m_UseOnSunday) dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[0] + " ";
                                if (m_UseOnMonday) dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[1] + " ";
                                if (m_UseOnTuesday) dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[2] + " ";
                                if (m_UseOnWednesday) dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[3] + " ";
                                if (m_UseOnThursday) dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[4] + " ";
                                if (m_UseOnFriday) dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[5] + " ";
                                if (m_UseOnSaturday) dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[6] + " ";
                            }

                            // A start at DBDateZero with an end of zero, 86399 or 86400 seconds is
                            // shown as "(All the Time)"; any other range is shown as short start
                            // and end times.
                            if ((((m_StartTime == SPIBase.DBDateZero) && (m_EndTime == SPIBase.DBDateZero)) || ((m_StartTime == SPIBase.DBDateZero) && (EndSeconds == 86399))) || ((m_StartTime == SPIBase.DBDateZero) && (EndSeconds == 86400)))
                            {
                                tOther = "(All the Time)";
                            }
                            else
                            {
                                tOther = m_StartTime.ToShortTimeString() + " - " + m_EndTime.ToShortTimeString();
                            }

                            dPresent = dOther + ": " + tOther;

                            bool specificDays = false;

                            dOther = "";
                            tOther = "";

                            // Builds the same text for the other interval from its stored columns.
                            // specificDays records whether any day is off, so a row with all seven
                            // days on shows "(All Days)".
                            if (r.UseOnSunday)
                            {
                                dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[0] + " ";
                            }
                            else
                            {
                                specificDays = true;
                            }
                            if (r.UseOnMonday)
                            {
                                dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[1] + " ";
                            }
                            else
                            {
                                specificDays = true;
                            }
                            if (r.UseOnTuesday)
                            {
                                dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[2] + " ";
                            }
                            else
                            {
                                specificDays = true;
                            }
                            if (r.UseOnWednesday)
                            {
                                dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[3] + " ";
                            }
                            else
                            {
                                specificDays = true;
                            }
                            if (r.UseOnThursday)
                            {
                                dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[4] + " ";
                            }
                            else
                            {
                                specificDays = true;
                            }
                            if (r.UseOnFriday)
                            {
                                dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[5] + " ";
                            }
                            else
                            {
                                specificDays = true;
                            }
                            if (r.UseOnSaturday)
                            {
                                dOther += DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[6] + " ";
                            }
                            else
                            {
                                specificDays = true;
                            }
                            if (!specificDays)
                            {
                                dOther = "(All Days)";
                            }
                            // Its stored seconds are converted back through DBDateZero for
                            // display.
                            if (((r.StartTime == 0 && r.EndTime == 0) || (r.StartTime == 0 && r.EndTime == 86399)) || (r.StartTime == 0 && r.EndTime == 86400))
                            {
                                tOther = "(All the Time)";
                            }
                            else
                            {
                                tOther = SPIBase.DBDateZero.AddSeconds(r.StartTime).ToShortTimeString() + " - " + SPIBase.DBDateZero.AddSeconds(r.EndTime).ToShortTimeString();
                            }

                            dOther = dOther + ": " + tOther;
                            mesg = mesg + Environment.NewLine + dPresent + "  &  " + dOther;
                            rValue = true;

                            // Only the first clash found is reported, because the loop stops here.
                            break;
                        }
                    }
                }

                if (rValue)
                {
                    mesg += Environment.NewLine + Environment.NewLine + "Please create intervals with no overlap.";
                    // The collected text becomes the Intervals property error, replacing the empty
                    // message that ValidateIntervals set.
                    UpdatePropertyError("Intervals", string.Format("{0} Intervals Overlap", mesg));
                }
            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
                // Any failure is rethrown as a plain ArgumentException, which ValidateIntervals
                // catches and reports.
                throw (new ArgumentException("Exception Occurred"));
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(jj);
            }
            return (rValue);  
        }

        //########################################################################################################################################
        private void LoadSecurity()
        {
            int jj = 0;
            try
            {
                jj = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadSecurity");
                // Both security lists are emptied before the entity check, so with no entity the
                // object has no security items.
                m_SecurityItems.Clear();
                m_DeletedSecurityItems.Clear();

                if (m_IntervalEntity == null)
                {
                    return;
                }

                // Entries come from the in-memory global security table rather than a query: those
                // with no desktop folder and the Interval root node type, sorted by group name.
                // They are therefore the same for every interval.
                foreach (Security s in Globals.g_SecurityTable.Where( 
                    s => s.DesktopFolderId == Guid.Empty && s.DesktopRootNodeType == (short)MFTEnums.DesktopRootNodeTypes.Interval).OrderBy(
                        s => s.GroupName).ToList())
                {
                    // These SecList.m_SecurityList (Security table) values get used in the security tab
                    SecurityItem SecItem = new SecurityItem(s, true, false, this);
                    m_SecurityItems.Add(SecItem);
                }
            }
            catch (Exception EX)
            {
                Globals.g_WPFThemes.DebugNotify(EX);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(jj);
            }
        }

        //########################################################################################################################################
        internal override void SetObjectImageName()
        {
            // Sets the icon name used for this object's nodes.
            this.ObjectImageName = "IntervalIcon";
        }

    }
}
