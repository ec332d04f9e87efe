/*
 * Wraps one interval file-size filter record so the desktop UI can edit it. The record's stored
 * size, priority adjustment and comparison bits are copied into bindable fields, and the stored
 * size is shown divided by 1024. On save, ApplyUpdates writes back only the properties named in
 * the base class's m_ChangedHash. An existing record is loaded in the constructor. A new one needs
 * CreateIntervalSizeFilter to build a default record before anything reads or saves it. Every
 * setter that changes a value also notifies the parent interval, so the parent's change state
 * follows this filter's edits.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using Telerik.Windows.Controls;
using SPIStdBaseWLib;
using LandaRia;
using MFTDbHubLib;
using Telerik.Windows.Data;
using SPIStdEnumLib;
using System.IO;
using System.Linq.Expressions;
using System.Windows.Forms;
using System.Windows.Controls;

namespace MFTDesktop
{
    public class IntervalSizeFilterObject : MFTObject
    {
        private const string ModuleName = "IntervalSizeFilterObject";

        /// <summary>
        /// The record being edited. It stays null until it is passed to the constructor or built by
        /// CreateIntervalSizeFilter, and ApplyUpdates, DeleteItem and SetOriginalValues all read
        /// it.
        /// </summary>
        private MFTDbHubLib.IntervalSizeFilter m_IntervalSizeFilter = null;
        /// <summary>
        /// The owning interval. It is told about edits through RaiseHasChangesOnParent, and
        /// CreateIntervalSizeFilter takes the new record's IntervalId from it.
        /// </summary>
        private IntervalObject m_ParentInterval = null;

        /// <summary>
        /// Owner window for the alerts that RunWizard shows.
        /// </summary>
        private WizardWindow m_WizardWindow = null;

        public override string TreeNodeText
        {
            get
            {
                return ObjectName;
            }
        }

        /// <summary>
        /// The size in display units, which is the stored FilterFileSize divided by 1024; for
        /// example, a stored 20480 is shown as 20.
        /// </summary>
        double m_FilterFileSize = 0;

        short m_PriorityAdjust = 0;

        /// <summary>
        /// Holds only the comparison bits of the record's Flags. The default matches the flag that
        /// CreateIntervalSizeFilter gives new records.
        /// </summary>
        MFTEnums.IntervalSizeFilter_Flags m_TestComparison = MFTEnums.IntervalSizeFilter_Flags.SFILTER_GREATER_OR_EQUAL_TO_SIZE;

        /// <summary>
        /// True from CreateIntervalSizeFilter until the first ApplyUpdates that gets past the error
        /// check. It decides whether the record is added or attached, and it forces HasChanges to
        /// true.
        /// </summary>
        bool m_IsNewObject = false;

        #region Constructor

        /// <summary>
        /// Constructs a new instance of the IntervalSizeFilterObject class.
        /// </summary>
        /// <param name="IntervalSizeFilter">Optional populated client interval file size filter.</param>
        public IntervalSizeFilterObject(MFTDbHubLib.IntervalSizeFilter IntervalSizeFilter, IntervalObject ParentInterval)
        {
            try
            {
                // When the filter argument is null, the fields keep their defaults until
                // CreateIntervalSizeFilter runs.
                m_IntervalSizeFilter = IntervalSizeFilter;
                m_ParentInterval = ParentInterval;

                SetObjectImageName();

                if (m_IntervalSizeFilter != null)
                {
                    SetOriginalValues();

                    // The name becomes editable only when an existing record is supplied.
                    NameIsReadOnly = false;
                }

                SetUIProperties();
            }
            catch (Exception ex)
            {
                // The exception is reported and then rethrown, so the caller sees construction
                // fail.
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        #endregion

        #region Public property wrappers

        /// <summary>
        /// File size filter property.
        /// </summary>
        public double FilterFileSize
        {
            get
            {
                return m_FilterFileSize;
            }
            set
            {
                // Comparing first means that writing back the same value raises no notification
                // and does not mark the parent as changed.
                if (m_FilterFileSize != value)
                {
                    m_FilterFileSize = value;
                    OnPropertyChanged("FilterFileSize");
                    RaiseHasChangesOnParent();
                }
            }
        }

        public short PriorityAdjust
        {
            get
            {
                return m_PriorityAdjust;
            }
            set
            {
                if (value != m_PriorityAdjust)
                {
                    m_PriorityAdjust = value;
                    OnPropertyChanged("PriorityAdjust");
                    RaiseHasChangesOnParent();
                }
            }
        }

        public MFTEnums.IntervalSizeFilter_Flags TestComparison
        {
            get
            {
                return m_TestComparison;
            }
            set
            {
                if (value != m_TestComparison)
                {
                    m_TestComparison = value;
                    OnPropertyChanged("TestComparison");
                    // FilterSizeVisibility is computed from TestComparison, so it has to be
                    // re-raised whenever TestComparison changes.
                    OnPropertyChanged("FilterSizeVisibility", true); // Trigger the UI to update the Visibility
                    RaiseHasChangesOnParent();
                }
            }
        }

        public bool IsNewObject
        {
            get
            {
                return m_IsNewObject;
            }
        } 

        public override bool HasChanges
        {
            get
            {
                // A new object counts as changed even when no property was edited, so the save
                // path still runs for it.
                return base.HasChanges || m_IsNewObject;
            }
        }

        #endregion;

        #region Comparison Conditions Choices

        /// <summary>
        /// Get the comparison choices.
        /// </summary>
        public List<ComparisonChoice> ComparisonChoices
        {
            get
            {
                // A new list is built on every read. Its four entries match the four bits that
                // ApplyUpdates and SetOriginalValues combine into the comparison mask.
                List<ComparisonChoice> ItemChoices = new List<ComparisonChoice>();

                ComparisonChoice ChoiceItem = new ComparisonChoice();

                ChoiceItem.Comparison = MFTEnums.IntervalSizeFilter_Flags.SFILTER_GREATER_OR_EQUAL_TO_SIZE;
                ChoiceItem.DisplayText = "File sizes Greater Than or Equal";
                ItemChoices.Add(ChoiceItem);

                ChoiceItem = new ComparisonChoice();
                ChoiceItem.Comparison = MFTEnums.IntervalSizeFilter_Flags.SFILTER_LESS_THAN_SIZE;
                ChoiceItem.DisplayText = "File sizes Less Than";
                ItemChoices.Add(ChoiceItem);

                ChoiceItem = new ComparisonChoice();
                ChoiceItem.Comparison = MFTEnums.IntervalSizeFilter_Flags.SFILTER_GREATER_THAN_ZERO;
                ChoiceItem.DisplayText = "files greater than zero bytes";
                ItemChoices.Add(ChoiceItem);

                ChoiceItem = new ComparisonChoice();
                ChoiceItem.Comparison = MFTEnums.IntervalSizeFilter_Flags.SFILTER_EQUAL_ZERO;
                ChoiceItem.DisplayText = "only zero byte files";
                ItemChoices.Add(ChoiceItem);

                return ItemChoices;
            }
        }

        public Visibility FilterSizeVisibility
        {
            get
            {
                Visibility DDLVisibility = Visibility.Visible;

                // The size input is shown only for the two threshold comparisons, because the
                // zero-byte choices ignore the size. If stored Flags hold more than one comparison
                // bit, TestComparison equals neither value and the input is collapsed.
                if (TestComparison == MFTEnums.IntervalSizeFilter_Flags.SFILTER_GREATER_OR_EQUAL_TO_SIZE || TestComparison == MFTEnums.IntervalSizeFilter_Flags.SFILTER_LESS_THAN_SIZE)
                {
                    DDLVisibility = Visibility.Visible;
                }
                else
                {
                    DDLVisibility = Visibility.Collapsed;
                }

                return DDLVisibility;
            }
        }
        #endregion

        #region Public methods

        #region ApplyUpdates Async
        /// <summary>
        /// Applies changes made to the object to the selected object.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int EnterTraceToken = 0;

            MFTEntitiesWrapper EFClientsWrapper = null;

            MftEntities EFClients = PassedContext;

            try
            {
                EnterTraceToken = SPIBaseSource.cSPI.SPIEnter("IntervalSizeFilterObject.ApplyUpdates");

                // When there are errors, an alert is shown and the method returns before touching
                // the database. m_ChangedHash is kept, so the user's edits survive.
                if (HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: " + Environment.NewLine + "{0}", Error));
                    RaisePropChngOnChangedPropertyErrors();

                    return;
                }

                if (EFClients == null)
                {
                    EFClientsWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper();
                    EFClients = EFClientsWrapper.MFTEntities;
                }

                // An existing record is attached so that the assignments below are tracked as
                // modifications. A new record is added so that saving inserts it.
                if (!m_IsNewObject)
                {
                    EFClients.IntervalSizeFilters.Attach(m_IntervalSizeFilter);
                }
                else
                {
                    EFClients.IntervalSizeFilters.Add(m_IntervalSizeFilter);
                }
                // Only properties recorded as changed are copied; every other column keeps its
                // stored value.
                foreach (string PropertyName in from x in m_ChangedHash.Keys.Cast<string>() select x)
                {
                    switch (PropertyName)
                    {
                        case "FilterFileSize":
                            // Multiplying by 1024 reverses the division in SetOriginalValues, so a
                            // displayed 20 is stored as 20480.
                            m_IntervalSizeFilter.FilterFileSize = (float)m_FilterFileSize * 1024;
                            break;
                        case "PriorityAdjust":
                            m_IntervalSizeFilter.PriorityAdjust = m_PriorityAdjust;
                            break;
                        case "TestComparison":
                            MFTEnums.IntervalSizeFilter_Flags Comparisons = MFTEnums.IntervalSizeFilter_Flags.SFILTER_LESS_THAN_SIZE | MFTEnums.IntervalSizeFilter_Flags.SFILTER_GREATER_OR_EQUAL_TO_SIZE | MFTEnums.IntervalSizeFilter_Flags.SFILTER_GREATER_THAN_ZERO | MFTEnums.IntervalSizeFilter_Flags.SFILTER_EQUAL_ZERO; // 15
                            // Clears the four comparison bits in Flags and then sets the ones from
                            // TestComparison, masked so that only comparison bits can be written.
                            // Any Flags bits outside the mask are left unchanged.
                            m_IntervalSizeFilter.Flags = (m_IntervalSizeFilter.Flags & ~(int)Comparisons) | (int)(TestComparison & Comparisons);

                            break;
                    }
                }

                // These alteration stamps are written on every save that gets past the error
                // check, even when no property changed.
                m_IntervalSizeFilter.AlterDate = DateTime.UtcNow;
                m_IntervalSizeFilter.AlterUser = SPIBaseW.UserAndMachineNames;
                m_IntervalSizeFilter.AlterHubId = Globals.g_DBHubId;

                if (PassedContext == null)
                {
                    Globals.g_cMFTDb.SaveChanges(EFClients);
                }

                // Once the record is updated, the tracked changes and errors are cleared, the
                // new-object flag drops and the baseline is reloaded from the record. This also
                // happens when a passed context has not yet been saved by its caller.
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                m_IsNewObject = false;
                SetOriginalValues();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                // The finally block disposes only a wrapper this method created. HasChanges is
                // re-raised and the trace is closed on success, on the error-list return and on
                // exceptions alike.
                if (EFClientsWrapper != null)
                {
                    EFClientsWrapper.Dispose();
                    EFClientsWrapper = null;
                }

                OnPropertyChanged("HasChanges", true);
                SPIBaseSource.cSPI.SPIExit(EnterTraceToken);
            }
        }
        #endregion

        /// <summary>
        /// Cancels changes made to the object property values before they are applied.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                // Discards the tracked edits, then reloads every field from the record with change
                // events raised, so bound controls revert. m_IsNewObject is not reset here, so a
                // new object still reports HasChanges after a cancel.
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                SetOriginalValues(false, true);
                OnPropertyChanged("HasChanges", true);
                OnPropertyChanged("FilterSizeVisibility", true);
            }
            catch (Exception ex)
            {
                // Failures are reported and swallowed, so a cancel never throws to the UI.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Creating an interval size filter with the wizard is not supported.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes the interval size filter.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool LocalAnswer = false;
            int EnterTraceToken = 0;

            LocalAnswer = false;

            try
            {
                EnterTraceToken = SPIBaseSource.cSPI.SPIEnter("IntervalSizeFilterObject.DeleteItem");

                // Declining the confirmation returns false without touching the database.
                if (!Globals.g_WPFThemes.DisplayConfirm("Are you sure you want to delete the selected Interval Size Filter?"))
                    return LocalAnswer;

                // A fresh context is used and disposed at the end of this block. Attaching and
                // then removing marks the record for deletion, and SaveChanges carries it out.
                using (MFTEntitiesWrapper EFClientsWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EFClients = EFClientsWrapper.MFTEntities;

                    EFClients.IntervalSizeFilters.Attach(m_IntervalSizeFilter);
                    EFClients.IntervalSizeFilters.Remove(m_IntervalSizeFilter);

                    Globals.g_cMFTDb.SaveChanges(EFClients);
                }

                LocalAnswer = true;
            }
            catch (Exception ex)
            {
                // Failures are reported and swallowed, so the method returns false.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(EnterTraceToken);
            }

            return LocalAnswer;
        }

        /// <summary>
        /// Returns the text name of the object.
        /// </summary>
        public override string ObjectName
        {
            // Plain storage that is not tied to any column of the record.
            get;
            set;
        }

        /// <summary>
        /// Returns the friendly name of the interval size filter object.
        /// </summary>
        public override string ObjectTypeName
        {
            get
            {
                return "Interval Size Filter";
            }
        }

        /// <summary>
        /// Manage property dialog wizard navigation.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            // WizPropertyIdx indexes UIPropertyControls, and -1 means navigation has not started.
            // The return value is the tab to show, or null when navigation ends or stops on
            // errors.
            PropTabItem RetVal = null;
            int EnterTraceToken = 0;

            RetVal = null;

            try
            {
                EnterTraceToken = SPIBaseSource.cSPI.SPIEnter("IntervalSizeFilterObject.RunWizard");

                WizNav.HasErrors = false;

                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:

                        // Start always resets navigation to the first tab.
                        WizPropertyIdx = 0;

                        break;

                    case WizardNavigation.Direction.GoToNext:

                        // ValidateByTab performs no checks, so HasErrors below reflects errors
                        // recorded by other means.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);

                        if (WizPropertyIdx == -1)
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");

                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error), m_WizardWindow);
                            WizNav.HasErrors = true;

                            return RetVal;
                        }

                        // If the step would pass the last tab, it is undone before throwing, so
                        // the index stays on the last tab.
                        WizPropertyIdx++;

                        if (WizPropertyIdx >= UIPropertyControls.Count)
                        {
                            WizPropertyIdx--;
                            throw new ArgumentException("Already at end of wizard navigation", "NextOperation");
                        }

                        break;

                    case WizardNavigation.Direction.GoToPrevious:

                        if (WizPropertyIdx == -1)
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");

                        // From the first tab there is nothing to step back to.
                        if (WizPropertyIdx == 0)
                            throw new ArgumentException("Already at beginning of wizard navigation", "NextOperation");

                        WizPropertyIdx--;

                        break;

                    case WizardNavigation.Direction.Cancel:

                        // Cancel ends navigation, empties the tab list and returns null.
                        WizPropertyIdx = -1;

                        UIPropertyControls.Clear();

                        return RetVal;

                    case WizardNavigation.Direction.Finish:

                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);

                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error), m_WizardWindow);
                            WizNav.HasErrors = true;

                            RaisePropChngOnChangedPropertyErrors();

                            return RetVal;
                        }

                        // Finish with no errors ends navigation and returns null instead of a tab.
                        WizPropertyIdx = -1;
                        return RetVal;

                    default:
                        throw new ArgumentException("Invalid NextOperation passed.");
                }

                // For example, with two tabs at index 0, HasNext is true and HasPrevious is false.
                WizNav.HasNext = WizPropertyIdx < (UIPropertyControls.Count - 1);
                WizNav.HasPrevious = (WizPropertyIdx != 0);

                // The header is set only for these two tab types; any other type leaves the
                // previous header in place.
                switch (UIPropertyControls[WizPropertyIdx].TabType)
                {
                    case PropTabItem.UIPropertyTabs.IntervalFileSizeFilter:
                        WizardHeader = "Set file size filters";
                        break;

                    case PropTabItem.UIPropertyTabs.IntervalThrottle:
                        WizardHeader = "Throttling";
                        break;
                }

                RetVal = UIPropertyControls[WizPropertyIdx];
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(EnterTraceToken);
            }

            return RetVal;
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Populate the property wrappers with original values.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int EnterTraceToken = 0;

            try
            {
                EnterTraceToken = SPIBaseSource.cSPI.SPIEnter("IntervalSizeFilterObject.SetOriginalValues");

                // The baseline is cleared first so that it holds exactly the three values cached
                // below.
                m_OriginalHash.Clear();

                // Abs makes a negative stored size display as positive. Dividing as floating point
                // keeps fractions, so 1536 becomes 1.5.
                m_FilterFileSize = System.Math.Abs(m_IntervalSizeFilter.FilterFileSize) / 1024;
                CacheOriginalPropertyValue("FilterFileSize", RaiseChangeEvents);

                m_PriorityAdjust = m_IntervalSizeFilter.PriorityAdjust;
                CacheOriginalPropertyValue("PriorityAdjust", RaiseChangeEvents);

                MFTEnums.IntervalSizeFilter_Flags Comparisons = MFTEnums.IntervalSizeFilter_Flags.SFILTER_LESS_THAN_SIZE | MFTEnums.IntervalSizeFilter_Flags.SFILTER_GREATER_OR_EQUAL_TO_SIZE | MFTEnums.IntervalSizeFilter_Flags.SFILTER_GREATER_THAN_ZERO | MFTEnums.IntervalSizeFilter_Flags.SFILTER_EQUAL_ZERO;    // 15
                // Keeps only the four comparison bits of Flags and drops any others.
                m_TestComparison = (MFTEnums.IntervalSizeFilter_Flags)(m_IntervalSizeFilter.Flags & (int)Comparisons);
                CacheOriginalPropertyValue("TestComparison", RaiseChangeEvents);
            }
            catch (Exception ex)
            {
                // Exceptions are reported and swallowed. For example, a null record stops the load
                // partway, leaving the earlier fields updated and the later ones unchanged.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(EnterTraceToken);
            }
        }

        protected override void SetUIProperties()
        {
            try
            {
                // The tab list is emptied, so RunWizard has tabs only if something else adds them
                // later.
                UIPropertyControls.Clear();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Creates a new interval size filter.
        /// </summary>
        public void CreateIntervalSizeFilter()
        {
            try
            {
                // Builds a default record with a stored size of 20480, which displays as 20, a
                // greater-or-equal comparison, a fresh id and the parent's IntervalId. This
                // requires a non-null parent.
                m_IntervalSizeFilter = new MFTDbHubLib.IntervalSizeFilter();
                m_IntervalSizeFilter.FilterFileSize = 20480;
                m_IntervalSizeFilter.Flags = (int)MFTEnums.IntervalSizeFilter_Flags.SFILTER_GREATER_OR_EQUAL_TO_SIZE;
                m_IntervalSizeFilter.IntervalSizeId = Guid.NewGuid();
                m_IntervalSizeFilter.IntervalId = m_ParentInterval.IntervalId;

                SetOriginalValues(true);

                // The flag is set after loading, so HasChanges reports true and ApplyUpdates adds
                // the record instead of attaching it.
                m_IsNewObject = true;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        /// <param name="TabType">the UIPropertyTabs enum tab name</param>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
        }

        private void RaiseHasChangesOnParent()
        {
            try
            {
                // A filter with no parent interval simply skips the notification.
                if (m_ParentInterval != null)
                {
                    m_ParentInterval.RaiseHasChanges();
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        #endregion

        internal override void SetObjectImageName()
        {
            ObjectImageName = "FilterIcon";
        }

        /// <summary>
        /// Class for storing comparison choices.
        /// </summary>
        public class ComparisonChoice
        {
            /// <summary>
            /// One entry in the comparison list, pairing the text shown to the user with the flag
            /// stored in TestComparison.
            /// </summary>
            public string DisplayText { get; set; }
            public MFTEnums.IntervalSizeFilter_Flags Comparison { get; set; }
        }
    }

}
