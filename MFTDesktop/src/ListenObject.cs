/*
 * Represents one stored listener configuration (an AgentConfig row of a server) as an editable
 * desktop object with property tabs, a creation wizard, validation, save, delete and a connection
 * test. SetOriginalValues copies the row into private fields and caches their starting values, the
 * property setters change only those fields and raise notifications, and ApplyUpdates copies back
 * just the properties named in m_ChangedHash before saving. After a save or delete, a change
 * message keyed by the agent id goes to the hubs. Network adapter details load lazily, and only
 * when the parent server is the hub record of the local machine.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using LandaRia;

using SPIStdBaseWLib;


using MFTDbHubLib;

using SPIStdEnumLib;

using MFTConnectorLib;
using JalmeDor;

using MFTObjSecurityLib;

using WelreRix;

namespace MFTDesktop
{
    /// <summary>
    /// Between SetOriginalValues and ApplyUpdates the m_ fields, not m_AgentConfigEntity, hold the
    /// edited values. The entity changes only inside ApplyUpdates, so CancelUpdates can restore the
    /// fields by reading the entity again.
    /// </summary>
    public class ListenObject : MFTObject
    {
        /// <summary>
        /// Prefix for the SPIEnter trace names, which are built as ModuleName + "." + method name,
        /// for example "ListenObject.ApplyUpdates".
        /// </summary>
        private const string ModuleName = "ListenObject";

        #region Private Variables

        /// <summary>
        /// The row being edited. RefreshAgentConfigEntity and CreateNewListenConfig replace it, and
        /// a reload sets it to null when the row no longer exists.
        /// </summary>
        private AgentConfig m_AgentConfigEntity;

        /// <summary>
        /// Set only while CreateWithWizard shows its dialog and cleared in that method's finally
        /// block. RunWizard uses it as the owner of its alerts, and TestThisConnection hands it to
        /// the connection test.
        /// </summary>
        private WizardWindow m_WizardWindow;

        /// <summary>
        /// Id of the owning server. It is compared with Servers.ServerId in every query here and is
        /// written to AgentConfig.AgentId.
        /// </summary>
        private int m_AgentId;
        private int m_PortNumber;
        /// <summary>
        /// Holds a BindingTypes value as an int, stored in the entity's BindingType column.
        /// </summary>
        private int m_Protocol;
        private MFTEnums.EncryptionTypes m_EncryptionType;
        private bool m_AnnounceToDiscovery;
        private bool m_OmitAsDefaultConnection;
        private bool m_UseForConfiguration;
        /// <summary>
        /// Kept trimmed of spaces by the ListenAccessName setter. It starts empty, and
        /// SetOriginalValues overwrites it from the entity.
        /// </summary>
        private string m_ListenAccessName = "";

        /// <summary>
        /// Non-hub layout is the default until the NetAdapters getter runs and finds that the
        /// parent server is the local hub.
        /// </summary>
        private Visibility _NetAdaptersHubVisibility = Visibility.Collapsed;
        private Visibility _NetAdaptersNonHubVisibility = Visibility.Visible;

        /// <summary>
        /// Null means "not loaded yet". The NetAdapters getter fills it on first read, and
        /// SetOriginalValues resets it to force a reload.
        /// </summary>
        private ObservableCollection<NetAdapterObject> _NetAdapters;

        #endregion


        /// <summary>
        /// Throws if m_AgentConfigEntity is null, which can happen after RefreshAgentConfigEntity
        /// reloads a row that was deleted.
        /// </summary>
        public Guid AgentConfigId
        {
            get { return m_AgentConfigEntity.AgentConfigId; }
        }


        /// <summary>
        /// Opens a database context on every read to look up the parent server's name. Example:
        /// ObjectName "Main", access name "GATEWAY2" and server "Server1" give "Main (GATEWAY2)",
        /// while access name "server1" gives just "Main".
        /// </summary>
        public override string TreeNodeText
        {
            get
            {
                string sTreeNodeText = null;

                sTreeNodeText = ObjectName;

                #region Append Computer Name
                using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities; /* make Linq less verbose */

                    string sListenerServerName = EntityHelper.ExecuteLinqQuery(
                        () => EntitiesContext.Servers.Where(s => s.ServerId == AgentId).Select(s => s.ServerName).FirstOrDefault(),
                        "ServerComputerName");

                    // The suffix is added only when the access name and server name are both
                    // non-empty and differ when compared upper-case.
                    if ((ListenAccessName ?? "").Length > 0)
                    {
                        if ((sListenerServerName ?? "").Length > 0) // It is possible that the m_ServerEntity isn't set up yet when this property is called.
                        {
                            if ((ListenAccessName.ToUpperInvariant() != sListenerServerName.ToUpperInvariant()))
                            {
                                sTreeNodeText += " (" + ListenAccessName + ")";
                            }
                        }
                    }
                }
                #endregion

                return sTreeNodeText;
            }
        }



        /// <summary>
        /// ParentServerId is stored first, but RefreshAgentConfig then calls SetOriginalValues,
        /// which replaces m_AgentId with the entity's AgentId whenever an entity was passed.
        /// Exceptions are reported and swallowed, so construction always completes.
        /// </summary>
        public ListenObject(AgentConfig AgentConfigEntity, int ParentServerId, SPIEnums.PermissionGrantedFlags PermissionsGranted)
        {
            int iRC = 0;
            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);
                m_AgentConfigEntity = AgentConfigEntity;
                m_AgentId = ParentServerId;
                Permissions = PermissionsGranted;
                // Sets the icon name before any values load.
                SetObjectImageName();
                RefreshAgentConfig(false);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }


        /// <summary>
        /// With an entity argument, that entity is adopted as-is. Without one, the current row is
        /// reloaded by AgentConfigId. Either way, fields and tabs are rebuilt and change events are
        /// raised.
        /// </summary>
        public void RefreshAgentConfigEntity(AgentConfig NewEntity = null)
        {
            if (NewEntity != null)
            {
                m_AgentConfigEntity = NewEntity;
            }
            else
            {
                using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities; /* make Linq less verbose */

                    // AsNoTracking returns a detached entity, so ApplyUpdates or DeleteItem can
                    // attach it to their own new context. When no row matches, FirstOrDefault
                    // yields null and the field values are left as they were.
                    m_AgentConfigEntity = EntityHelper.ExecuteLinqQuery(
                        () => EntitiesContext.AgentConfigs.AsNoTracking().Where(a => a.AgentConfigId == m_AgentConfigEntity.AgentConfigId).FirstOrDefault(),
                        nameof(m_AgentConfigEntity));
                }
            }
            // Passing true makes each cached value raise a change event, so bound controls show
            // the reloaded data.
            RefreshAgentConfig(true);
        }


        /// <summary>
        /// Rebuilds the field values (when an entity exists) and the tab list. The constructor
        /// calls it without change events, and RefreshAgentConfigEntity calls it with them.
        /// </summary>
        private void RefreshAgentConfig(bool RaiseChangeEventas = false)
        {
            // Need this to be at top or the Property Grid wants to edit on the fly with the control set to ReadWrite if we are immediatly
            // called on an Update.
            NameIsReadOnly = true;

            if (m_AgentConfigEntity != null)
            {
                SetOriginalValues(false, RaiseChangeEventas);
            }

            // Runs even when the entity is null, so the tab list is always rebuilt.
            SetUIProperties();
        }


        #region Properties

        /// <summary>
        /// This setter and the ones below raise a notification only when the new value differs from
        /// the current one, so assigning the same value again raises nothing.
        /// </summary>
        public int AgentId
        {
            get { return m_AgentId; }
            set
            {
                if (value != m_AgentId)
                {
                    m_AgentId = value;
                    OnPropertyChanged(nameof(AgentId));
                }
            }
        }




        public int PortNumber
        {
            get { return m_PortNumber; }
            set
            {
                if (value != m_PortNumber)
                {
                    m_PortNumber = value;
                    OnPropertyChanged(nameof(PortNumber));
                }
            }
        }



        /// <summary>
        /// Comes from the shared communication configuration rather than this listener's row, so
        /// every listener shows the same text.
        /// </summary>
        public string PortDescription
        {
            get { return Globals.ServiceSet.clsSPIComConfig.PortDescription; }
        }


        public bool OmitAsDefaultConnection
        {
            get { return m_OmitAsDefaultConnection; }
            set
            {
                if (value != m_OmitAsDefaultConnection)
                {
                    m_OmitAsDefaultConnection = value;
                    OnPropertyChanged(nameof(OmitAsDefaultConnection));
                }
            }
        }



        public bool UseForConfiguration
        {
            get { return m_UseForConfiguration; }
            set
            {
                if (m_UseForConfiguration != value)
                {
                    m_UseForConfiguration = value;
                    OnPropertyChanged(nameof(UseForConfiguration));
                }
            }
        }


        public Visibility NetAdaptersHubVisibility
        {
            get { return _NetAdaptersHubVisibility; }
        }


        public Visibility NetAdaptersNonHubVisibility
        {
            get { return _NetAdaptersNonHubVisibility; }
        }


        /// <summary>
        /// The first read decides hub versus non-hub layout. A server counts as the local hub when
        /// its ServerId equals AgentId, its HubId is 0 and its ServerName equals the local computer
        /// name. Only then are the adapters loaded; otherwise the collection stays empty.
        /// </summary>
        public ObservableCollection<NetAdapterObject> NetAdapters
        {
            get
            {
                if (_NetAdapters == null)
                {
                    _NetAdapters = new ObservableCollection<NetAdapterObject>();

                    using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                    {
                        MftEntities EntitiesContext = wrapper.MFTEntities; /* make Linq less verbose */

                        // Select(s => true).FirstOrDefault() gives false when no row matches,
                        // which turns the existence check into a bool.
                        if (EntityHelper.ExecuteLinqQuery(
                            () => EntitiesContext.Servers.Where(s => (s.ServerId == AgentId) && (s.HubId == 0) && (s.ServerName == MachineName.LocalMachine.ComputerName)).Select(s => true).FirstOrDefault(),
                            "IsHub"))
                        {
                            _NetAdaptersHubVisibility = Visibility.Visible;
                            _NetAdaptersNonHubVisibility = Visibility.Collapsed;
                            // The adapter objects receive this instance, while the database
                            // context is the one opened just above.
                            _NetAdapters = NetAdapterObject.AllAdapters(m_AgentId, this, EntitiesContext);
                        }
                        else
                        {
                            _NetAdapters = new ObservableCollection<NetAdapterObject>();
                            _NetAdaptersHubVisibility = Visibility.Collapsed;
                            _NetAdaptersNonHubVisibility = Visibility.Visible;
                        }

                        // Both visibilities are raised because they can change together on the
                        // first read. The extra true argument matches the other forced
                        // notifications in this class.
                        OnPropertyChanged(nameof(NetAdaptersHubVisibility), true);
                        OnPropertyChanged(nameof(NetAdaptersNonHubVisibility), true);
                    }
                }

                return _NetAdapters;
            }
        }


        /// <summary>
        /// Reads a static value on NetAdapterObject, so the string is shared across all instances.
        /// </summary>
        public string SelectedAdapterString
        {
            get { return NetAdapterObject.SelectedAdapterString; }
        }


        /// <summary>
        /// Raises the change notification for SelectedAdapterString, which is computed elsewhere
        /// and has no setter here to raise it.
        /// </summary>
        public void SelectedAdaptersChanged()
        {
            OnPropertyChanged(nameof(SelectedAdapterString));
        }


        /// <summary>
        /// Builds a new list on every read. TCP is always offered, and UDP (UtpListenerAgent) is
        /// offered only when Globals.g_DisplayAlphaFeatures is set. HttpTcpBinding has a name in
        /// BindingTypeObj but is never offered here.
        /// </summary>
        public ObservableCollection<BindingTypeObj> SupportedBindings
        {
            get
            {
                ObservableCollection<BindingTypeObj> List = null;

                List = new ObservableCollection<BindingTypeObj>();

                // Binding Network TCP/IP
                BindingTypeObj binding = new BindingTypeObj();
                binding.BindingType = (int)SPIStdEnumLib.MFTEnums.BindingTypes.NetTcpBinding;
                List.Add(binding);

                // MFTIP
                #region MFTIP Binding
                if (Globals.g_DisplayAlphaFeatures) // Temporarily turn on as alpha feature
                {
                    // Added after TCP, so TCP stays the first choice in the list.
                    binding = new BindingTypeObj();
                    binding.BindingType = (int)SPIStdEnumLib.MFTEnums.BindingTypes.UtpListenerAgent;
                    List.Add(binding);
                }
                #endregion
                return List;

            }
        }


        /// <summary>
        /// Changing the binding also refreshes HideForUDP, so controls bound to that visibility
        /// appear or hide with the choice.
        /// </summary>
        public int Protocol
        {
            get { return m_Protocol; }
            set
            {
                if (value != m_Protocol)
                {
                    m_Protocol = value;
                    // Choosing UDP forces OmitAsDefaultConnection on. Switching back to TCP leaves
                    // it on until the user clears it.
                    if (m_Protocol == (int)SPIStdEnumLib.MFTEnums.BindingTypes.UtpListenerAgent)
                    {
                        OmitAsDefaultConnection = true; /* UDP connections are not supported as default connections */
                    }
                    OnPropertyChanged(nameof(Protocol));
                    OnPropertyChanged(nameof(HideForUDP), true);
                }
            }
        }



        // Provided to allow property grids to hide control values they do not support.
        public Visibility HideForUDP
        {
            // Collapsed for UDP and Visible for every other binding value.
            get { return (m_Protocol == (int)SPIStdEnumLib.MFTEnums.BindingTypes.UtpListenerAgent) ? Visibility.Collapsed : Visibility.Visible; }
        }



        public MFTEnums.EncryptionTypes EncryptionType
        {
            get { return m_EncryptionType; }
            set
            {
                if (value != m_EncryptionType)
                {
                    m_EncryptionType = value;
                    OnPropertyChanged(nameof(EncryptionType));
                }
            }
        }



        public bool AnnounceToDiscovery
        {
            get { return m_AnnounceToDiscovery; }
            set
            {
                if (value != m_AnnounceToDiscovery)
                {
                    m_AnnounceToDiscovery = value;
                    OnPropertyChanged(nameof(AnnounceToDiscovery));
                }
            }
        }



        /// <summary>
        /// The setter trims spaces (only the space character) before comparing, so "  host " and
        /// "host" count as the same value and raise nothing. A null becomes "".
        /// </summary>
        public string ListenAccessName
        {
            get { return m_ListenAccessName; }
            set
            {
                if (((value ?? "").Trim(' ')) != m_ListenAccessName)
                {
                    m_ListenAccessName = (value ?? "").Trim(' ');
                    OnPropertyChanged(nameof(ListenAccessName));
                    // ObjectName is raised too, so displays that combine the name with the access
                    // name can refresh.
                    OnPropertyChanged(nameof(ObjectName), true);
                }
            }
        }


        #endregion


        #region MFTObject Role

        /// <summary>
        /// With PassedContext null, it creates, saves and disposes its own context and notifies the
        /// hubs. With a context passed in, it only stages the changes and leaves saving to the
        /// caller. Exceptions are reported and rethrown, and the finally block still raises
        /// TreeNodeText and HasChanges.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int iRC = 0;
            string[] sArrKeys = null;
            MFTEntitiesWrapper wrapper = null;

            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // Passing None runs the full check set (the UDP rule and the access name check).
                // The access name check may replace a blank, "." or "localhost" name with the
                // server's name before anything is written.
                ValidateByTab(PropTabItem.UIPropertyTabs.None);
                // On errors nothing is attached or written. The early return still passes through
                // the finally block.
                if (HasErrors == true)
                {
                    Globals.g_WPFThemes.DisplayAlert($"Following errors must be fixed before saving changes: {Environment.NewLine}{Error}");
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }

                MftEntities EntitiesContext = null;
                if (PassedContext == null)
                {
                    wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                    EntitiesContext = wrapper.MFTEntities;
                }
                else
                {
                    EntitiesContext = PassedContext;
                }

                // An edited row exists in the database and is attached. A row built by the wizard
                // is new and is added, so the save inserts it.
                if (!AsWizard)
                {
                    EntitiesContext.AgentConfigs.Attach(m_AgentConfigEntity);
                }
                else
                {
                    EntitiesContext.AgentConfigs.Add(m_AgentConfigEntity);
                }


                // If we are running as a Hub, then this is a master server and we need to update our adapters
                if (NetAdaptersHubVisibility == Visibility.Visible)
                {
                    // Runs only in the hub layout, where NetAdapters loaded real adapters, and
                    // uses the same context so the adapter changes are saved with this row.
                    NetAdapterObject.ApplyChanges(m_AgentId, EntitiesContext);
                }



                // Loop through UI changes made and update only the fields that changed.
                // If we have W/F steps outside of ApplyUpdate() things like m_ServerEntity.File may
                // get updated but may not change the ui object.
                sArrKeys = new string[m_ChangedHash.Keys.Count];
                (from string Key in m_ChangedHash.Keys.Cast<string>() select Key).ToArray().CopyTo(sArrKeys, 0);
                // Iterates over a copied array of the changed-property names, not the hash itself.
                // Names that match no case, such as SelectedAdapterString, are ignored here.
                foreach (string sPropertyName in sArrKeys)
                {
                    switch (sPropertyName)
                    {
                        case nameof(AgentId):
                            m_AgentConfigEntity.AgentId = m_AgentId;
                        break;

                        case nameof(PortNumber):
                            m_AgentConfigEntity.PortNumber = m_PortNumber;
                        break;


                        case nameof(EncryptionType):
                            m_AgentConfigEntity.EncryptionType = (int)m_EncryptionType;
                        break;


                        case nameof(Protocol):
                            m_AgentConfigEntity.BindingType = m_Protocol;
                        break;


                        case nameof(AnnounceToDiscovery):
                            // The three flag cases edit only their own bit. For example, if Flags
                            // holds only the OmitAsDefaultConnection bit and AnnounceToDiscovery
                            // is turned on, the OR leaves both bits set.
                            if (m_AnnounceToDiscovery == true)
                            {
                                m_AgentConfigEntity.Flags = m_AgentConfigEntity.Flags | (int)SPIStdEnumLib.MFTEnums.AgentConfig_Flags.AnnounceToDiscovery;
                            }
                            else
                            {
                                // AND with the complement clears just this bit, and clearing a bit
                                // that is already clear leaves Flags unchanged.
                                m_AgentConfigEntity.Flags = m_AgentConfigEntity.Flags & ~((int)SPIStdEnumLib.MFTEnums.AgentConfig_Flags.AnnounceToDiscovery);
                            }
                        break;


                        case nameof(OmitAsDefaultConnection):
                            if (m_OmitAsDefaultConnection == true)
                            {
                                m_AgentConfigEntity.Flags = m_AgentConfigEntity.Flags | (int)SPIStdEnumLib.MFTEnums.AgentConfig_Flags.OmitAsDefaultConnection;
                            }
                            else
                            {
                                m_AgentConfigEntity.Flags = m_AgentConfigEntity.Flags & ~((int)SPIStdEnumLib.MFTEnums.AgentConfig_Flags.OmitAsDefaultConnection);
                            }
                        break;


                        case nameof(UseForConfiguration):
                            if (m_UseForConfiguration == true)
                            {
                                m_AgentConfigEntity.Flags = m_AgentConfigEntity.Flags | (int)SPIStdEnumLib.MFTEnums.AgentConfig_Flags.UseForConfiguration;
                            }
                            else
                            {
                                m_AgentConfigEntity.Flags = m_AgentConfigEntity.Flags & ~((int)SPIStdEnumLib.MFTEnums.AgentConfig_Flags.UseForConfiguration);
                            }
                        break;


                        // The stored name is the trimmed value the setter kept, possibly replaced
                        // by the server name during validation.
                        case nameof(ListenAccessName):
                            m_AgentConfigEntity.ListenAccessName = m_ListenAccessName;
                        break;
                    }
                }

                // Fill out users who last changed this record
                m_AgentConfigEntity.AlterDate = DateTime.UtcNow;
                // The alter stamp is written on every apply, even when no property changed.
                m_AgentConfigEntity.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
                m_AgentConfigEntity.AlterHubId = Globals.g_DBHubId;

                // Only the method that owns the context saves and notifies the hubs, so a caller
                // passing its own context must do both itself.
                if (PassedContext == null)
                {
                    // Persist our changes
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);

                    #region Update Cached Outdated Configuration on All Hubs
                    // Tells the hubs that the agent configuration changed, keyed by the server id
                    // in KeyLong. KeyGUID is left empty, so the message identifies the agent and
                    // not this particular row.
                    Globals.SendDbUpdateToHub(new MFTDBUpdate
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.AgentConfig,
                        KeyGUID = Guid.Empty,
                        KeyLong = m_AgentId
                    });
                    #endregion
                }


                // After the apply, the current values become the new originals and the change list
                // is emptied, so HasChanges reads false. This also happens when the caller's
                // context has not been saved yet.
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues(false, false);
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.ListenConfig);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                // Disposes only the wrapper this method created. A passed-in context is left to
                // its owner.
                if (wrapper != null)
                {
                    wrapper.Dispose();
                    wrapper = null;
                }

                // Raised in finally so the tree text and change marker refresh after success,
                // early return and failure alike.
                OnPropertyChanged(nameof(TreeNodeText), true);
                OnPropertyChanged(nameof(HasChanges), true);
                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }



        /// <summary>
        /// Discards edits by clearing the change list and errors, then reloading every field from
        /// the unchanged entity.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                
                // Change events are raised here so bound controls go back to the original values.
                SetOriginalValues(false, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                // Reset Status Indicator
                // Base class will use ObjectImageName to toggle status indicator
                OnPropertyChanged(nameof(TreeNodeText), true);
                OnPropertyChanged(nameof(HasChanges), true);
            }
        }



        /// <summary>
        /// Builds a fresh row in memory, shows the wizard dialog, and on OK either saves it and
        /// adds a tree node, or, when nested, leaves saving to the caller. Returns true only when
        /// the dialog returned true and no exception occurred.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool bSuccess = false;
            int iRC = 0;

            bSuccess = false;
            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // Must be set before ApplyUpdates runs, because ApplyUpdates adds rather than
                // attaches when AsWizard is true.
                AsWizard = true;
                SetUIProperties(); // For Wizard list changes
                // Uses m_AgentId, so the owning server id must already be set when the wizard
                // starts.
                CreateNewListenConfig();
                SetOriginalValues(false, false);

                // Bind the properties collection to the ListenConfig Properties List vs. 
                // the tab list.
                BindingObject = this;

                WizardNavigation WizNav = new WizardNavigation() { NextOperation = WizardNavigation.Direction.Start };
                WizardFormTitle = $"Create Inbound Listening Configuration";
                // ShowDialog blocks until the wizard closes. Meanwhile RunWizard is driven through
                // WizNav and can use m_WizardWindow as the alert owner.
                m_WizardWindow = new WizardWindow(ref WizNav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                if (m_WizardWindow.ShowDialog() == true)
                {
                    // Not nested: the object saves itself. Nested: the caller is expected to apply
                    // the new row within its own work.
                    if ((WizardOptions & WizardOptionFlags.IsNested) == 0)
                    {
                        // Save changes and refresh the tree node
                        ApplyUpdates();
                        Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.ListenConfig, SelectNode: true);
                    }
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                // In nested mode AsWizard stays true, so a later ApplyUpdates by the caller still
                // inserts the row.
                if ((WizardOptions & WizardOptionFlags.IsNested) == 0)
                {
                    AsWizard = false;
                    SetUIProperties(); // As Wizard not
                }
                m_WizardWindow = null;
                SPIBaseSource.cSPI.SPIExit(iRC);
            }
            return bSuccess;
        }


        /// <summary>
        /// Asks the user first, then deletes the row in its own context, whatever PassedContext
        /// holds. Returns false on cancel or on any exception, which is reported and not rethrown.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool bSuccess = false;
            int iRC = 0;

            bSuccess = false;
            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);


                // Don't do anything if the user hits cancel
                if (Globals.g_WPFThemes.DisplayConfirm($"Are you sure you want to delete this Listen Configuration?") != true)
                {
                    // The early return still runs the finally block, so SPIExit is always paired
                    // with SPIEnter.
                    return bSuccess;
                }


                using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities; /* make Linq less verbose */

                    // The row must be attached before Remove, because the entity comes from an
                    // untracked query or from the wizard.
                    EntitiesContext.AgentConfigs.Attach(m_AgentConfigEntity);
                    EntitiesContext.AgentConfigs.Remove(m_AgentConfigEntity);
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                }


                bSuccess = true;


                #region Update Cached Outdated Configuration on All Hubs
                // Sent only after a successful save. If the save throws, the exception skips this
                // message and bSuccess stays false.
                Globals.SendDbUpdateToHub(new MFTDBUpdate
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = MFTDBUpdate.MFTDBUpdate_Types.AgentConfig,
                    KeyGUID = Guid.Empty,
                    KeyLong = m_AgentId
                });
                #endregion
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iRC);
            }

            return bSuccess;
        }

        #endregion


        #region MFTObject Overrides

        /// <summary>
        /// The name always comes from the entity's DisplayName, and the setter discards assigned
        /// values, which fits NameIsReadOnly being set true in RefreshAgentConfig.
        /// </summary>
        public override string ObjectName
        {
            get
            {
                return m_AgentConfigEntity.DisplayName;
            }
            set
            {
            }
        }

        
        public override string ObjectTypeName
        {
            get { return "Inbound Connection"; }
        }


        /// <summary>
        /// Drives the wizard page index WizPropertyIdx over UIPropertyControls, where -1 means "not
        /// started or finished". Returns the tab to show, or null when the wizard should stop or
        /// stay on the current page because of errors. Exceptions are reported and rethrown to the
        /// wizard window.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem tiReturn = null;

            int iRC = 0;
            tiReturn = null;

            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                WizNav.HasErrors = false; // Assume no errors to start with
                // Start, GoToNext and GoToPrevious change the index and fall through to set flags
                // and titles. Cancel and Finish return at once.
                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        WizPropertyIdx = 0; // we assume (Tree) navigation using next, next, next, finish
                        break;
                    case WizardNavigation.Direction.GoToNext:
                        // ValidateByTab checks only for the None tab type, so a real tab type
                        // leaves the current errors as they were. HasErrors then reflects whatever
                        // errors are already recorded.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (WizPropertyIdx == -1)
                        {
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        if (HasErrors == true)
                        {
                            Globals.g_WPFThemes.DisplayAlert(
                                $"Following errors must be fixed before proceeding: {Environment.NewLine}{Error}",
                                m_WizardWindow);
                            WizNav.HasErrors = true;
                            return tiReturn;
                        }
                        // The increment is undone when it passes the last tab, so a failed Next
                        // leaves the index on the last page.
                        ++WizPropertyIdx;
                        if (WizPropertyIdx >= UIPropertyControls.Count)
                        {
                            --WizPropertyIdx;
                            throw new ArgumentException("Already at end of wizard navigation", "NextOperation");
                        }

                        break;
                    case WizardNavigation.Direction.GoToPrevious:
                        if (WizPropertyIdx == -1)
                        {
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        if (WizPropertyIdx == 0)
                        {
                            throw new ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                        }
                        --WizPropertyIdx;
                        break;
                    case WizardNavigation.Direction.Cancel:
                        #region Cancel - force wizard to exit.
                        // Clearing the tab list ends the wizard. SetUIProperties has to rebuild
                        // the list before the object's tabs can show again.
                        WizPropertyIdx = -1;
                        UIPropertyControls.Clear();
                        return tiReturn;
                    #endregion
                    // Finish checks the current page the same way Next does. On errors the index
                    // is kept so the user stays on the page.
                    case WizardNavigation.Direction.Finish:
                        #region Finish - force wizard to exit, but not before validating the current tab.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (HasErrors == true)
                        {
                            Globals.g_WPFThemes.DisplayAlert(
                                $"Following errors must be fixed before proceeding: {Environment.NewLine}{Error}",
                                m_WizardWindow);
                            WizNav.HasErrors = true;
                            RaisePropChngOnChangedPropertyErrors(); // In case they haven't left a field that may trip an error.
                            return tiReturn;
                        }
                        // -1 marks the wizard as finished.
                        WizPropertyIdx = -1;
                        return tiReturn;
                    #endregion
                    default:
                        throw new ArgumentException("Invalid NextOperation passed.");
                }

                // Calc navigation flags.
                WizNav.HasNext = WizPropertyIdx < (UIPropertyControls.Count - 1);
                // With the two tabs SetUIProperties builds, index 0 gives HasNext true and
                // HasPrevious false, and index 1 gives HasNext false and HasPrevious true.
                WizNav.HasPrevious = WizPropertyIdx != 0;

                // Based on our control type, set our titles and set our optional help ids.
                switch (UIPropertyControls[WizPropertyIdx].TabType)
                {

                    // Sets the header and help topic for the page. The Security case and any
                    // unlisted tab type leave the previous header in place.
                    case PropTabItem.UIPropertyTabs.ListenGeneral:
                        WizardHeader = "Set Connection Type";
                        WizardHelpTopicId = "1034";
                        break;

                    case PropTabItem.UIPropertyTabs.ListenOptions:
                        WizardHeader = "Set Options";
                        WizardHelpTopicId = "1035";
                        break;


                    case PropTabItem.UIPropertyTabs.Security:
                        break;
                }

                // Reached only by Start, Next and Previous, after the index has been
                // bounds-checked for the move.
                tiReturn = UIPropertyControls[WizPropertyIdx];
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iRC);
            }
            return tiReturn;
        }


        /// <summary>
        /// Copies every editable value from the entity into its field and records it as the
        /// original. When RaiseChangeEvents is true, each cached value is also announced. Expects
        /// m_AgentConfigEntity to be non-null, and rethrows anything that fails after reporting it.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int iRC = 0;
            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // Set up m_OriginalHash. This hash will be used to toggle visibility of the "ChangeBy" notifiers in the various views.
                // This hash is also used to track the changed items (keys) that we should update during our save method - SaveChanges()/AddItemWithWizard()
                m_OriginalHash.Clear(); // Resetting entire list

                // Global General Properties
                m_AgentId = m_AgentConfigEntity.AgentId;
                // Each field is assigned directly, not through its setter, so no change is
                // recorded. Caching right after the assignment makes the original equal the loaded
                // value.
                CacheOriginalPropertyValue(nameof(AgentId), RaiseChangeEvents);


                m_PortNumber = m_AgentConfigEntity.PortNumber;
                CacheOriginalPropertyValue(nameof(PortNumber), RaiseChangeEvents);


                m_Protocol = m_AgentConfigEntity.BindingType;
                CacheOriginalPropertyValue(nameof(Protocol), RaiseChangeEvents);


                m_EncryptionType = (MFTEnums.EncryptionTypes)m_AgentConfigEntity.EncryptionType;
                CacheOriginalPropertyValue(nameof(EncryptionType), RaiseChangeEvents);


                // Each flag property is decoded by masking its own bit out of Flags, so the three
                // booleans stay independent, the reverse of the OR and AND-NOT in ApplyUpdates.
                m_AnnounceToDiscovery = (m_AgentConfigEntity.Flags & (int)SPIStdEnumLib.MFTEnums.AgentConfig_Flags.AnnounceToDiscovery) != 0;
                CacheOriginalPropertyValue(nameof(AnnounceToDiscovery), RaiseChangeEvents);

                m_OmitAsDefaultConnection = (m_AgentConfigEntity.Flags & (int)SPIStdEnumLib.MFTEnums.AgentConfig_Flags.OmitAsDefaultConnection) != 0;
                CacheOriginalPropertyValue(nameof(OmitAsDefaultConnection), RaiseChangeEvents);

                m_UseForConfiguration = (m_AgentConfigEntity.Flags & (int)SPIStdEnumLib.MFTEnums.AgentConfig_Flags.UseForConfiguration) != 0;
                CacheOriginalPropertyValue(nameof(UseForConfiguration), RaiseChangeEvents);

                /* Admin or AccessGW or Hub */
                {
                    m_ListenAccessName = m_AgentConfigEntity.ListenAccessName;
                    CacheOriginalPropertyValue(nameof(ListenAccessName), RaiseChangeEvents);
                }

                // Clearing and re-reading the getter reloads the adapters and recomputes the hub
                // and non-hub visibility for the current AgentId.
                _NetAdapters = null;
                ObservableCollection<NetAdapterObject> Adapters = NetAdapters; /* re-fill via getter */
                // The adapter selection is cached as an original only in the hub layout, the only
                // case where adapters were loaded.
                if (NetAdaptersHubVisibility == Visibility.Visible)
                {
                    OnPropertyChanged(nameof(NetAdapters), true);
                    CacheOriginalPropertyValue(nameof(SelectedAdapterString), RaiseChangeEvents);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }


        /// <summary>
        /// Rebuilds the tab list used by both the property view and the wizard. List order is page
        /// order in RunWizard, with General first and selected and Options second. Errors are
        /// reported and swallowed, which can leave a partly built list.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                // Clear Prop Tabs - This is used by wizard object to know which tab to display
                UIPropertyControls.Clear(); // Clear before

                // Listen - General
                PropTabItem ListenGeneralTab = new PropTabItem(PropTabItem.UIPropertyTabs.ListenGeneral);
                ListenGeneralTab.IsSelected = true;
                ListenGeneralTab.MFTObject = this;
                UIPropertyControls.Add(ListenGeneralTab);

                // Listen - Options
                PropTabItem ListenOptionsTab = new PropTabItem(PropTabItem.UIPropertyTabs.ListenOptions);
                ListenOptionsTab.MFTObject = this;
                UIPropertyControls.Add(ListenOptionsTab);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }


        /// <summary>
        /// Only PropTabItem.UIPropertyTabs.None runs checks: the UDP rule first, then the access
        /// name check. Any other tab type returns without validating.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                if (TabType == PropTabItem.UIPropertyTabs.None)
                {
                    ValidateUDP();

                    ValidateProperty(nameof(ListenAccessName));
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        #endregion


        #region Property Validation

        /// <summary>
        /// Clears the property's error, then sets it again if a check fails, so a passing edit
        /// removes an old message. Handles PortNumber and ListenAccessName. Other names only clear
        /// their error, and exceptions are reported, not rethrown.
        /// </summary>
        protected void ValidateProperty(string PropName)
        {
            try
            {

                UpdatePropertyError(PropName, ""); // Clear err for new edit.

                using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities; /* make Linq less verbose */

                    #region One Time Oddball Stuff
                    // The parent server is looked up for every property name, though only the
                    // access name branch uses it.
                    Server ServerEntity = EntityHelper.ExecuteLinqQuery(
                        () => EntitiesContext.Servers.Where(s => s.ServerId == m_AgentId).FirstOrDefault(),
                        nameof(ServerEntity));
                    #endregion


                    if (PropName == nameof(PortNumber))
                    {
                        // The error is set only for negative ports. A port of 0 passes and later
                        // counts as the default TCP port.
                        if (PortNumber < 0)
                        {
                            UpdatePropertyError(PropName, "You must specify a Port Number for your listener. ");
                        }
                    }

                    else if (PropName == nameof(ListenAccessName))
                    {
                        // A blank name, "." or any casing of "localhost" is replaced by the parent
                        // server's name through the setter, which trims it and raises change
                        // notifications.
                        if (((ListenAccessName ?? "").Length == 0)
                            ||
                            (ListenAccessName == ".")
                            ||
                            (ListenAccessName.ToUpperInvariant() == "LOCALHOST"))
                        {
                            ListenAccessName = ServerEntity.ServerName;
                        }

                        // Example: port 0 is compared as DefaultTCPPort, so a stored port equal to
                        // that default and a stored 0 count as the same port.
                        int iListenPort = PortNumber;
                        if (iListenPort == 0)
                        {
                            iListenPort = Globals.ServiceSet.clsSPIComConfig.DefaultTCPPort;
                        }


                        #region Listener Name/Port validation
                        // Every other server's configs are compared. Configs on the same server
                        // are skipped by the ServerId filter, so one server can reuse a name and
                        // port pair itself.
                        List<Server> OtherListenerList = EntityHelper.ExecuteLinqQuery(
                            () => EntitiesContext.Servers.Where(s => s.ServerId != ServerEntity.ServerId).ToList(),
                            "ServerList");

                        foreach (Server ListenerEntity in OtherListenerList)
                        {
                            foreach (AgentConfig ListenerConfig in ListenerEntity.AgentConfigs)
                            {
                                int iPort = ListenerConfig.PortNumber;
                                if (iPort == 0)
                                {
                                    iPort = Globals.ServiceSet.clsSPIComConfig.DefaultTCPPort;
                                }
                                // Names match ignoring case, and a null stored name counts as "".
                                if (((ListenerConfig.ListenAccessName ?? "").ToUpperInvariant() == ListenAccessName.ToUpperInvariant())
                                    &&
                                   (iPort == iListenPort))
                                {
                                    UpdatePropertyError(PropName, $"Your chosen access name and port are already in use by {ListenerEntity.ServerName}.");
                                    // Stops at the first conflict, so only one server name is
                                    // reported and the URI syntax check is skipped.
                                    return;
                                }
                            }
                        }
                        #endregion

                        try
                        {
                            // The URI is built from the raw PortNumber, not the defaulted port.
                            // The check only relies on the constructor throwing for a host that is
                            // not well-formed.
                            new Uri($"net.tcp://{ListenAccessName}:{PortNumber}"); // We really don't 'need' to create it, but if it
                                                                                   // errs, then the name syntax isn't valid and we need to set
                                                                                   // a proeprty err.
                        }
                        catch (Exception)
                        {
                            UpdatePropertyError(PropName, "The syntax of your access name is invalid. ");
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


        /// <summary>
        /// Creates an untracked row with a new id for the current server. New configs start as TCP
        /// with AES256, no flags, port 7033 and an empty access name.
        /// </summary>
        private void CreateNewListenConfig()
        {
            try
            {
                // AgentId must already hold the owning server id. CreateWithWizard calls this
                // before SetOriginalValues reads the row back into the fields.
                m_AgentConfigEntity = new AgentConfig()
                {
                    AgentConfigId = Guid.NewGuid(), // Set the GUID
                    AgentId = m_AgentId,            // This is our "NodeId" for listener configurations, set in StartCreateWizard
                    BindingType = (int)(SPIStdEnumLib.MFTEnums.BindingTypes.NetTcpBinding),
                    EncryptionType = (int)MFTEnums.EncryptionTypes.AES256,
                    Flags = 0,
                    PortNumber = 7033,
                    ListenAccessName = ""
                };
            }
            catch (Exception)
            {
                throw;
            }
        }


        // This method will be utilized by the PropGridCntl.
        // We want to test the connectivity of the btns using the Hub
        // as the initiator of this connection vs. having the server being configured sending a heartbeat
        // to us.
        public void TestThisConnection()
        {
            // Refuses to run while errors exist. Otherwise it saves the current edits, refreshes
            // the local configuration dataset, resolves the hub's server as source and this
            // listener's server as destination, and starts the test on a background task without
            // waiting for it.
            int iRC = 0;

            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                if (HasErrors == true)
                {
                    StringBuilder sb1024ErrBuf = new StringBuilder($"Following errors must be fixed before proceeding: {Environment.NewLine}", 1024);
                    if (!string.IsNullOrEmpty(Error))
                    {
                        sb1024ErrBuf.AppendFormat("{0}" + Environment.NewLine, Error);
                    }
                    Globals.g_WPFThemes.DisplayAlert(sb1024ErrBuf.ToString());
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }


                // ApplyUpdates runs with its own context, so the row is saved and the hubs are
                // notified before the test. If it throws, the outer catch reports the error and no
                // test starts.
                ApplyUpdates();
                if (HasErrors == true)
                {
                    return;
                }


                // Refresh our config local dataset.
                Globals.g_cMFTDb.BuildDBConfigDataset();


                MFTDbHubLib.Server SourceServer = null;
                MFTDbHubLib.Server DestServer = null;
                using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities; /* make Linq less verbose */

                    // The source is the first server whose HubId equals this desktop's hub id.
                    SourceServer = EntityHelper.ExecuteLinqQuery(
                        // Source will be us, and our hub (we are obviously the initiator)
                        () => EntitiesContext.Servers.AsNoTracking().Where(s => s.HubId == Globals.g_DBHubId).FirstOrDefault(),
                        nameof(SourceServer));

                    if (SourceServer == null)
                    {
                        Globals.g_WPFThemes.DisplayAlert($"The Server definition for the Hub machine was not found. ");
                        return;
                    }

                    // The destination is the server that owns this listener configuration, found
                    // by AgentId.
                    DestServer = EntityHelper.ExecuteLinqQuery(
                        // Dest will be the agent being configured, we are not sure yet, but as we need a connection
                        // node entity to test, we are going to use the first one we find in our database.
                        // This is important as the destination may not have any defined 
                        () => EntitiesContext.Servers.AsNoTracking().Where(s => s.ServerId == AgentId).FirstOrDefault(),
                        nameof(DestServer));
                }


                // Inside the wizard, the busy message goes on this object. Otherwise it goes on
                // the main window.
                if (AsWizard == true)
                {
                    BusyTaskMessage = $"Testing connection to {DestServer.ServerName}...";
                }
                else
                {
                    Globals.g_MainWindow.BusyTaskMessage = $"Testing connection to {DestServer.ServerName}...";
                }
                // Create a Task thread to test the btn...
                System.Threading.Tasks.Task t = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // testconnectionresults will signal us on errors returning to our destination
                    Guid ConnectionId = m_AgentConfigEntity.AgentConfigId;

                    // The row id is read when the task runs, so it belongs to whatever entity the
                    // field holds at that moment. Results come back through this object and the
                    // wizard window, not through a return value.
                    TestConnection.TestEachConnection(ConnectionId, SourceServer, DestServer, this, m_WizardWindow);
                });
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }


        /// <summary>
        /// Applies only when the binding is UDP. It then requires the database to already hold at
        /// least one TCP config for the same server, so a TCP listener that is still unsaved does
        /// not count. The Protocol error is cleared first, so a passing check removes an old
        /// message.
        /// </summary>
        private void ValidateUDP()
        {
            try
            {
                using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = wrapper.MFTEntities; /* make Linq less verbose */

                    UpdatePropertyError(nameof(Protocol), "");

                    // Do a valdation to make sure that at least one TCP/IP listener exists 
                    // for this AGent...
                    if (m_Protocol == (int)SPIStdEnumLib.MFTEnums.BindingTypes.UtpListenerAgent)
                    {
                        // Same existence pattern as the hub check: false when no matching row is
                        // found.
                        bool HasListeners = EntityHelper.ExecuteLinqQuery(
                            () => EntitiesContext.AgentConfigs.AsNoTracking().Where(s => (s.AgentId == m_AgentId) && (s.BindingType == (int)SPIStdEnumLib.MFTEnums.BindingTypes.NetTcpBinding)).Select(s => true).FirstOrDefault(),
                            nameof(HasListeners));

                        if (!HasListeners)
                        {
                            UpdatePropertyError(nameof(Protocol), $"No TCP listeners have been defined. You must define one before defining one using UDP. ");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }


        // This object supports IMFTObject interface methods
        #region Object Support Routines

        internal override void SetObjectImageName()
        {
            // Key the base class uses to choose this object's tree icon.
            ObjectImageName = "ListenIcon";
        }

        #endregion


        #region Class BindingTypeObj

        /// <summary>
        /// List item for the binding choice, pairing a BindingTypes value with its display name and
        /// help text.
        /// </summary>
        public class BindingTypeObj
        {
            public int BindingType { get; set; }

            /// <summary>
            /// Known bindings map to "TCP", "UDP" or "Http"; any other value shows "Unsupported".
            /// </summary>
            public string Name
            {
                get
                {
                    string Name = null;
                    if (BindingType == (int)SPIStdEnumLib.MFTEnums.BindingTypes.NetTcpBinding)
                    {
                        Name = "TCP";
                    }
                    else if (BindingType == (int)SPIStdEnumLib.MFTEnums.BindingTypes.UtpListenerAgent)
                    {
                        Name = "UDP";
                    }
                    else if (BindingType == (int)SPIStdEnumLib.MFTEnums.BindingTypes.HttpTcpBinding)
                    {
                        Name = "Http";
                    }
                    else
                    {
                        Name = "Unsupported";
                    }

                    return Name;
                }
            }

            /// <summary>
            /// Only UDP has explanatory text; TCP and Http return an empty string, and unknown
            /// values return "Unsupported".
            /// </summary>
            public string Description
            {
                get
                {
                    string Name = null;
                    if (BindingType == (int)SPIStdEnumLib.MFTEnums.BindingTypes.NetTcpBinding)
                    {
                        Name = "";
                    }
                    else if (BindingType == (int)SPIStdEnumLib.MFTEnums.BindingTypes.UtpListenerAgent)
                    {
                        Name = "UDP connections are only used to transmit file data. The connection cannot be used as a default connection and there must be at least one TCP listener defined.";
                    }
                    else if (BindingType == (int)SPIStdEnumLib.MFTEnums.BindingTypes.HttpTcpBinding)
                    {
                        Name = "";
                    }
                    else
                    {
                        Name = "Unsupported";
                    }

                    return Name;
                }
            }
        }

        #endregion
    }
}
