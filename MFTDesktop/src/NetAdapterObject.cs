/*
 * Builds and edits, per agent, the list of network adapters the agent listens on, merging the
 * local machine's interfaces with the rows stored in the AgentAdapters table. AllAdapters must run
 * first, because it fills the static list and listener that IsSelected, SelectedAdapterString and
 * ApplyChanges read. Each entry wraps one AgentAdapter entity and keeps its tri-state selection in
 * that entity's Flags bits, so edits in the UI change the entity in place. One extra entry per
 * interface type lets a whole type be chosen, and choosing it clears the choice on that type's
 * individual adapters. ApplyChanges then turns the differences into inserts, flag updates and
 * deletes on the context.
 */
namespace MFTDesktop {
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Text;
    using System.Windows;
    using MFTDbHubLib;
    using WelreRix;
    using LandaRia;
    using SPIStdBaseWLib;
    using SPIComConfigLib;

    public class NetAdapterObject : INotifyPropertyChanged {
        private const string ModuleName = "NetAdapterObject";
        
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) {

            if(PropertyChanged != null) { 
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        private MFTDbHubLib.AgentAdapter m_AgentAdapter;
        /// <summary>
        /// Shared by all instances and replaced on each AllAdapters call; the IsSelected setter
        /// calls it after each change.
        /// </summary>
        private static ListenObject m_ListenObject;
        /// <summary>
        /// The list last built by AllAdapters; SelectedAdapterString and ApplyChanges return early
        /// while it is null, and the type-level cascade in IsSelected walks it.
        /// </summary>
        private static ObservableCollection<NetAdapterObject> _AllAdapters;

        /// <summary>
        /// Returns one entry per interface type plus one per adapter, ordered by description
        /// ignoring case, and also stores the result in _AllAdapters. Stored rows are matched to
        /// interfaces by AdapterId ignoring case; interfaces with no row get a fresh entity with a
        /// new GUID that is not added to the context here.
        /// </summary>
        public static ObservableCollection<NetAdapterObject> AllAdapters(int AgentId, ListenObject ListenObject, MFTDbHubLib.MftEntities EntitiesContext) {

            ObservableCollection<NetAdapterObject> NetAdapterList = null;
            int nEntryId = 0;
            try {
                nEntryId = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Level2);

                m_ListenObject = ListenObject;

                NetAdapterList = new ObservableCollection<NetAdapterObject>();

                var DefinedAdapters = EntityHelper.ExecuteLinqQuery<List<AgentAdapter>>(() => EntitiesContext.AgentAdapters.Where(a => a.AgentId == AgentId).ToList(), "DefinedAdapters");

                bool bIsAnyAdapterSelected = false;

                // Keys are compared with OrdinalIgnoreCase; SortedList.Add throws on a repeated
                // key, so two adapters with the same name and description end the call through the
                // catch below.
                SortedList<string, NetAdapterObject> SortedNetAdapterList = new SortedList<string, NetAdapterObject>(16, StringComparer.OrdinalIgnoreCase);

                HashSet<NetworkInterfaceType> InterfaceCache = new HashSet<NetworkInterfaceType>();
                NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
                foreach(NetworkInterface Adapter in nis) {
                    // Loopback and tunnel interfaces are never offered, neither as adapters nor as
                    // a type entry.
                    switch(Adapter.NetworkInterfaceType) {
                        case NetworkInterfaceType.Loopback:
                        case NetworkInterfaceType.Tunnel:
                            continue;
                    }

                    // Only the first adapter of each type creates the type entry, e.g. two
                    // Ethernet adapters give one "Adapter Type: Ethernet" entry.
                    if(InterfaceCache.Contains(Adapter.NetworkInterfaceType) == false) { 
                        InterfaceCache.Add(Adapter.NetworkInterfaceType);
                        string TypeId = "Adapter Type: " + Adapter.NetworkInterfaceType.ToString();
                        AgentAdapter TypeAdapter = DefinedAdapters.Where(a => a.AdapterId.ToUpper() == TypeId.ToUpper()).FirstOrDefault();
                        bool bTypeIsFromDatabase = false;
                        if(TypeAdapter == null) { 
                            TypeAdapter = new AgentAdapter();
                            TypeAdapter.AdapterId = TypeId;
                            TypeAdapter.AdapterName = TypeId;
                            TypeAdapter.AgentAdapterId = Guid.NewGuid();
                            TypeAdapter.AgentId = AgentId;
                            TypeAdapter.AlterDate = DateTime.UtcNow;
                            TypeAdapter.AlterHubId = 0;
                            TypeAdapter.AlterUser = SPIBaseW.UserAndMachineNames;
                            // The IsSelected cascade tells type entries from real adapters by this
                            // bit.
                            TypeAdapter.Flags = (int)NetAdapterConfig.NetAdapter_Flags.Adapter_Type;
                            TypeAdapter.NetworkInterfaceType = (int)Adapter.NetworkInterfaceType;
                        } else {
                            bTypeIsFromDatabase = true;
                        }
                        NetAdapterObject TypeObj = new NetAdapterObject(TypeAdapter, bTypeIsFromDatabase);
                        bIsAnyAdapterSelected |= TypeObj.IsSelected != null;
                        // The leading space makes the type entry sort ahead of descriptions that
                        // start with a letter or digit, since space is lower in ordinal order.
                        SortedNetAdapterList.Add(" " + TypeId, TypeObj);
                    }


                    AgentAdapter ExistingAdapter = DefinedAdapters.Where(a => a.AdapterId.ToUpper() == Adapter.Id.ToUpper()).FirstOrDefault();
                    bool bIsFromDatabase = false;
                    if(ExistingAdapter == null) {
                        ExistingAdapter = new AgentAdapter();
                        ExistingAdapter.AdapterId = Adapter.Id;
                        ExistingAdapter.AdapterName = Adapter.Name + " " + Adapter.Description;
                        ExistingAdapter.AgentAdapterId = Guid.NewGuid();
                        ExistingAdapter.AgentId = AgentId;
                        ExistingAdapter.AlterDate = DateTime.UtcNow;
                        ExistingAdapter.AlterHubId = 0;
                        ExistingAdapter.AlterUser = SPIBaseW.UserAndMachineNames;
                        // A new adapter starts with no bits set, so IsSelected reads null until
                        // the user chooses.
                        ExistingAdapter.Flags = 0;
                        ExistingAdapter.NetworkInterfaceType = (int)Adapter.NetworkInterfaceType;
                    } else {
                        bIsFromDatabase = true;
                    }

                    NetAdapterObject ai = new NetAdapterObject(ExistingAdapter, bIsFromDatabase);
                    bIsAnyAdapterSelected |= ai.IsSelected != null;

                    SortedNetAdapterList.Add(ai.Description, ai);
                }
                
                foreach(NetAdapterObject ai in SortedNetAdapterList.Values) { 
                    NetAdapterList.Add(ai);
                }

                _AllAdapters = NetAdapterList;

            } catch(Exception e) {
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;
            } finally { 
                SPIBaseSource.cSPI.SPIExit(nEntryId);
            }
            return NetAdapterList;
        }


        public string Description {
            get {
                return m_AgentAdapter.AdapterName;
            }
        }
        
        /// <summary>
        /// Tri-state read from Flags: Adapter_IsSelected gives true, otherwise Adapter_IsDeselected
        /// gives false, otherwise null; if both bits were set, true wins.
        /// </summary>
        public bool? IsSelected {
            get {
                if((Flags & NetAdapterConfig.NetAdapter_Flags.Adapter_IsSelected) != 0) {
                    return true;
                } else if((Flags & NetAdapterConfig.NetAdapter_Flags.Adapter_IsDeselected) != 0) {
                    return false;
                } else {
                    return null;
                }
            }
            set {
                 // The setter clears both bits for null, or sets one and clears the other, keeping
                 // every other bit; e.g. Adapter_Type|Adapter_IsDeselected set to true becomes
                 // Adapter_Type|Adapter_IsSelected.
                 NetAdapterConfig.NetAdapter_Flags CurrentFlags = this.Flags;
                 NetAdapterConfig.NetAdapter_Flags NewFlags = this.Flags;

                 if(value == null) {
                     NewFlags &= ~(NetAdapterConfig.NetAdapter_Flags.Adapter_IsSelected | NetAdapterConfig.NetAdapter_Flags.Adapter_IsDeselected);
                 } else { 
                     if(value == true) {
                         NewFlags &= ~NetAdapterConfig.NetAdapter_Flags.Adapter_IsDeselected;
                         NewFlags |= NetAdapterConfig.NetAdapter_Flags.Adapter_IsSelected;
                     } else{
                         NewFlags &= ~NetAdapterConfig.NetAdapter_Flags.Adapter_IsSelected;
                         NewFlags |= NetAdapterConfig.NetAdapter_Flags.Adapter_IsDeselected;
                     }
                 }
                 // Nothing is raised or propagated when the bits are unchanged, which also stops
                 // the cascade below from repeating.
                 if(NewFlags != CurrentFlags) { 
                    // Choosing or rejecting a type entry resets each individual adapter of that
                    // interface type to null, so the type decision applies instead; each reset
                    // goes through this setter and notifies the listener on its own. Setting a
                    // type back to null leaves its adapters alone.
                    if((this.Flags & NetAdapterConfig.NetAdapter_Flags.Adapter_Type) != 0 && value != null) { 
                        foreach(NetAdapterObject ai in _AllAdapters) {
                            if((ai.Flags & NetAdapterConfig.NetAdapter_Flags.Adapter_Type) == 0 && ai.m_AgentAdapter.NetworkInterfaceType == m_AgentAdapter.NetworkInterfaceType) {
                                ai.IsSelected = null;
                            }
                        }
                    }

                    this.Flags = NewFlags;

                    OnPropertyChanged("IsSelected");

                    // Runs after the flags are stored, including after each cascaded reset.
                    m_ListenObject.SelectedAdaptersChanged();
                }
            }
        }
        
        /// <summary>
        /// Selection at construction, as loaded or new; ApplyChanges compares against it to skip
        /// unchanged entries.
        /// </summary>
        private bool? OriginalIsSelected { get; set; }

        private bool ExistsInDatabase { get; set; }
        
        public NetAdapterConfig.NetAdapter_Flags Flags {
            get {
                return (NetAdapterConfig.NetAdapter_Flags)m_AgentAdapter.Flags;
            }
            
            // Writes straight into the wrapped entity, so ApplyChanges later sees the new value;
            // the Flags notice is raised only on an actual change.
            private set {
                if((int)value != m_AgentAdapter.Flags) {
                    m_AgentAdapter.Flags = (int)value;
                    OnPropertyChanged("Flags");
                }
            }
        }


        internal NetworkInterfaceType NetworkInterfaceType {
            get {
                return (NetworkInterfaceType)m_AgentAdapter.NetworkInterfaceType;
            }
        }

        public string AdapterId {
            get{ 
                return m_AgentAdapter.AdapterId;
            }
        }

        public NetAdapterObject(MFTDbHubLib.AgentAdapter AgentAdapter, bool FromDB) { 
            m_AgentAdapter = AgentAdapter;
            OriginalIsSelected = this.IsSelected;
            this.ExistsInDatabase = FromDB;
        }


        /// <summary>
        /// One token per entry in list order: the AgentAdapterId GUID, then S for selected, D for
        /// deselected or nothing, then a bar, e.g. "guid1S|guid2|". Empty before AllAdapters has
        /// run.
        /// </summary>
        public static string SelectedAdapterString {
            get {
                
                if(_AllAdapters == null) { 
                    return "";
                }

                StringBuilder sb = new StringBuilder(2048);
                foreach(NetAdapterObject ai in _AllAdapters) {
                    sb.Append(ai.m_AgentAdapter.AgentAdapterId.ToString());
                    if((ai.Flags & NetAdapterConfig.NetAdapter_Flags.Adapter_IsSelected) != 0) {
                        sb.Append("S");
                    } else if((ai.Flags & NetAdapterConfig.NetAdapter_Flags.Adapter_IsDeselected) != 0) {
                        sb.Append("D");
                    }
                    sb.Append("|");
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// After the options window is set with the adapter selections and the user clicks the apply button, this call puts the changes into the database. 
        /// </summary>
        static public void ApplyChanges(int AgentId, MFTDbHubLib.MftEntities EntitiesContext) {
            
            // Nothing to write if AllAdapters was never called.
            if(_AllAdapters == null) { 
                return;
            }

            int nEntryId = 0;
            try {
                nEntryId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyChanges", LandaRia.SPIBase.EnterExitTraceLevels.Level2);

                // The agent's rows are read again to find which entries already have a row.
                var DefinedAdapters = EntityHelper.ExecuteLinqQuery<List<AgentAdapter>>(() => EntitiesContext.AgentAdapters.Where(a => a.AgentId == AgentId).ToList(), "DefinedAdapters");

                // Update from memory to database.  Insert or delete inside database.
                foreach(NetAdapterObject AdapterObj in _AllAdapters) {
                    // Entries unchanged since load are skipped: both null, or both set and equal.
                    // A change from or to null still goes on.
                    if(AdapterObj.IsSelected == null && AdapterObj.OriginalIsSelected == null) {
                        continue;
                    } else if((AdapterObj.IsSelected != null && AdapterObj.OriginalIsSelected != null) && (AdapterObj.IsSelected == AdapterObj.OriginalIsSelected)) {
                        continue;
                    }

                    // Matched by AgentAdapterId; new entries got a fresh GUID, so they never match
                    // and are added below.
                    AgentAdapter AgentAdapter = DefinedAdapters.Where(a => a.AgentAdapterId == AdapterObj.m_AgentAdapter.AgentAdapterId).FirstOrDefault();
                    if(AgentAdapter != null) {
                        // The row exists but the entry now has neither selection bit, so the row
                        // is removed; otherwise only its Flags are copied.
                        if((AdapterObj.Flags & (NetAdapterConfig.NetAdapter_Flags.Adapter_IsSelected | NetAdapterConfig.NetAdapter_Flags.Adapter_IsDeselected)) == 0) { 
                            //AgentAdapter already exists in database, but we no longer wish it to be included in listen coverage, delete it.
                            EntitiesContext.AgentAdapters.Remove(AgentAdapter);
                        } else {
                            AgentAdapter.Flags = (int)AdapterObj.Flags;
                        }
                    } else { 
                        // Adds the wrapped entity itself, carrying the flags set through
                        // IsSelected.
                        EntitiesContext.AgentAdapters.Add(AdapterObj.m_AgentAdapter);
                    }
                }

                // Now, delete items which are in database that no longer exist in current NetworkInterface.
                foreach(AgentAdapter DefinedAdapter in DefinedAdapters) {
                    // Removes the agent's rows that no entry in _AllAdapters has, e.g. an adapter
                    // no longer on the machine, skipping rows already marked Deleted above.
                    // SaveChanges is not called here, so all changes stay pending in
                    // EntitiesContext until the caller saves.
                    if(EntitiesContext.Entry(DefinedAdapter).State != System.Data.Entity.EntityState.Deleted && (_AllAdapters.Where(c => c.m_AgentAdapter.AgentAdapterId == DefinedAdapter.AgentAdapterId).Select(c => true).FirstOrDefault() == false)) {
                        EntitiesContext.AgentAdapters.Remove(DefinedAdapter);
                    }
                }
                
            } catch(Exception e) {
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;
            } finally {
                SPIBaseSource.cSPI.SPIExit(nEntryId);
            }
        }
    }
}
