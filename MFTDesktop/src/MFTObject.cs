/*
 * Abstract base for editable desktop objects that WPF views bind to. It tracks edits per property,
 * validation errors and a list of group security entries. Subclasses cache starting values with
 * CacheOriginalPropertyValue, and their setters call OnPropertyChanged, which reads the new value
 * by reflection and adds or removes the name in a changed-values table. HasChanges combines that
 * table with security item edits and deletions, and RaiseHasChanges can pass the notice up through
 * ParentObject. Errors live in a case-insensitive name-to-message dictionary served through
 * IDataErrorInfo, and AddSecurityItem turns groups picked in a dialog into new SecurityItem rows
 * for the concrete subclass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using MFTDbHubLib;
using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using Telerik.Windows.Controls;


namespace MFTDesktop
{
    /// <summary>
    /// Subclasses supply naming, saving, cancelling, deleting, wizard steps, image choice and the
    /// SetOriginalValues step that fills m_OriginalHash; this base supplies change tracking, error
    /// storage and the shared security list.
    /// </summary>
    public abstract class MFTObject : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Values are powers of two so they can be combined with |, for example IsNested |
        /// ForEndpoint gives 3, and each option is tested by masking its own bit.
        /// </summary>
        [Flags]
        public enum WizardOptionFlags
        {
            None = 0,
            IsNested = 1,
            ForEndpoint = 2,
            DoNotSelectNode = 4
        }


        #region Vriables
        string ModuleName = "MFTObject";
        private bool m_AsWizard;
        string m_WizardHeader = "";
        /// <summary>
        /// Starts at -1, a value no list index can take; this class only stores and returns it.
        /// </summary>
        int m_WizPropertyIdx = -1;
        List<PropTabItem> m_UIPropertyControls = new List<PropTabItem>();
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so "Name" and "name" share one entry; each key
        /// is present only while that property has a message.
        /// </summary>
        protected Dictionary<string, string> m_PropertiesWithErrors = new Dictionary<string, string>(16, StringComparer.OrdinalIgnoreCase);//Key=PropertyName, Value=Error
        /// <summary>
        /// Can hold the same name more than once when its error changes several times before
        /// RaisePropChngOnChangedPropertyErrors empties it.
        /// </summary>
        protected List<String> m_ChangedProperyErrors = new List<String>(); //properties with errors that changed since the last call to RaisePropChngOnChangedPropertyErrors
        /// <summary>
        /// Filled by CacheOriginalPropertyValue; OnPropertyChanged compares against it to decide
        /// whether an edited property is back at its starting value.
        /// </summary>
        protected Hashtable m_OriginalHash = new Hashtable();//stores key=PropName and value=original-PropertyValue
        /// <summary>
        /// A name is present only while OnPropertyChanged considers that property edited, so Count
        /// &gt; 0 feeds HasChanges directly.
        /// </summary>
        protected Hashtable m_ChangedHash = new Hashtable(); //stores key=PropName and value=current-PropertyValue
        protected System.Windows.Visibility m_InheritSecurityVisibility;
        protected bool m_InheritSecurityIsEnabled;
        protected bool m_SecurityIsInherited;
        protected SecurityItem m_SelectedSecurityItem;
        protected ObservableCollection<SecurityItem> m_SecurityItems = new ObservableCollection<SecurityItem>();
        /// <summary>
        /// Items removed by DeleteSecurityObject stay here, so SecurityItemsHasChanges still
        /// reports a change after they leave the visible list.
        /// </summary>
        protected List<SecurityItem> m_DeletedSecurityItems = new List<SecurityItem>();
        private string m_BusyMessage = "";
        private string m_ProgressMessage = "";
        string _ObjectImageName;
        string _ObjectImageTooltipText = null;
        #endregion
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region abstract Method definitions 
        public abstract string ObjectName { get; set; }
        public abstract string ObjectTypeName { get; }
        public abstract void ApplyUpdates(MFTDbHubLib.MftEntities PassedContext = null);
        public abstract void CancelUpdates();
        public abstract bool DeleteItem(MFTDbHubLib.MftEntities PassedContext = null);
        protected abstract void SetUIProperties();
        public abstract bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None);
        public abstract PropTabItem RunWizard(ref WizardNavigation WizNav);
        protected abstract void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false);
        internal abstract void SetObjectImageName();
        #endregion

        #region method overriding
        public abstract string TreeNodeText { get; }
        #endregion

        public double PropertySheetMaxWidth { get; } = 700;

        #region Properties
        #region public 

        public string BusyTaskMessage
        {
            get { return m_BusyMessage; }
            // Raised with JustRaisePropertyChanged set, so setting busy text refreshes the binding
            // but never enters m_ChangedHash or marks the object as edited.
            set { m_BusyMessage = value; OnPropertyChanged("BusyTaskMessage", true); }
        }
        public string BusyProgressMessage
        {
            get { return m_ProgressMessage; }
            set { m_ProgressMessage = value; OnPropertyChanged("BusyProgressMessage", true); }
        }

        protected bool MustRaiseParentHasChanges { get; set; }
        public  MFTObject ParentObject { get; set; }
        public  bool NameIsReadOnly { get; set; }
        public  bool SkipConfirmations { get; set; }
        public String ObjectImageName
        {
            get { return _ObjectImageName; }
            set
            {
                // Only a real change raises notices and writes the log line; assigning the same
                // name again does nothing.
                if (value != _ObjectImageName)
                {
                    _ObjectImageName = value;
                    // ObjectImage has no setter and is computed from this name, so its binding is
                    // refreshed by name here.
                    OnPropertyChanged("ObjectImage",true);
                    OnPropertyChanged("ObjectImageToolTipText", true);
                    // The log line is written only when logging is active, and shows the runtime
                    // type name with the new image key.
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Type={0}, ObjectImageName={1}",GetType().Name,_ObjectImageName),true);
                }
            }
         }

        public String ObjectImageTooltipText
        {
            get { return _ObjectImageTooltipText; }
            set
            {
                // null and "" count as equal, so moving between them raises no notice.
                if ((value ?? "") != (_ObjectImageTooltipText ?? ""))
                {
                    _ObjectImageTooltipText = value;
                    OnPropertyChanged("ObjectImageTooltipText",true);
                }
            }
        }

        public System.Windows.Controls.Viewbox ObjectImage
        {
            get
            {
                // With no image name the getter returns null instead of looking up a resource
                // under an empty key.
                if ((ObjectImageName ?? string.Empty).Length == 0)
                    return null;
                else
                    return  (System.Windows.Controls.Viewbox)Application.Current.Resources[ObjectImageName];
           }
        }

        public virtual bool CanUpdate
        {
            get
            {
                // Editing is allowed in wizard mode regardless of rights; otherwise the Update bit
                // must be set in Permissions, and other granted bits do not matter.
                return (AsWizard || ((Permissions & SPIEnums.PermissionGrantedFlags.Update) == SPIEnums.PermissionGrantedFlags.Update));
            }
        }

        public List<PropTabItem> UIPropertyControls
        {
            get { return m_UIPropertyControls; }
        }


        // allows a form to overide its title with another title
        public string WizardFormTitle { get; set; }

        public object BindingObject { get; set; }

        public string WizardHeader
        {
            get { return m_WizardHeader; }
            set 
            {
                if (value != m_WizardHeader)
                {
                   m_WizardHeader = value; OnPropertyChanged("WizardHeader",true);
                }
            }
        }

        public string WizardHelpTopicId { get; set; }

        public bool AsWizard
        {
            get
            {
                return m_AsWizard;
            }
            set
            {
                // Both visibility properties below are computed from m_AsWizard, so they are
                // refreshed here along with AsWizard itself.
                if (value != m_AsWizard)
                {
                    m_AsWizard = value;
                    OnPropertyChanged("AsWizard", true);
                    OnPropertyChanged("VisiableWhenWizard", true);
                    OnPropertyChanged("VisiableWhenNotWizard", true);
                }
            }
        }

        public virtual bool HasChanges
        {
            get
            {
                // True when any property is still in the changed table or when a security item was
                // edited or deleted.
                return ((m_ChangedHash.Count > 0) || (SecurityItemsHasChanges));
            }
        }

        protected bool SecurityItemsHasChanges
        {
            get
            {
                bool hasChanges = false;

                // Deletions are checked first; the loop over the remaining items runs only when
                // nothing has been deleted and stops at the first item that reports changes.
                hasChanges = (m_DeletedSecurityItems.Count > 0);
                if (!hasChanges)
                {
                    foreach (SecurityItem item in m_SecurityItems)
                    {
                        if (item.HasChanges)
                        {
                            hasChanges = true;
                            break;
                        }
                    }
                }
                return hasChanges;
            }
        }

        public ObservableCollection<SecurityItem> SecurityItems
        {
            get { return m_SecurityItems; }
        }

        public SecurityItem SelectedSecurityItem
       {
           get { return m_SelectedSecurityItem; }
           set
           {
               if (m_SelectedSecurityItem != value)
               {
                   m_SelectedSecurityItem = value; 
                   OnPropertyChanged("SelectedSecurityItem",true);

               }
           }
       }
       public SPIEnums.PermissionGrantedFlags Permissions { get; set; }

        public int WizPropertyIdx
        {
            get { return m_WizPropertyIdx; }
            set { m_WizPropertyIdx = value; }
        }
        #endregion
        #endregion


        #region IDataErrorInfo Members

        #region public
        /// <summary>
        /// Updates the Property Error collection that is used for field validation.  
        /// </summary>
        /// <param name="PropName">The Unique name of the property.  Should be the name of the property that will receive the error condition</param>
        /// <param name="ErrMsg">the error message</param>
        protected void UpdatePropertyError(string PropName, string ErrMsg = null)
        {
            try
            {
                // A null or empty message clears the property's error; the name is queued for a
                // refresh only if an error was actually stored.
                if (String.IsNullOrEmpty(ErrMsg))
                {
                    if (m_PropertiesWithErrors.ContainsKey(PropName))
                    {
                        m_PropertiesWithErrors.Remove(PropName);
                        m_ChangedProperyErrors.Add(PropName);
                    }
                    return;
                }

                // A repeated identical message is ignored, so the refresh queue grows only when
                // the stored text really changes.
                if (m_PropertiesWithErrors.ContainsKey(PropName))
                {
                    if (m_PropertiesWithErrors[PropName] != ErrMsg)
                    {
                        m_PropertiesWithErrors[PropName] = ErrMsg;
                        m_ChangedProperyErrors.Add(PropName);
                    }
                }
                else

                {
                    m_PropertiesWithErrors.Add(PropName, ErrMsg);
                    m_ChangedProperyErrors.Add(PropName);
                }
                return;
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged; the finally block below still runs first.
                throw;
            }
            finally
            {
                // Because the queue is emptied only by RaisePropChngOnChangedPropertyErrors, every
                // call raises HasErrors while any earlier name is still queued.
                if (m_ChangedProperyErrors.Count > 0)
                    RaiseHasErrors();
            }
        }

        protected void ClearPropertyErrors()
        {
            try
            {
                // The keys are copied before Clear so the loop can still raise a notice for each
                // property that had an error, letting its binding drop the error display.
                string[] properties = m_PropertiesWithErrors.Keys.ToArray();
                m_PropertiesWithErrors.Clear();
                foreach (string propname in properties)
                {
                    OnPropertyChanged(propname,true);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, null);
            }
            finally
            {
                // HasErrors is raised even when an exception was caught, so bindings on it always
                // see the cleared state.
                RaiseHasErrors();
            }
        }
        #endregion

        #region Other Existing Members

        public Visibility InheritSecurityVisibility
       {
           get { return m_InheritSecurityVisibility; }
           set
           {
               if (value != m_InheritSecurityVisibility)
               {
                   m_InheritSecurityVisibility = value;
                   OnPropertyChanged("InheritSecurityVisibility", true);
               }
           }
       }
       public bool InheritSecurityIsEnabled
       {
           // Reads true only when the flag is set and the inherit control is Visible; a collapsed
           // or hidden control reports false even if the flag is set.
           get { return (m_InheritSecurityIsEnabled && m_InheritSecurityVisibility == Visibility.Visible); }
           set
           {
               if (m_InheritSecurityIsEnabled != value)
               {
                   m_InheritSecurityIsEnabled = value;
                   // An empty property name asks WPF to refresh every binding on this object, not
                   // just this one.
                   OnPropertyChanged("", true);
               }
           }
       }

       public bool SecurityIsInherited
       {
           get { return m_SecurityIsInherited; }
           set
           {
               
               if (m_SecurityIsInherited != value)
               {
                   // The value goes through InheritSecurityChanged by ref so a subclass can refuse
                   // the change by setting it back.
                   bool tempInherit = value;
                   InheritSecurityChanged(ref tempInherit);
                   // When the subclass reversed the value, the field stays as it was and only a
                   // notice is raised, which makes a bound checkbox read the old value back.
                   if (tempInherit != value)
                   {
                       OnPropertyChanged("SecurityIsInherited", true);
                   }
                   else
                   {
                       m_SecurityIsInherited = value; 
                       // Called without JustRaisePropertyChanged, so this accepted change is
                       // tracked in m_ChangedHash and counts toward HasChanges.
                       OnPropertyChanged("SecurityIsInherited"); 
                   }
               }
           }
       }

        public virtual bool HasErrors
        {
            get
            {
               return (m_PropertiesWithErrors.Count > 0);
            }
        }

        public String Error
        {
            get
            {
                string retData = null;

                // With no errors the result is an empty string, not null.
                retData = "";
                StringBuilder sb = new StringBuilder(512);
                foreach (string propname in m_PropertiesWithErrors.Keys)
                {
                    // Each message is prefixed by a newline, so errors "x" and "y" give "\nx\ny",
                    // with a leading line break.
                    sb.Append(System.Environment.NewLine + m_PropertiesWithErrors[propname]);
                }

                if (sb.Length > 0)
                    return sb.ToString();
                else
                    return retData;
            }
        }

        /// <summary>
        /// Returns the error message of the given property, or null when it has none.
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public string this[String columnName]
        {
            get
            {
                // Lookup ignores case because of the dictionary's comparer; properties without an
                // entry return null, which WPF reads as valid.
                if (m_PropertiesWithErrors.ContainsKey(columnName))
                    return m_PropertiesWithErrors[columnName];
                else
                    return null;
            }
        }
        #endregion
        #endregion

        #region virtual methods
        /// <summary>
        /// Creates a message identifying when the associated scheduled item is to run next.
        /// </summary>
        public string NextExecutionDisplay
        {
            get
             {
                // At or before DBDateZero, or exactly DBDateSafeMax, nothing is shown; any other
                // value is converted to local time and printed with the "f" full date and short
                // time pattern.
                if ((NextExecution <= SPIBase.DBDateZero) || (NextExecution == SPIBase.DBDateSafeMax))  //DBDateZero is stored when item is never enabled or disabled
                     return null;

                return String.Format("Next Execution: {0:f}",NextExecution.ToLocalTime());
            }
        }

        public string LastStartedDisplay
        {
            get
            {
                string retVal = null;

                if ((LastStarted <= SPIBase.DBDateZero) || (LastStarted == SPIBase.DBDateSafeMax))  //DBDateZero is stored when item is never enabled or disabled
                    return retVal;

                // The label depends on the concrete subclass: a rule set says "Last Started" when
                // it uses a schedule and "Last Enabled" otherwise.
                if (this is RuleSetObject)
                {
                    if (((RuleSetObject)this).UsesSchedule)
                        retVal = String.Format("Last Started: {0:f}", LastStarted.ToLocalTime());
                    else
                        retVal = String.Format("Last Enabled: {0:f}", LastStarted.ToLocalTime());
                    return retVal;
                }
                else if (this is RootPathObject && ((RootPathObject)this).ScheduleId != Guid.Empty)
                {
                    retVal = String.Format("Last Started: {0:f}", LastStarted.ToLocalTime());
                    return retVal;
                }
                else if (this is DesktopFolderObject && ((DesktopFolderObject)this).UsesSchedule)
                {
                    retVal = String.Format("Last Started: {0:f}", LastStarted.ToLocalTime());
                    return retVal;
                }
                else
                    return retVal;
            }
        }

        public SPIEnums.JobObjectStatus ObjectStatus { get; set; }

        private DateTime _NextExecution = SPIBase.DBDateZero;
        public DateTime NextExecution
        {
            get { return _NextExecution; }
            // Only the display property is raised, without tracking, so schedule times set from
            // the database never mark the object as edited.
            set { if (value != _NextExecution)
                {
                    _NextExecution = value;
                    OnPropertyChanged("NextExecutionDisplay", true);
                 }
            }
        }

        private DateTime _LastStarted = SPIBase.DBDateZero;
        public DateTime LastStarted
        {
            get { return _LastStarted; }
            set
            {
                if (value != _LastStarted)
                {
                    _LastStarted = value;
                    OnPropertyChanged("LastStartedDisplay", true);
                }
            }
        }
        #endregion
        #region Overrridable Methods

        public virtual void RaisePropChngOnChangedPropertyErrors()
        {
            try
            {
                // Each queued name is raised once per entry, so a name queued twice raises twice.
                foreach (string propertyName in m_ChangedProperyErrors)
                {
                    OnPropertyChanged(propertyName, true);
                }

                // Clearing happens after the loop; if a handler throws mid-loop, the catch logs it
                // and the whole queue stays for the next call.
                m_ChangedProperyErrors.Clear();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, null);
            }
        }
        #endregion

        #region protected

        protected bool CachedPropertyChanged(string propname)
        {
            // True only while OnPropertyChanged holds the property as edited, that is, not yet
            // returned to its cached original.
            return (m_ChangedHash.ContainsKey(propname));
        }

        /// <summary>
        /// The CallerMemberName attribute fills propname with the calling property's name when a
        /// setter calls this with no arguments.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propname = "", bool JustRaisePropertyChanged = false, bool SkipRaisePropertyChanged = false)
        {
            try
            {
                // Tracking runs only for ordinary setter calls; passing JustRaisePropertyChanged
                // skips straight to the notice.
                if (JustRaisePropertyChanged == false)
                {
                    // The new value is read back from the property by reflection, so the setter
                    // must store it before calling here; a name with no public property makes
                    // GetProperty return null and the exception goes to DebugNotify, so no notice
                    // is raised.
                    object newVal = this.GetType().GetProperty(propname).GetValue(this, null);

                    // The first edit always enters the table, even if the new value equals the
                    // original; the comparison with the original happens only on later edits.
                    if (!m_ChangedHash.ContainsKey(propname))
                    {   //item was not in the hash, so its to be added with the cached value. The cached value has already been updated in the property
                        m_ChangedHash.Add(propname, newVal);
                        RaiseHasChanges();
                    }
                    else
                    {    //item was in the hash already, so, check to see if it has been changed back to the original value.  if yes,
                        //then remove the property from the hash
                        if (m_OriginalHash.ContainsKey(propname))
                        {

                            // Worked case: original "A", set to "B" adds {Name: "B"}; set back to
                            // "A" matches the original here, so the entry and any error for it are
                            // removed and HasChanges can go false.
                            if (((m_OriginalHash[propname] == null) && (newVal == null)) || ((m_OriginalHash[propname] != null) && (m_OriginalHash[propname].Equals(newVal))))
                            {
                                if (m_PropertiesWithErrors.ContainsKey(propname))
                                    m_PropertiesWithErrors.Remove(propname);

                                m_ChangedHash.Remove(propname);
                                RaiseHasChanges();
                            }
                            else
                            {
                                m_ChangedHash[propname] = newVal;
                            }
                        }
                        else
                        {
                            // Properties never cached as originals can never return to unchanged;
                            // only their latest value is updated.
                            m_ChangedHash[propname] = newVal; 
                        }
                    }
                }

                // SkipRaisePropertyChanged suppresses the notice and the HasChanges raise while
                // still allowing the tracking above.
                if (SkipRaisePropertyChanged == false)
                {
                    //Send property changed message
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(propname));
                    }
                    // HasChanges is raised after every notice that is not skipped, even when
                    // tracking did not run.
                    RaiseHasChanges();
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, null);
            }
        }

        protected void CacheOriginalPropertyValue(String PropName, bool RaiseChangeEvent)
        {
            try
            {
                // Reads the current property value by reflection as the original; Hashtable.Add
                // throws on a name already cached, and the catch passes that to DebugNotify, so
                // the first cached value is kept.
                m_OriginalHash.Add(PropName, GetType().GetProperty(PropName).GetValue(this, null));

                if (RaiseChangeEvent)
                    OnPropertyChanged(PropName, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, null);
            }
        }

        protected void RaiseHasErrors()
        {
            try
            {
                // Only a notice is raised; HasErrors is computed from the error dictionary and is
                // never tracked as an edit.
                OnPropertyChanged("HasErrors", true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, null);
            }
        }

        public void RaiseHasChanges()
        {
            try
            {
                // The notice is sent even when nothing changed, so bindings re-read HasChanges and
                // get the current value.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("HasChanges"));

                // The notice climbs to the parent and, through the parent's own call, further up
                // for as long as each level has MustRaiseParentHasChanges set and a non-null
                // ParentObject.
                if ((MustRaiseParentHasChanges == true) && (ParentObject != null))
                {
                    ParentObject.RaiseHasChanges();
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, null);
            }
        }

        /// <summary>
        /// The base accepts any change by leaving the ref value alone; subclasses may set it back
        /// to veto, as the SecurityIsInherited setter checks.
        /// </summary>
        protected virtual void InheritSecurityChanged(ref bool IsNowInherited)
        {
            return;
        }

        public void AddSecurityItem()
        {
            // traceIndex stays 0 if SPIEnter throws, and the finally block passes whatever value
            // it holds to SPIExit.
            int traceIndex = 0;
            List<DirectoryEntryInfo> groupSelections = null;
            bool AlreadyExistAsInherited = false;

            try
            {
                traceIndex = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".AddSecurityItem");

                // Own ids stay at their empty or zero defaults except the one set for the concrete
                // subclass below; the lookup for an existing row matches on all of them, so the
                // defaults are part of the key.
                Guid FolderId = Guid.Empty;
                Guid InheritedFolderId = Guid.Empty;
                Guid RuleSetId = Guid.Empty;
                Guid InheritedRuleSetId = Guid.Empty;
                int ServerId = 0;
                int InheritedServerId = 0;
                Guid ScheduleId = Guid.Empty;
                Guid InheritedScheduleId = Guid.Empty;
                Guid RootPathId = Guid.Empty;
                MFTEnums.DesktopRootNodeTypes RootNodeType = MFTEnums.DesktopRootNodeTypes.None;
                MFTEnums.DesktopRootNodeTypes InheritedRootNodeType = MFTEnums.DesktopRootNodeTypes.None;
                Security SecurityEntity;

                // The entities wrapper and its context live only for this call; SecurityItem
                // objects made here outlive it.
                using (MFTEntitiesWrapper EW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities dbContext = EW.MFTEntities;

                    // The subclass decides which id the new rows belong to and, when security is
                    // inherited, which parent's entries count as already present.
                    if (this is RuleSetObject)
                    {
                        RuleSetObject rsObj = (RuleSetObject)this;

                        RuleSetId = rsObj.RuleSetEntity.RuleSetId;
                        if (rsObj.SecurityIsInherited)
                        {
                            InheritedFolderId = rsObj.RuleSetEntity.DesktopFolderId;
                            // The entity is attached to this context before its DesktopFolder
                            // navigation is read for the endpoint flag.
                            dbContext.RuleSets.Attach(rsObj.RuleSetEntity);
                            // Inherited entries come from the endpoint root node only when the
                            // owning folder has the IsEndpoint bit set.
                            if ((rsObj.RuleSetEntity.DesktopFolder.Flags & (int)MFTEnums.DesktopFolderFlags.IsEndpoint) == (int)MFTEnums.DesktopFolderFlags.IsEndpoint)
                                InheritedRootNodeType = MFTEnums.DesktopRootNodeTypes.Endpoints;
                        }
                    }
                    else if (this is DesktopFolderObject)
                    {
                        DesktopFolderObject dfObj = (DesktopFolderObject)this;
                        FolderId = dfObj.DesktopFolderEntity.DesktopFolderId; 
                        if (dfObj.SecurityIsInherited)
                        {
                            // An inheriting folder always checks the endpoint root node, without
                            // reading the folder's own flags.
                            InheritedRootNodeType = MFTEnums.DesktopRootNodeTypes.Endpoints;
                        }
                    }
                    else if (this is ServerObject)
                    {
                        ServerObject svrObj = (ServerObject)this;
                        ServerId = svrObj.ServerId;
                        if (svrObj.SecurityIsInherited)
                        {
                            InheritedRootNodeType = MFTEnums.DesktopRootNodeTypes.Servers;
                        }
                    }
                    else if (this is RootPathObject)
                    {
                        RootPathObject rpObj = (RootPathObject)this;
                        RootPathId = rpObj.RootPathId;
                        if (rpObj.SecurityIsInherited)
                        {
                            InheritedRuleSetId = rpObj.RuleSetId;
                            // The root path entity is attached so its RuleSet, and through it the
                            // folder, can be read in this context.
                            dbContext.RootPaths.Attach(rpObj.RootPathEntity);
                            RuleSet ruleset = rpObj.RootPathEntity.RuleSet;

                            // The parent folder is considered only when the rule set has the
                            // UsesDesktopFolder bit; otherwise only the rule set's own entries are
                            // checked.
                            if ((ruleset.Flags & (int)MFTEnums.RuleSetFlags.UsesDesktopFolder) == (int)MFTEnums.RuleSetFlags.UsesDesktopFolder)
                            {
                                InheritedFolderId = ruleset.DesktopFolderId;
                                if ((ruleset.DesktopFolder.Flags & (int)MFTEnums.DesktopFolderFlags.IsEndpoint) == (int)MFTEnums.DesktopFolderFlags.IsEndpoint)
                                    InheritedRootNodeType = MFTEnums.DesktopRootNodeTypes.Endpoints;
                            }
                        }
                    }
                    else if (this is RootNodeObject)
                    {
                        RootNodeObject rnObj = (RootNodeObject)this;

                        // A root node maps its tree node type to the stored root node type; any
                        // type not listed leaves RootNodeType at None.
                        if (rnObj.RootNode.NodeType == RootNode.RootNodeTypes.ComputersAndStorage)
                            RootNodeType = MFTEnums.DesktopRootNodeTypes.Servers;
                        else if (rnObj.RootNode.NodeType == RootNode.RootNodeTypes.IntervalSets)
                            RootNodeType = MFTEnums.DesktopRootNodeTypes.IntervalSets;
                        else if (rnObj.RootNode.NodeType == RootNode.RootNodeTypes.RuleSets)
                            RootNodeType = MFTEnums.DesktopRootNodeTypes.Endpoints;
                        else if (rnObj.RootNode.NodeType == RootNode.RootNodeTypes.Schedules)
                            RootNodeType = MFTEnums.DesktopRootNodeTypes.Schedules;
                        else if (rnObj.RootNode.NodeType == RootNode.RootNodeTypes.Restores)
                            RootNodeType = MFTEnums.DesktopRootNodeTypes.Restores;
                        else if (rnObj.RootNode.NodeType == RootNode.RootNodeTypes.Triggers)
                            RootNodeType = MFTEnums.DesktopRootNodeTypes.Triggers;
                        else if (rnObj.RootNode.NodeType == RootNode.RootNodeTypes.TriggerEventGroups)
                            RootNodeType = MFTEnums.DesktopRootNodeTypes.TriggerEventGroups;
                    }
                    else if (this is ScheduleObject)
                    {
                        ScheduleObject schObj = (ScheduleObject)this;

                        ScheduleId = schObj.ScheduleId;
                        if (schObj.SecurityIsInherited)
                        {
                            InheritedRootNodeType = MFTEnums.DesktopRootNodeTypes.Schedules;
                        }
                    }
                    else
                    {
                        // Other subclasses cannot take security entries, so the method returns
                        // before any dialog is shown and skips the RaiseHasChanges call below.
                        return;
                    }

                    // allow user to see the list of groups from Active Directory and select from them
                    ActiveDirectoryHelper aDHelper = new ActiveDirectoryHelper();

                    SelectGroupsForm selGroupsForm = new SelectGroupsForm
                    {
                        Owner = Globals.g_MainWindow,
                        DataContext = aDHelper
                    };

                    // A cancelled dialog returns with nothing added.
                    if (selGroupsForm.ShowDialog() == false)
                    {
                        return;
                    }

                    groupSelections = aDHelper.SelectedGroups;

                    // An empty or null selection adds nothing but still reaches RaiseHasChanges
                    // below.
                    if (groupSelections != null && groupSelections.Count > 0) // user may have elected not to choose anything
                    {
                        foreach (DirectoryEntryInfo dirEntryInfo in groupSelections)
                        {
                            // Reset for each group so one group's inherited match does not skip
                            // the next group.
                            AlreadyExistAsInherited = false;
                            if (this.SecurityIsInherited)
                            {   //see if the selected group already exists in the inherited items
                                // The inherited sources are checked one after another and the
                                // checks stop at the first match; a check runs only when its id or
                                // node type is set.
                                if (InheritedRootNodeType != MFTEnums.DesktopRootNodeTypes.None)
                                    if (EntityHelper.ExecuteLinqQuery<Security>(() => dbContext.Securities.AsNoTracking().FirstOrDefault(v => v.DesktopRootNodeType == (int)InheritedRootNodeType && v.GroupName == dirEntryInfo.NameWithDomain), "GroupSecurityEntity") != null)
                                        AlreadyExistAsInherited = true; //if already exists as being inherited, then skip this group, as we don't want 2 groups with same name in the items
                                if (!AlreadyExistAsInherited)
                                    if (InheritedFolderId != Guid.Empty)
                                        if (EntityHelper.ExecuteLinqQuery<Security>(() => dbContext.Securities.AsNoTracking().FirstOrDefault(v => v.DesktopFolderId == InheritedFolderId && v.GroupName == dirEntryInfo.NameWithDomain), "GroupSecurityEntity") != null)
                                            AlreadyExistAsInherited = true; //if already exists as being inherited, then skip this group, as we don't want 2 groups with same name in the items
                                if (!AlreadyExistAsInherited)
                                    if (InheritedScheduleId != Guid.Empty)
                                        if (EntityHelper.ExecuteLinqQuery<Security>(() => dbContext.Securities.AsNoTracking().FirstOrDefault(v => v.ScheduleId == InheritedScheduleId && v.GroupName == dirEntryInfo.NameWithDomain), "GroupSecurityEntity") != null)
                                            AlreadyExistAsInherited = true; //if already exists as being inherited, then skip this group, as we don't want 2 groups with same name in the items
                                if (!AlreadyExistAsInherited)
                                    if (InheritedServerId != 0)
                                        if (EntityHelper.ExecuteLinqQuery<Security>(() => dbContext.Securities.AsNoTracking().FirstOrDefault(v => v.ServerId == InheritedServerId && v.GroupName == dirEntryInfo.NameWithDomain), "GroupSecurityEntity") != null)
                                            AlreadyExistAsInherited = true; //if already exists as being inherited, then skip this group, as we don't want 2 groups with same name in the items
                                if (!AlreadyExistAsInherited)
                                    if (InheritedRuleSetId != Guid.Empty)
                                        if (EntityHelper.ExecuteLinqQuery<Security>(() => dbContext.Securities.AsNoTracking().FirstOrDefault(v => v.RuleSetId == InheritedRuleSetId && v.GroupName == dirEntryInfo.NameWithDomain), "GroupSecurityEntity") != null)
                                            AlreadyExistAsInherited = true; //if already exists as being inherited, then skip this group, as we don't want 2 groups with same name in the items
                            }

                            // A group already granted through inheritance is skipped so the list
                            // never shows it twice.
                            if (this.SecurityIsInherited && AlreadyExistAsInherited) //if already exists as being inherited, then skip this group, as we don't want 2 groups with same name in the items
                                continue;


                            //Chec to see if group already exists in the database.
                            SecurityEntity = EntityHelper.ExecuteLinqQuery<Security>(() => dbContext.Securities
                                .FirstOrDefault(fn => fn.DesktopRootNodeType == (int)RootNodeType &&
                                            fn.DesktopFolderId == FolderId &&
                                            fn.ServerId == ServerId &&
                                            fn.RuleSetId == RuleSetId &&
                                            fn.ScheduleId == ScheduleId &&
                                            fn.RootPathId == RootPathId &&
                                            fn.GroupName == dirEntryInfo.NameWithDomain), "RuleSetSecurityEntity");

                            // A group that already has a row for this owner adds nothing; only
                            // groups with no stored row become new items.
                            if (SecurityEntity == null)
                            {

                                SecurityEntity = new Security();

                                SecurityEntity.DesktopFolderId = FolderId;
                                SecurityEntity.RuleSetId = RuleSetId;
                                SecurityEntity.ScheduleId = ScheduleId;
                                SecurityEntity.ServerId = ServerId;
                                SecurityEntity.DesktopRootNodeType = (int)RootNodeType;
                                SecurityEntity.RootPathId = RootPathId;
                                SecurityEntity.SecurityId = Guid.NewGuid();
                                // New entries start with no flags and no permissions granted, plus
                                // alter date, user and hub for the audit fields.
                                SecurityEntity.Flags = (int)MFTEnums.SecurityFlags.None;
                                SecurityEntity.AlterDate = DateTime.UtcNow;
                                SecurityEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                                SecurityEntity.AlterHubId = Globals.g_DBHubId;
                                SecurityEntity.Permissions = (int)SPIEnums.PermissionGrantedFlags.None;
                                SecurityEntity.GroupName = dirEntryInfo.NameWithDomain;
                                // A missing SID is stored as an empty string; otherwise it is
                                // encrypted with the new entity passed along.
                                if (dirEntryInfo.SID == null)
                                    SecurityEntity.SID = "";
                                else
                                   SecurityEntity.SID = Globals.g_ObjSecurity.EncryptSID(dirEntryInfo.SID, SecurityEntity);

                                // The new entity is only placed in m_SecurityItems here; nothing
                                // in this method adds it to dbContext or saves it.
                                SecurityItem newItem = new SecurityItem(SecurityEntity, false, true, this);
                                m_SecurityItems.Add(newItem);
                                // Selecting the newest item lets the user set its permissions
                                // right away, and the empty message clears any earlier error on
                                // the selection.
                                SelectedSecurityItem = newItem;
                                UpdatePropertyError("SelectedSecurityItem", "");
                            }
                        }
                    }
                }
                //this next line is not really needed, since the adding of a group to this collection itself will raise has changes
                RaiseHasChanges();

                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, null);
            }

            finally
            {
                // SPIExit runs on every path out, including the early returns and after a caught
                // exception.
                SPIBaseSource.cSPI.SPIExit(traceIndex);
            }
        }

        public void DeleteSecurityObject(SecurityItem ItemToDelete)
        {
            try
            {
                // The item is moved to the deleted list and flagged rather than dropped, so
                // HasChanges stays true until the object is saved or cancelled.
                m_SecurityItems.Remove(ItemToDelete);
                m_DeletedSecurityItems.Add(ItemToDelete);
                ItemToDelete.IsDeleted = true;

                // The selection moves to the alphabetically first remaining group, for example "A"
                // out of "B" and "A"; with none left it becomes null.
                if (m_SecurityItems.Count > 0)
                    SelectedSecurityItem = m_SecurityItems.OrderBy(si => si.GroupName).First();
                else
                    SelectedSecurityItem = null;
                RaiseHasChanges();
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, null);
            }
        }
        #endregion

        #region Visiability properties

        public Visibility VisiableWhenWizard
        {
            // Visible only in wizard mode; its partner below is the exact opposite, and both are
            // refreshed by the AsWizard setter.
            get { if (m_AsWizard) return Visibility.Visible; else return Visibility.Collapsed; }
        }

        public Visibility VisiableWhenNotWizard
        {
            get { if (m_AsWizard) return Visibility.Collapsed; else return Visibility.Visible; }
        }
        #endregion
    }
}
