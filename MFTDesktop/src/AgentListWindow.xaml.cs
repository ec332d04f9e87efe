/*
 * Shows the agents (servers) stored in the MFT database in an editable grid, lets the user add,
 * rename, delete or bulk-update them, and writes the changes back. LoadAgentsAsync fills AgentList
 * from the Servers, ServerFolders and AgentConfigs tables and keeps a cloned baseline in
 * m_OriginalAgentList. Grid edits, collection events and the Bulk* properties all call
 * EnableButtons, which recomputes the change flags and the Update/Close button state.
 * btnUpdate_Click must run ValidateChangesAsync first, because that call sets m_HubIsActive,
 * IsSelected and the trimmed bulk values. It then sends each changed, selected or deleted item
 * through UpdateAgentAsync, which hands off to the add, delete or in-place update path, and
 * finally reloads the list.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Text;
using System.Data.SqlClient;

using SPIE = WelreRix;
using SPIStdEnumLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIWPFLib;
using VelvaTec;
using BraleLix;
using SPIEMailLib;
using SPIComConfigLib;
using SPIComServiceSetLib;
using System.IO.IsolatedStorage;
using MFTDbHubLib;
using MftEntities = MFTDbHubLib.MftEntities;
using Telerik.Windows.Controls;
using JalmeDor;
using System.Windows.Automation;
using MFTCommonLib;


namespace MFTDesktop
   {
    /// <summary>
    /// Displays a list of file server and client agents.
    /// </summary>
    public partial class AgentListWindow : Window, INotifyPropertyChanged
      {
       #region AgentListWindow (public) methods ...
       //==========================================================================================
       //                                 AgentListWindow (public) methods
       //==========================================================================================

       #region AgentListWindow ... Constructor and fields ...

       private bool m_LoadingAgentList;
       /// <summary>
       /// Set by ValidateChangesAsync from the HubControls table. Add, update and delete read it to
       /// decide whether to send an MFTDBUpdate to the hub, so it is only current after validation
       /// has run.
       /// </summary>
       private bool m_HubIsActive;
       /// <summary>
       /// Holds the value returned by SPICrypto.Symmetric.TranslateTo for the bulk user name, or ""
       /// when none was entered. It is set in btnUpdate_Click before any record is written, and the
       /// add and update paths read it from here.
       /// </summary>
       private string m_AgentReg1;
       /// <summary>
       /// Holds the value returned by SPICrypto.Symmetric.TranslateTo for the first bulk password,
       /// or "" when none was entered. UpdateAgentAsync only overwrites AgentReg2 when this is
       /// non-empty.
       /// </summary>
       private string m_AgentReg2;
       /// <summary>
       /// The setters of the bulk fields below call EnableButtons only when the value actually
       /// changes. ValidateChangesAsync writes these backing fields directly when trimming, which
       /// skips that call.
       /// </summary>
       private string _BulkUserName;
       private string _BulkPassword1;
       private string _BulkPassword2;
       /// <summary>
       /// A null value means "leave the port alone". When set, it replaces PortNumber on every
       /// AgentConfig row of each updated or added agent.
       /// </summary>
       private int? _BulkPortNumber;
       /// <summary>
       /// A null value means "leave the limit alone". When set, it is converted to
       /// SystemLimitBytesPerMS as value*1000/8, so 100 Mbps becomes 12500.
       /// </summary>
       private int? _BulkMegabitsPerSecond;
       private string ModuleName = "AgentListWindow";
       /// <summary>
       /// Baseline copy of the last load, keyed by ServerId, holding clones rather than the live
       /// grid items. Rename detection, IsChanged recomputation and deletion tracking compare
       /// against it. Items removed from the grid stay here with IsDeleted set, so btnUpdate_Click
       /// can still find them.
       /// </summary>
       private Dictionary<int, AgentListItem> m_OriginalAgentList = new Dictionary<int, AgentListItem>();
       private string m_BusyMessage = "Loading ...";
       private string m_ProgressMessage = "";

       /// <summary>
       /// Bindings, PropertyChanged and event wiring are set up in Window_Loaded, not here.
       /// </summary>
       public AgentListWindow()
         {
          InitializeComponent();
         }// end of AgentListWindow()

       #endregion AgentListWindow ... Constructor and fields ...

       #region AgentListWindow ... Properties ...

       /// <summary>
       /// The live grid source. CollectionChanged on it is wired in Window_Loaded and ignored while
       /// m_LoadingAgentList is true.
       /// </summary>
       public ObservableCollection<AgentListItem> AgentList { get; set; } = new ObservableCollection<AgentListItem>();

       /// <summary>
       /// Set to true by every successful add, update or delete. It is public, so code outside this
       /// window can see that the agents changed.
       /// </summary>
       public bool NeedTreeRefresh { get; set; }

       /// <summary>
       /// None of the bulk properties raise PropertyChanged. Their setters only re-run
       /// EnableButtons, so the Update button follows what the user has typed.
       /// </summary>
       public string BulkUserName
         {
          get { return _BulkUserName; }
          set 
            { 
             if (_BulkUserName!=value)
               {
                _BulkUserName=value;
                EnableButtons();
               }
            }
         }//end of BulkUserName.Set

       /// <summary>
       /// Fed from the password box's PasswordChanged handler, not through a binding.
       /// </summary>
       public string BulkPassword1
         {
          get { return _BulkPassword1; }
          set 
            { 
             if (_BulkPassword1!=value)
               {
                _BulkPassword1=value;
                EnableButtons();
               }
            }
         }//end of BulkPassword1.Set

       /// <summary>
       /// The repeat-password value. ValidateChangesAsync rejects the update when it differs from
       /// BulkPassword1 after both have been trimmed.
       /// </summary>
       public string BulkPassword2
         {
          get { return _BulkPassword2; }
          set 
            { 
             if (_BulkPassword2!=value)
               {
                _BulkPassword2=value;
                EnableButtons();
               }
            }
         }//end of BulkPassword2.Set

       public int? BulkPortNumber
         {
          get { return _BulkPortNumber; }
          set 
            { 
             if (_BulkPortNumber!=value)
               {
                _BulkPortNumber=value;
                EnableButtons();
               }

            }
         }//end of BulkPortNumber.Set

       public int? BulkMegabitsPerSecond
         {
          get { return _BulkMegabitsPerSecond; }
          set 
            { 
             if (_BulkMegabitsPerSecond!=value)
               {
                _BulkMegabitsPerSecond=value;
                EnableButtons();
               }
            }
         }//end of BulkMegabitsPerSecond.Set

       /// <summary>
       /// Read-only text taken from the global service set's configuration. It has no setter and
       /// raises no change notification.
       /// </summary>
       public string BulkPortDescription 
         { 
          get
            {
             return Globals.ServiceSet.clsSPIComConfig.PortDescription;
            }
         }//end of BulkPortDescription.Get

       /// <summary>
       /// Unlike the bulk properties, this raises PropertyChanged on every set, even when the value
       /// is unchanged.
       /// </summary>
       public string BusyMessage
         {
          get { return m_BusyMessage; }
          set 
            { 
             m_BusyMessage=value;
             RaisePropertyChanged("BusyMessage");
            }
         }//end of BusyMessage.Set

       /// <summary>
       /// Raises PropertyChanged only when there is at least one subscriber. Bindings subscribe
       /// once Window_Loaded sets DataContext.
       /// </summary>
       private void RaisePropertyChanged(string PropertyName)
         {
          if (PropertyChanged!=null)
            {
             PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
         }//end of RaisePropertyChanged

       public string ProgressMessage
         {
          get { return m_ProgressMessage; }
          set 
            { 
             m_ProgressMessage=value;
             RaisePropertyChanged("ProgressMessage");
            }
         }//end of ProgressMessage.Set

       #endregion AgentListWindow ... Properties ...

       #region AgentListWindow ... Events ...

       public event PropertyChangedEventHandler PropertyChanged;

       #endregion AgentListWindow ... Events ...

       #endregion AgentListWindow (public) methods ...

       //==========================================================================================
       // Model
       //==========================================================================================
       #region Model
       public class AgentListItem
         {
          /// <summary>
          /// True when the item differs from the database. EnableButtons recomputes it from
          /// AgentName and AgentAccessName only, and forces it true for new and deleted items.
          /// </summary>
          public bool IsChanged { get; set; }
          /// <summary>
          /// For grid items it is set in gridAgents_Deleted. For baseline clones it is set in
          /// AgentList_CollectionChanged, and btnUpdate_Click and ValidateChangesAsync read it
          /// there.
          /// </summary>
          public bool IsDeleted { get; set; }
          /// <summary>
          /// Marks a row that has no Servers record yet. UpdateAgentAsync checks it first and
          /// routes the item to AddNewAgentAsync.
          /// </summary>
          public bool IsAdded { get; set; }
          public bool IsEnabled { get; set; }
          /// <summary>
          /// Set by ValidateChangesAsync from the grid's current selection. It decides which
          /// unchanged items still receive the bulk updates.
          /// </summary>
          public bool IsSelected { get; set; }
          public string AgentName { get; set; }
          /// <summary>
          /// Upper-invariant form of AgentName, with null treated as "". Used for the
          /// case-insensitive duplicate and rename checks.
          /// </summary>
          public string AgentNameUpper
            {
             get { return (AgentName ?? "").ToUpperInvariant(); }
            }
          /// <summary>
          /// The ListenAccessName of the agent's config rows. It falls back to AgentName on load
          /// when that value is empty.
          /// </summary>
          public string AgentAccessName { get; set; }
          public int PortNumber { get; set; }
          public string AgentVersion { get; set; }
          public string MachineGroup { get; set; }
          public Guid ServerFolderId { get; set; }
          public int HubId { get; set; }
          public MFTEnums.Server_Flags Flags { get; set; }
          public int ServerId { get; set; }
          public string AgentUserName { get; set; }

          /// <summary>
          /// Shallow copy. Every member is a value type, enum, Guid or string, so later edits to
          /// the grid item do not reach the baseline copy.
          /// </summary>
          public AgentListItem Clone()
             {
              return (AgentListItem)MemberwiseClone();
             }
         }// end of AgentListItem

       /// <summary>
       /// One ServerFolders row. LoadAgentsAsync rewrites DisplayName into the full "Parent\Child\"
       /// path.
       /// </summary>
       private class GroupDefintiion
         {
          public string DisplayName { get; set; }
          public string FolderName { get; set; }
          public Guid FolderId { get; set; }
          public Guid ParentFolderId { get; set; }
         }// end of GroupDefintiion

       #endregion Model

       //==========================================================================================
       // Controller
       //==========================================================================================
       #region Controller

       //======================================================================
       // Events
       //======================================================================
       #region Events ... Window_Loaded, AgentList_CollectionChanged, btnCancel_Click, btnUpdate_Click, CmdHelp_Executed

       private async void Window_Loaded(object sender, RoutedEventArgs e)
         {
          // Pattern used throughout this file: SPIEnter returns an index that the finally block
          // hands back to SPIExit. It stays 0 if SPIEnter itself throws.
          int RoutineIdx = 0;
          try
            {
             RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Window_Loaded");

             // Makes this window the binding source for the bulk fields, AgentList and the message
             // properties.
             DataContext = this;

             //=== Listen for collection changes ======================
             AgentList.CollectionChanged += AgentList_CollectionChanged;


             // LoadAgentsAsync raises m_LoadingAgentList, so the Clear and Add calls it makes on
             // AgentList are not treated as user edits.
             await LoadAgentsAsync();

             // Done ...
             return;
            }
          catch (Exception ex) { Globals.g_WPFThemes.DebugNotify(ex, this); }
          finally { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
         }//end of Window_Loaded

       /// <summary>
       /// Turns grid insertions and removals into change flags. Removing a row that was never saved
       /// just clears its flags. Removing a saved row marks its baseline clone as deleted, because
       /// the live item leaves AgentList and btnUpdate_Click then finds the deletion only through
       /// m_OriginalAgentList.
       /// </summary>
       private void AgentList_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
           {
            // Ignore the Clear and Add calls made by LoadAgentsAsync, otherwise every loaded agent
            // would look newly added.
            if (m_LoadingAgentList) return;

            if (e.NewItems != null)
              {
               foreach (AgentListItem Agent in e.NewItems)
                 {
                  Agent.IsAdded = true;
                  Agent.IsChanged = true;
                 }
              }

            if (e.OldItems != null)
               {
                foreach (AgentListItem Agent in e.OldItems)
                  {
                   if (Agent.IsAdded)
                     {
                      Agent.IsAdded = false;
                      Agent.IsChanged = false;
                     }
                   else
                     {
                      AgentListItem origValue = null;
                      // The baseline clone, not the removed live item, carries the deletion. If
                      // the ServerId is not in the baseline, nothing is marked.
                      if (m_OriginalAgentList.TryGetValue(Agent.ServerId, out origValue))
                        {
                         origValue.IsDeleted = true;
                         origValue.IsChanged = true;
                        }
                     }
                  }
               }

           EnableButtons();
          }//end of AgentList_CollectionChanged

       /// <summary>
       /// Acts as "discard edits and reload" while changes are pending. When EnableButtons has set
       /// the caption to "Close", it closes the window instead.
       /// </summary>
       private async void btnCancel_Click(object sender, RoutedEventArgs e)
         {
          int RoutineIdx = 0;
          try
            {
             RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".btnCancel_Click");

             // If we are in Close mode, this is not really a cancel.
             // In Close mode all the controls are disabled and the List Freezes which is really no good.
             if (btnCancel.Content==(object)"Close")
               {
                Close();
                return;
               }

             // Reloading replaces both AgentList and the baseline, which throws away every pending
             // add, edit and delete.
             await LoadAgentsAsync();
             return;
            }
          catch (Exception ex) { Globals.g_WPFThemes.DebugNotify(ex, this); }
          finally { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
         }//end of btnCancel_Click

       /// <summary>
       /// Reloads from the database. Any unsaved edits are lost, exactly as with Cancel.
       /// </summary>
       private async void btnRefresh_Click(object sender, RoutedEventArgs e)
         {
          int RoutineIdx = 0;
          try
            {
             RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".btnRefresh_Click");

             await LoadAgentsAsync();
             return;
            }
          catch (Exception ex) { Globals.g_WPFThemes.DebugNotify(ex, this); }
          finally { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
         }//end of btnRefresh_Click

       /// <summary>
       /// Commits all pending work. Validation and confirmation come first, then the live items
       /// (adds and updates), then the deletions recorded on the baseline clones, then a full
       /// reload. An exception from any step is reported by DebugNotify, which leaves the list
       /// unreloaded with the earlier writes already saved.
       /// </summary>
       private async void btnUpdate_Click(object sender, RoutedEventArgs e)
         {
          int RoutineIdx = 0;
          try
            {
             RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".btnUpdate_Click");

             //++++++++++++++++++++++++++++++++++++++++++
             // Get User Agreement
             //+++++++++++++++++++++++++++++++++++++++++++
             if (!await ValidateChangesAsync()) return;

             // Are we updating anything?
             bool HasBulkUpdates = !(string.IsNullOrEmpty(BulkUserName) && string.IsNullOrEmpty(_BulkPassword1) && !BulkPortNumber.HasValue && !BulkMegabitsPerSecond.HasValue);

             //---- Make the updates ----
             m_AgentReg1 = "";
             // Both values are reset on every run, so an empty bulk field leaves the stored
             // AgentReg values untouched instead of reusing an earlier run's input.
             m_AgentReg2 = "";
             if (!string.IsNullOrEmpty(BulkUserName)) m_AgentReg1 = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(BulkUserName, 1);
             if (!string.IsNullOrEmpty(_BulkPassword1)) m_AgentReg2 = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(_BulkPassword1, 2);

             //==== Loop through each item in our model ============
             foreach (AgentListItem Item in AgentList)
               {
                // Selected rows get the bulk values even if the user did not edit them. An
                // unselected, unchanged row is skipped.
                if (Item.IsChanged || (HasBulkUpdates && Item.IsSelected))
                  {
                   // UpdateAgentAsync either returns true or throws, so the early return is
                   // reached only if that contract changes.
                   if (!await UpdateAgentAsync(Item)) return;
                  }
               }

             //==== Handle the Deleted entries =======
             //  We don't need to call Update if it is a new row.
             foreach (AgentListItem Item in m_OriginalAgentList.Values)
               {
                // Only baseline clones with IsDeleted reach DeleteAgentAsync. Rows that were added
                // and then removed again never entered the baseline.
                if (Item.IsDeleted)
                  {
                   if (!await UpdateAgentAsync(Item)) return;
                  }
               }

             // The reload resets the flags and rebuilds the baseline from what was actually saved.
             await LoadAgentsAsync();
             return;
            }
          catch (Exception ex) { Globals.g_WPFThemes.DebugNotify(ex, this); }
          finally { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
         }//end of btnUpdate_Click

       /// <summary>
       /// Dispatches one item inside its own entity wrapper. Added items go to AddNewAgentAsync and
       /// deleted items go to DeleteAgentAsync. Otherwise the Servers row and its AgentConfigs rows
       /// are updated in place, the HubControls name is synced on rename, and the hub is notified
       /// when active. Exceptions are attached and rethrown to btnUpdate_Click.
       /// </summary>
       private async Task<bool> UpdateAgentAsync(AgentListItem AgentItem)
         {
          int RoutineIdx = 0;
          try
            {
             RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".UpdateAgentAsync");

             //---- Remembered our original item (if it exists) ----
             AgentListItem OriginalAgentItem = null;
             // The baseline copy is used after the save to tell whether the name changed. It is
             // null for items that were never loaded.
             m_OriginalAgentList.TryGetValue(AgentItem.ServerId, out OriginalAgentItem);

             using (var EntitiesWrapper= Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                 //++++++++++++++++++++++++++++
                 // Insert Record?
                 //+++++++++++++++++++++++++++++
                 if (AgentItem.IsAdded)
                   {
                    return await AddNewAgentAsync(AgentItem, EntitiesWrapper.MFTEntities);
                   }

                 //++++++++++++++++++++++++++++
                 // Delete Record?
                 //+++++++++++++++++++++++++++++
                 if (AgentItem.IsDeleted)
                   {
                    return await DeleteAgentAsync(AgentItem, EntitiesWrapper.MFTEntities);
                   }


                 //================================
                 if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg("Updating agent "+AgentItem.AgentName, true, true);

                 //+++++++++++++++++++++++++
                 // Load our database record
                 //+++++++++++++++++++++++++
                 var DbRecord = await SPIE.EntityHelper.ExecuteLinqQueryAsync(() =>
                            (from a in EntitiesWrapper.MFTEntities.Servers
                             where a.ServerId==AgentItem.ServerId
                             select a).FirstOrDefaultAsync(), "AgentRecord");

                 //---- Update the information ----
                 DbRecord.ServerName = AgentItem.AgentName;
                 DbRecord.IsEnabled = AgentItem.IsEnabled;
                 if (!string.IsNullOrEmpty(m_AgentReg1)) DbRecord.AgentReg1 = m_AgentReg1;
                 if (!string.IsNullOrEmpty(m_AgentReg2)) DbRecord.AgentReg2 = m_AgentReg2;
                 if (BulkMegabitsPerSecond.HasValue)
                   {
                    // Converts megabits per second to bytes per millisecond: Mbps*1,000,000 bits /
                    // 8 / 1000 ms gives Mbps*1000/8, so 8 Mbps becomes 1000.
                    DbRecord.SystemLimitBytesPerMS = (float) ((BulkMegabitsPerSecond.Value * 1000F) / 8.0F);
                   }

                 //------ Update config records ------
                 List<AgentConfig> AgentConfigs = await SPIE.EntityHelper.ExecuteLinqQueryAsync(() =>
                            (from a in EntitiesWrapper.MFTEntities.AgentConfigs
                             where a.AgentId==AgentItem.ServerId
                             select a).ToListAsync(), "AgentConfigRecords");
                 // Every config row for the agent gets the same access name and, if given, the
                 // same bulk port, keeping the rows consistent with each other.
                 foreach (AgentConfig cfg in AgentConfigs)
                   {
                    if (BulkPortNumber.HasValue) cfg.PortNumber = BulkPortNumber.Value;
                    if (cfg.ListenAccessName!=AgentItem.AgentAccessName)
                      {
                       cfg.ListenAccessName = AgentItem.AgentAccessName;
                      }
                   }

                 // Save changed
                 await Globals.g_cMFTDb.SaveChangesAsync(EntitiesWrapper.MFTEntities);

                 // Update our linked Hub to reflect the name change
                 if (OriginalAgentItem!=null && AgentItem.AgentName!=OriginalAgentItem.AgentName)
                   {
                    // HubControls keeps its own copy of ServerName keyed by ServerId, so a rename
                    // has to be pushed there too.
                    await Globals.g_cMFTDb.ExecuteSqlCommandAsync(EntitiesWrapper.MFTEntities, @"Update HubControls Set ServerName=@P0 Where ServerId=@P1 ",
                                       AgentItem.AgentName, AgentItem.ServerId);
                   }

                 //+++ Do we need to notify our Agent? +++
                 if (m_HubIsActive)
                    {
                     // KeyLong carries the ServerId, so the hub knows which server record to
                     // re-read.
                     Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId=Guid.NewGuid(), ChangeType=MFTDBUpdate.MFTDBUpdate_Types.Server, Flags=0, KeyLong=AgentItem.ServerId });
                    }

                 //+++ Done +++
                 NeedTreeRefresh = true;
                 return true;

                }/* end of using */

            }
          catch (Exception ex) { SPIBaseSource.SPI_AssertErrAttach(ex); throw; }
          finally { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
         }//end of UpdateAgentAsync

       /// <summary>
       /// Inserts a new Servers row and two AgentConfigs rows under an id handed out by the hub.
       /// The hub must be connected, which ValidateChangesAsync checks. Fields with no value from
       /// the grid get empty or zero defaults. Flags turn on enableShellNotify and
       /// copyConnectSecure. ProductUse is 4, so LoadAgentsAsync's (ProductUse &amp; 4) filter
       /// lists the new agent.
       /// </summary>
       private async Task<bool> AddNewAgentAsync(AgentListItem AgentItem,MFTDbHubLib.MftEntities EntitiesContext)
         {
          int RoutineIdx = 0;
          try
            {
             RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".AddNewAgentAsync");

             //========================
             if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg("Adding agent "+AgentItem.AgentName, true, true);

             //++++++++++++++++++++++++++
             // Load our IDX value
             //++++++++++++++++++++++++++
             MFTHubRequest HubRequest = new MFTHubRequest() { RequestType = MFTHubRequest.RequestTypes.NewServerId, DBGuid=Globals.g_cMFTDb.HubDBGuid };
             // The new ServerId comes from the hub's NewServerId request rather than from the
             // database, so an id is only issued while the hub answers.
             MFTHubResponse HubResponse = Globals.HubConnector.HubRequest(HubRequest);

             // Check for an error ...
             if (HubResponse.IsWarning) throw new SPIException(SPIBaseSource.cSPI, null, 0, HubResponse.Message, SPIBase.EventSeverity.Severe);

             //---------------
             int IDX = checked((int)HubResponse.RangeNext);
             //---------------

             // Define our new record ...
             Server NewServerRecord = new Server(){ 
                                                AgentOptions = 0,
                                                ServerId = IDX,
                                                ServerName = AgentItem.AgentName,
                                                SV_Type = 0,
                                                VersionMajor = 0,
                                                VersionMinor = 0,
                                                Provider = "",
                                                NetType = 0,
                                                NetSubType=0,
                                                SV_Flags=1,
                                                Security = "",
                                                Security2=0,
                                                DateChecked = LandaRia.SPIBase.DBDateZero,
                                                AgentReg1 = m_AgentReg1,
                                                AgentReg2 = m_AgentReg2,
                                                DomainName = "",
                                                Flags = (int)MFTEnums.Server_Flags.enableShellNotify|(int)MFTEnums.Server_Flags.copyConnectSecure,
                                                ServiceConfigFlags = 0,
                                                AgentTracePath = "",
                                                ServiceVersion = "",
                                                SendIPAddress = "",
                                                ClientId = "",
                                                CertFindType =(int)SPIComConfigLib.SPIComConfig.CertMatchWhere.SubjectName,
                                                CertMatchValue = "",
                                                LicensedUse = 0,
                                                DestLimitBytesPerMS = 0,
                                                SystemLimitBytesPerMS = 0,
                                                SystemLimitPercentOfNet = 1F,
                                                MaxDiskBusy = 0F,
                                                MaxFileCopies = 0,
                                                DBReg1 = "",
                                                DBReg2 = "",
                                                HubId = 0,
                                                IsEnabled = true, // You must enable it to work
                                                ProductUse = 4,
                                                StorageType = 0,
                                                StorageAccessName = "",
                                                FtpProfileId = Guid.Empty,
                                                HistoryRetention= 0,
                                                AlterUser = SPIBaseW.UserAndMachineNames,
                                                AlterDate = DateTime.UtcNow,
                                                AlterHubId = Globals.g_DBHubId
                                               };

             // Uses the same Mbps*1000/8 conversion as UpdateAgentAsync. Without a bulk value, the
             // limit stays at the 0 set above.
             if (BulkMegabitsPerSecond.HasValue)
               {
                NewServerRecord.SystemLimitBytesPerMS = (float)((BulkMegabitsPerSecond.Value * 1000F) / 8.0F);
               }

             // Insert our new record
             EntitiesContext.Servers.Add(NewServerRecord);

             //++++++++++++++++++++++++++++
             // Add any config records
             //++++++++++++++++++++++++++++
             AgentConfig NewConfig1 = new AgentConfig(){  AgentConfigId=Guid.NewGuid(),
                                                          AgentId=IDX,
                                                          BindingType=(int)ConnectionConfig.ListenBindingType.WCF,
                                                          EncryptionType=(int)ConnectionConfig.ConfigEncryptionType.DES,
                                                          Flags=0,
                                                          PortNumber=Globals.ConnectorSet.clsSPIComConfig.DefaultTCPPort,
                                                          ListenAccessName = AgentItem.AgentAccessName,
                                                          AlterDate = DateTime.UtcNow,
                                                          AlterUser = SPIBaseW.UserAndMachineNames,
                                                          AlterHubId = Globals.g_DBHubId
                                                        };
             EntitiesContext.AgentConfigs.Add(NewConfig1);

             AgentConfig NewConfig2 = new AgentConfig() { AgentConfigId=Guid.NewGuid(),
                                                          AgentId=IDX,
                                                          BindingType=(int)ConnectionConfig.ListenBindingType.WCF,
                                                          EncryptionType=(int)ConnectionConfig.DefaultConfigEncryptionType,
                                                          Flags=(int)SPIStdEnumLib.MFTEnums.AgentConfig_Flags.SecureWCF,
                                                          PortNumber=Globals.ConnectorSet.clsSPIComConfig.DefaultTCPPort,
                                                          ListenAccessName = AgentItem.AgentAccessName,
                                                          AlterDate = DateTime.UtcNow,
                                                          AlterUser = SPIBaseW.UserAndMachineNames,
                                                          AlterHubId = Globals.g_DBHubId
                                                        };
             EntitiesContext.AgentConfigs.Add(NewConfig2);


             // If we have a bulk port number assigned, use it!
             if (BulkPortNumber.HasValue)
               {
                // The bulk port overrides the default TCP port on both new config rows before they
                // are saved.
                NewConfig1.PortNumber = BulkPortNumber.Value;
                NewConfig2.PortNumber = BulkPortNumber.Value;
               }

             // Save our changes
             await Globals.g_cMFTDb.SaveChangesAsync(EntitiesContext);

             //+++ Do we need to notify our Agent? +++
             if (m_HubIsActive)
               {
                Globals.SendDbUpdateToHub(new MFTDBUpdate(){ChangeId=Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Server, Flags=0, KeyLong = NewServerRecord.ServerId});
               }


             NeedTreeRefresh = true;
             return true;
            }
          catch (Exception ex) { SPIBaseSource.SPI_AssertErrAttach(ex); throw; }
          finally { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
         }//end of AddNewAgentAsync

       /// <summary>
       /// Removes the agent's AgentConfigs rows and then its Servers row with raw SQL, rather than
       /// through tracked entities. It then tells the hub, with the Delete flag, when the hub is
       /// active. ValidateChangesAsync has already refused hub machines and machines that have root
       /// paths.
       /// </summary>
       private async Task<bool> DeleteAgentAsync(AgentListItem AgentItem,MFTDbHubLib.MftEntities EntitiesContext)
         {
          int RoutineIdx = 0;
          try
            {
             RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteAgentAsync");

             //==================
             if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg("Deleting agent "+AgentItem.AgentName, true, true);

             // Delete our Config records first
             await Globals.g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, @"Delete AgentConfigs Where AgentId=@P0 ", AgentItem.ServerId);

             // Now delete the Server records ...
             await Globals.g_cMFTDb.ExecuteSqlCommandAsync(EntitiesContext, @"Delete Servers Where ServerId=@P0 ", AgentItem.ServerId);

             //+++ Do we need to notify our Agent? +++
             if (m_HubIsActive)
               {
                Globals.SendDbUpdateToHub(new MFTDBUpdate(){ChangeId=Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Server, Flags=MFTDBUpdate.MFTDBUpdate_Flags.Delete, KeyLong=AgentItem.ServerId});
               }

             //+++ Done +++
             NeedTreeRefresh = true;
             return true;
            }
          catch (Exception ex) { SPIBaseSource.SPI_AssertErrAttach(ex); throw; }
          finally { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
         }//end of DeleteAgentAsync

       private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
          {
           //===========================================================
           // We are requesting to display our help file for this item
           //===========================================================
           Globals.DisplayHelpTopic("1082");
          }//end of CmdHelp_Executed

       private void Window_SizeChanged(object sender,SizeChangedEventArgs e)
          {
           //==========================================================
           // Size ourselves after changed - make sure we are on 
           // the screen and visible and predictable.
           //==========================================================
           WPFScreen.FitOntoScreen(this, e);
          }//end of Window_SizeChanged


       /// <summary>
       /// Marks each row the grid reports as deleted. CollectionChanged separately marks the
       /// matching baseline clone, and that clone is the one btnUpdate_Click acts on.
       /// </summary>
       private void gridAgents_Deleted(object sender, Telerik.Windows.Controls.GridViewDeletedEventArgs e)
         {
          foreach (AgentListItem Item in e.Items)
            {
             Item.IsDeleted = true;
            }
          EnableButtons();
         }//end of gridAgents_Deleted

       /// <summary>
       /// A committed row edit can change AgentName or AgentAccessName, so the change flags and the
       /// button state are recomputed.
       /// </summary>
       private void gridAgents_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
         {
          EnableButtons();
         }//end of gridAgents_RowEditEnded


       #endregion Events ... Window_Loaded, AgentList_CollectionChanged, btnCancel_Click, btnUpdate_Click, CmdHelp_Executed

       //======================================================================
       // Agent (private) methods
       //======================================================================
       #region Agent (private) methods ... LoadAgentsAsync, txtPassword_PasswordChanged, txtRepeatPassword_PasswordChanged, ValidateChangesAsync, EnableButtons
       //========================================================
       // LoadAgentsAsync
       //========================================================
       private async Task<bool> LoadAgentsAsync()
          {
           // Rebuilds the view from the database in four steps: query the agents, resolve folder
           // paths, fill in config and group details for each agent, then replace AgentList and
           // the baseline together. It returns false and reports the error if anything throws. The
           // finally block always clears m_LoadingAgentList.
           int RoutineIdx = 0;
           try
             {
              RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadAgentsAsync");
              // Raised before AgentList.Clear so AgentList_CollectionChanged ignores the rebuild.
              m_LoadingAgentList = true;

              using (var EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                 {
                  //++++++++++++++++++++++++
                  // Load our records ...
                  //++++++++++++++++++++++++
                  List<AgentListItem> AllAgents = await SPIE.EntityHelper.ExecuteLinqQueryAsync(() =>
                     (from s in EntitiesWrapper.MFTEntities.Servers.AsNoTracking()
                      where (s.ProductUse & 4)!=0 && s.StorageType==(int)MFTEnums.Storage_Types.Standard
                      orderby s.ServerName
                      select new AgentListItem
                         {
                          IsEnabled = s.IsEnabled,
                          ServerId = s.ServerId,
                          AgentName = s.ServerName,
                          AgentAccessName = "", // Filled in later
                          AgentVersion = s.ServiceVersion,
                          MachineGroup="", // Filled in later
                          ServerFolderId = s.ServerFolderId,
                          HubId = s.HubId,
                          Flags = (MFTEnums.Server_Flags)s.Flags
                         }).ToListAsync(), "AllAgents");


                  //++++++++++++++++++++++++
                  // Load our server folders
                  //++++++++++++++++++++++++
                  Dictionary<Guid,GroupDefintiion> CustomGroups =  SPIE.EntityHelper.ExecuteLinqQuery(() => 
                        EntitiesWrapper.MFTEntities.ServerFolders.Select(g => new GroupDefintiion 
                                      { 
                                       DisplayName = g.FolderName + "\\",
                                       FolderName = g.FolderName,
                                       FolderId = g.ServerFolderId,
                                       ParentFolderId = g.ParentServerFolderId
                                      })
                                     .ToDictionary(x => x.FolderId), "CustomGroups");
                  // Now fill in our display names including parents
                  foreach (GroupDefintiion g in CustomGroups.Values)
                    {
                     // Walks up the parents, prefixing each folder name. For root A, child B and
                     // grandchild C, C's DisplayName goes from "C\" to "B\C\" to "A\B\C\". Every
                     // ParentFolderId other than Guid.Empty must be a key in the dictionary, or
                     // the indexer throws.
                     Guid ParentId = g.ParentFolderId;
                     while (ParentId!=Guid.Empty)
                       {
                        GroupDefintiion Parent = CustomGroups[ParentId];
                        g.DisplayName = Parent.FolderName + "\\" + g.DisplayName;
                        ParentId = Parent.ParentFolderId;
                       }
                    }

                  //++++++++++++++++++++++
                  // Load our Configs
                  //++++++++++++++++++++++
                  foreach (AgentListItem AgentItem in AllAgents)
                    {
                     // One query per agent. Only the first AgentConfigs row returned supplies the
                     // access name and port, since the update and add paths keep all rows for an
                     // agent in step.
                     var ConfigInfo = await SPIE.EntityHelper.ExecuteLinqQueryAsync(() =>
                        (from a in EntitiesWrapper.MFTEntities.AgentConfigs
                         where a.AgentId==AgentItem.ServerId
                         select new { a.ListenAccessName,
                                      a.PortNumber })
                             .FirstOrDefaultAsync(), "ConfigInfo");

                     // If we found a config ...
                     if (ConfigInfo!=null)
                       {
                        AgentItem.AgentAccessName = ConfigInfo.ListenAccessName;
                        AgentItem.PortNumber = ConfigInfo.PortNumber;
                       }

                     //++++ Correct any bad entries ++++
                     if (string.IsNullOrEmpty(AgentItem.AgentAccessName))
                       {
                        // An agent with no config row, or an empty ListenAccessName, shows its own
                        // name as the access name.
                        AgentItem.AgentAccessName = AgentItem.AgentName;
                       }

                     // Finish our group definition (we have the name from before
                     // already in there ...
                     if (AgentItem.ServerFolderId!=Guid.Empty)
                       {
                        // The indexer throws if ServerFolderId names a folder that is missing from
                        // ServerFolders.
                        AgentItem.MachineGroup = CustomGroups[AgentItem.ServerFolderId].DisplayName + AgentItem.MachineGroup;
                       }
                     else if (AgentItem.HubId!=0)
                       {
                        AgentItem.MachineGroup = "Hubs\\" + AgentItem.MachineGroup;
                       }
                     else if ((AgentItem.Flags&MFTEnums.Server_Flags.enableAgentTasks)!=0)
                       {
                        AgentItem.MachineGroup = "Workstations\\" + AgentItem.MachineGroup;
                       }
                     else
                       {
                        AgentItem.MachineGroup = "Servers\\" + AgentItem.MachineGroup;
                       }
                    }
                  //-------------------------------------
                  // Load our data into our view
                  //--------------------------------------
                  AgentList.Clear();
                  // The grid and the baseline are cleared together, so every listed item has a
                  // baseline clone under the same ServerId.
                  m_OriginalAgentList.Clear();
                  foreach (AgentListItem Item in AllAgents)
                    {
                     AgentList.Add(Item);

                     //----- Copy our item into our original Dictionary ---
                     m_OriginalAgentList.Add(Item.ServerId, Item.Clone());
                    }
                 }/* end of using EntitiesContext */

              // Runs while the loading flag is still set. With fresh clones, every IsChanged comes
              // out false and the caption becomes "Close".
              EnableButtons();
              m_LoadingAgentList = false;
              return true;
             }
           catch (Exception ex)
              {
               Globals.g_WPFThemes.DebugNotify(ex, this);
               return false;
              }
           finally
             {
              m_LoadingAgentList = false;
              SPIBaseSource.cSPI.SPIExit(RoutineIdx);
             }
          }//end of LoadAgentsAsync


       /// <summary>
       /// Password boxes cannot be bound, so each change is copied into the bulk property, whose
       /// setter re-runs EnableButtons.
       /// </summary>
       private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
         {
          PasswordBox psb = (PasswordBox)sender;
          BulkPassword1 = psb.Password;
         }//end of txtPassword_PasswordChanged

       private void txtRepeatPassword_PasswordChanged(object sender, RoutedEventArgs e)
         {
          PasswordBox psb = (PasswordBox)sender;
          BulkPassword2 = psb.Password;
         }//end of txtRepeatPassword_PasswordChanged


       //========================================================
       // ValidateChanges ... Looks through all our changes 
       //                     and makes sure we have a valid 
       //                     set of changes
       //========================================================
       private async Task<bool> ValidateChangesAsync()
         {
          int RoutineIdx = 0;
          try
            {
             RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ValidateChangesAsync");

             //====================================
             List<string> NamesAdded = new List<string>();
             List<string> NamesDeleted = new List<string>();
             List<string> NamesUpdated = new List<string>();
             //====================================

             //----- Make sure our values are not null and trimmed ----
             _BulkUserName = (BulkUserName ?? "").Trim();
             _BulkPassword1 = (BulkPassword1 ?? "").Trim();
             // Writes the backing fields directly, so trimming does not trigger EnableButtons.
             // Null becomes "".
             _BulkPassword2 = (BulkPassword2 ?? "").Trim();

             //================= Sanity Checks ===================
             if (BulkPassword1 != BulkPassword2)
               {
                Globals.g_WPFThemes.DisplayAlert("Your two password values do not match. ", width: 400);
                return false;
               }
             // Are we updating anything?
             bool HasBulkUpdates = !(string.IsNullOrEmpty(BulkUserName) && string.IsNullOrEmpty(_BulkPassword1) && !BulkPortNumber.HasValue && !BulkMegabitsPerSecond.HasValue);

             //----- Flag all the selected agents in the view ------
             foreach (AgentListItem item in AgentList) item.IsSelected = false;
             // Only the rows selected at the moment Update is pressed receive the bulk values.
             foreach (AgentListItem item in gridAgents.SelectedItems) item.IsSelected = true;


             using (var EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                 {
                  //-----------------------------------
                  // Determine our Hub state ...
                  //------------------------------------
                  m_HubIsActive = await SPIE.EntityHelper.ExecuteLinqQueryAsync(() =>
                        EntitiesWrapper.MFTEntities.HubControls.Where( h => h.IsHub && h.IsActive).Select(h => true).FirstOrDefaultAsync(), "m_HubIsActive");               

                  //++++++++ Make sure our Hub is running if we are trying to add something ===
                  List<AgentListItem> NewAgents = AgentList.Where(a => a.IsAdded).ToList();
                  // Adding requires a live hub connection, because AddNewAgentAsync gets each new
                  // ServerId from the hub.
                  if (NewAgents.Count>0)
                     {
                      Globals.g_MainWindow.MFTMainControl.ConnectToHubStatusService();
                      if (!Globals.HubConnector.HubConnected)
                        {
                         Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can an agent. ",width: 400);
                         return false;
                        }

                      foreach(AgentListItem NewAgent in NewAgents)
                         {
                          //---------- Make sure our name is not duplciated in the list ------------
                          if (AgentList.Where(a => a.AgentNameUpper == NewAgent.AgentNameUpper && a!=NewAgent).Select(a => true).FirstOrDefault())
                             {
                              // This is a duplicate entry ....
                              Globals.g_WPFThemes.DisplayAlert($"'{NewAgent.AgentName}' is a duplicate computer name and must be removed from your list. ", width: 400);
                              return false;
                             }

                         }
                      /* end of new agents */
                     }

                  //================================================
                  // Loop through each item and check to see if 
                  // any deleted folders have a connection -
                  // if so, we need to stop the delete.
                  //================================================
                  foreach (AgentListItem AgentItem in m_OriginalAgentList.Values)
                    {
                     // Only baseline clones flagged by AgentList_CollectionChanged are checked for
                     // deletion. Any one failing rule blocks the whole update.
                     if (AgentItem.IsDeleted)
                       {
                        //-------------- Test #1 ------------------
                        if (AgentItem.HubId!=0)
                          {
                           Globals.g_WPFThemes.DisplayAlert($"You cannot delete the {AgentItem.AgentName} Hub machine. ", width: 400);
                           return false;
                          }
                        //-------------- Test #2 ------------------
                        List<string> DirNames = await SPIE.EntityHelper.ExecuteLinqQueryAsync(() =>
                            EntitiesWrapper.MFTEntities.StandardRoots.Where(r => r.ServerId==AgentItem.ServerId).Select(r => r.RootName).ToListAsync(), "RootReferences");
                        // Any StandardRoots row for this ServerId blocks the delete, and the alert
                        // lists those root names.
                        if (DirNames.Count>0)
                          {
                           Globals.g_WPFThemes.DisplayAlert("You cannot delete a machine that has Root Path references. "
                                               +$"'{AgentItem.AgentName}' is referenced by "+string.Join(", ", DirNames)+". ", width: 400);
                           return false;
                          }

                        NamesDeleted.Add(AgentItem.AgentName);
                       }
                    }

                  //---- Check all the properties of our items in our list -------
                  foreach (AgentListItem AgentItem in AgentList)
                    {
                     // Deleted grid items are skipped. Rows that are neither changed nor selected
                     // while bulk values are given are not checked or counted.
                     if (!AgentItem.IsDeleted)
                       {
                        //===========================================================
                        if (AgentItem.IsChanged || (AgentItem.IsSelected && HasBulkUpdates))
                          {
                           //-------------- Test #3 ----------------
                           AgentItem.AgentName=(AgentItem.AgentName ?? "").Trim();
                           AgentItem.AgentAccessName=(AgentItem.AgentAccessName ?? "").Trim();
                           if (string.IsNullOrEmpty(AgentItem.AgentName))
                             {
                              Globals.g_WPFThemes.DisplayAlert("One or more agent names are missing. ", width: 400);
                              return false;
                             }

                           //--------------  Test #4 -----------------
                           // have that name changed?  if so, we need
                           // to warn what the impacts are.
                           //------------------------------------------
                           AgentListItem OrigItem = null;
                           if (m_OriginalAgentList.TryGetValue(AgentItem.ServerId, out OrigItem))
                             {
                              // We will check to see if we are in use ...
                              List<string> DirNames = await SPIE.EntityHelper.ExecuteLinqQueryAsync(() =>
                                 EntitiesWrapper.MFTEntities.StandardRoots.Where(r => r.ServerId==AgentItem.ServerId).Select(r => r.RootName).ToListAsync(), "RootReferences");

                              // A rename is blocked only when all three hold: the agent is
                              // enabled, it has root references, and the hub is active.
                              if (!AgentItem.AgentNameUpper.Equals(OrigItem.AgentNameUpper, StringComparison.InvariantCultureIgnoreCase) 
                                  && AgentItem.IsEnabled && DirNames.Count>0
                                  && m_HubIsActive)
                                 { 
                                  Globals.g_WPFThemes.DisplayAlert($"You cannot change the computer name of '{AgentItem.AgentName}' to '{OrigItem.AgentName}' while the agent is enabled and the Hub service is running. ", width: 400);
                                  return false;
                                 }

                             }

                           //------------ Test #5 check for newly added entries (we need a valid user name) -----
                           if (AgentItem.IsAdded)
                             {
                              // Make sure our user name is specified!
                              if (string.IsNullOrEmpty(BulkUserName) || string.IsNullOrEmpty(_BulkPassword1))
                                {
                                 Globals.DisplayAlert("You must specify a user name a password when " +
                                                   "adding a new agent. ", Width: 400);
                                 return false;
                                }

                              // -------------  Test #5 ---------------
                              // Our name is not duplicated in the main list? 
                              //-------------------------------------------
                              if (AgentList.Where(a=> a.AgentNameUpper==AgentItem.AgentNameUpper && a.ServerId!=AgentItem.ServerId).Select(a => true).FirstOrDefault())
                                {
                                 Globals.DisplayAlert($"You cannot add the agent '{AgentItem.AgentName}' because it already exists. "
                                         + "The duplicate name is being removed from your list. ", Width: 400);
                                 // Remove the duplicate now that the user is aware ...
                                 AgentList.Remove(AgentItem);
                                 return false;
                                }

                              NamesAdded.Add(AgentItem.AgentName);
                             }
                           else
                             {
                              //------------------------
                              NamesUpdated.Add(AgentItem.AgentName);
                             }

                          }// end of if isChanged
                       }/* end of if !IsDeleted */

                    }/* end of for each AgentList */

                 }/* end of using EntitiesContext */

              //========= Make sure we want to continue ===============
              if (NamesAdded.Count==0 && NamesDeleted.Count==0 && NamesUpdated.Count==0) return true;

              //------- Build a message -----------
              StringBuilder sb = new StringBuilder(4096);
              sb.Append("Updates pending: ");
              if (NamesDeleted.Count>0)
                {
                 sb.Append(Environment.NewLine + "Agents being deleted: ");
                 sb.Append(string.Join(", ", NamesDeleted));
                }
              if (NamesAdded.Count>0)
                {
                 sb.Append(Environment.NewLine + "Agents being added: ");
                 sb.Append(string.Join(", ", NamesAdded));
                }
              if (NamesUpdated.Count>0) 
                {
                 sb.Append(Environment.NewLine + "Agents being updated: ");
                 sb.Append(string.Join(", ", NamesUpdated));
                }

              sb.Append(Environment.NewLine + Environment.NewLine + "Do you want to make these changes? ");
              // Confirm defaults to yes. Declining returns false, so no writes happen even though
              // the names were already trimmed in place.
              if (!Globals.g_WPFThemes.DisplayConfirm(sb.ToString(),width:400,defaultValue:true)) return false;

             // We are good to go!
             return true;
            }
          catch (Exception ex)
             {
              Globals.g_WPFThemes.DebugNotify(ex, this);
              return false;
             }
          finally { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
         }//end of ValidateChangesAsync

       //========================================================
       // EnableButtons ... Determines what buttons are valid.
       //========================================================
       private void EnableButtons()
         {
          // Starts disabled and is switched on by any of three sources: selected rows with a bulk
          // value entered, a changed live item, or a deleted baseline item.
          btnUpdate.IsEnabled = false;

          // If we have any selections, check to see if 
          // any bulk updates or changes 
          if (gridAgents.SelectedItems.Count>0)
            {
             // Here the repeat password counts and whitespace-only input counts as empty, unlike
             // the HasBulkUpdates tests elsewhere.
             if (!(string.IsNullOrWhiteSpace(BulkUserName)
                   && string.IsNullOrWhiteSpace(BulkPassword1)
                   && string.IsNullOrWhiteSpace(BulkPassword2)
                   && !BulkPortNumber.HasValue
                   && !BulkMegabitsPerSecond.HasValue))
                {
                 btnUpdate.IsEnabled = true;
                }
            }


          // Check to see if we have any changed or new or deleted entries

          foreach (AgentListItem Agent in AgentList)
            {
             AgentListItem OriginalAgent = null;
             // IsChanged is recomputed from the name and access name only, overwriting whatever
             // the collection handler set. A row with no baseline entry is treated as new.
             if (m_OriginalAgentList.TryGetValue(Agent.ServerId, out OriginalAgent))
               {
                // we need to check the properties we can change
                Agent.IsChanged = Agent.AgentName!=OriginalAgent.AgentName
                                || Agent.AgentAccessName!=OriginalAgent.AgentAccessName;
               }
             else
               {
                // this belongs to a new Agent
                Agent.IsAdded = true;
                Agent.IsChanged = true;
               }

             // A deleted live row always counts as changed, whatever its field values are.
             if (Agent.IsDeleted) Agent.IsChanged = true;

             if (Agent.IsChanged) btnUpdate.IsEnabled = true;

            }/* end of loop through our agents */


          //-------------------------------------------------------------
          // Check if we have any entries that have been deleted
          //  - this is a special case because the user has already
          //    deleted these entries and they are not in our AgentList
          //-------------------------------------------------------------
          if (!btnUpdate.IsEnabled)
            {
             // Saved rows removed from the grid exist only as baseline clones, so they have to be
             // searched for separately.
             foreach (AgentListItem Agent in m_OriginalAgentList.Values)
               {
                if (Agent.IsDeleted)
                  {
                   btnUpdate.IsEnabled = true;
                   break;
                  }
               }
            }

          // The caption doubles as a mode flag: btnCancel_Click closes the window when it reads
          // "Close" and reloads otherwise.
          if (btnUpdate.IsEnabled) btnCancel.Content="Cancel";
                              else btnCancel.Content="Close";

         }//end of EnableButtons

       #endregion Agent (private) methods ... LoadAgentsAsync, txtPassword_PasswordChanged, txtRepeatPassword_PasswordChanged, ValidateChangesAsync, EnableButtons


       #endregion Controller
      }
   }
