/*
 * Wraps one RootPath database row as a bindable, editable object for the desktop tree, the
 * property tabs and the creation wizard. The constructor and RefreshRootPath copy the entity into
 * private fields through SetOriginalValues, which puts the volume path back in front of the stored
 * path, then load security and schedule choices and pick a status icon from the root, its server
 * and its job. Property setters keep linked values in step, such as the three enable states,
 * schedule versus interval set, and archive versus source, and they notify the display properties
 * derived from them. The validators record per-property errors that ApplyUpdates and RunWizard
 * check before the fields and flags are written back to the entity, saved through Entity Framework
 * and announced to the hub. Several getters run a fresh query through a short-lived
 * MFTEntitiesWrapper on each read.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

using SPIWPFLib;
using SPIStdBaseWLib;
using LandaRia;
using VelvaTec;
using System.Text;
using WelreRix;
using MFTDbHubLib;
using JalmeDor;
using System.Security.Cryptography.X509Certificates;
using SPIStdEnumLib;

namespace MFTDesktop
{
   /// <summary>
   /// Wraps RootPath class.
   /// </summary>
   public class RootPathObject : MFTObject
   {
      // --------------------------------------------------------------
      // Internal fields.
      // --------------------------------------------------------------

      private string ModuleName = "RootPathObject";
      /// <summary>
      /// The row this object edits: SetOriginalValues reads every field from it and ApplyUpdates
      /// writes them back; RefreshRootPathEntity and CreateWithWizard replace it and then reload
      /// the fields.
      /// </summary>
      private MFTDbHubLib.RootPath m_RootPathEntity;
      /// <summary>
      /// Volume row for m_VolumeId, loaded by SetOriginalValues; its VolumePath is joined onto
      /// stored paths on load and stripped again in ApplyUpdates, and ValidateAndBuildBackupRoot
      /// and the backup browse need it to be set.
      /// </summary>
      private Volume m_Volume;
      /// <summary>
      /// Reused list that the FtpProfiles getter clears and refills on each read.
      /// </summary>
      private List<FtpProfile> m_FtpProfiles = new List<FtpProfile>();
      /// <summary>
      /// Full path as displayed and validated, volume part included; the Path setter turns null
      /// into an empty string and trims spaces.
      /// </summary>
      private string m_Path = "";
      private Guid m_RuleSetId = Guid.Empty;
      private Guid m_FtpProfileId = Guid.Empty;
      /// <summary>
      /// Path user id, with the password in m_FtpRegister2, set by SetPathCredentials and sent with
      /// the connect requests in TestRootPath and PathExists.
      /// </summary>
      private string m_FtpRegister1 = "";
      private string m_FtpRegister2 = "";
      private string m_AgentName = "";
      /// <summary>
      /// Agent service connection found or created by ConnectToService; PathExists sends its
      /// request through it, so ConnectToService has to succeed first.
      /// </summary>
      private SPIComServiceSetLib.ComServiceItem m_ServiceItem;
      private WizardWindow m_WizardWindow;
      /// <summary>
      /// Zero means the root has no volume yet; ValidatePath then finds or creates one, and the
      /// overlap check compares against roots on every volume while it is zero.
      /// </summary>
      private int m_VolumeId = 0;
      private long m_FileId = 0;
      /// <summary>
      /// These three states are kept exclusive by their setters, but all three can be false after a
      /// setter receives false; SetOriginalValues always sets exactly one of them from the entity.
      /// </summary>
      private bool m_IsEnabled;
      private bool m_IsDisabled;
      private bool m_IsPartiallyDisabled;
      /// <summary>
      /// Source and destination roles; a root with neither fails ValidateSources, and outside
      /// restore paths an archive root is forced to destination only.
      /// </summary>
      private bool m_IsSource;
      private bool m_IsDestination;
      /// <summary>
      /// Choices for the schedule picker, rebuilt by LoadSchedulingObjects with an '(Inherit From
      /// Parents)' entry whose ID is Guid.Empty in front.
      /// </summary>
      private ObservableCollection<SchedulingDisplayObject> m_SchedulingObjs = new ObservableCollection<SchedulingDisplayObject>();
      /// <summary>
      /// Id shown as the current schedule choice: the interval set id when one is set, otherwise
      /// the schedule id.
      /// </summary>
      private Guid m_SchedObjID = Guid.Empty;
      /// <summary>
      /// Zero means no separate storage server; the StorageServerId setter then makes ServerId
      /// follow AgentId.
      /// </summary>
      private int m_StorageServerId = 0;
      /// <summary>
      /// Server row for AgentId, reloaded by the AgentId setter; PriorityComputerAdjustment reads
      /// its PriorityAdjust and PathExists uses its name and credentials.
      /// </summary>
      private Server m_SelectedAgentServer;
      private Server m_SelectedStorageServer;
      private bool m_CreateRoot = false;
      private bool m_CopyPermissions = false;
      private bool m_CopyCreated = false;
      private bool m_RemoveDupAttrs = false;
      private bool m_IsArchivePath = false;
      private bool m_IgnoreCase = false;
      private bool m_FtpPathIsAbsolute = false;
      SchedulingDisplayObject m_SelectedSchedObj;
      /// <summary>
      /// IntervalSetId and ScheduleId exclude each other: setting either one to a non-empty id
      /// clears the other.
      /// </summary>
      private Guid m_IntervalSetId = Guid.Empty;
      private Guid m_ScheduleId = Guid.Empty;
      private bool m_FirstUse = false;
      private short m_PriorityAdjust = 0;
      /// <summary>
      /// Decides which path rules, options and checks apply; moving it away from Windows_FileSystem
      /// clears the backup path and turns monitoring off.
      /// </summary>
      private MFTEnums.StorageTypes m_StorageType = MFTEnums.StorageTypes.Windows_FileSystem;
      /// <summary>
      /// Id of the backup root stored on this root's entity; Guid.Empty when the root has none.
      /// </summary>
      private Guid m_BackupRootPathId = Guid.Empty;
      private RootPath m_BackupRootPath; // Existing Backup Root if defined,
      private RootPath m_BackupRootPathToDelete; // See if need to delete old value from db,
      private bool m_BackupRootPathIsNew; // A new backup root to be added,
      private string m_BackupPath = "";
      /// <summary>
      /// Retention for the backup root: 30 when nothing is loaded, 0 after the backup path is
      /// cleared, and copied onto the backup root row by ApplyUpdates.
      /// </summary>
      private int m_BackupRetention = 30;
      /// <summary>
      /// Owning job wrapper, found in Globals.g_RuleSetDictionary when it is not passed in; it may
      /// stay null, and ParentRuleSet then queries the database instead.
      /// </summary>
      private RuleSetObject m_ParentRuleSet;
      /// <summary>
      /// Saved inverted as the DisableFolderMonitoring flag; changing it rebuilds the schedule
      /// choices.
      /// </summary>
      private bool m_EnableMonitoring = true;
      /// <summary>
      /// Saved inverted as DontScanDuringStartingJob; the ScanEachStart getter forces it back to
      /// true for sources that are not UNC paths.
      /// </summary>
      private bool m_ScanEachStart = true;
      private bool m_ClientMachineVariableSubstituted = false;
      /// <summary>
      /// These four display strings are filled only as a side effect of reading
      /// PriorityComputedRange and stay null until that getter has run.
      /// </summary>
      private string _PriorityRuleSetAdjustment;
      private string _PriorityIntervalSetRange;
      private string _PriorityFileSizeRange;
      private string _PriorityRuleRange;

      /// <summary>
      /// Wraps an existing row, loads its fields, derives ObjectStatus from the root, the server
      /// hosting its volume and its job, then picks the status icon. ParentRuleSet is optional;
      /// when it is omitted the job is looked up by ParentRuleSetId.
      /// </summary>
      public RootPathObject(RootPath RootPathEntity, Guid ParentRuleSetId, RuleSetObject ParentRuleSet = null)
      {
         int intLogRet = 0;

         try
         {
            // Each SPIEnter is paired with the SPIExit in finally, which receives the value
            // returned here, so the pairing also holds when an exception is thrown.
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

            m_RootPathEntity = RootPathEntity;
            m_RuleSetId = ParentRuleSetId;
            if (ParentRuleSet is null)
               Globals.g_RuleSetDictionary.TryGetValue(m_RuleSetId, out ParentRuleSet);
            m_ParentRuleSet = ParentRuleSet;
            ParentObject = m_ParentRuleSet;

            // Loads every field with change events off; the IsDisabled, ScheduleId and
            // IsPartiallyDisabled reads below depend on the values it sets.
            RefreshRootPath(false);

            // Status order: a disabled root keeps value 8; otherwise a scheduled root gets 3, a
            // partially disabled one 6 and any other 7; a disabled server or job then sets 8, and
            // an enabled one carrying its flag bit sets 6. Example: enabled root with a schedule,
            // enabled server with bit 65536 set, enabled job without bit 64 ends at 6.
            ObjectStatus = (SPIEnums.JobObjectStatus)8;
            if (!IsDisabled)
            {
               if (ScheduleId != Guid.Empty)
                  ObjectStatus = (SPIEnums.JobObjectStatus)3;
               else if (IsPartiallyDisabled)
                  ObjectStatus = (SPIEnums.JobObjectStatus)6;
               else ObjectStatus = (SPIEnums.JobObjectStatus)7;

               // One context serves both lookups; the server is reached through the volume,
               // because the root only holds a VolumeId.
               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {
                  var EntitiesContext = wrapper.MFTEntities;

                  var ServerEntity = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.Servers
                        .Join(EntitiesContext.Volumes, s => s.ServerId, v => v.ServerId, (s, v) => new { s, v })
                        .Where(item => item.v.VolumeId == this.VolumeId)
                        .Select(item => item.s).FirstOrDefault();
                  }, "ServerEntity");
                  // When no server is found for the volume, VolumeId 0 for instance, the status is
                  // left as it is.
                  if (ServerEntity is object)
                  {
                     if (ServerEntity.IsEnabled)
                     {
                        if ((ServerEntity.Flags & 65536) != 0)
                           ObjectStatus = (SPIEnums.JobObjectStatus)6;
                     }
                     else ObjectStatus = (SPIEnums.JobObjectStatus)8;
                  }

                  var RuleSetEntity = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.RuleSets
                        .Where(r => r.RuleSetId == this.RuleSetId).FirstOrDefault();
                  }, "RuleSetEntity");
                  // A missing job row returns from the constructor here, so SetObjectImageName is
                  // not called for this object; the finally still calls SPIExit.
                  if (RuleSetEntity is null)
                     return;

                  if (RuleSetEntity.IsEnabled)
                  {
                     if ((RuleSetEntity.Flags & 64) != 0)
                        ObjectStatus = (SPIEnums.JobObjectStatus)6;
                  }
                  else ObjectStatus = (SPIEnums.JobObjectStatus)8;
               } // End of wrapper.
            }

            // Runs last because the icon depends on the final ObjectStatus.
            SetObjectImageName();
         }
         catch (Exception e)
         {
            // Reports and rethrows, so the caller never receives a half-loaded object.
            Globals.g_WPFThemes.DebugNotify(e);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }

      // --------------------------------------------------------------
      // Public properties for binding.
      // --------------------------------------------------------------
      // Properties that are set internally.

      public RootPath RootPathEntity
      {
         get { return m_RootPathEntity; }
      }

      /// <summary>
      /// Tooltip for the status image; SetObjectImageName notifies it after refreshing
      /// ObjectImageTooltipText.
      /// </summary>
      public string RootPathImageTooltipText
      {
         get
         {
            return "Status: " + this.ObjectImageTooltipText;
         }
      }

      /// <summary>
      /// Read straight from the entity, so m_RootPathEntity must be set.
      /// </summary>
      public Guid RootPathId
      {
         get { return m_RootPathEntity.RootPathId; }
      }

      /// <summary>
      /// A job without a desktop folder makes its roots restore paths; with no job found the root
      /// is not one. A read can query the database when no RuleSetObject is cached.
      /// </summary>
      public bool IsRestorePath
      {
         get { return ((ParentRuleSet is object 
            && ParentRuleSet.DesktopFolderId == Guid.Empty)); }
      }

      /// <summary>
      /// False only for a restore path edited outside the wizard, so the roles of a restore path
      /// are editable in the wizard only.
      /// </summary>
      public bool AllowSourceDestChanges
      {
         get
         {
            bool bValue = false;
            bValue = true;
            if (this.IsRestorePath && (AsWizard == false))
               bValue = false;
            return bValue;
         }
      }

      /// <summary>
      /// Hides the archive destination option for restore paths.
      /// </summary>
      public Visibility ArchiveDestinationVisibility
      {
         get
         {
            Visibility vValue = Visibility.Visible;

            vValue = Visibility.Visible;
            if (this.IsRestorePath)
              vValue = Visibility.Collapsed;
            return vValue;
         }
      }

      /// <summary>
      /// Example: for a restore path already marked destination the source box is disabled; for an
      /// ordinary job both boxes are disabled while the root is an archive path, since an archive
      /// root stays destination only.
      /// </summary>
      public bool SourceIsEnabled
      {
         get
         {
            bool bValue = false;
            bValue = this.AllowSourceDestChanges;
            if (bValue)
            {
               if (IsRestorePath)
                  bValue = !IsDestination;
               else bValue = !this.IsArchivePath;
            }
            return bValue;
         }

      }

      /// <summary>
      /// Mirror of SourceIsEnabled: a restore path that is a source cannot also be made a
      /// destination.
      /// </summary>
      public bool DestIsEnabled
      {
         get
         {
            bool bValue = false;
            bValue = this.AllowSourceDestChanges;
            if (bValue)
            {
               if (IsRestorePath)
                  bValue = !IsSource;
               else bValue = !this.IsArchivePath;
            }
            return bValue;
         }
      }

      // Override of base class.
      public override string TreeNodeText
      {
         // Adds one suffix at most; partial disablement is tested first, though the setters never
         // leave both states on. Example: '[AGENT1]D:\Data\' becomes '[AGENT1]D:\Data\
         // (Disabled)'.
         get
         {
            string sTreeNodeText = null;

            sTreeNodeText = this.RootDisplayName;
            if (this.IsPartiallyDisabled)
            {
               sTreeNodeText = sTreeNodeText + " (Actions Blocked)";
            }
            else if (this.IsDisabled)
            {
               sTreeNodeText = sTreeNodeText + " (Disabled)";
            }

            return sTreeNodeText;
         }
      }

      public bool IsUNCPath
      {
         // A leading double backslash marks a UNC path; ScanEachStart, its visibility and its
         // message all depend on it.
         get { return !String.IsNullOrEmpty(this.m_Path) && this.m_Path.StartsWith(@"\\"); }
      }

      private string _RuleSetName = null;
      /// <summary>
      /// Queried once and cached; a null result is not cached, so the lookup repeats on the next
      /// read.
      /// </summary>
      public string RuleSetName
      {
         get
         {
            if (this._RuleSetName is null)
            {
               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {
                  var EntitiesContext = wrapper.MFTEntities;

                  this._RuleSetName = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.RuleSets
                     .Where(rs => rs.RuleSetId == this.RuleSetId)
                     .Select(rs => rs.RuleSetName).FirstOrDefault();
                  }, "_RuleSetName");
               } // End of wrapper.
            }

            return _RuleSetName;
         }
      }

      /// <summary>
      /// Prefers the entity held by the cached RuleSetObject; otherwise each read runs an untracked
      /// query, which yields null when the job row is gone.
      /// </summary>
      public RuleSet ParentRuleSet
      {
         get
         {
            RuleSet ParentRuleSetEntity = null;

            if (m_ParentRuleSet is object)
               ParentRuleSetEntity = m_ParentRuleSet.RuleSetEntity;
            else
            {
               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {
                  var EntitiesContext = wrapper.MFTEntities;

                  ParentRuleSetEntity = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.RuleSets.AsNoTracking()
                      .Where(rs => rs.RuleSetId == this.RuleSetId).FirstOrDefault();
                  }, "ParentRuleSet");
               } // End of wrapper.
            }
            return ParentRuleSetEntity;
         }
      }

      public bool CanBrowse
      {
         get
         {
            // Browsing is offered only for Windows file system, Azure and Amazon paths,
            // and only while root properties may be changed.
            bool bValue = AllowRootPropertyChange && (m_StorageType == MFTEnums.StorageTypes.Windows_FileSystem
               || m_StorageType == MFTEnums.StorageTypes.Azure
               || m_StorageType == MFTEnums.StorageTypes.Amazon);
            return bValue;
         }
      }

      /// <summary>
      /// Manual entry needs root properties to be changeable and, for storage types 2 and 6, a path
      /// that is already set. Example: an empty path with type 6 gives false, the same path with
      /// type 0 gives true.
      /// </summary>
      public bool AllowManualPath
      {
         get
         {
            bool bValue = AllowRootPropertyChange && (!string.IsNullOrEmpty(Path)
               || ((m_StorageType != (MFTEnums.StorageTypes)2) 
               && (m_StorageType != (MFTEnums.StorageTypes)6)));
            return bValue;
         }
      }
      /// <summary>
      /// A different volume changes the displayed name, so RootDisplayName is notified too.
      /// </summary>
      public int VolumeId
      {
         get { return m_VolumeId; }
         set
         {
            if (value != m_VolumeId)
            {
               m_VolumeId = value;
               this.OnPropertyChanged("VolumeId");
               this.OnPropertyChanged("RootDisplayName", true);
            }
         }
      }

      /// <summary>
      /// Written directly by SetOriginalValues from the volume row, which skips the setter's
      /// notifications.
      /// </summary>
      int _ServerId = 0;
      /// <summary>
      /// Server that hosts the path: the agent for drive-letter paths, the server named by a UNC
      /// share, or the storage server for other storage types.
      /// </summary>
      public int ServerId
      {
         get
         {
            return _ServerId;
         }
         set
         {
            if (value != this._ServerId)
            {
               this._ServerId = value;
               this.OnPropertyChanged("ServerId");
               this.OnPropertyChanged(nameof(this.ObjectName), true);
            }
         }
      }

      /// <summary>
      /// Only stores the id; it does not move SelectedSchedObj.
      /// </summary>
      public Guid SchedObjID
      {
         get { return m_SchedObjID; }
         set
         {
            if (value != m_SchedObjID)
            {
               m_SchedObjID = value;
               this.OnPropertyChanged("SchedObjID");
            }
         }
      }

      /// <summary>
      /// Maps the picked item onto exactly one of IntervalSetId and ScheduleId; null or the
      /// Guid.Empty inherit entry clears both. Example: picking an interval set sets IntervalSetId
      /// to its ID and ScheduleId to Guid.Empty.
      /// </summary>
      public SchedulingDisplayObject SelectedSchedObj
      {
         get { return m_SelectedSchedObj; }
         set
         {
            if (value != m_SelectedSchedObj)
            {
               m_SelectedSchedObj = value;
               if (m_SelectedSchedObj is null || (m_SelectedSchedObj.ID == Guid.Empty))
               {
                  ScheduleId = Guid.Empty;
                  IntervalSetId = Guid.Empty;
               }
               else
               {
                  if (m_SelectedSchedObj.IsIntervalSet)
                  {
                     IntervalSetId = this.SelectedSchedObj.ID;
                     ScheduleId = Guid.Empty;
                  }
                  else
                  {
                     IntervalSetId = Guid.Empty;
                     ScheduleId = this.SelectedSchedObj.ID;
                  }
               }
               this.OnPropertyChanged("SelectedSchedObj", true);
               this.OnPropertyChanged("ScheduleHoldVisibility", true);
            }
         }
      }

      private bool _ScheduleHold;
      /// <summary>
      /// A hold only counts together with a schedule: SetOriginalValues and ApplyUpdates both drop
      /// it while ScheduleId is Guid.Empty.
      /// </summary>
      public bool ScheduleHold
      {
         get { return _ScheduleHold; }
         set
         {
            if (value != this._ScheduleHold)
            {
               this._ScheduleHold = value;
               this.OnPropertyChanged(nameof(this.ScheduleHold));
            }
         }
      }

      /// <summary>
      /// Shown only while a schedule, not an interval set, is chosen, matching when the hold is
      /// saved.
      /// </summary>
      public Visibility ScheduleHoldVisibility
      {
         get
         {
            Visibility retVisibility = Visibility.Visible;

            if (this.m_ScheduleId != Guid.Empty)
               retVisibility = Visibility.Visible;
            else retVisibility = Visibility.Collapsed;
            return retVisibility;
         }
      }

      /// <summary>
      /// No notification is raised for this property itself; SetOriginalValues raises it when it
      /// loads with events on.
      /// </summary>
      public int StorageServerId
      {
         get { return m_StorageServerId; }
         set
         {
            if (value != m_StorageServerId)
            {
               m_StorageServerId = value;
               if (m_StorageServerId == 0)
                  ServerId = AgentId;
               else ServerId = m_StorageServerId;
            }
         }
      }

      /// <summary>
      /// The chosen server's StorageType becomes this root's type, and no server means
      /// Windows_FileSystem; the StorageType setter then clears the backup path and monitoring for
      /// other types.
      /// </summary>
      public Server SelectedStorageServer
      {
         get { return m_SelectedStorageServer; }
         set
         {
            if (value != m_SelectedStorageServer)
            {
               m_SelectedStorageServer = value;
               if (m_SelectedStorageServer is object)
                  StorageType = (MFTEnums.StorageTypes)m_SelectedStorageServer.StorageType;
               else StorageType = MFTEnums.StorageTypes.Windows_FileSystem;
            }
         }
      }

      public long FileId
      {
         get { return m_FileId; }
         set
         {
            if (value != m_FileId)
            {
               m_FileId = value;
               this.OnPropertyChanged("FileId");
            }
         }
      }

      /// <summary>
      /// The mutual clearing cannot loop, because the other setter stops once its value is already
      /// Guid.Empty. Example: with IntervalSetId X, setting ScheduleId Y sets IntervalSetId to
      /// Empty, and that setter clears nothing further.
      /// </summary>
      public Guid ScheduleId
      {
         get { return m_ScheduleId; }
         set
         {
            if (value != m_ScheduleId)
            {
               m_ScheduleId = value;
               if (m_ScheduleId != Guid.Empty)
                  IntervalSetId = Guid.Empty;
               this.OnPropertyChanged("ScheduleId");
            }
         }
      }

      /// <summary>
      /// Same rule from the other side: a non-empty interval set clears ScheduleId.
      /// </summary>
      public Guid IntervalSetId
      {
         get { return m_IntervalSetId; }
         set
         {
            Guid newValue = value;
            if (newValue != m_IntervalSetId)
            {
               m_IntervalSetId = newValue;
               if (m_IntervalSetId != Guid.Empty)
                  ScheduleId = Guid.Empty;
               this.OnPropertyChanged("IntervalSetId");
            }
         }
      }

      /// <summary>
      /// True in the wizard, or when the job or the root is disabled, matching the message in
      /// NeedDisableTooltip; outside the wizard ParentRuleSet and the entity must be non-null.
      /// </summary>
      public bool AllowRootPropertyChange
      {
         get
         {
            return (AsWizard || (!ParentRuleSet.IsEnabled || !m_RootPathEntity.IsEnabled));
         }
      }

      /// <summary>
      /// Null while changes are allowed, so no tooltip text shows then.
      /// </summary>
      public string NeedDisableTooltip
      {
         get
         {
            if (AllowRootPropertyChange)
               return null;
            else
            {
               return "You must disable the Root Path or the Job in order to change this property. ";
            }
         }

      }

      /// <summary>
      /// The comparison uses the raw value while the stored value is trimmed of spaces; every
      /// display derived from the path is notified here.
      /// </summary>
      public string Path
      {
         get { return m_Path; }
         set
         {
            if (value != m_Path)
            {
               m_Path = (value ?? string.Empty).Trim(' ');
               this.OnPropertyChanged(nameof(this.Path));
               this.OnPropertyChanged(nameof(this.ObjectName), true);
               this.OnPropertyChanged(nameof(this.TreeNodeText), true);
               this.OnPropertyChanged(nameof(this.RootDisplayName), true);
               this.OnPropertyChanged(nameof(this.IsFtp), true);
               this.OnPropertyChanged(nameof(this.IsUNCPath), true);
               this.OnPropertyChanged(nameof(EnableMonitoringVisibility), true);
               this.OnPropertyChanged(nameof(this.AllowManualPath), true);
            }
         }
      }

      public Guid FtpProfileId
      {
         get { return m_FtpProfileId; }
         set
         {
            if (value != m_FtpProfileId)
            {
               m_FtpProfileId = value;
               this.OnPropertyChanged("FtpProfileId");
            }
         }
      }

      public string FtpRegister1
      {
         get { return m_FtpRegister1; }
         set
         {
            if (value != m_FtpRegister1)
            {
               m_FtpRegister1 = value;
               this.OnPropertyChanged("FtpRegister1");
            }
         }
      }

      public string FtpRegister2
      {
         get { return m_FtpRegister2; }
         set
         {
            if (value != m_FtpRegister2)
            {
               m_FtpRegister2 = value;
               this.OnPropertyChanged("FtpRegister2");
            }
         }
      }

      /// <summary>
      /// Turning on clears the other two states; turning off leaves them as they are, so all three
      /// can be false until another one is set.
      /// </summary>
      public bool IsEnabled
      {
         get { return m_IsEnabled; }
         set
         {
            if (value != m_IsEnabled)
            {
               m_IsEnabled = value;
               if (m_IsEnabled)
               {
                  IsDisabled = false;
                  IsPartiallyDisabled = false;
               }

               this.OnPropertyChanged(nameof(IsEnabled));
               this.OnPropertyChanged(nameof(TreeNodeText), true);
               this.OnPropertyChanged(nameof(RootDisplayName), true);
            }
         }
      }

      /// <summary>
      /// Turning on clears IsEnabled and IsPartiallyDisabled; ValidateMultiWayWithArchive uses this
      /// to switch a root off.
      /// </summary>
      public bool IsDisabled
      {
         get { return m_IsDisabled; }
         set
         {
            if (value != m_IsDisabled)
            {
               m_IsDisabled = value;
               if (m_IsDisabled)
               {
                  IsEnabled = false;
                  IsPartiallyDisabled = false;
               }
               this.OnPropertyChanged(nameof(IsDisabled));
               this.OnPropertyChanged(nameof(TreeNodeText), true);
               this.OnPropertyChanged(nameof(RootDisplayName), true);
            }
         }
      }

      /// <summary>
      /// Partially disabled is saved as enabled plus the IsPartiallyDisabled flag bit, and the tree
      /// shows '(Actions Blocked)' for it.
      /// </summary>
      public bool IsPartiallyDisabled
      {
         get { return m_IsPartiallyDisabled; }
         set
         {
            if (value != m_IsPartiallyDisabled)
            {
               m_IsPartiallyDisabled = value;
               if (m_IsPartiallyDisabled)
               {
                  IsDisabled = false;
                  IsEnabled = false;
               }
               this.OnPropertyChanged("IsPartiallyDisabled");
               this.OnPropertyChanged("TreeNodeText", true);
               this.OnPropertyChanged("RootDisplayName", true);
            }
         }
      }

      /// <summary>
      /// For restore paths the archive flag follows the source flag; for other roots IsSource
      /// leaves IsArchivePath alone.
      /// </summary>
      public bool IsSource
      {
         get { return m_IsSource; }
         set
         {
            if (value != m_IsSource)
            {
               bool bTemp = m_IsSource;
               m_IsSource = value;
               if (IsRestorePath)
                   IsArchivePath = m_IsSource;
               this.OnPropertyChanged(nameof(IsSource));
               this.OnPropertyChanged(nameof(CanBeArchivePath), true);
               this.OnPropertyChanged(nameof(SourceIsEnabled), true);
               this.OnPropertyChanged(nameof(DestIsEnabled), true);
            }
         }
      }

      /// <summary>
      /// CanHaveBackupPath depends on this, so a root that stops being a destination no longer
      /// offers a backup path.
      /// </summary>
      public bool IsDestination
      {
         get { return m_IsDestination; }
         set
         {
            if (value != m_IsDestination)
            {
               bool bTemp = m_IsDestination;
               m_IsDestination = value;
               this.OnPropertyChanged(nameof(IsDestination));
               this.OnPropertyChanged(nameof(CanBeArchivePath), true);
               this.OnPropertyChanged(nameof(CanHaveBackupPath), true);
               this.OnPropertyChanged(nameof(SourceIsEnabled), true);
               this.OnPropertyChanged(nameof(DestIsEnabled), true);
            }
         }
      }

      /// <summary>
      /// Changing the job id does not clear the name cached by RuleSetName.
      /// </summary>
      public Guid RuleSetId
      {
         get { return m_RuleSetId; }
         set
         {
            if (value != m_RuleSetId)
            {
               m_RuleSetId = value;
               this.OnPropertyChanged("RuleSetId");
            }
         }
      }

      /// <summary>
      /// Agent choices filled by AgentSelectionItem.LoadAgentList; entries can carry a null
      /// ServerEntity, which every lookup in this class skips.
      /// </summary>
      public ObservableCollection<AgentSelectionItem> AgentList { get; } = new ObservableCollection<AgentSelectionItem>();

      /// <summary>
      /// The schedule choices depend on monitoring, so EnableMonitoringChanged rebuilds them before
      /// the notifications go out.
      /// </summary>
      public bool EnableMonitoring
      {
         get { return m_EnableMonitoring; }
         set
         {
            if (value != m_EnableMonitoring)
            {
               m_EnableMonitoring = value;

               EnableMonitoringChanged();

               this.OnPropertyChanged("EnableMonitoring");
               this.OnPropertyChanged("EnableMonitoringVisibility", true);
               this.OnPropertyChanged("ScanEachStartMessage", true);
            }
         }
      }

      /// <summary>
      /// A source that is not a UNC path always scans at start: the getter writes true into the
      /// field, and that field is what ApplyUpdates saves once this has been read.
      /// </summary>
      public bool ScanEachStart
      {
         get
         {
            if (IsSource && (IsUNCPath == false))
               m_ScanEachStart = true;
            return m_ScanEachStart;
         }
         set
         {
            if (value != m_ScanEachStart)
            {
               m_ScanEachStart = value;
               this.OnPropertyChanged("ScanEachStart");
            }
         }
      }

      /// <summary>
      /// Monitoring is only offered for Windows file system roots.
      /// </summary>
      public Visibility EnableMonitoringVisibility
      {
         get
         {
            Visibility retVisibility = Visibility.Visible;

            retVisibility = Visibility.Visible;
            if (m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem)
               retVisibility = Visibility.Collapsed;

            return retVisibility;
         }
      }

      /// <summary>
      /// Visible for a monitored UNC path; otherwise hidden when the root is monitored or is a
      /// source, so it shows only for an unmonitored root that is not a source. Example: a
      /// monitored local destination hides it, an unmonitored one shows it.
      /// </summary>
      public Visibility ScanEachStartVisibility
      {
         get
         {
            if (IsUNCPath && EnableMonitoring)
               return Visibility.Visible;
            if (EnableMonitoring || IsSource)
               return Visibility.Collapsed;
            else return Visibility.Visible;
         }
      }

      /// <summary>
      /// Picks the UNC or the unmonitored explanation by IsUNCPath alone.
      /// </summary>
      public string ScanEachStartMessage
      {
         get
         {
            string retValue = null;

            if (IsUNCPath)
               retValue = "A monitored UNC path will normally trigger a scan of the root path each time the job is started. " +
                  "If no other program or user ever changes this path except when the job is running, you can uncheck this option to suppress the scan. ";
            else retValue = "Since this root path is not monitored for changes, a scan of the root path is normally required each time the job is started. " +
                  "If no other program or user ever changes this destination, you can uncheck this option to suppress the scan. ";

            return retValue;
         }
      }

      /// <summary>
      /// Collapses the options that only apply to Windows file system roots.
      /// </summary>
      public Visibility WindowsFileSystemVisibility
      {
         get
         {
            Visibility retVisibility = Visibility.Visible;

            retVisibility = Visibility.Visible;
            if (m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem)
               retVisibility = Visibility.Collapsed;

            return retVisibility;
         }
      }

      public bool CreateRoot
      {
         get { return m_CreateRoot; }
         set
         {
            if (value != m_CreateRoot)
            {
               m_CreateRoot = value;
               this.OnPropertyChanged(nameof(CreateRoot));
            }
         }
      }

      /// <summary>
      /// Restore paths never offer creating a missing root.
      /// </summary>
      public bool AllowCreateRoot
      {
         get
         {
            if (IsRestorePath)
               return false;
            else return true;
         }
      }

      public bool CopyPermissions
      {
         get { return m_CopyPermissions; }
         set
         {
            if (value != m_CopyPermissions)
            {
               m_CopyPermissions = value;
               this.OnPropertyChanged(nameof(CopyPermissions));
            }
         }
      }

      public bool CopyCreated
      {
         get { return m_CopyCreated; }
         set
         {
            if (value != m_CopyCreated)
            {
               m_CopyCreated = value;
               this.OnPropertyChanged(nameof(CopyCreated));
            }
         }
      }

      public bool RemoveDupAttrs
      {
         get { return m_RemoveDupAttrs; }
         set
         {
            if (value != m_RemoveDupAttrs)
            {
               m_RemoveDupAttrs = value;
               this.OnPropertyChanged(nameof(RemoveDupAttrs));
            }
         }
      }

      public bool IsArchivePath
      {
         get { return m_IsArchivePath; }
         set
         {
            if (value != m_IsArchivePath)
            {
               m_IsArchivePath = value;
               string sPath = ObjectName.ToUpperInvariant();
               if (sPath.StartsWith("FTP://") || sPath.StartsWith("SFTP://") || sPath.StartsWith("FTPS://"))
                  m_IsArchivePath = false;
               if (m_IsArchivePath && (IsRestorePath == false))
               {
                  IsSource = false;
                  IsDestination = true;
               }

               this.OnPropertyChanged(nameof(IsArchivePath));
               this.OnPropertyChanged(nameof(DestIsEnabled), true);
               this.OnPropertyChanged(nameof(CopyCreatedVisibility), true);
               this.OnPropertyChanged("SourceDestIsEnabled", true);
            }
         }
      }

      /// <summary>
      /// Creation-time copying is hidden for archive roots and for storage other than Windows file
      /// system.
      /// </summary>
      public Visibility CopyCreatedVisibility
      {
         get
         {
            if (this.IsArchivePath || (m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem))
               return Visibility.Collapsed;
            else return Visibility.Visible;
         }
      }

      public Visibility IsArchiveVisibility
      {
         get
         {
            if (this.IsArchivePath)
               return Visibility.Visible;
            else return Visibility.Collapsed;
         }
      }

      /// <summary>
      /// Only a destination that is not also a source can be an archive path.
      /// </summary>
      public bool CanBeArchivePath
      {
         get
         {
            return (IsDestination && !IsSource);
         }
      }

      public bool IgnoreCase
      {
         get { return m_IgnoreCase; }
         set
         {
            if (value != m_IgnoreCase)
            {
               m_IgnoreCase = value;
               this.OnPropertyChanged(nameof(IgnoreCase));
            }
         }
      }

      public bool FirstUse
      {
         get { return m_FirstUse; }
         set
         {
            if (value != m_FirstUse)
            {
               m_FirstUse = value;
               this.OnPropertyChanged(nameof(FirstUse));
            }
         }
      }

      public bool FtpPathIsAbsolute
      {
         get { return m_FtpPathIsAbsolute; }
         set
         {
            if (value != m_FtpPathIsAbsolute)
            {
               m_FtpPathIsAbsolute = value;
               this.OnPropertyChanged(nameof(FtpPathIsAbsolute));
            }
         }
      }

      /// <summary>
      /// A new adjustment shifts the computed range, so PriorityComputedRange is notified to
      /// recompute.
      /// </summary>
      public short PriorityAdjust
      {
         get { return m_PriorityAdjust; }
         set
         {
            if (value != m_PriorityAdjust)
            {
               m_PriorityAdjust = value;
               this.OnPropertyChanged(nameof(PriorityAdjust));
               this.OnPropertyChanged(nameof(PriorityComputedRange), true);
            }
         }
      }

      /// <summary>
      /// The agent server's own adjustment, or 0 while no agent server is loaded.
      /// </summary>
      public short PriorityComputerAdjustment
      {
         get
         {
            if (m_SelectedAgentServer is null)
               return 0;
            return m_SelectedAgentServer.PriorityAdjust;
         }
      }

      public string PriorityRuleSetAdjustment
      {
         get { return _PriorityRuleSetAdjustment; }
      }

      public string PriorityIntervalSetRange
      {
         get { return _PriorityIntervalSetRange; }
      }

      public string PriorityFileSizeRange
      {
         get { return _PriorityFileSizeRange; }
      }

      public string PriorityRuleRange
      {
         get { return _PriorityRuleRange; }
      }

      /// <summary>
      /// Each read queries the job's adjustment, its interval set's intervals and their size
      /// filters, and the job's rules, refreshes the four range strings and returns the clamped
      /// overall range.
      /// </summary>
      public string PriorityComputedRange
      {
         get
         {
            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;

               // FirstOrDefault yields 0 when the job row is missing.
               short RuleSetAdjust = EntityHelper.ExecuteLinqQuery(() =>
               {
                  return EntitiesContext.RuleSets
                     .Where(rs => rs.RuleSetId == this.m_RuleSetId)
                     .Select(rs => rs.PriorityAdjust).FirstOrDefault();
               }, "RuleSetAdj");

               var intervals = EntityHelper.ExecuteLinqQuery(() =>
               {
                  return EntitiesContext.Intervals.AsNoTracking()
                     .Where(i => i.IntervalSetId == this.m_IntervalSetId).ToList();
               }, "IntervalAdjustments");

               // Each minimum and maximum starts at 0, so every range includes 0 even when all
               // adjustments share one sign. Example: interval adjustments 5 and 10 give
               // IntervalMin 0 and IntervalMax 10.
               short IntervalMin = 0;
               short IntervalMax = 0;
               short SizeMin = 0;
               short SizeMax = 0;
               foreach (var IntervalItem in intervals)
               {
                  if (IntervalItem.PriorityAdjust < IntervalMin)
                     IntervalMin = IntervalItem.PriorityAdjust;
                  if (IntervalItem.PriorityAdjust > IntervalMax)
                     IntervalMax = IntervalItem.PriorityAdjust;

                  // One size-filter query per interval; the size range spans all filters of all
                  // intervals.
                  var sizeAdjustments = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.IntervalSizeFilters
                        .Where(f => f.IntervalId == IntervalItem.IntervalId)
                        .Select(f => f.PriorityAdjust).ToList();
                  }, "IntervalAdjustments");
                  foreach (short sizeAdjust in sizeAdjustments)
                  {
                     if (sizeAdjust < SizeMin)
                        SizeMin = sizeAdjust;
                     if (sizeAdjust > SizeMax)
                        SizeMax = sizeAdjust;
                  }
               }

               _PriorityRuleSetAdjustment = RuleSetAdjust.ToString();
               this.OnPropertyChanged(nameof(PriorityRuleSetAdjustment), true);

               // Equal ends print as one number, otherwise as 'min-max'. Example: SizeMin -5 and
               // SizeMax 20 give '-5-20'; both 0 gives '0'.
               if (SizeMin == SizeMax)
                  _PriorityFileSizeRange = SizeMin.ToString();
               else _PriorityFileSizeRange = $"{SizeMin}-{SizeMax}";
               this.OnPropertyChanged(nameof(PriorityFileSizeRange), true);

               if (IntervalMin == IntervalMax)
                  _PriorityIntervalSetRange = IntervalMin.ToString();
               else _PriorityIntervalSetRange = $"{IntervalMin}-{IntervalMax}";
               this.OnPropertyChanged(nameof(PriorityIntervalSetRange), true);

               // Rules whose Method is 7 are left out of the rule range.
               var ruleAdjustments = EntityHelper.ExecuteLinqQuery(() =>
               {
                  return EntitiesContext.Rules
                     .Where(r => r.RuleSetId == this.m_RuleSetId && (int)r.Method != 7)
                     .Select(r => r.PriorityAdjust).ToList();
               }, "RuleAdjustments");

               short RuleMin = 0;
               short RuleMax = 0;
               foreach (short ruleAdjust in ruleAdjustments)
               {
                  if (ruleAdjust < RuleMin)
                     RuleMin = ruleAdjust;
                  if (ruleAdjust > RuleMax)
                     RuleMax = ruleAdjust;
               }

               if (RuleMin == RuleMax)
                  _PriorityRuleRange = RuleMin.ToString();
               else _PriorityRuleRange = $"{RuleMin}-{RuleMax}";
               this.OnPropertyChanged(nameof(PriorityRuleRange), true);

               // Worked example: 100, agent +5, job -10, root 0 give 95; intervals -20..10, no
               // size filters and rules 0..30 give low 95-20 = 75 and high 95+10+30 = 135,
               // returned as '75-135'. Low is raised to 0 and high cut to 255 when they fall
               // outside that span.
               int LowPriority = 100 + PriorityComputerAdjustment + RuleSetAdjust + m_PriorityAdjust;
               int HighPriority = LowPriority;
               LowPriority += IntervalMin + SizeMin + RuleMin;
               HighPriority += IntervalMax + SizeMax + RuleMax;
               if (LowPriority < 0)
                  LowPriority = 0;
               if (HighPriority > 255)
                  HighPriority = 255;

               if (LowPriority == HighPriority)
                  return LowPriority.ToString();
               return $"{LowPriority}-{HighPriority}";
            } // End of wrapper.
         }
      }

      /// <summary>
      /// Volume's agent; SetOriginalValues writes it directly, so the setter's lookups do not run
      /// on load.
      /// </summary>
      private int _AgentId;
      /// <summary>
      /// A new agent drops the cached agent name and SelectedAgent, reloads the agent server row
      /// and reselects the matching AgentList entry.
      /// </summary>
      public int AgentId
      {
         get
         {
            return this._AgentId;
         }
         set
         {
            if (value != this._AgentId)
            {
               this._AgentId = value;
               // Cleared through the field so the SelectedAgent setter does not run here; when it
               // runs below it assigns this same id back, and the equality check ends the cycle.
               _SelectedAgent = null;
               m_AgentName = "";
               if (_AgentId == 0)
                  m_SelectedAgentServer = null;
               else
               {
                  using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                  {
                     var EntitiesContext = wrapper.MFTEntities;
                     this.m_SelectedAgentServer = EntitiesContext.Servers.AsNoTracking()
                        .Where(fn => fn.ServerId == this._AgentId).FirstOrDefault();
                  }

                  // Set the selected agent.
                  foreach (var agentItem in AgentList)
                  {
                     if (agentItem.ServerEntity is object)
                     {
                        if (agentItem.ServerEntity.ServerId == _AgentId)
                        {
                           this.SelectedAgent = agentItem;
                           break;
                        }
                     }
                  }

                  // Is it a local drive path?
                  if (StorageType == MFTEnums.StorageTypes.Windows_FileSystem)
                  {
                     // A drive-letter path is hosted by the agent itself. Example: 'C:\Data' has
                     // ':' at index 1, so ServerId becomes AgentId; '\\srv\share' leaves ServerId
                     // alone; a path shorter than two characters also takes the agent.
                     if ((Path ?? string.Empty).Length < 2 || Path.Substring(1, 1) == ":")
                        ServerId = this._AgentId;
                  }
               }

               this.OnPropertyChanged(nameof(this.AgentId));
               this.OnPropertyChanged(nameof(SelectedAgent), true);
               this.OnPropertyChanged(nameof(RootDisplayName), true);
            }
         }
      }

      AgentSelectionItem _SelectedAgent;
      /// <summary>
      /// A non-null item must carry a ServerEntity; null means no agent, AgentId 0.
      /// </summary>
      public AgentSelectionItem SelectedAgent
      {
         get
         {
            return this._SelectedAgent;
         }
         set
         {
            if (value != this._SelectedAgent)
            {
               this._SelectedAgent = value;
               if (this._SelectedAgent is null)
                  AgentId = 0;
               else
               {
                  AgentId = this._SelectedAgent.ServerEntity.ServerId;
               }
               this.OnPropertyChanged(nameof(this.SelectedAgent), true);
            }
         }
      }

      /// <summary>
      /// Each read runs a new query: every server with a non-zero StorageType and ServerId, ordered
      /// by type, name and access name, behind a 'None' entry with ServerId 0. A failure is
      /// reported and yields an empty list.
      /// </summary>
      public List<Server> StorageServers
      {
         get
         {
            List<Server> allStorageServers = null;

            // Used to create a list server objects that are network storage so we can set a 
            // a UNC path.

            allStorageServers = new List<Server>();
            try
            {
               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {
                  var EntitiesContext = wrapper.MFTEntities;
                  allStorageServers = EntitiesContext.Servers.AsNoTracking()
                     .Where(s => s.StorageType != 0 && s.ServerId != 0)
                     .OrderBy(s => s.StorageType).ThenBy(s => s.ServerName).ThenBy(s => s.StorageAccessName).ToList();
                  var newItem = new Server();
                  newItem.ServerId = 0;
                  newItem.StorageType = 0;
                  newItem.ServerName = "None";
                  allStorageServers.Insert(0, newItem);
               }
            }
            catch (Exception e)
            {
               Globals.g_WPFThemes.DebugNotify(e);
            }

            return allStorageServers;
         }
      }

      /// <summary>
      /// Only a Windows file system destination that is not an archive root can have a backup path.
      /// </summary>
      public bool CanHaveBackupPath
      {
         get
         {
            return (m_StorageType == MFTEnums.StorageTypes.Windows_FileSystem &&
                 IsDestination && !IsArchivePath);
         }
      }

      /// <summary>
      /// Set by ValidateAndBuildBackupRoot when a backup root is created or cleared.
      /// </summary>
      public Guid BackupRootPathId
      {
         get { return m_BackupRootPathId; }
         set
         {
            if (value != m_BackupRootPathId)
            {
               m_BackupRootPathId = value;
               this.OnPropertyChanged("BackupRootPathId");
            }
         }
      }

      /// <summary>
      /// The comparison ignores case and outer spaces. Example: ' e:\bak' over 'E:\BAK' changes
      /// nothing; a real change re-runs ValidateAndBuildBackupRoot, which may stage a new backup
      /// root or the old one's deletion.
      /// </summary>
      public string BackupPath
      {
         get { return m_BackupPath; }
         set
         {
            if (((value ?? string.Empty).Trim(' ').ToUpperInvariant()) != ((m_BackupPath ?? "").ToUpperInvariant()))
            {
               m_BackupPath = (value ?? string.Empty).Trim(' ');
               ValidateAndBuildBackupRoot();
               this.OnPropertyChanged("BackupPath");
            }
         }
      }

      public int BackupRetention
      {
         get { return m_BackupRetention; }
         set
         {
            if (value != m_BackupRetention)
            {
               m_BackupRetention = value;
               this.OnPropertyChanged("BackupRetention");
            }
         }
      }

      /// <summary>
      /// Leaving Windows_FileSystem goes through the BackupPath and EnableMonitoring setters, so
      /// the backup root is dropped and the schedule choices are rebuilt along the way.
      /// </summary>
      public MFTEnums.StorageTypes StorageType
      {
         get { return m_StorageType; }
         set
         {
            if (value != m_StorageType)
            {
               m_StorageType = value;
               if (m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem)
               {
                  BackupPath = "";
                  EnableMonitoring = false;
               }

               this.OnPropertyChanged("StorageType");
               this.OnPropertyChanged("CanHaveBackupPath", true);
               this.OnPropertyChanged("CanBrowse", true);
               this.OnPropertyChanged(nameof(EnableMonitoringVisibility), true);
               this.OnPropertyChanged(nameof(WindowsFileSystemVisibility), true);
               this.OnPropertyChanged(nameof(AllowManualPath), true);
            }
         }
      }

      /// <summary>
      /// Each read clears and refills the same list instance: a placeholder whose FtpProfileId is
      /// Guid.Empty, then every stored profile; AddRange reads them before the context is disposed.
      /// </summary>
      public List<FtpProfile> FtpProfiles
      {
         get
         {
            m_FtpProfiles.Clear();

            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;

               var nullItem = new FtpProfile();
               nullItem.ProfileName = "(Not an FTP Path)";
               nullItem.FtpProfileId = System.Guid.Empty;
               m_FtpProfiles.Add(nullItem);

               m_FtpProfiles.AddRange(EntitiesContext.FtpProfiles);
            }

            return m_FtpProfiles;
         }
      }

      /// <summary>
      /// Loaded lazily; the inherit entry keeps the list non-empty afterwards, so later reads do
      /// not reload it.
      /// </summary>
      public ObservableCollection<SchedulingDisplayObject> SchedulingObjs
      {
         get
         {
            if (m_SchedulingObjs.Count == 0)
               LoadSchedulingObjects();
            return m_SchedulingObjs;
         }
      }

      /// <summary>
      /// Only the FTP_Server storage type counts here; NWaySync_Storage does not.
      /// </summary>
      public bool IsFtp
      {
         get { return m_StorageType == MFTEnums.StorageTypes.FTP_Server; }
      }

      public bool ClientMachineVariableSubstituted
      {
         get { return m_ClientMachineVariableSubstituted; }
         set
         {
            if (value != m_ClientMachineVariableSubstituted)
            {
               m_ClientMachineVariableSubstituted = value;
               this.OnPropertyChanged(nameof(ClientMachineVariableSubstituted));
            }
         }
      }

      /// <summary>
      /// For FTP_Server and NWaySync_Storage roots with a chosen storage server the name is that
      /// server's StorageAccessName; every other case uses the path. Assigned values are ignored.
      /// </summary>
      public override string ObjectName
      {
         get
         {
            string objName = null;

            if (this.m_StorageType == MFTEnums.StorageTypes.FTP_Server || this.m_StorageType == MFTEnums.StorageTypes.NWaySync_Storage)
            {
               if (this.m_SelectedStorageServer is object)
                  objName = this.m_SelectedStorageServer.StorageAccessName;
               else objName = m_Path;
            }
            else objName = m_Path;


            return objName;
         }
         set
         {

         }
      }

      /// <summary>
      /// Outside a job this is just the path with a trailing backslash; in a job the agent name in
      /// brackets comes first, looked up once and cached until the agent changes.
      /// </summary>
      public string RootDisplayName
      {
         get
         {
            string objName = null;
            string displayRoot = m_Path;


            if (!displayRoot.EndsWith(@"\"))
               displayRoot += @"\";

            // Get out if not in a desktop rule.
            if (ParentRuleSet is null || ParentRuleSet.RuleSetId == Guid.Empty)
               return displayRoot;

            objName = "";
            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;
               if ((m_AgentName ?? string.Empty).Length == 0)
                  m_AgentName = EntitiesContext.Servers.Where(s => s.ServerId == AgentId).Select(s => s.ServerName).FirstOrDefault();


               objName = $"[{m_AgentName}]";
               // Examples with agent 'AGENT1': an FTP root on access name 'host1' with path '\in'
               // shows '[AGENT1]FTP: host1/in/'; another non-Windows storage server shows its
               // ServerStorageName, a space and the path; a Windows root shows '[AGENT1]D:\Data\'.
               if ((m_StorageType == MFTEnums.StorageTypes.FTP_Server || this.m_StorageType == MFTEnums.StorageTypes.NWaySync_Storage)
                  && (m_SelectedStorageServer is object))
               {
                  objName = objName + "FTP: " + m_SelectedStorageServer.StorageAccessName + displayRoot.Replace(@"\", @"/");
               }
               else if (m_SelectedStorageServer is object && (m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem))
               {
                  objName = objName + m_SelectedStorageServer.ServerStorageName + " " + displayRoot;
               }
               else objName += displayRoot;
            } // End of wrapper.

            return objName;
         }
      }

      public override string ObjectTypeName
      {
         get { return "Root Path"; }
      }

      // ------------------------------------------------------------------
      // WPF Requirements and Support.
      // ------------------------------------------------------------------

      private void GenerateRootWarnings(MftEntities EntitiesContext)
      {
         // Counts the job's non-backup roots in one query: grouping on a constant key puts them
         // all into one group, from which the source-only, source and destination counts are
         // taken. Only the first matching warning is shown.
         RootQueryItem RootItem = EntityHelper.ExecuteLinqQuery(() =>
         {
            var queryGroups = EntitiesContext.RootPaths.Where(rp => rp.RuleSetId == m_RuleSetId && ((int)rp.Flags & (int)MFTEnums.RootPath_Flags.IsBackupRoot) == 0)
            .GroupBy(rp => 1);
            return queryGroups.Select(rp => new RootQueryItem
            {
               NumSourceOnly = rp.Count(x => (x.IsSource && !x.IsDestination)),
               NumSources = rp.Count(x => x.IsSource),
               NumDests = rp.Count(x => x.IsDestination)
            }).FirstOrDefault();
         }, "RootQuery");

         // RootItem is null when the job has no non-backup roots left. GroupBy then yields no
         // group, and the job is treated as having no destinations.
         if (RootItem is null || RootItem.NumDests == 0)
         {
            Globals.g_WPFThemes.DisplayAlert("WARNING: Your Job does not contain any destination Root Paths. You must add at least one destination. ");
            return;
         }
         else if (RootItem.NumSources == 0)
         {
            // Reached when the job has destinations but no sources.
            Globals.g_WPFThemes.DisplayAlert("Your Job does not contain any source Root Paths. Only 'add' and 'delete' rules can be processed. ");
            return;
         }
         else if (RootItem.NumSourceOnly > 1)
         {
            // Example: two roots that are sources but not destinations give NumSourceOnly 2.
            Globals.g_WPFThemes.DisplayAlert("WARNING: Your Job contains multiple source-only Root Paths. This is likely to create synchronization issues if the sources are not identical. ");
            return;
         }
         else if (RootItem.NumSourceOnly == 1 && RootItem.NumSources > 1)
         {
            // Example: one source-only root plus one root that is both source and destination give
            // NumSourceOnly 1 and NumSources 2.
            Globals.g_WPFThemes.DisplayAlert("WARNING: Your Job contains a source-only Root Paths plus a multi-way root path. This is likely to create synchronization issues because the source-only root cannot be updated. ");
            return;
         }

      }
      /// <summary>
      /// Projection for RefreshRootPathEntity: the root row plus the AgentId of the volume it lives
      /// on.
      /// </summary>
      private class QueryPathInfo
      {
         public RootPath rp { get; set; }
         public int AgentId { get; set; }
      }
      /// <summary>
      /// With NewEntity the object simply switches to it; otherwise the row is read again by its id
      /// together with its volume's agent. Either way all fields are then reloaded with change
      /// events raised.
      /// </summary>
      public void RefreshRootPathEntity(RootPath NewEntity = null)
      {
         int intLogRet = 0;


         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RefreshRootPathEntity");

            if (NewEntity is object)
            {
               m_RootPathEntity = NewEntity;
            }
            else
            {
               // Without a current entity there is no id to read, so nothing is refreshed.
               if (m_RootPathEntity is null)
               {
                  if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                     SPIBaseSource.cSPI.cSPILog.InsertMsg("RefreshRootPathEntity called with m_RootPathEntity = null. ");
                  return;
               }

               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {
                  var EntitiesContext = wrapper.MFTEntities;

                  var queryObj = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.RootPaths.AsNoTracking()
                        .Join(EntitiesContext.Volumes, rp => rp.VolumeId, v => v.VolumeId, (rp, v) => new { rp, v })
                        .Where(rp => rp.rp.RootPathId == this.m_RootPathEntity.RootPathId)
                        .Select(item => new QueryPathInfo { rp = item.rp, AgentId = item.v.AgentId }).FirstOrDefault();
                  }, "PathInfo");

                  // A row that is gone leaves the object on its old entity and values.
                  if (queryObj is null)
                  {
                     if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"RootPath was not found for RootPathId={m_RootPathEntity.RootPathId}");
                     return;
                  }

                  m_RootPathEntity = queryObj.rp;

                  // LoadAgentList fills AgentList and takes the selection by ref; whatever it
                  // leaves is written back through the setter.
                  AgentSelectionItem selectedItemCopy = this.SelectedAgent;
                  AgentSelectionItem.LoadAgentList(AgentList, ref selectedItemCopy);
                  this.SelectedAgent = selectedItemCopy;

                  // The selection is then cleared, which sets AgentId to 0, and chosen again from
                  // the volume's AgentId, so no agent stays selected when the volume's agent is
                  // not in the list.
                  this.SelectedAgent = null;
                  foreach (var agent in this.AgentList)
                  {
                     if (agent.ServerEntity is object)
                     {
                        if (agent.ServerEntity.ServerId == queryObj.AgentId)
                        {
                           this.SelectedAgent = agent;
                           break;
                        }
                     }
                  }
               }
            }

            // Reloads with change events so bound controls refresh.
            this.RefreshRootPath(true);
         }
         catch (Exception e)
         {
            // The error is attached and rethrown to the caller.
            SPIBaseSource.SPI_AssertErrAttach(e);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }
      /// <summary>
      /// Reloads fields from the entity, rebuilds security and computes Permissions. With inherited
      /// security the rights are asked for the job and, for a job running in a desktop folder, that
      /// folder too; a folder flagged IsConfiguratorAdmin makes the node type RestorePath. The tab
      /// list and schedule choices are rebuilt even without an entity.
      /// </summary>
      private void RefreshRootPath(bool RaiseChangeEvents = false)
      {
         MFTEnums.DesktopRootNodeTypes ParentNodeType = MFTEnums.DesktopRootNodeTypes.RuleSet;
         Guid DesktopFolderId = Guid.Empty, RuleSetId = Guid.Empty;
         DesktopFolder DesktopFolderEntity;

         if (m_RootPathEntity is object)
         {
            // A job that is already known is kept.
            if (m_ParentRuleSet is null)
               Globals.g_RuleSetDictionary.TryGetValue(m_RootPathEntity.RuleSetId, out m_ParentRuleSet);
            SetOriginalValues(false, RaiseChangeEvents);

            LoadSecurity();

            if (this.SecurityIsInherited)
            {
               RuleSetId = m_RootPathEntity.RuleSetId;
               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {
                  var EntitiesContext = wrapper.MFTEntities;

                  // The job row is dereferenced directly, and for a job running in a desktop
                  // folder the folder row too, so both must exist.
                  var RuleSetEntity = EntitiesContext.RuleSets.AsNoTracking().Where(fn => fn.RuleSetId == m_RootPathEntity.RuleSetId).FirstOrDefault();
                  if (((int)RuleSetEntity.Flags & (int)MFTEnums.JobFlags.RunInDesktopFolder) != 0)
                  {
                     DesktopFolderId = RuleSetEntity.DesktopFolderId;
                     DesktopFolderEntity = EntitiesContext.DesktopFolders.AsNoTracking()
                        .Where(fn => fn.DesktopFolderId == RuleSetEntity.DesktopFolderId).FirstOrDefault();
                     if (((int)DesktopFolderEntity.Flags & (int)MFTEnums.DesktopFolder_Flags.IsConfiguratorAdmin) != 0)
                        ParentNodeType = MFTEnums.DesktopRootNodeTypes.RestorePath;
                  }
               }
            }
            // Without inherited security DesktopFolderId and RuleSetId stay Guid.Empty, so the
            // rights come from the root alone.
            this.Permissions = Globals.g_ObjSecurity.EffectiveRights(DesktopFolderId, RuleSetId, ParentNodeType, 0, m_RootPathEntity.RootPathId,
               Guid.Empty, Globals.CurUserSecurityGroups);

            // The inherit option is enabled only when the rights include AllowSecurityInherit.
            this.InheritSecurityIsEnabled = (Permissions & MFTEnums.UserPermissionFlags.AllowSecurityInherit) != 0;
         }

         NameIsReadOnly = true;
         this.SetUIProperties();
         this.LoadSchedulingObjects();
      }

      /// <summary>
      /// Discards edits by clearing change tracking and reloading from the entity. AgentId and
      /// ServerId are zeroed first, so their setters do not fire for the reloaded values.
      /// </summary>
      /// <summary>
      /// Validates the root path, then writes the edited values and flags to its entity (added when
      /// new, attached otherwise), the backup root it adds or drops and the changed security items,
      /// saves them in PassedContext or a context of its own, and tells the hub about the job.
      /// </summary>
      public override void ApplyUpdates(MftEntities PassedContext = null)
      {
         // Opens with full validation; nothing is written when an error is found, and the finally
         // still raises HasChanges.
         int intLogRet = 0;
         MFTEntitiesWrapper wrapper = null;
         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyUpdates");

            ValidateByTab(PropTabItem.UIPropertyTabs.None);
            if (this.HasErrors)
            {
               Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: {0}{1}", Environment.NewLine, Error));
               this.RaisePropChngOnChangedPropertyErrors();
               return;
            }

            // With a passed context the caller saves; only a context created here is saved and
            // disposed here.
            MftEntities EntitiesContext = PassedContext;
            if (EntitiesContext == null)
            {
               wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper();
               EntitiesContext = wrapper.MFTEntities;
            }

            // New versus existing is decided by the database, not by a flag: a missing row is
            // added, and an existing one is attached as Modified so every column is written.
            bool IsNew = !EntitiesContext.RootPaths.AsNoTracking().Any(r => r.RootPathId == m_RootPathEntity.RootPathId);
            if (IsNew)
               EntitiesContext.RootPaths.Add(m_RootPathEntity);
            else
               EntitiesContext.Entry(m_RootPathEntity).State = System.Data.Entity.EntityState.Modified;

            // The volume path is kept on the volume; the root keeps the rest, as SetOriginalValues reads it.
            string EntityPath = m_Path ?? "";
            // Example: volume path '\\srv\share' and m_Path '\\srv\share\Data' store '\Data'; the
            // prefix test ignores case, and a path not under the volume is stored whole.
            if (m_Volume is object && (m_StorageType == MFTEnums.StorageTypes.Windows_FileSystem || m_StorageType == MFTEnums.StorageTypes.Amazon || m_StorageType == MFTEnums.StorageTypes.Azure)
               && EntityPath.StartsWith(m_Volume.VolumePath ?? "", StringComparison.InvariantCultureIgnoreCase))
               EntityPath = EntityPath.Substring((m_Volume.VolumePath ?? "").Length);
            // These types keep backslashes in the row; SetOriginalValues turns them into forward
            // slashes for stored types 1 and 8.
            if (m_StorageType == MFTEnums.StorageTypes.FTP || (int)m_StorageType == 8)
               EntityPath = EntityPath.Replace(@"/", @"\");

            m_RootPathEntity.VolumeId = m_VolumeId;
            m_RootPathEntity.FileId = m_FileId;
            m_RootPathEntity.Path = EntityPath;
            m_RootPathEntity.FtpProfileId = m_FtpProfileId;
            m_RootPathEntity.FtpRegister1 = m_FtpRegister1;
            m_RootPathEntity.FtpRegister2 = m_FtpRegister2;
            // A partially disabled root is saved as enabled plus the IsPartiallyDisabled flag bit;
            // SetOriginalValues reads it back the same way.
            m_RootPathEntity.IsEnabled = m_IsEnabled || m_IsPartiallyDisabled;
            m_RootPathEntity.IsSource = m_IsSource;
            m_RootPathEntity.IsDestination = m_IsDestination;
            m_RootPathEntity.RuleSetId = m_RuleSetId;
            m_RootPathEntity.IntervalSetId = m_IntervalSetId;
            m_RootPathEntity.ScheduleId = m_ScheduleId;
            m_RootPathEntity.PriorityAdjust = m_PriorityAdjust;
            m_RootPathEntity.StorageType = (short)m_StorageType;
            m_RootPathEntity.BackupRootPathId = m_BackupRootPathId;

            // Starting from the stored flags keeps every bit not handled here, such as
            // IsBackupRoot, unchanged.
            int Flags = m_RootPathEntity.Flags;
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.IsPartiallyDisabled, m_IsPartiallyDisabled);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.CreateRootIfMissing, m_CreateRoot);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.CopyCreationTime, m_CopyCreated);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.RemoveDuplicateAttributes, m_RemoveDupAttrs);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.CopyPermissions, m_CopyPermissions);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.IsArchiveRoot, m_IsArchivePath);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.DisableFolderMonitoring, !m_EnableMonitoring);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.DontScanDuringStartingJob, !m_ScanEachStart);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.IgnoreCaseDifferences, m_IgnoreCase);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.FtpPathIsAbsolute, m_FtpPathIsAbsolute);
            // A hold without a schedule is never saved.
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.ScheduleHold, _ScheduleHold && m_ScheduleId != Guid.Empty);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.FirstUse, m_FirstUse);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.InheritSecurity, m_SecurityIsInherited);
            Flags = SetRootFlag(Flags, MFTEnums.RootPath_Flags.ClientMachineVariableSubstituted, m_ClientMachineVariableSubstituted);
            m_RootPathEntity.Flags = Flags;

            m_RootPathEntity.AlterDate = DateTime.UtcNow;
            m_RootPathEntity.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
            m_RootPathEntity.AlterHubId = Globals.g_DBHubId;

            // Backup-root work staged by ValidateAndBuildBackupRoot: the replaced root is deleted,
            // a new one is added with the current retention, or an existing one is marked Modified
            // when only its retention changed.
            if (m_BackupRootPathToDelete is object)
            {
               EntitiesContext.Entry(m_BackupRootPathToDelete).State = System.Data.Entity.EntityState.Deleted;
            }
            if (m_BackupRootPathIsNew && m_BackupRootPath is object)
            {
               m_BackupRootPath.BackupRetention = m_BackupRetention;
               EntitiesContext.RootPaths.Add(m_BackupRootPath);
            }
            else if (m_BackupRootPath is object && m_BackupRootPath.BackupRetention != m_BackupRetention)
            {
               m_BackupRootPath.BackupRetention = m_BackupRetention;
               EntitiesContext.Entry(m_BackupRootPath).State = System.Data.Entity.EntityState.Modified;
            }

            // Deleted security items are applied first, then only the changed ones.
            if (SecurityItemsHasChanges)
            {
               foreach (SecurityItem SecItem in m_DeletedSecurityItems)
                  SecItem.ApplyUpdates(EntitiesContext);
               foreach (SecurityItem SecItem in m_SecurityItems)
               {
                  if (SecItem.HasChanges)
                     SecItem.ApplyUpdates(EntitiesContext);
               }
            }

            if (PassedContext == null)
               Globals.g_cMFTDb.SaveChanges(EntitiesContext);

            // After the write, change tracking and errors are cleared and the originals are
            // reloaded from the entity just written, so HasChanges reports nothing pending.
            m_ChangedHash.Clear();
            ClearPropertyErrors();
            SetOriginalValues(false, false);

            // The hub is told about a root path change, keyed by the job's id.
            Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate()
            {
               ChangeId = Guid.NewGuid(),
               ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.RootPath,
               Flags = JalmeDor.MFTDBUpdate.MFTDBUpdate_Flags.None,
               KeyGUID = m_RootPathEntity.RuleSetId
            });

            // Refreshes the tree nodes of root path type so the new name and status show.
            Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.RootPath);
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            throw;
         }
         finally
         {
            // Only a wrapper created here is disposed.
            if (wrapper != null)
               wrapper.Dispose();
            OnPropertyChanged("HasChanges", true);
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }

      /// <summary>Sets or clears one RootPath_Flags bit in a root's flags.</summary>
      private static int SetRootFlag(int Flags, MFTEnums.RootPath_Flags Flag, bool IsSet)
      {
         // Example: Flags 0b0110 with flag 0b0100 stays 0b0110 when set and becomes 0b0010 when
         // cleared; other bits are untouched.
         return IsSet ? (Flags | (int)Flag) : (Flags & ~(int)Flag);
      }

      /// <summary>
      /// Never throws: failures are only reported, and the finally always refreshes the name, tree
      /// text, display name and HasChanges.
      /// </summary>
      public override void CancelUpdates()
      {
         try
         {
            // Going through the AgentId setter also drops SelectedAgent, the cached agent name and
            // the agent server row.
            AgentId = 0;
            ServerId = 0;
            m_ChangedHash.Clear();
            ClearPropertyErrors();
            // Reloads with change events raised so bound controls show the saved values; staged
            // backup-root additions and deletions are discarded there as well.
            SetOriginalValues(false, true);
            // The schedule choices and security items are rebuilt from the saved state, and the
            // first security item by group name is selected.
            LoadSchedulingObjects();
            this.OnPropertyChanged(nameof(SchedObjID), true);
            LoadSecurity();
            if (m_SecurityItems.Count != 0)
               this.SelectedSecurityItem = this.m_SecurityItems.OrderBy(si => si.GroupName).First();
            this.OnPropertyChanged(nameof(PriorityComputedRange), true);
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
         finally
         {
            this.OnPropertyChanged(nameof(ObjectName), true);
            this.OnPropertyChanged(nameof(TreeNodeText), true);
            this.OnPropertyChanged(nameof(RootDisplayName), true);
            this.OnPropertyChanged("HasChanges", true);
         }
      }

      /// <summary>
      /// Builds a fresh unsaved row for this job with a new id and default values; it becomes this
      /// object's entity only when SetAsRootPathEntity is true. ValidateAndBuildBackupRoot also
      /// uses it for backup roots and then overrides the flags.
      /// </summary>
      public MFTDbHubLib.RootPath CreateNewRootPath(bool SetAsRootPathEntity = false)
      {
         var newEntity = new MFTDbHubLib.RootPath();

         try
         {
            if (SetAsRootPathEntity)
            {
               this.m_RootPathEntity = newEntity;
            }

            newEntity.AltRootPath = "";
            newEntity.BackupRootPathId = Guid.Empty;
            newEntity.FileId = -1;
            // New roots start with InheritSecurity, FirstUse, CopyPermissions and bit 32 set.
            newEntity.Flags = (int)(MFTEnums.RootPath_Flags.InheritSecurity | MFTEnums.RootPath_Flags.FirstUse
               | MFTEnums.RootPath_Flags.CopyPermissions | (MFTEnums.RootPath_Flags)32);
            // Roots of a job without a desktop folder, that is restore paths, start unmonitored;
            // ParentRuleSet must be non-null here.
            if (ParentRuleSet.DesktopFolderId == Guid.Empty)
               newEntity.Flags |= (int)MFTEnums.RootPath_Flags.DisableFolderMonitoring;
            newEntity.FtpProfileId = Guid.Empty;
            newEntity.FtpRegister1 = "";
            newEntity.FtpRegister2 = "";
            newEntity.IntervalSetId = Guid.Empty;
            newEntity.IsDestination = false;
            newEntity.IsBackupRoot = false;
            newEntity.IsEnabled = true;
            newEntity.IsSource = false;
            newEntity.LastBackupPurgeDate = SPIBase.DBDateZero;
            newEntity.LastRootScanDate = SPIBase.DBDateZero;
            newEntity.LastRootScanDuration = 0;
            newEntity.LastRootScanNumFiles = 0;
            newEntity.LastRootScanNumFolders = 0;
            newEntity.LastStopped = SPIBase.DBDateZero;
            newEntity.Path = "";
            newEntity.RootGroupId = -1;
            newEntity.RootPathId = Guid.NewGuid();
            newEntity.RuleSetId = this.m_RuleSetId;
            newEntity.SchedHubId = 0;
            newEntity.ScheduleId = Guid.Empty;
            newEntity.IntervalSetId = Guid.Empty;
            newEntity.StorageType = 0;
            newEntity.VolumeId = 0;
            // Set through the field; the notification is raised at the end.
            m_SchedObjID = this.m_ScheduleId;

            // Refreshes AgentList and writes back the selection LoadAgentList settles on, as
            // RefreshRootPathEntity does.
            AgentSelectionItem SelectedItemCopy = this.SelectedAgent;
            AgentSelectionItem.LoadAgentList(AgentList, ref SelectedItemCopy);
            this.SelectedAgent = SelectedItemCopy;

            this.OnPropertyChanged("SchedObjID", true);
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            throw;
         }

         return newEntity;
      }

      /// <summary>
      /// For Windows file system roots only: the host is the agent unless the path is UNC, in which
      /// case the server named in the share is found or created. RunWizard calls this before
      /// validating the path tab.
      /// </summary>
      private void SetServerIdForPath()
      {
         int intLogRet = 0;

         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SetServerIdForPath");
            if (m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem)
               return;

            ServerId = this.AgentId;
            if (Path.StartsWith(@"\\"))
            {
               MELRADEXPathInfo FilePathInfo = new MELRADEXPathInfo(Path, false);
               string sStrippedServer = FilePathInfo.ServerName(false);
               var machine = ServerObject.FindOrCreateServer(Path, sStrippedServer);
               // When no server can be found or made, ServerId stays on the agent.
               if (machine is null)
               {
                  Globals.g_WPFThemes.DisplayAlert($"Unable to determine Server for UNC path {Path}. ", Globals.g_MainWindow);
                  return;
               }

               ServerId = machine.ServerId;
            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }

      /// <summary>
      /// Rebuilds the schedule choices after monitoring changes and restores the earlier choice's
      /// id, except that an interval set is dropped when monitoring is off for storage other than
      /// types 6 and 2.
      /// </summary>
      private void EnableMonitoringChanged()
      {
         try
         {
            SchedulingDisplayObject currentSchedule = this.m_SelectedSchedObj;
            // Update this display.
            this.SchedObjID = Guid.Empty;
            // The collection is rebuilt on the dispatcher thread; Invoke blocks until that is
            // done, so the steps below see the new list.
            if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
            {
               Application.Current.Dispatcher.Invoke(new Action(() =>
               {
                  this.LoadSchedulingObjects();
               }));
            }
            else this.LoadSchedulingObjects();

            // Example: monitoring turned off on a Windows root whose choice was an interval set
            // leaves SchedObjID at Guid.Empty; a schedule choice keeps its id.
            if ((!m_EnableMonitoring) && (m_StorageType != (MFTEnums.StorageTypes)6)
               && (m_StorageType != (MFTEnums.StorageTypes)2)
               && (currentSchedule is object) && (currentSchedule.IsIntervalSet))
               this.SchedObjID = Guid.Empty;
            else if (currentSchedule is null)
               this.SchedObjID = Guid.Empty;
            else this.SchedObjID = currentSchedule.ID;
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
      }

      /// <summary>
      /// Test root path.
      /// </summary>
      public void TestRootPath()
      {
         // Verifies a Windows file system path by asking the agent to connect to it and reports
         // each outcome in an alert; other storage types and paths with variables are only checked
         // when the job runs. Exceptions end in the catch, which reports them and returns.
         int intLogRet = 0;
         SPIException RootException = null;
         SPIException ConnectException = null;
         Server AgentServer = null;
         Server RootServer = null;

         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".TestRootPath");
            if (m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem)
            {
               Globals.DisplayAlert("Paths that are not on Windows file systems are verified when your job is executed. ");
               return;
            }
            else if (LandaRia.SPIBase.SPILike(this.ObjectName, "*%*%*"))
            {
               // An ObjectName matching '*%*%*', two percent signs, counts as containing
               // variables.
               Globals.DisplayAlert("Paths with variables are only verified when your job is executed. ");
               return;
            }

            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;

               // The agent is looked up by AgentId and the host by ServerId; both rows are read
               // untracked and used after the context is disposed.
               AgentServer = EntityHelper.ExecuteLinqQuery(() =>
               {
                  return EntitiesContext.Servers.AsNoTracking()
                     .Where(v => v.ServerId == AgentId).FirstOrDefault();
               }, "AgentServer");

               RootServer = EntityHelper.ExecuteLinqQuery(() =>
               {
                  return EntitiesContext.Servers.AsNoTracking()
                     .Where(v => v.ServerId == ServerId).FirstOrDefault();
               }, "RootServer");

            } // End of wrapper.

            // Connect to the agent
            var ServiceItem = Globals.ServiceSet.FindOrCreateServiceItem(AgentServer.ServerName, "");

            ConnectException = null;
            // A failed connection stops here with the connection error in the alert.
            if (!ServiceItem.FileIOConnectToService(ref ConnectException))
            {
               Globals.g_WPFThemes.DisplayAlert($"Unable to connect to your agent, {ServiceItem.DisplayName(false)}. " +
                  "\r\n\r\n"+ SPIException.SPI_ExceptionMessage(ConnectException));
               return;
            }

            SPIException ReturnException = null;

            // Parse the path and return pathparts class.
            var thisParsedPath = ServiceItem.GetFilePathInfo(SPIBaseSource.cSPI.SPI_BackslashAtEnd(ObjectName, @"\"),
               false,
               true,
               false,
               0,
               (int)AgentServer.NetType,
               AgentServer.ServerName, 
               SPIStdEnumLib.SPIEnums.TokenPrivileges.None,
               AgentServer.AgentReg1,
               AgentServer.AgentReg2, 
               ref ReturnException);
            // The path is parsed on the agent with its credentials; an exception from the parse
            // and a non-zero LastError are reported separately, and a null result with neither is
            // only logged.
            if (ReturnException is object)
            {
               Globals.DisplayAlert($"You connected to the agent {ServiceItem.DisplayName(false)}, but received an error while " +
                  $"attempting to parse the path '{this.ObjectName}'. " +
                  "\r\n\r\n" + SPIException.SPI_ExceptionMessage(ReturnException));
               return ;
            }

            if (thisParsedPath == null)
            {
               SPIBaseSource.cSPI.cSPILog.InsertMsg($"PathInfo failed to return PathParts and no error set for " +
                  $"{SPIBaseSource.cSPI.SPI_BackslashAtEnd(ObjectName, "\\")}", true, true);
               return;
            }

            if (thisParsedPath.LastError != 0)
            {
               Globals.DisplayAlert($"You connected to the agent {ServiceItem.DisplayName(false)}, but received an error while" +
                  $" attempting to parse the path '{this.ObjectName}'. " +
                  "\r\n" + $"Error={thisParsedPath.LastError} 0x{thisParsedPath.LastError:x} {SPIBaseW.DecodeAPIError(thisParsedPath.LastError)}");
               return;
            }

            // A single-path Connect request on the parsed full path, carrying the agent's
            // credentials and the path user id and password.
            var fileTaskRequest = new FileTaskRequest(1);
            fileTaskRequest.RequestId = Guid.NewGuid();
            fileTaskRequest.FileAction = FileTaskRequest.ActionRequests.Connect;
            fileTaskRequest.IsFolder = true;
            fileTaskRequest.AgentReg1 = AgentServer.AgentReg1;
            fileTaskRequest.AgentReg2 = AgentServer.AgentReg2;

            var actionPath = fileTaskRequest.ActionPaths[0];
            actionPath.ActionResult = ActionPath.ActionResults.Pending;
            actionPath.RootPath = thisParsedPath.FullPath;
            actionPath.AgentReg1 = AgentServer.AgentReg1;
            actionPath.AgentReg2 = AgentServer.AgentReg2;
            actionPath.PathUserId = FtpRegister1;
            actionPath.PathPassword = FtpRegister2;
            actionPath.ComServerName = AgentServer.ServerName;
            actionPath.RequiredPrivileges = SPIStdEnumLib.SPIEnums.TokenPrivileges.None;

            var retResult = ServiceItem.FileIOFileTaskRequest(fileTaskRequest, true, 60000);
            // A NotFound result without its own exception gets a 'does not exist' exception, so
            // the same alert reports it.
            if (retResult.ActionPaths[0].ActionResult == ActionPath.ActionResults.NotFound)
            {
               RootException = retResult.ActionPaths[0].ResultEx;
               if (RootException is null)
                  RootException = new SPIException(SPIBaseSource.cSPI, $"The root path {ObjectName} does not exist.", 0);
            }

            if (RootException is object)
            {
               Globals.DisplayAlert($"You connected to the agent {ServiceItem.DisplayName(false)}, but received an error while" +
                  $" attempting to access the path '{this.ObjectName}'. " +
                  "\r\n\r\n" + SPIException.SPI_ExceptionMessage(RootException), Globals.g_MainWindow);
               return;
            }

            // Get the server for this root, so we can tell if it is a client or server.
            ServerObject ServerObj = null;
            // ServerObject supplies the operating system name and the server or workstation type
            // shown in the success message.
            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;
               ServerObj = new ServerObject(RootServer, EntitiesContext);
            }

            // The server type is likely not set.
            RootServer.SV_Type = 0;
            bool bFailed = true;
            Globals.g_cSyncLicense.UseServer(ServiceItem, AgentServer.AgentReg1, AgentServer.AgentReg2, RootServer, ref bFailed);

            Globals.DisplayAlert($"Successfully connected to \'{ServiceItem.DisplayName(false)}\' and verified that '{this.ObjectName}' exists. " +
               "\r\n\r\n"+ServerObj.OPSysName + "\r\n" + $"Machine Type={(ServerObj.IsServer? "Server":"Workstation")}", Globals.g_MainWindow);

         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            return;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }
      /// <summary>
      /// Runs the creation wizard for a new root and returns whether it was finished; a connected
      /// hub is required. A top-level run saves the root and adds its tree node; a nested run does
      /// not save and leaves wizard mode on.
      /// </summary>
      public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
      {
         bool bResult = false;

         int intLogRet = 0;

         bResult = false;
         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateWithWizard");

            // Make sure services are ready.
            Globals.g_MainWindow.MFTMainControl.ConnectToHubStatusService();
            if (!Globals.HubConnector.HubConnected)
            {
               Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can define or update a root path. ");
               return false;
            }

            // Wizard mode changes the tab set, without Priority and Security tabs, and makes root
            // properties editable.
            AsWizard = true;
            SetUIProperties();

            // Create a transient root path.
            m_RootPathEntity = this.CreateNewRootPath(false);
            // The new row is assigned directly rather than through CreateNewRootPath(true);
            // SetOriginalValues then loads from it, returning early without loading when the job
            // id is Guid.Empty.
            SetOriginalValues();

            this.LoadSchedulingObjects();
            BindingObject = this;
            // Start the child with first property tab.
            WizardNavigation wizNav = new WizardNavigation()
            {
               NextOperation = WizardNavigation.Direction.Start
            };
            WizardFormTitle = "Create Root Path";
            m_WizardWindow = new WizardWindow(ref wizNav, this);
            m_WizardWindow.Owner = Globals.g_MainWindow;
            // Only a dialog result of true counts as completion.
            if (m_WizardWindow.ShowDialog() == true)
            {
               if ((WizardOptions & WizardOptionFlags.IsNested) == 0)
               {
                  // Use general routine to apply updates.
                  ApplyUpdates();
                  Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.RootPath, true);
               }

               bResult = true;
            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            return false;
         }
         finally
         {
            // Only a top-level run switches wizard mode off and restores the full tab set.
            if ((WizardOptions & WizardOptionFlags.IsNested) == 0)
            {
               AsWizard = false;
               SetUIProperties();
            }

            m_WizardWindow = null;
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
         return bResult;
      }


      /// <summary>
      /// Opens the wizard on this existing root and returns true when the dialog result is true;
      /// nothing is saved here, and wizard mode is not switched off here.
      /// </summary>
      public bool EditWithWizard()
      {
         bool bResult = false;

         int intLogRet = 0;

         bResult = false;
         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".EditWithWizard");
            Globals.g_MainWindow.MFTMainControl.ConnectToHubStatusService();
            if (!Globals.HubConnector.HubConnected)
            {
               Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can define or update a root path. ");
               return false;
            }

            AsWizard = true;
            SetUIProperties();

            this.BindingObject = this;
            // Start the child with first property tab.
            WizardNavigation wizNav = new WizardNavigation()
            {
               NextOperation = WizardNavigation.Direction.Start
            };
            WizardFormTitle = "Edit Root Path";
            m_WizardWindow = new WizardWindow(ref wizNav, this);
            m_WizardWindow.Owner = Globals.g_MainWindow;
            if (m_WizardWindow.ShowDialog() == true)
            {
               bResult = true;
            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            return false;
         }
         finally
         {
            m_WizardWindow = null;
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }

         return bResult;
      }
      /// <summary>
      /// Deletes the root in its own context after the user confirms, then warns about the job's
      /// remaining roots and tells the hub. An enabled root of an enabled job is refused.
      /// </summary>
      public override bool DeleteItem(MftEntities PassedContext = null)
      {
         bool bRet = false;

         int intLogRet = 0;

         bRet = false;
         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteItem");

            // See if this rule set is validated.
            if (ParentRuleSet.IsEnabled && m_IsEnabled)
            {
               // Disabling either the job or the root allows deletion; a partially disabled root
               // counts as not enabled here.
               Globals.g_WPFThemes.DisplayAlert("You must disabled this Root Path before deleting.");
               return false;
            }

            if (!Globals.g_WPFThemes.DisplayConfirm($"Are you sure you want to delete this Root Path {RootDisplayName}? "))
               return false;

            // Do it locally.
            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;

               DeleteRootPath(m_RootPathEntity, EntitiesContext);
               bRet = true;

               // Saved before the warnings, so the counts in GenerateRootWarnings no longer
               // include this root.
               Globals.g_cMFTDb.SaveChanges(EntitiesContext);

               // In case we deleted the last source or destination.
               GenerateRootWarnings(EntitiesContext);

               var ruleSetItem = EntityHelper.ExecuteLinqQuery(() =>
               {
                  return EntitiesContext.RuleSets.AsNoTracking().Where(a => a.RuleSetId == m_RootPathEntity.RuleSetId).FirstOrDefault();
               }, "RuleSetItem");

            } // End of wrapper.

            Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate()
            {
               ChangeId = Guid.NewGuid(),
               ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.RootPath,
               Flags = JalmeDor.MFTDBUpdate.MFTDBUpdate_Flags.None,
               KeyGUID = m_RootPathEntity.RuleSetId
            });
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }

         return bRet;
      }

      /// <summary>
      /// The entity comes from outside this context, so it is attached before being marked for
      /// removal; Attach throws when the context already tracks another instance with the same key.
      /// </summary>
      private void DeleteRootPath(MFTDbHubLib.RootPath Root, MftEntities EntitiesContext)
      {
         try
         {
            EntitiesContext.RootPaths.Attach(Root);
            EntitiesContext.RootPaths.Remove(Root);
         }
         catch (Exception e)
         {
            throw e;
         }
      }

      /// <summary>
      /// Moves the wizard between property tabs through WizPropertyIdx, where -1 means not started,
      /// validating the current tab before moving forward or finishing. Returns the tab to show, or
      /// null when stopped by errors, on Cancel or after Finish.
      /// </summary>
      public override PropTabItem RunWizard(ref WizardNavigation WizNav)
      {
         PropTabItem nextTab = null;
         int intLogRet = 0;

         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + $".RunWizard NextOperation={WizNav.NextOperation}");
            WizNav.HasErrors = false;
            bool bSkipTab = false;
            // The loop repeats the same NextOperation while the tab it lands on has to be skipped.
            do
            {
               switch (WizNav.NextOperation)
               {
                  case WizardNavigation.Direction.Start:
                     WizPropertyIdx = 0;
                     break;

                  case WizardNavigation.Direction.GoToNext:
                     if (WizPropertyIdx == -1)
                        throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                     BusyTaskMessage = "Moving to next panel";
                     BusyProgressMessage = "Validating current panel ";
                     // A skipped tab is not validated when the loop moves on from it.
                     if (!bSkipTab)
                     {
                        // The path tab's ServerId is derived from the path first, because
                        // ValidatePath looks volumes up by ServerId.
                        if (UIPropertyControls[WizPropertyIdx].TabType == PropTabItem.UIPropertyTabs.RootPath)
                           SetServerIdForPath();
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                     }
                     BusyProgressMessage = "";
                     if (HasErrors)
                     {
                        Globals.g_WPFThemes.DisplayAlert($"Following errors must be fixed before proceeding: {Environment.NewLine}{Error}", m_WizardWindow);
                        WizNav.HasErrors = true;
                        RaisePropChngOnChangedPropertyErrors();
                        return nextTab;
                     }
                     // Stepping past the last tab undoes the move and throws.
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
                     if (WizPropertyIdx == 0)
                        throw new ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                     WizPropertyIdx--;
                     break;

                  case WizardNavigation.Direction.Cancel:
                     // Cancel forgets the tab list; SetUIProperties must rebuild it before the
                     // wizard can start again.
                     WizPropertyIdx = -1;
                     UIPropertyControls.Clear();
                     return nextTab;

                  case WizardNavigation.Direction.Finish:
                     BusyTaskMessage = "Finishing RootPath creation..";
                     BusyProgressMessage = "Validating last panel";
                     ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                     BusyProgressMessage = "";
                     if (HasErrors)
                     {
                        Globals.g_WPFThemes.DisplayAlert($"Following errors must be fixed before proceeding: {Environment.NewLine}{Error}", m_WizardWindow);
                        WizNav.HasErrors = true;
                        return nextTab;
                     }
                     // A successful Finish resets the index and returns null.
                     WizPropertyIdx = -1;
                     return nextTab;

                  default:
                     throw new ArgumentException("Invalid NextOperation passed.");
               }

               WizNav.HasNext = WizPropertyIdx < UIPropertyControls.Count - 1;
               WizNav.HasPrevious = WizPropertyIdx != 0;
               bSkipTab = false;
               switch (UIPropertyControls[WizPropertyIdx].TabType)
               {
                  case PropTabItem.UIPropertyTabs.RootPath:
                     WizardHeader = "Set path and credentials";
                     WizardHelpTopicId = "1037";
                     break;

                  case PropTabItem.UIPropertyTabs.RootPathOptions:
                     WizardHeader = "Set options";
                     WizardHelpTopicId = "1038";
                     // The options tab only applies to Windows file system roots and is skipped
                     // for the others.
                     if (m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem)
                        bSkipTab = true;
                     break;

                  case PropTabItem.UIPropertyTabs.RootPathScheduling:
                     WizardHeader = "Root Path Scheduling";
                     WizardHelpTopicId = "1076";
                     break;
               }

               nextTab = UIPropertyControls[WizPropertyIdx];
               // Example with the wizard's tabs path, scheduling, options: Next from scheduling on
               // a non-Windows root lands on options, the last tab, so the loop runs again as
               // Finish.
               if (bSkipTab && WizPropertyIdx == UIPropertyControls.Count - 1)
                  WizNav.NextOperation = WizardNavigation.Direction.Finish;
            } while (bSkipTab);
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            throw;
         }
         finally
         {
            BusyTaskMessage = "";
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }

         return nextTab;
      }

      /// <summary>
      /// Asks for a user id and password for the path, starting from the current user id, and
      /// stores them in FtpRegister1 and FtpRegister2. An empty password counts as cancel and
      /// leaves both unchanged.
      /// </summary>
      public void SetPathCredentials()
      {
         try
         {
            CredentialsWindow CredentialsWindow = new CredentialsWindow();
            CredentialsWindow.Owner = Globals.g_MainWindow;

            string UserId = FtpRegister1;
            X509FindType oFindType = X509FindType.FindByTimeNotYetValid;
            string strCertStoreName = "";
            string Password = CredentialsWindow.GetCredentials(ref UserId, null, ref oFindType, ref strCertStoreName, MFTTreeNode.MFTNodeType.RootPath);
            if ((Password ?? string.Empty).Length == 0)
            {
               // No value was set.
               return;
            }

            // Update the path values.
            FtpRegister1 = UserId;
            FtpRegister2 = Password;
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
      }

      /// <summary>
      /// Just checks to make sure the root paths returned result is FileNotFound.
      /// The path has already been parsed and credentials maybe supplied at this point.
      /// </summary>
      /// <returns></returns>
      private bool PathExists()
      {
         // Non-Windows storage and FTP-style paths count as existing without a check; otherwise
         // the agent must connect and answer Success to a Connect request on the parsed path, and
         // a failure is recorded as a Path error.
         bool bExists = false;
         MELRADEXPathInfo RootPathInfo;

         bExists = false;
         try
         {
            // Only works for Windows file system.
            if (m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem)
            {
               bExists = true;
               return bExists;
            }

            string sLower = m_Path.ToUpperInvariant();
            if ((sLower.StartsWith("FTP://")) || (sLower.StartsWith("SFTP://")) || (sLower.StartsWith("FTPS://")))
            {
               bExists = true;
               return bExists;
            }

            // ConnectToService records its own Path error and sets the m_ServiceItem used below.
            if (ConnectToService() == false)
               return bExists;

            // Connected to service. Normalize the path, so we know
            // if we were given a drive letter or a share.
            RootPathInfo = new MELRADEXPathInfo(SPIBaseSource.cSPI.SPI_BackslashAtEnd(m_Path, @"\"), true, false, 0, true);

            // This is what we will send to the agent.
            if (RootPathInfo.LastError != 0)
            {
               UpdatePropertyError("Path","Error returned from agent " + RootPathInfo.LastError);
               return bExists;
            }

            var fileTaskRequest = new FileTaskRequest(1);
            fileTaskRequest.RequestId = Guid.NewGuid();
            fileTaskRequest.FileAction = FileTaskRequest.ActionRequests.Connect;
            fileTaskRequest.AgentReg1 = m_SelectedAgentServer.AgentReg1;
            fileTaskRequest.AgentReg2 = m_SelectedAgentServer.AgentReg2;

            var actionPath = fileTaskRequest.ActionPaths[0];
            actionPath.ActionResult = ActionPath.ActionResults.Pending;

            actionPath.RootPath = RootPathInfo.FullPath;
            actionPath.AgentReg1 = m_SelectedAgentServer.AgentReg1;
            actionPath.AgentReg2 = m_SelectedAgentServer.AgentReg2;
            actionPath.PathUserId = FtpRegister1;
            actionPath.PathPassword = FtpRegister2;
            actionPath.ComServerName = m_SelectedAgentServer.ServerName;
            actionPath.RequiredPrivileges = SPIStdEnumLib.SPIEnums.TokenPrivileges.None;

            var retResult = m_ServiceItem.FileIOFileTaskRequest(fileTaskRequest, true, 60000);

            // Any result other than Success counts as not existing.
            bExists = (retResult.ActionPaths[0].ActionResult == ActionPath.ActionResults.Success);

            if (!bExists)
               UpdatePropertyError("Path","Root Path does Not exist.");
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }

         return bExists;
      }

      /// <summary>
      /// Connects to the selected agent's service and keeps the connection in m_ServiceItem; each
      /// failure is written as a Path error and returns false. Roots not on Windows file system
      /// need no agent and succeed at once.
      /// </summary>
      private bool ConnectToService()
      {
         // Make sure we have all the required configuration items.

         bool bReturn = false;
         SPIException RootException;
         int intLogRet = 0;

         bReturn = false;
         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ConnectToService");

            if (m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem)
            {
               // We don't have to connect to an agent.
               bReturn = true;
               return bReturn;
            }

            if (m_SelectedAgentServer == null)
            {
               UpdatePropertyError("Path",$"Could Not locate AgentId={AgentId}");
               return bReturn;
            }

            // Make sure we know what to connect to.
            m_ServiceItem = Globals.ServiceSet.FindOrCreateServiceItem(m_SelectedAgentServer.ServerName, "");

            RootException = null;
            if (!m_ServiceItem.FileIOConnectToService(ref RootException))
            {
               UpdatePropertyError("Path",$"Could Not connect to Agent Service. {RootException}");
               return bReturn;
            }

            // A returned exception counts as failure even when the call itself reported success.
            if (RootException is object)
            {
               UpdatePropertyError("Path",$"Could Not connect to Agent Service. {RootException}");
               return bReturn;
            }

            bReturn = true;
         }
         catch (Exception e)
         {
            UpdatePropertyError("Path", $"Error connecting to Agent. {e}");
            return bReturn;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }

         return bReturn;
      }

      /// <summary>
      /// Lets the user browse for the root path, or with ForBackupPath for the backup path, and
      /// writes the chosen path and agent back through their setters.
      /// </summary>
      public void BrowseForRoot(bool ForBackupPath = false)
      {
         try
         {
            BrowseWindow browseWindow = new BrowseWindow();

            browseWindow.Owner = Globals.g_MainWindow;
            // Agent servers keyed by ServerId for the browse window; entries without a
            // ServerEntity are skipped, and a repeated ServerId would make ToDictionary throw.
            var AgentDict = AgentList.Where(a=> { return a.ServerEntity is object; })
               .Select(a => { return a.ServerEntity; })
               .ToDictionary(x => x.ServerId);
            
            // Check for Storage Server?
            if (StorageType == MFTEnums.StorageTypes.Windows_FileSystem)
            {
               if (ForBackupPath)
               {
                  int TempAgentId = this.AgentId;
                  string TempPath = this.BackupPath;
                  // The backup browse passes the root's volume path, so m_Volume must be set.
                  if (browseWindow.GetFolder(ref TempAgentId, ref TempPath, AgentDict, null, true, m_Volume.VolumePath))
                  {
                     // Both outcomes of GetFolder write back whatever it left in the two
                     // variables.
                     BackupPath = TempPath;
                     AgentId = TempAgentId;
                  }
                  else
                  {
                     BackupPath = TempPath;
                     AgentId = TempAgentId;
                  }
               }
               else
               {
                  int TempAgentId = this.AgentId;
                  string TempPath = Path;
                  if (browseWindow.GetFolder(ref TempAgentId, ref TempPath, AgentDict, null, false, ""))
                  {
                     Path = TempPath;
                     AgentId = TempAgentId;
                  }
                  else
                  {
                     Path = TempPath;
                     AgentId = TempAgentId;
                  }
               }
            }
            // FTP servers
            else if (StorageType == MFTEnums.StorageTypes.FTP_Server || StorageType == MFTEnums.StorageTypes.NWaySync_Storage)
            {
               Globals.g_WPFThemes.DisplayAlert("Browsing Is Not supported for FTP Servers. ");
            }
            // Browse cloud storage.
            else if (StorageType == (MFTEnums.StorageTypes)2
               || StorageType == (MFTEnums.StorageTypes)6
               || StorageType == (MFTEnums.StorageTypes)7)
            {
               // Storage types 2, 6 and 7 browse their storage server, looked up by
               // StorageServerId in a freshly queried StorageServers list.
               var StorageObject = StorageServers.FirstOrDefault(s => s.ServerId == this.StorageServerId);
               if (StorageObject is null)
               {
                  Globals.g_WPFThemes.DisplayAlert($"Failed to find storage server for ServerId={StorageServerId:n0}");
                  return;
               }

               int TempAgentId = this.AgentId;
               string TempPath = Path;
               if (browseWindow.GetFolder(ref TempAgentId, ref TempPath, AgentDict, StorageObject, false, ""))
               {
                  Path = TempPath;
                  AgentId = TempAgentId;
               }
               else
               {
                  Path = TempPath;
                  AgentId = TempAgentId;
               }
            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
      }

      /// <summary>
      /// Checks run in order and the first error ends the rest: an agent, a path, UNC conversion,
      /// length, no 'FTP:' text, no overlap with the wizard's other roots or this job's stored
      /// roots, and for destinations no archive clash with other jobs. The finally notifies Path so
      /// any error shows.
      /// </summary>
      public void ValidatePath()
      {
         int intLogRet = 0;

         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ValidatePath");
            this.UpdatePropertyError("Path", "");

            if (AgentId == 0)
            {
               UpdatePropertyError("Path","You must select the Agent used to process this root path.");
               return;
            }
            else if (String.IsNullOrEmpty(m_Path))
            {
               this.UpdatePropertyError("Path","You must enter a path or click Cancel");
               return;
            }
            bool bConvert = true;

            // Converts a Windows path to its UNC form; an error recorded on any property stops
            // validation here.
            UpdateFolderPath(ref bConvert);
            if (this.m_PropertiesWithErrors.Count != 0)
               return;

            // Example: a 256-character path fails, 255 passes.
            if (m_Path.Length > 255)
            {
               UpdatePropertyError("Path", "Your path exceeds the maximum number of characters of 255.");
               return;
            }
            else if (m_Path.ToUpperInvariant().Contains("FTP:"))
            {
               UpdatePropertyError("Path", @"To define an FTP root path, you must first define an FTP Server storage account. " +
                  @"The FTP address is defined in the Storage Account, not the path. ");
               return;
            }

            // Check for overlaps with the wizard's root paths.
            if (m_ParentRuleSet.WizardRootPaths is object)
            {
               // Two roots on the same agent overlap when either upper-cased path with a trailing
               // backslash starts with the other. Example: 'D:\Data\' and 'D:\Data\Sub\' overlap;
               // 'D:\Data2\' and 'D:\Data\' do not, because of the backslash.
               foreach (RootPathObject OtherPath in m_ParentRuleSet.WizardRootPaths)
               {
                  if (OtherPath.RootPathId != m_RootPathEntity.RootPathId)
                  {
                     if (OtherPath.RootPathEntity.IsBackupRoot == false)
                     {
                        if (OtherPath.AgentId == AgentId)
                        {
                           string sTempExisting = SPIBaseSource.cSPI.SPI_BackslashAtEnd(OtherPath.m_Path, @"\").ToUpperInvariant();
                           string sTempNewPath = SPIBaseSource.cSPI.SPI_BackslashAtEnd(this.m_Path, @"\").ToUpperInvariant();
                           if (sTempExisting.StartsWith(sTempNewPath) || sTempNewPath.StartsWith(sTempExisting))
                           {
                              UpdatePropertyError("Path", "This root path overlaps another root path already defined in this Job. ");
                              if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                 SPIBaseSource.cSPI.cSPILog.InsertMsg($"Existing path={OtherPath.m_Path}" + System.Environment.NewLine +
                                    $"New path={this.m_Path}");
                              return;
                           }
                        }
                     }
                  }
               }

            }

            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;

               // OVERLAPS WITHIN THIS ROOT SET.
               var allRootPaths = EntityHelper.ExecuteLinqQuery(() =>
               {
                  return EntitiesContext.RootPaths.AsNoTracking()
                     .Where(rp => rp.RuleSetId == this.m_RuleSetId && (rp.Flags & (int)MFTEnums.RootPath_Flags.IsBackupRoot) == 0).ToList();
               }, "RootList");
               // Rows on other volumes are skipped once this root's volume is known; while
               // VolumeId is 0 every row is compared.
               foreach (var RootPathItem in allRootPaths)
               {
                  // Ignore ourselves?
                  if (RootPathItem.RootPathId == m_RootPathEntity.RootPathId)
                     continue;

                  // Not interested in backup paths.
                  if (RootPathItem.IsBackupRoot)
                     continue;

                  // Overlapping volumes?
                  if ((RootPathItem.VolumeId != this.m_VolumeId) && (this.m_VolumeId != 0))
                     continue;

                  // Check for overlap.
                  var RootPathInfo2 = new MELRADEXPathInfo(m_Path, false);
                  // Both sides get a trailing backslash and upper case before the two-way prefix
                  // test.
                  string sTempExisting = SPIBaseSource.cSPI.SPI_BackslashAtEnd(RootPathInfo2.Directory + RootPathInfo2.FileNameAndExt, @"\").ToUpperInvariant();
                  string sTempNewPath = SPIBaseSource.cSPI.SPI_BackslashAtEnd(RootPathItem.Path, @"\").ToUpperInvariant();
                  if (!(sTempNewPath.StartsWith(sTempExisting) || sTempExisting.StartsWith(sTempNewPath)))
                     continue;

                  // We have a possible conflict.
                  if (m_VolumeId != 0)
                  {
                     UpdatePropertyError("Path", "This root path overlaps another root path already defined in this Job. ");
                     if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"Existing path={RootPathItem.Path}"+
                           System.Environment.NewLine + $"New path={sTempExisting}");

                     return;
                  }

                  // The same agent may have a drive and a share pointing to the same folder.
                  string VolumeShare = RootPathInfo2.DriveOrShare(false);
                  // With no volume yet, the drive or share is turned into a volume, which sets
                  // VolumeId along the way, and the clash counts only when that volume is the
                  // other root's.
                  if (!FindOrCreateVolume(VolumeShare)) // throws if there is a problem with creating the volume.
                  {
                     UpdatePropertyError("Path", "Could not create a Volume for this path. ");
                     return;
                  }

                  var volObj = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.Volumes.AsNoTracking()
                     .Where(v => v.ServerId == ServerId && v.VolumePath == VolumeShare && (v.Flags & (int)MFTEnums.Volume_Flags.IsArchiveVolume) == 0).FirstOrDefault();
                  }, "VolEntity");
                  if (volObj is object && (volObj.VolumeId == RootPathItem.VolumeId))
                  {
                     UpdatePropertyError("Path", "This root path overlaps another root path already defined in this Job. ");
                     if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"Existing path={RootPathItem.Path}" +
                           System.Environment.NewLine + $"New path={sTempExisting}");
                     return;
                  }
               }

               // Check for overlaps with destinations processed by other jobs.
               if (this.m_RootPathEntity.IsDestination)
               {
                  // Other jobs' destinations on the same volume that overlap by case-insensitive
                  // prefix clash only when one of the two is an archive root. This branch follows
                  // the saved IsDestination of the entity, not the edited value.
                  var otherRoots = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.RootPaths.Join(EntitiesContext.RuleSets, rp => rp.RuleSetId, rs => rs.RuleSetId, (rp, rs) => new { rp, rs })
                     .Where(item => ((item.rp.IsDestination) && (item.rp.RuleSetId != m_RuleSetId)
                        && (item.rp.VolumeId == m_VolumeId) && ((item.rp.Path.ToUpper().StartsWith(m_Path.ToUpper())) || (m_Path.ToUpper().StartsWith(item.rp.Path.ToUpper())))
                        && ((item.rp.Flags & (int)MFTEnums.RootPath_Flags.IsBackupRoot) == 0)))
                     .Select(item => new QueryOtherRootItem
                     {
                        Flags = (MFTEnums.RootPath_Flags)item.rp.Flags,
                        IsDestination = item.rp.IsDestination,
                        RuleSetName = item.rs.RuleSetName
                     }).ToList();
                  }, "OtherDestRoots");

                  foreach (var OtherRoot in otherRoots)
                  {
                     // This root's archive state is also read from the saved flags.
                     if ((OtherRoot.Flags & MFTEnums.RootPath_Flags.IsArchiveRoot) != 0 
                           ||(m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.IsArchiveRoot) != 0 )
                     {
                        string sText = "";
                        if ((m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.IsArchiveRoot) != 0)
                            sText = "Your root path is an archive destination. It conflicts with another job that references the path or subpath as a destination. ";
                        else sText = "Your destination root path conflicts with another job that references the path or subpath as an archive destination. ";
                        sText = sText + $"The conflicting job is '{OtherRoot.RuleSetName}'. ";
                        UpdatePropertyError("Path", sText);
                        return;
                     }
                  }
               }
            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
         finally
         {
            this.OnPropertyChanged("Path", true);
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }

      /// <summary>
      /// Source rules: a root needs at least one role; a two-way source, also a destination, may
      /// not join a job with a one-way source, and a one-way source may not join a job with any
      /// other source. Example: a one-way source next to a two-way root fails; a second two-way
      /// root passes.
      /// </summary>
      void ValidateSources()
      {
         try
         {
            this.UpdatePropertyError("IsSource", "");

            // Check for at least one source or one destination.
            if ((m_IsSource == false) && (m_IsDestination == false))
            {
               UpdatePropertyError("IsSource", "You must define this root path to be a Source or Destination " +
                  "or both, before enabling the path.");
            }

            if (m_IsSource == false)
               return;

            // If this is a two-way path, or any path in a two-way set only allow another two-way path.
            bool bTwoWay = m_IsDestination;

            // During the wizard the job's in-memory roots are compared; otherwise the stored
            // non-backup roots other than this one.
            if ((m_ParentRuleSet is object && m_ParentRuleSet.AsWizard))
            {
               if (m_ParentRuleSet.WizardRootPaths is null)
                  return;
               foreach (var rootItem in m_ParentRuleSet.WizardRootPaths)
               {
                  if (rootItem.RootPathId==this.m_RootPathEntity.RootPathId)
                     continue;
                  if (rootItem.IsSource)
                  {
                     if ((bTwoWay && (rootItem.IsDestination == false)))
                     {
                        UpdatePropertyError("IsSource", $"Existing root path {rootItem.Path} is defined as a one-way source. You cannot add this root as a source. ");
                        return;
                     }
                     else if ((bTwoWay == false))
                     {
                        UpdatePropertyError("IsSource", $"You cannot add this root path as a one-way source " +
                           "because another source root Is already defined. ");
                        return;
                     }
                  }
               }
            }
            else
            {
               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {
                  var EntitiesContext = wrapper.MFTEntities;
                  {
                     var allRoots = EntityHelper.ExecuteLinqQuery(() =>
                     {
                        return EntitiesContext.RootPaths.AsNoTracking()
                        .Where(rp => rp.RuleSetId==this.m_RuleSetId && rp.RootPathId!=this.m_RootPathEntity.RootPathId
                           && (rp.Flags & (int)MFTEnums.RootPath_Flags.IsBackupRoot) == 0).ToList();
                     }, "RootList");
                     foreach (var rootItem in allRoots)
                     {
                        if (rootItem.IsSource)
                        {
                           if ((bTwoWay && (rootItem.IsDestination == false)))
                           {
                              UpdatePropertyError("IsSource", $"Existing root path {rootItem.Path} Is defined as a one-way source.  You cannot add this root as a source. ");
                              return;
                           }
                           else if ((bTwoWay == false))
                           {
                              UpdatePropertyError("IsSource", $"You cannot add this root path as a one-way source " +
                                 "because another source root Is already defined. ");
                              return;
                           }
                        }
                     }
                  }
               } // End of wrapper.
            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
      }

      // Fast find of current volume.
      private void GetVolumeFromPath()
      {
         // Skips the query while no volume is set; the lookup uses the entity's VolumeId rather
         // than m_VolumeId.
         try
         {
            if (m_VolumeId == 0)
               return;

            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;

               m_Volume = EntitiesContext.Volumes.AsNoTracking().FirstOrDefault(v => v.VolumeId == m_RootPathEntity.VolumeId);
            }

         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            throw;
         }
      }

      /// <summary>
      /// Finds the non-archive volume for ServerId and DriveOrShare, or asks the hub for a new
      /// volume id and to create the volume, then sets VolumeId. Returns false when the hub is down
      /// or refuses the volume; other failures are reported and rethrown.
      /// </summary>
      private bool FindOrCreateVolume(string DriveOrShare)
      {
         int intLogRet = 0;

         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FindOrCreateVolume");

            Volume VolEntity = null;

            // Make sure services are ready.
            Globals.g_MainWindow.MFTMainControl.ConnectToHubStatusService();
            if (!Globals.HubConnector.HubConnected)
            {
               Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can define or update a root path. ");
               return false;
            }
            int newVolumeId = 0;

            // A Windows path without a host yet is hosted by its agent.
            if (ServerId == 0 && StorageType == MFTEnums.StorageTypes.Windows_FileSystem)
               ServerId = AgentId;


            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;
               VolEntity = EntityHelper.ExecuteLinqQuery(() =>
               {
                  return EntitiesContext.Volumes
                  .Where(v => v.ServerId == ServerId && v.VolumePath == DriveOrShare && (v.Flags & (int)MFTEnums.Volume_Flags.IsArchiveVolume) == 0).FirstOrDefault();
               }, "VolEntity");

               if (VolEntity != null)
               {
                  VolumeId = VolEntity.VolumeId;

                  return true;
               }
            } // End of wrapper.

            if (VolEntity is null)
            {
               // Generate a new volumeid
               JalmeDor.MFTHubRequest VolumeRangeHubRequest = new JalmeDor.MFTHubRequest()
               { RequestType = JalmeDor.MFTHubRequest.RequestTypes.NewVolumeId };
               // A warning on the id request is thrown as a fatal SPIException; a warning on the
               // create request only alerts and returns false.
               var VolumeRangeRespond = Globals.HubConnector.HubRequest(VolumeRangeHubRequest);
               if (VolumeRangeRespond.IsWarning)
                  throw new SPIException(SPIBaseSource.cSPI, null, 0, VolumeRangeRespond.Message, SPIBase.EventSeverity.Fatal, (SPIBase.EventCategory)108);
               newVolumeId = (int)VolumeRangeRespond.RangeNext;

               JalmeDor.MFTVolumeModel VolModel = new JalmeDor.MFTVolumeModel();
               VolModel.VolumeId = newVolumeId;
               VolModel.AgentId = AgentId;
               VolModel.ComputerId = ServerId;
               VolModel.VolumePath = DriveOrShare;
               // New volumes start with MaxDiskBusy 100 and MaxFileCopies 0.
               VolModel.MaxDiskBusy = 100;
               VolModel.MaxFileCopies = 0;

               // Create volume in hub and client.
               JalmeDor.MFTHubRequest VolumeHubRequest = new JalmeDor.MFTHubRequest();
               VolumeHubRequest.RequestType = JalmeDor.MFTHubRequest.RequestTypes.AddVolume;
               VolumeHubRequest.VolumeId = VolModel.VolumeId;
               VolumeHubRequest.VolumeModel = VolModel;

               var CreateVolumeRespond = Globals.HubConnector.HubRequest(VolumeHubRequest);

               if (CreateVolumeRespond.IsWarning)
               {
                  Globals.g_WPFThemes.DisplayAlert("Unable to create volume - " + CreateVolumeRespond.Message);
                  return false;
               }
               // The created row is read back from the database to set VolumeId.
               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {

                  var EntitiesContext = wrapper.MFTEntities;
                  VolEntity = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.Volumes.AsNoTracking()
                     .Where(v => v.VolumeId == newVolumeId).FirstOrDefault();
                  }, "VolEntity");
               }
            }

            this.VolumeId = VolEntity.VolumeId;

            return true;
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }

      /// <summary>
      /// Normalizes the path without UNC conversion, so a Windows path only loses its trailing
      /// backslash.
      /// </summary>
      private void UpdateFolderPath()
      {
         bool bConvert = false;

         UpdateFolderPath(ref bConvert);
      }

      /// <summary>
      /// If a root path is on Windows storage and it is on the local computer,
      /// convert it to a universal path, \\Server\$.
      /// </summary>
      /// <returns></returns>
      private void UpdateFolderPath(ref bool ConvertUNC)
      {
         // The trailing backslash always goes first. With conversion asked for, a Windows path
         // must be UNC or have ':' as its second character and is replaced by the UNC form
         // MELRADEXPathInfo reports; FTP_Server and NWaySync_Storage paths end with forward
         // slashes. Errors are reported and leave m_Path as far as it got.
         string sTemp = null;
         int intLogRet = 0;
         MELRADEXPathInfo FilePathInfo = null;

         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".UpdateFolderPath");

            m_Path = SPIBaseSource.cSPI.SPI_NoBackslashAtEnd(m_Path);


            if (m_StorageType == MFTEnums.StorageTypes.Windows_FileSystem)
            {
               if (ConvertUNC == false)
                  return;

               // Convert drive letter to server name before saving.
               sTemp = this.m_Path;

               // See if we are an UNC path.
               if (!(this.m_Path.StartsWith(@"\\")) && (this.m_Path.Substring(1, 1) != ":"))
               {
                  UpdatePropertyError("Path","Your path Is Not properly formatted.");
                  return;
               }

               FilePathInfo = new MELRADEXPathInfo(sTemp, false, false, 0, true);
            }

            if (FilePathInfo != null)
            {
               sTemp = FilePathInfo.UNCPath;
               sTemp = SPIBaseSource.cSPI.SPI_NoBackslashAtEnd(sTemp);
               m_Path = sTemp;
            }
            else if ((StorageType == MFTEnums.StorageTypes.FTP_Server) || (StorageType == MFTEnums.StorageTypes.NWaySync_Storage))
            {
               // Handle the slashes.
               FilePathInfo = null;
               sTemp = m_Path.Replace(@"/", @"\");

               if (!m_Path.StartsWith(@"\"))
                  sTemp = @"\" + sTemp;
               sTemp = SPIBaseSource.cSPI.SPI_BackslashAtEnd(m_Path, @"\");
               m_Path = sTemp.Replace(@"\", "/");
            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            return;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }

      /// <summary>
      /// Picks the status icon and tooltip from ObjectStatus and a license status, then notifies
      /// the tree text, display name and image tooltip.
      /// </summary>
      internal override void SetObjectImageName()
      {
         if (m_RootPathEntity is null)
         {
            this.ObjectImageName = "RootPathIcon";
            return;
         }
         SPIEnums.LicenseStatuses licenseStatus = default(SPIEnums.LicenseStatuses);

         using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
         {
            var EntitiesContext = wrapper.MFTEntities;
            // The server for the root's volume.
            var RootServer = EntityHelper.ExecuteLinqQuery(() =>
            {
               return EntitiesContext.Servers.AsNoTracking()
                  .Where(v => v.ServerId == this.ServerId).FirstOrDefault();
            }, "RootServer");
            if (RootServer != null)
            {
               // License test: a server with a defined SV_Type is licensed when ProductUse,
               // LicensedUse and the OverRunAll bit share a set bit. Example: OverRunAll in
               // ProductUse but not in LicensedUse gives 0, so Unlicensed. A server of undefined
               // type leaves the default status.
               if (RootServer.SV_Type != (int)SPIEnums.LicensedProductTypes.Undefined)
               {
                  if ((RootServer.ProductUse & (int)SPIEnums.ProductUseStates.OverRunAll & RootServer.LicensedUse) == 0)
                     licenseStatus = SPIEnums.LicenseStatuses.Unlicensed;
                  else licenseStatus = SPIEnums.LicenseStatuses.Licensed;
               }
               // Check also the agent's server, if it is not the root server.
               if ((licenseStatus == SPIEnums.LicenseStatuses.Licensed) && (this.ServerId != this.AgentId))
               {

                  // When the host is not the agent, a licensed result is checked again against the
                  // agent's server, which can turn it to Unlicensed.
                  var AgentServer = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.Servers.AsNoTracking()
                        .Where(v => v.ServerId == this.AgentId).FirstOrDefault();
                  }, "AgentServer");
                  if (AgentServer is object)
                  {
                     if (AgentServer.SV_Type != (int)SPIEnums.LicensedProductTypes.Undefined)
                     {
                        if ((AgentServer.ProductUse & (int)SPIEnums.ProductUseStates.OverRunAll & AgentServer.LicensedUse) == 0)
                           licenseStatus = SPIEnums.LicenseStatuses.Unlicensed;
                        else licenseStatus = SPIEnums.LicenseStatuses.Licensed;
                     }
                  }
               }
            }
         } // End of wrapper.

         // This line sets the tooltip text too.
         string objectTooltipText = ObjectImageTooltipText;
         // StatusIconInfo returns the image name and updates the tooltip text through the ref
         // argument.
         ObjectImageName = SPIEnums.StatusIconInfo(SPIEnums.SyncObjectTypes.RootPath, ObjectStatus, licenseStatus, true, 
            false, false, ref objectTooltipText);
         ObjectImageTooltipText = objectTooltipText;
         this.OnPropertyChanged(nameof(TreeNodeText), true);
         this.OnPropertyChanged(nameof(RootDisplayName), true);
         this.OnPropertyChanged(nameof(RootPathImageTooltipText), true);
      }

      /// <summary>
      /// TabType None, used by ApplyUpdates, and the path tab run the same five checks in the same
      /// order, and other tabs have none. ValidatePath, which may set VolumeId and ServerId, runs
      /// before the checks that read them. Exceptions are reported, not thrown.
      /// </summary>
      internal void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
      {
         try
         {
            switch (TabType)
            {
               case PropTabItem.UIPropertyTabs.None:
                  // Do validation for user path.
                  ValidatePath();
                  ValidateEnableMonitoring();
                  ValidateSources();
                  ValidateEnabling();
                  ValidateMultiWayWithArchive();
                  break;

               case PropTabItem.UIPropertyTabs.RootPath:
                  // Do validation for user path.
                  ValidatePath();
                  ValidateEnableMonitoring();
                  ValidateSources();
                  ValidateEnabling();
                  // Check multi-way and archive.
                  ValidateMultiWayWithArchive();
                  break;
            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
      }

      /// <summary>
      /// Rebuilds the tab list in a fixed order, path first and selected; RunWizard indexes this
      /// list, and in the wizard the options tab comes last, so a skipped options tab turns into
      /// Finish. The Priority and Security tabs exist only outside the wizard.
      /// </summary>
      protected override void SetUIProperties()
      {
         try
         {
            UIPropertyControls.Clear();
            PropTabItem rootPathTab = new PropTabItem(PropTabItem.UIPropertyTabs.RootPath);
            rootPathTab.IsSelected = true;
            rootPathTab.MFTObject = this;
            this.UIPropertyControls.Add(rootPathTab);

            PropTabItem rootPathSchedulingTab = new PropTabItem(PropTabItem.UIPropertyTabs.RootPathScheduling);
            rootPathSchedulingTab.MFTObject = this;
            UIPropertyControls.Add(rootPathSchedulingTab);

            PropTabItem rootPathOptionsTab = new PropTabItem(PropTabItem.UIPropertyTabs.RootPathOptions);
            rootPathOptionsTab.MFTObject = this;
            UIPropertyControls.Add(rootPathOptionsTab);

            if (!AsWizard)
            {
               PropTabItem _RootPathPriorityTab = new PropTabItem(PropTabItem.UIPropertyTabs.RootPathPriority);
               _RootPathPriorityTab.MFTObject = this;
               UIPropertyControls.Add(_RootPathPriorityTab);

               PropTabItem RootSecurity = new PropTabItem(PropTabItem.UIPropertyTabs.Security);
               RootSecurity.MFTObject = this;
               UIPropertyControls.Add(RootSecurity);
            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            throw;
         }
      }

      /// <summary>
      /// Counts projected by GenerateRootWarnings.
      /// </summary>
      private class RootQueryItem
      {
         public int NumSourceOnly { get; set; }
         public int NumSources { get; set; }
         public int NumDests { get; set; }
      }

      /// <summary>
      /// Another job's root, projected for the archive clash check in ValidatePath.
      /// </summary>
      private class QueryOtherRootItem
      {
         public MFTEnums.RootPath_Flags Flags { get; set; }
         public bool IsDestination { get; set; }
         public string RuleSetName { get; set; }
      }

      /// <summary>
      /// Copies every editable value from the entity into the fields, bypassing the setters, and
      /// passes each to CacheOriginalPropertyValue with the RaiseChangeEvents choice. With an empty
      /// job id it returns after clearing the originals and loads nothing. Staged backup-root
      /// changes are discarded.
      /// </summary>
      protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
      {
         int intLogRet = 0;


         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".SetOriginalValues");

            m_OriginalHash.Clear();

            if (m_RuleSetId == Guid.Empty)
               return;

            // Save Current values
            m_VolumeId = this.m_RootPathEntity.VolumeId;
            CacheOriginalPropertyValue("VolumeId", RaiseChangeEvents);
            // Get the server id that is hosting the volume and the volume's AgentId.
            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;
               // ServerId and AgentId come from the volume row and go into the backing fields, so
               // the AgentId setter's lookups do not run; without a volume both are 0.
               m_Volume = EntitiesContext.Volumes.AsNoTracking().Where(fn => fn.VolumeId == m_VolumeId).FirstOrDefault();
               if (m_Volume is null)
               {
                  _ServerId = 0;
                  _AgentId = 0;
               }
               else
               {
                  _ServerId = m_Volume.ServerId;
                  _AgentId = m_Volume.AgentId;
               }
            }
            CacheOriginalPropertyValue("ServerId", RaiseChangeEvents);
            CacheOriginalPropertyValue("AgentId", RaiseChangeEvents);

            m_StorageType = (MFTEnums.StorageTypes)m_RootPathEntity.StorageType;
            // Stored type 0 has no storage server; any other type takes the volume's server, and
            // the SelectedStorageServer setter also copies that server's StorageType, which is set
            // again from the entity further down.
            if (m_RootPathEntity.StorageType == 0)
               m_StorageServerId = 0;
            else
            {
               m_StorageServerId = ServerId;
               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {
                  var EntitiesContext = wrapper.MFTEntities;
                  this.SelectedStorageServer = EntitiesContext.Servers.AsNoTracking()
                     .Where(s => s.ServerId == m_StorageServerId).FirstOrDefault();
               }
            }

            m_FileId = this.m_RootPathEntity.FileId;
            CacheOriginalPropertyValue("FileId", RaiseChangeEvents);

            // Convert UNC path if specified.
            if (m_Volume is object)
            {
               // For stored types 0, 6 and 2 the volume path is put back in front. Example: volume
               // '\\srv\share' and stored '\Data' give '\\srv\share\Data'.
               if ((m_RootPathEntity.StorageType == 0) || (m_RootPathEntity.StorageType == 6) || (m_RootPathEntity.StorageType == 2))
               {
                  m_Path = m_Volume.VolumePath + m_RootPathEntity.Path;
               }
               else
               {
                  m_Path = m_RootPathEntity.Path;
               }
            }
            else m_Path = m_RootPathEntity.Path;

            // FTP paths use forward slashes.
            if ((m_RootPathEntity.StorageType == 1) || (this.m_RootPathEntity.StorageType == 8))
               m_Path = m_RootPathEntity.Path.Replace(@"\", @"/");

            CacheOriginalPropertyValue("Path", RaiseChangeEvents);

            m_FtpProfileId = m_RootPathEntity.FtpProfileId;
            CacheOriginalPropertyValue("FtpProfileId", RaiseChangeEvents);

            m_FtpRegister1 = m_RootPathEntity.FtpRegister1;
            CacheOriginalPropertyValue("FtpRegister1", RaiseChangeEvents);

            m_FtpRegister2 = m_RootPathEntity.FtpRegister2;
            CacheOriginalPropertyValue("FtpRegister2", RaiseChangeEvents);

            // Exactly one state is set: disabled for a disabled row, partially disabled for an
            // enabled row with the IsPartiallyDisabled flag, enabled otherwise.
            m_IsEnabled = false;
            m_IsDisabled = false;
            m_IsPartiallyDisabled = false;
            if (m_RootPathEntity.IsEnabled)
            {
               if (((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.IsPartiallyDisabled) != 0)
                  m_IsPartiallyDisabled = true;
               else m_IsEnabled = true;
            }
            else m_IsDisabled = true;
            CacheOriginalPropertyValue("IsEnabled", RaiseChangeEvents);
            CacheOriginalPropertyValue("IsDisabled", RaiseChangeEvents);
            CacheOriginalPropertyValue("IsPartiallyDisabled", RaiseChangeEvents);

            m_IsSource = m_RootPathEntity.IsSource;
            CacheOriginalPropertyValue("IsSource", RaiseChangeEvents);

            m_IsDestination = m_RootPathEntity.IsDestination;
            CacheOriginalPropertyValue("IsDestination", RaiseChangeEvents);

            m_RuleSetId = m_RootPathEntity.RuleSetId;
            CacheOriginalPropertyValue("RuleSetId", RaiseChangeEvents);

            m_CreateRoot = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.CreateRootIfMissing) != 0;
            CacheOriginalPropertyValue("CreateRoot", RaiseChangeEvents);

            m_CopyCreated = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.CopyCreationTime) != 0;
            CacheOriginalPropertyValue("CopyCreated", RaiseChangeEvents);

            m_RemoveDupAttrs = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.RemoveDuplicateAttributes) != 0;
            CacheOriginalPropertyValue("RemoveDupAttrs", RaiseChangeEvents);

            m_CopyPermissions = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.CopyPermissions) != 0;
            CacheOriginalPropertyValue("CopyPermissions", RaiseChangeEvents);

            m_IsArchivePath = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.IsArchiveRoot) != 0;
            CacheOriginalPropertyValue("IsArchivePath", RaiseChangeEvents);

            m_EnableMonitoring = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.DisableFolderMonitoring) == 0;
            CacheOriginalPropertyValue("EnableMonitoring", RaiseChangeEvents);

            m_ScanEachStart = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.DontScanDuringStartingJob) == 0;
            CacheOriginalPropertyValue("ScanEachStart", RaiseChangeEvents);

            m_IgnoreCase = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.IgnoreCaseDifferences) != 0;
            CacheOriginalPropertyValue("IgnoreCase", RaiseChangeEvents);

            m_FtpPathIsAbsolute = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.FtpPathIsAbsolute) != 0;
            CacheOriginalPropertyValue("FtpPathIsAbsolute", RaiseChangeEvents);

            m_IntervalSetId = m_RootPathEntity.IntervalSetId;
            CacheOriginalPropertyValue("IntervalSetId", RaiseChangeEvents);

            m_ScheduleId = m_RootPathEntity.ScheduleId;
            CacheOriginalPropertyValue("ScheduleId", RaiseChangeEvents);

            // A hold flag without a schedule reads as no hold.
            _ScheduleHold = ((((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.ScheduleHold) != 0) && (m_ScheduleId != Guid.Empty));
            CacheOriginalPropertyValue("ScheduleHold", RaiseChangeEvents);

            // The shown choice prefers the interval set id and falls back to the schedule id.
            m_SchedObjID = this.m_IntervalSetId;
            if (this.m_SchedObjID == Guid.Empty)
               m_SchedObjID = m_ScheduleId;
            this.OnPropertyChanged(nameof(SchedObjID), true);

            m_FirstUse = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.FirstUse) != 0;
            CacheOriginalPropertyValue("FirstUse", RaiseChangeEvents);

            m_PriorityAdjust = m_RootPathEntity.PriorityAdjust;
            CacheOriginalPropertyValue("PriorityAdjust", RaiseChangeEvents);

            m_StorageType = (MFTEnums.StorageTypes)m_RootPathEntity.StorageType;
            CacheOriginalPropertyValue("StorageType", RaiseChangeEvents);

            m_SecurityIsInherited = (((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.InheritSecurity) != 0 ? true : false);
            CacheOriginalPropertyValue("SecurityIsInherited", RaiseChangeEvents);

            m_ClientMachineVariableSubstituted = ((int)m_RootPathEntity.Flags & (int)MFTEnums.RootPath_Flags.ClientMachineVariableSubstituted) != 0;
            CacheOriginalPropertyValue("ClientMachineVariableSubstituted", RaiseChangeEvents);

            // Backup Root is a single Root that specifies the base for the backup, and a retention
            // day count for how long the subsidiary point roots should be retained.
            m_BackupRootPathId = m_RootPathEntity.BackupRootPathId;
            CacheOriginalPropertyValue("BackupRootPathId", RaiseChangeEvents);

            m_BackupPath = "";
            // The backup root row is read again only when its id differs from the one already
            // loaded.
            if (m_BackupRootPathId != Guid.Empty)
            {
               if (m_BackupRootPath is null || m_BackupRootPath.RootPathId != m_BackupRootPathId)
               {
                  using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                  {
                     var EntitiesContext = wrapper.MFTEntities;
                     m_BackupRootPath = EntityHelper.ExecuteLinqQuery(() =>
                     {
                        return EntitiesContext.RootPaths.AsNoTracking()
                        .Where(a => a.RootPathId == m_BackupRootPathId).FirstOrDefault();
                     }, "m_BackupRootPath");

                  } // End of wrapper.
               }
            }

            // The backup path is shown with the root's volume path in front, like the root path
            // itself.
            if (m_BackupRootPath is object)
            {
               if (m_Volume is object)
               {
                  m_BackupPath = m_Volume.VolumePath + m_BackupRootPath.Path;
               }
               else
                  m_BackupPath = m_BackupRootPath.Path;
            }

            CacheOriginalPropertyValue("BackupPath", RaiseChangeEvents);
            m_BackupRetention = 30;
            if (m_BackupRootPath is object)
               m_BackupRetention = m_BackupRootPath.BackupRetention;
            CacheOriginalPropertyValue("BackupRetention", RaiseChangeEvents);

            // Any backup root staged by ValidateAndBuildBackupRoot is forgotten here.
            m_BackupRootPathIsNew = false;
            m_BackupRootPathToDelete = null;

            // Notify for important properties.
            if (RaiseChangeEvents)
            {
               this.OnPropertyChanged("IsFtp", true);
               this.OnPropertyChanged("ObjectName", true);
               this.OnPropertyChanged("StorageServerId", true);
               this.OnPropertyChanged("CanBrowse", true);
            }

            // Log entries name the root by ObjectName from here on.
            ModuleName = string.Format("RootPathObject({0})", ObjectName);
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }

      /// <summary>
      /// Rebuilds the security list from the global table's rows for this job, plus the parent
      /// object's items when security is inherited, ordered by group name. Rows with an empty
      /// RootPathId get true as the second SecurityItem argument, as inherited rows do in
      /// InheritSecurityChanged. Staged deletions are dropped.
      /// </summary>
      private void LoadSecurity()
      {
         int intLogRet = 0;

         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadSecurity");

            m_SecurityItems.Clear();
            m_DeletedSecurityItems.Clear();

            if (m_RootPathEntity is null)
               return;

            var securityList = Globals.g_SecurityTable
               .Where(s => s.RuleSetId == m_RootPathEntity.RuleSetId)
               .OrderBy(s => s.GroupName).ToList();

            // Check for inheritance.
            if (SecurityIsInherited)
            {
               // Add the parent's items.
               var ParentObj = ParentObject;
               if (ParentObj is object)
                  foreach (var item in ParentObj.SecurityItems)
                     securityList.Add(item.SecurityEntity);
            }

            foreach (var security in securityList.OrderBy(fn => fn.GroupName))
            {
               var item = new SecurityItem(security, (security.RootPathId == Guid.Empty), false, this);
               m_SecurityItems.Add(item);

            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }

      /// <summary>
      /// When this property is changed we need to know it immediately to adjust the UI.
      /// </summary>
      /// <param name="IsNowInherited"></param>
      protected override void InheritSecurityChanged(ref bool IsNowInherited)
      {
         // Turning inheritance on merges the inherited rows into the list; turning it off asks
         // whether to copy them as this root's own rows, drop them, or cancel. Cancel sets
         // IsNowInherited back to true through the ref argument, undoing the change.
         MessageBoxResult bRes = MessageBoxResult.None;
         int intLogRet = 0;

         try
         {
            intLogRet = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".InheritSecurityChanged");
            if (IsNowInherited)
            {
               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {
                  var EntitiesContext = wrapper.MFTEntities;
                  // Recover security from object's rule set.
                  EntitiesContext.RootPaths.Attach(m_RootPathEntity);
                  var RootRuleSet = m_RootPathEntity.RuleSet;
                  var RuleSetDesktopFolder = RootRuleSet.DesktopFolder;
                  List<Security> userItems = new List<Security>(), rootSecurity;
                  // For jobs in a desktop folder the inherited rows are the folder's rows,
                  // preceded by the folderless RestorePath-type rows when the folder is flagged
                  // IsConfiguratorAdmin; the job's own rows are added in every case.
                  if (((int)RootRuleSet.Flags & (int)MFTEnums.JobFlags.RunInDesktopFolder) != 0)
                  {
                     if (((int)RuleSetDesktopFolder.Flags & (int)MFTEnums.DesktopFolder_Flags.IsConfiguratorAdmin) != 0)
                     {
                        userItems = EntityHelper.ExecuteLinqQuery(() =>
                        {
                           return EntitiesContext.Securities.AsNoTracking()
                           .Where(v => (v.DesktopFolderId == Guid.Empty && v.DesktopRootNodeType == (int)MFTEnums.DesktopRootNodeTypes.RestorePath))
                           .OrderBy(v => v.GroupName).ToList();
                        }, "InheritedSecuriy");
                     }

                     rootSecurity = EntityHelper.ExecuteLinqQuery(() =>
                     {
                        return EntitiesContext.Securities.AsNoTracking()
                        .Where(v => (v.DesktopFolderId == RootRuleSet.DesktopFolderId
                        && v.RuleSetId == Guid.Empty))
                        .OrderBy(v => v.GroupName).ToList();
                     }, "GroupSecurity");
                     userItems.AddRange(rootSecurity);
                  }
                  // Get access from rule set.
                  var ruleSetAccess = EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.Securities.AsNoTracking()
                     .Where(v => (v.DesktopFolderId == RootRuleSet.DesktopFolderId
                        && v.RuleSetId == RootRuleSet.RuleSetId
                        && v.RootPathId == Guid.Empty))
                     .OrderBy(v => v.GroupName).ToList();
                  }, "RuleSetSecurity");
                  userItems.AddRange(ruleSetAccess);

                  // Remove any row that we have.
                  var allSecurityItems = m_SecurityItems.Where(si => si.IsInherited == false).ToList();
                  foreach (var SecItem in allSecurityItems)
                     if (userItems.FirstOrDefault(fn => fn.GroupName == SecItem.GroupName) is object)
                     {
                        m_DeletedSecurityItems.Add(SecItem);
                        SecItem.IsDeleted = true;
                     }
                  foreach (var deleteItem in m_DeletedSecurityItems)
                     allSecurityItems.Remove(deleteItem);

                  // Add "new" rows down the list.
                  foreach (var sec in userItems)
                  {
                     allSecurityItems.Add(new SecurityItem(sec, true, false, this));
                  }

                  // Replace the observable collection entirely.
                  m_SecurityItems.Clear();
                  foreach (var item in allSecurityItems.OrderBy(fn => fn.GroupName))
                     m_SecurityItems.Add(item);
               }


               if (m_SecurityItems.Count > 0)
                  this.SelectedSecurityItem = this.m_SecurityItems.First();
            }
            else
            {
               bRes = MessageBox.Show("Should Parent's security be copied to this object?", string.Empty, MessageBoxButton.YesNoCancel);
               if (bRes == MessageBoxResult.Yes)
               {
                  var OriginalItems = new List<SecurityItem>();
                  var newSecurityItems = new List<SecurityItem>();
                  foreach (var si in m_SecurityItems)
                  {
                     if (si.IsInherited)
                     {

                        // Create a security item that is opposite the inherited item.
                        RuleSet thisRuleSet = null;
                        using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                        {
                           var EntitiesContext = wrapper.MFTEntities;
                           thisRuleSet = EntityHelper.ExecuteLinqQuery(() =>
                           {
                              return EntitiesContext.RuleSets.AsNoTracking()
                                 .Where(v => (v.RuleSetId == this.m_RuleSetId)).FirstOrDefault();
                           }, "RuleSetEntity");
                        } // End of wrapper.
                        // Each inherited item is cloned as a row scoped to this root's folder, job
                        // and id; the clones replace the inherited items.
                        var actionSecurityItem = si.Clone(0, 0, thisRuleSet.DesktopFolderId, Guid.Empty, m_RootPathEntity.RuleSetId, m_RootPathEntity.RootPathId, Guid.Empty);
                        newSecurityItems.Add(actionSecurityItem);
                        OriginalItems.Add(si);
                     }
                  }
                  foreach (var ASI in newSecurityItems)
                  {
                     m_SecurityItems.Add(ASI);
                  }
                  foreach (var ASI in OriginalItems)
                  {
                     m_SecurityItems.Remove(ASI);
                  }
               }
               else if (bRes == MessageBoxResult.No)
               {
                  // Clear the inherited.
                  foreach (var si in m_SecurityItems.ToList())
                  {
                     if (si.IsInherited)
                        m_SecurityItems.Remove(si);
                  }
               }
               else IsNowInherited = true; // User canceled; don't change this property.

               if (m_SecurityItems.Count > 0)
                  this.SelectedSecurityItem = this.m_SecurityItems.OrderBy(si => si.GroupName).First();
            }

            // HasChanges is raised after every outcome, cancel included.
            this.RaiseHasChanges();

         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(intLogRet);
         }
      }

      /// <summary>
      /// Only a fully enabled root is checked. The server checked is the agent for Windows file
      /// system roots and ServerId otherwise; it must exist, a Windows root's server needs both
      /// credentials, and a server with Flags bit 1 set needs an agent config row. Messages are
      /// collected under ServerId.
      /// </summary>
      public void ValidateEnabling()
      {
         try
         {
            this.UpdatePropertyError("IsEnabled", "");
            if (!m_IsEnabled)
               return;

            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;

               this.UpdatePropertyError("ServerId", "");
               StringBuilder sbErrors = new StringBuilder(4096);
               int ServerIdToCheck = AgentId;
               if (StorageType != MFTEnums.StorageTypes.Windows_FileSystem)
                  ServerIdToCheck = ServerId;

               var ServerEntity = EntityHelper.ExecuteLinqQuery(() =>
               {
                  return EntitiesContext.Servers.AsNoTracking()
                     .Where(v => v.ServerId == ServerIdToCheck).FirstOrDefault();
               }, "ServerEntity");
               if (ServerEntity is null)
                  sbErrors.AppendFormat("Referenced ServerId={0} was Not found.", ServerId);
               else
               {
                  if (string.IsNullOrEmpty(ServerEntity.AgentReg1) || string.IsNullOrEmpty(ServerEntity.AgentReg2))
                  {
                     if (m_StorageType == MFTEnums.StorageTypes.Windows_FileSystem)
                        sbErrors.AppendFormat("The credentials for Server {0} must be set before enabling this path", ServerEntity.ServerName);
                  }

                  if ((ServerEntity.Flags & 1) != 0 && !EntityHelper.ExecuteLinqQuery(() =>
                  {
                     return EntitiesContext.AgentConfigs.AsNoTracking()
                        .Where(v => v.AgentId == AgentId)
                        .Select(v => true).FirstOrDefault();
                  }, "HasConnection"))
                  {
                     sbErrors.AppendFormat("No connections are defined for  Server {0}.  One must be defined before enabling this path", ServerEntity.ServerName);
                  }
               }

               if (sbErrors.Length > 0)
                  UpdatePropertyError("ServerId", sbErrors.ToString());
            } // End of wrapper.
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
      }

      /// <summary>
      /// Validate that monitoring is allowed for this root path.
      /// </summary>
      private void ValidateEnableMonitoring()
      {
         // Monitoring is an error on restore paths and on storage other than Windows file system;
         // the schedule and scan errors are only reset here.
         try
         {
            this.UpdatePropertyError(nameof(this.SelectedSchedObj), "");
            this.UpdatePropertyError(nameof(this.EnableMonitoring), "");
            this.UpdatePropertyError(nameof(this.ScanEachStart), "");

            if (IsRestorePath || (this.m_StorageType != MFTEnums.StorageTypes.Windows_FileSystem))
            {
               if (m_EnableMonitoring)
               {
                  UpdatePropertyError(nameof(EnableMonitoring),$"You cannot monitor this root path");
               }
            }
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
      }

      /// <summary>
      /// First, create a root path with backup settings if the backup target does not yet exist.
      /// </summary>
      private void ValidateAndBuildBackupRoot()
      {
         // Clearing the path removes the backup id, sets retention to 0 and marks the loaded
         // backup root, if any, for deletion; a backup root created in this session is simply
         // dropped.
         MELRADEXPathInfo FilePathInfo;

         try
         {
            this.UpdatePropertyError("BackupPath", "");
            // No backup path specified.
            if (String.IsNullOrEmpty(m_BackupPath))
            {
               BackupRootPathId = Guid.Empty;
               BackupRetention = 0;

               if (m_BackupRootPathIsNew == false)
                  m_BackupRootPathToDelete = m_BackupRootPath;
               m_BackupRootPath = null;

               return;
            }


            FilePathInfo = new MELRADEXPathInfo(m_BackupPath, false);

            string sTemp = SPIBaseSource.cSPI.SPI_BackslashAtEnd(m_BackupPath, @"\");
            string sTemp2 = SPIBaseSource.cSPI.SPI_BackslashAtEnd(m_Path, @"\");

            // The backup path may not lie inside the root path. Example: root '\\srv\share\Data'
            // rejects '\\srv\share\Data\Bak', while '\\srv\share\Bak' passes this check.
            if (this.BackupPath.ToUpperInvariant().StartsWith(sTemp2.ToUpperInvariant()))
            {
               UpdatePropertyError("BackupPath", $"The backup path must not be inside the root path {sTemp2}.");
               return;
            }

            // m_Volume is loaded from the current VolumeId when it is not loaded yet.
            if (m_Volume is null)
            {
               using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
               {
                  var EntitiesContext = wrapper.MFTEntities;
                  m_Volume = EntitiesContext.Volumes.AsNoTracking().FirstOrDefault(v => v.VolumeId == m_VolumeId);
               }
            }
            if (m_Volume is null)
            {
               UpdatePropertyError("BackupPath", "The root path must be set and validated before a backup path can be set.");
               return;
            }
            // It must start with the root's volume path, ignoring case.
            if (sTemp.StartsWith(m_Volume.VolumePath, StringComparison.InvariantCultureIgnoreCase) == false)
            {
               UpdatePropertyError("BackupPath", $"The backup destination must reside on the same Volume ({m_Volume.VolumePath}) as the Root Path.");
               return;
            };

            if (this.BackupPath.StartsWith(sTemp2, StringComparison.CurrentCultureIgnoreCase))
            {
               UpdatePropertyError("BackupPath", $"The backup destination must not reside in the root path {m_Path}.");
               return;
            }

            // Check all other root paths to see if we are already in use.
            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;
               // Other backup roots on the same volume may not already use this exact path.
               var AllRootPaths = EntityHelper.ExecuteLinqQuery(() =>
               {
                  return EntitiesContext.RootPaths.AsNoTracking()
                  .Where(r => r.VolumeId == m_Volume.VolumeId
                     && ((int)r.Flags & (int)MFTEnums.RootPath_Flags.IsBackupRoot) == 0 && r.IsBackupRoot).ToList();
               }, "RootList");
               foreach (var theRoot in AllRootPaths)
               {
                  if ((m_BackupRootPath is object && theRoot.RootPathId == m_BackupRootPath.RootPathId))
                     continue;

                  if (sTemp.ToUpperInvariant() == theRoot.Path.ToUpperInvariant())
                  {
                     UpdatePropertyError("BackupPath", $"The backup path is already in use as a backup path for another root path. ");
                     return;
                  }
               }
            } // End of wrapper.

            // Replacing a saved backup root marks it for deletion; replacing one created earlier
            // in this session just discards it.
            if (!m_BackupRootPathIsNew)
               m_BackupRootPathToDelete = m_BackupRootPath;
            // CreateNewRootPath(false) leaves this root's entity alone but also reloads AgentList
            // and resets m_SchedObjID; its defaults are then overridden for a backup root.
            m_BackupRootPath = CreateNewRootPath();
            m_BackupRootPath.Flags = (int)MFTEnums.RootPath_Flags.FirstUse;
            m_BackupRootPath.IsBackupRoot = true;
            m_BackupRootPath.LastBackupPurgeDate = SPIBase.DBDateZero;
            m_BackupRootPath.LastStopped = SPIBase.DBDateZero;
            m_BackupRootPath.Path = SPIBaseSource.cSPI.SPI_BackslashAtEnd(FilePathInfo.Directory + FilePathInfo.FileNameAndExt, @"\");
            m_BackupRootPath.RootPathId = Guid.NewGuid();
            m_BackupRootPath.VolumeId = this.m_VolumeId;
            m_BackupRootPath.AlterDate = System.DateTime.UtcNow;
            m_BackupRootPath.AlterUser = SPIBaseW.UserAndMachineNames;
            m_BackupRootPath.AlterHubId = Globals.g_DBHubId;

            // The new id goes through the setter, so it is stored on this root and notified.
            BackupRootPathId = m_BackupRootPath.RootPathId;

            m_BackupRootPathIsNew = true;
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
      }

      /// <summary>
      /// Rebuilds the schedule choices and reselects by the id of the earlier selection; when that
      /// id is no longer offered the selection becomes null, which clears ScheduleId and
      /// IntervalSetId.
      /// </summary>
      internal void LoadSchedulingObjects()
      {
         try
         {
            Guid SchedulingId = Guid.Empty;
            if (SelectedSchedObj is object)
               SchedulingId = SelectedSchedObj.ID;

            m_SchedulingObjs.Clear();
            var inheritItem = new SchedulingDisplayObject();
            inheritItem.ID = Guid.Empty;
            inheritItem.Name = "(Inherit From Parents)";
            m_SchedulingObjs.Add(inheritItem);

            // The inherit entry already makes the list non-empty, so reading SchedulingObjs here
            // does not start another load; m_EnableMonitoring is passed to
            // Globals.AddSchedulingDisplayObjects along with the list.
            Globals.AddSchedulingDisplayObjects(SchedulingObjs, m_EnableMonitoring);
            SelectedSchedObj = SchedulingObjs.FirstOrDefault(s => s.ID == SchedulingId);
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
      }

      /// <summary>
      /// Outside the wizard, checks an archive root or a two-way root against the job's first rule
      /// with Method value 1. When the pairing needs a specific source root for the archive and the
      /// rule has none, the user is alerted and the root disabled rather than given a property
      /// error, so ApplyUpdates still saves it, disabled.
      /// </summary>
      private void ValidateMultiWayWithArchive()
      {
         try
         {
            if (m_ParentRuleSet.AsWizard)
               return;

            if (!m_IsArchivePath && (!m_IsSource || !m_IsDestination))
               return;

            using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
               var EntitiesContext = wrapper.MFTEntities;

               var firstRule = EntitiesContext.Rules.AsNoTracking()
                  .Where(r => r.RuleSetId == m_RootPathEntity.RuleSetId && (int)r.Method == 1).FirstOrDefault();
               if (firstRule is null)
                  return;

               RuleObject ruleObj = null;
               // The rule wrapper is taken from the global dictionary, or created and added there.
               if (!Globals.g_RuleDictionary.TryGetValue(firstRule.RuleId, out ruleObj))
               {
                  ruleObj = new RuleObject(firstRule, m_ParentRuleSet, m_ParentRuleSet.Permissions, 0);
                  Globals.g_RuleDictionary.Add(firstRule.RuleId, ruleObj);
               }

               if (m_IsArchivePath && ruleObj.HasMultiwayPaths && ruleObj.SecurityRootPathId == Guid.Empty)
               {
                  Globals.g_WPFThemes.DisplayAlert("You are adding an Archive path to a Job using multi-way root paths. If you have multiple source or multi-way paths, " +
                     "you must specify a specific source root for the archive on the 'Copy Security' tab of the Rule. ");
                  IsDisabled = true;
                  return;
               }

               if (IsSource && IsDestination && ruleObj.HasArchivePath && ruleObj.SecurityRootPathId == Guid.Empty)
               {
                  Globals.g_WPFThemes.DisplayAlert("You are adding a multi-way path to a Job using that also has an archive path. If you have multiple source or multi-way paths, " +
                     "you must specify a specific source root for the archive on the 'Copy Security' tab of the Rule. ");
                  IsDisabled = true;
                  return;
               }
            } // End of wrapper.
         }
         catch (Exception e)
         {
            Globals.g_WPFThemes.DebugNotify(e);
         }
      }
   }
}
