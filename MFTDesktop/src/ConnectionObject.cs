/*
 * Wraps one outbound agent connection row (an AgentConnection entity) as a desktop object that the
 * tree, property tabs and creation wizard bind to. The entity's values are copied into private UI
 * fields by SetOriginalValues. Property setters change only those fields and raise change
 * notifications. ApplyUpdates writes the changed fields back onto the entity inside a fresh entity
 * context, saves, re-baselines and tells the hub. RunWizard walks the tab list built by
 * SetUIProperties. TestThisConnection saves first and then starts a background test, and a wizard
 * Cancel deletes a row that such a test saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using MFTCommonLib;
using MFTDesktop;
using MFTObjSecurityLib;
using MFTDbHubLib;
using MFTLicenseLib;
using MFTConnectorLib;
using JalmeDor;
using static SPIBaseSource;
using SPIStdEnumLib;
using WelreRix;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Desktop object for a single outbound connection, holding the entity plus an editable copy of
    /// its fields; the entity is changed only inside ApplyUpdates, so the copy can be dropped by
    /// CancelUpdates without touching the database.
    /// </summary>
    public class ConnectionObject : MFTObject
   {
        #region Class constructor

        /// <summary>
        /// The fields are stored before the refresh because RefreshAgentConnection reads the entity
        /// to load the UI fields; when the entity is not null, SourceServerId is then overwritten
        /// by the entity's own SourceAgentId during that load, and it only survives as given when
        /// the entity is null (for example before CreateWithWizard builds a new one).
        /// </summary>
        public ConnectionObject(AgentConnection AgentConnectionEntity, int SourceServerId, SPIEnums.PermissionGrantedFlags PermissionsGranted)
        {
            try
            {
                m_AgentConectionEntity = AgentConnectionEntity;
                m_SourceAgentId = SourceServerId;
                Permissions = PermissionsGranted; 

                // Sets the tree icon name, then loads the fields and builds the property tabs in
                // one step.
                SetObjectImageName();

                RefreshAgentConnection();
            }
            catch (Exception ex)
            {
                // Errors are reported and then rethrown, so a caller never gets a half-built
                // object.
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        #endregion

        #region Properties

        private const string ModuleName = "ConnectionObject";

        //Local properties
        private WizardWindow m_WizardWindow;

        //Entity framework prop object
        private AgentConnection m_AgentConectionEntity;

        //UI Properties
        private int m_SourceAgentId;
        /// <summary>
        /// Working copies of the entity's columns that the bound properties read and write; they
        /// differ from the entity until ApplyUpdates copies the changed ones across.
        /// </summary>
        private int m_DestAgentId;
        private int m_RoutingAgentId;
        private byte m_Priority;
        private byte m_Compression;
        private bool m_UseCompression;
        private float m_LimitPercentOfNet;
        /// <summary>
        /// Held in megabits per second for display, while the entity stores bytes per millisecond;
        /// the conversions are in SetOriginalValues and ApplyUpdates.
        /// </summary>
        private float m_LimitMegabitsPerSecond;
        private Int16 m_TimeoutSeconds;
        private Guid m_AgentConfigId;

        /// <summary>
        /// Read straight from the entity, so it needs a non-null entity.
        /// </summary>
        public Guid ConnectionId
        {
            get { return m_AgentConectionEntity.ConnectionId; }
        }

        public override String TreeNodeText
        {
            get { return ObjectName; }
        }

        /// <summary>
        /// Starts empty so ObjectName shows "To: " before anything is loaded or typed.
        /// </summary>
        private String m_AccessName = "";

        /// <summary>
        /// Refresh the entity object associated from the database or from a new Entity object
        /// that is passed. It will then set the original values to allow undo changes and detect 
        /// changes.
        /// </summary>
        /// <param name="NewEntity">If not null, will be the new entity to use.</param>
        public void RefreshAgentConectionEntity(AgentConnection NewEntity = null)
        {
            // A passed entity replaces the current one as it is, with no database read.
            if (NewEntity != null)
            {
                m_AgentConectionEntity = NewEntity;

            }
            else
            {
                // The reload path looks the row up by the current entity's ConnectionId, so a
                // current entity must already be set when no new one is passed.
                using (MFTEntitiesWrapper CurEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = CurEntitiesWrapper.MFTEntities;

                    // The query is untracked, so the loaded entity is not tied to this short-lived
                    // context; if the row no longer exists the result is null and the refresh
                    // below skips loading the fields.
                    m_AgentConectionEntity = EntityHelper.ExecuteLinqQuery<AgentConnection>(delegate ()
                    {
                        return (from ac in EntitiesContext.AgentConnections.AsNoTracking()
                                where ac.ConnectionId == m_AgentConectionEntity.ConnectionId
                                select ac).FirstOrDefault();
                    }, "m_AgentConectionEntity");
                }
            }

            // Loading the fields and rebuilding the tabs is the same whether the entity came from
            // the caller or from the database.
            RefreshAgentConnection();
        }

        /// <summary>
        /// Refresh current entity properties from Database and reset any UI properties.
        /// </summary>
        private void RefreshAgentConnection()
        {
            //Reset all UI properties to default / Loads of entity may be null and Lists cleared.
            NameIsReadOnly = true;

            //if we have an entity object we will load UI with db values.
            //If this is an New Object the entity may not be connected yet so don't do anything.
            if (m_AgentConectionEntity != null)
            {
                // With a null entity the fields keep their current values and only the tabs are
                // rebuilt.
                SetOriginalValues();
            }

            //Create new UI tab controls
            SetUIProperties();
        }

        //On Wizard creates we only want to delete the connection if we originally saved an object to the 
        //database.  Just because we see the current Assessment flag is true doesn't provide enough 
        //evidence to identify that something was saved
        private Boolean WizardAgentConnectionWasSaved { get; set; }

        #endregion

        #region UI Bound Properties

        /// <summary>
        /// Only a real change raises the notification, and the raised name must match the
        /// "SourceAgentId" key that ApplyUpdates copies back to the entity.
        /// </summary>
        public int SourceAgentId
        {
            get { return m_SourceAgentId; }
            set
            {
                if (value != m_SourceAgentId)
                {
                    m_SourceAgentId = value;
                    OnPropertyChanged("SourceAgentId");
                }
            }
        }

        /// <summary>
        /// Looked up in the database on every read; returns "Unknown" when the id is 0 or when no
        /// server row has that id.
        /// </summary>
        public String SourceAgentName
        {
            get
            {
                String SourceName = null;
                SourceName = "Unknown";

                if (m_SourceAgentId != 0)
                {
                    using (MFTEntitiesWrapper CurEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                    {
                        MftEntities EntitiesContext = CurEntitiesWrapper.MFTEntities;

                        Server TheFoundingAgent = EntitiesContext.Servers.Where(fn => fn.ServerId == m_SourceAgentId).FirstOrDefault();

                        if (TheFoundingAgent != null)
                        {
                            SourceName = TheFoundingAgent.ServerName;
                        }
                    }
                }

                return SourceName;

                 
            }
        }

        /// <summary>
        /// Changing the destination also sets the routing agent to the same id through its setter,
        /// so both changes are announced, and DestConnections is announced so a bound list re-reads
        /// the destination's configurations.
        /// </summary>
        public int DestAgentId
        {
            get { return m_DestAgentId; }
            set
            {
                if (value != m_DestAgentId)
                {
                    m_DestAgentId = value;
                    // Going through the RoutingAgentId setter, rather than the field, is what
                    // raises its own change notice; loading in SetOriginalValues writes the fields
                    // directly, so a stored routing id that differs from the destination is kept.
                    RoutingAgentId = value;
                    OnPropertyChanged("DestAgentId");
                    OnPropertyChanged("DestConnections");
                }
                
            }
        }


        /// <summary>
        /// Routing id, normally following DestAgentId through that setter but kept as its own field
        /// and column.
        /// </summary>
        public int RoutingAgentId
        {
            get { return m_RoutingAgentId; }
            set
            {
                if (value != m_RoutingAgentId)
                {
                    m_RoutingAgentId = value;
                    OnPropertyChanged("RoutingAgentId");
                }

            }
        }

        /// <summary>
        /// Trimmed of spaces and compared without regard to case, so changing " Alpha " to "alpha"
        /// is not a change and keeps the earlier text; null is stored as an empty string.
        /// </summary>
        public String AccessName
        {
            get { return m_AccessName; }
            set
            {
                // The trimmed, case-blind comparison runs against the stored value, and the same
                // trim is applied again when storing.
                if (String.Compare((value ?? String.Empty).Trim(' '), m_AccessName, true) != 0)
                {
                    m_AccessName = (value ?? String.Empty).Trim(' ');
                    OnPropertyChanged("AccessName");
                }
            }
        }

        private string _SendIPAddress;
        /// <summary>
        /// Optional sending address, handled like AccessName: spaces trimmed, null stored as empty,
        /// and a change of letter case alone ignored; ValidateSendIPAddress accepts it empty.
        /// </summary>
        public string SendIPAddress
        {
            get { return _SendIPAddress; }
            set
            {
                if (String.Compare((value ?? String.Empty).Trim(' '), _SendIPAddress, true) != 0)
                {
                    _SendIPAddress = (value ?? String.Empty).Trim(' ');
                    OnPropertyChanged("SendIPAddress");
                }
            }
        }

        public byte Priority
        {
            get { return m_Priority; }
            set
            {
                if (value != m_Priority)
                {
                    m_Priority = value;
                    OnPropertyChanged("Priority");
                }
            }
        }

        /// <summary>
        /// Compression level copied to the entity as given; UseCompression writes the same column
        /// with a fixed level.
        /// </summary>
        public byte Compression
        {
            get { return m_Compression; }
            set
            {
                if (value != m_Compression)
                {
                    m_Compression = value;
                    OnPropertyChanged("Compression");
                }
            }
        }

        /// <summary>
        /// True whenever the stored compression is non-zero; on save true writes level 5 and false
        /// writes 0.
        /// </summary>
        public bool UseCompression
        {
            get { return m_UseCompression; }
            set
            {
                if (value != m_UseCompression)
                {
                    m_UseCompression = value;
                    OnPropertyChanged("UseCompression");
                }
            }
        }

        /// <summary>
        /// Percentage view of LimitPercentOfNet, which holds a fraction: a stored 0.5 reads as 50,
        /// and a stored 0 reads as 100.
        /// </summary>
        public Single LimitPercent
        {
            get 
            {

                
                // Zero is shown as the full 100 percent rather than as no bandwidth.
                if (m_LimitPercentOfNet == 0)
                {
                    return 100;
                }

                return (m_LimitPercentOfNet * 100f); 
            }
            set
            {
                // Entering 50 stores 0.5 and entering 100 stores 1; no equality check is made, so
                // every assignment raises both notifications.
                m_LimitPercentOfNet = value / 100f;

                // Entering 0 stores 1, the full network, matching the getter's reading of 0 as 100
                // percent.
                if (m_LimitPercentOfNet == 0)
                {
                    m_LimitPercentOfNet = 1f;
                }

                // Only the LimitPercentOfNet name matches a case in ApplyUpdates, so that is the
                // name under which the value is written back.
                OnPropertyChanged("LimitPercentOfNet");
                OnPropertyChanged("LimitPercent");
            }
        }


        /// <summary>
        /// The stored fraction of the network, 0 to 1 in normal use; both names are raised so a
        /// bound percentage control updates as well.
        /// </summary>
        public float LimitPercentOfNet
        {
            get { return m_LimitPercentOfNet; }
            set
            {
                if (value != m_LimitPercentOfNet)
                {
                    m_LimitPercentOfNet = value;
                    OnPropertyChanged("LimitPercentOfNet");
                    OnPropertyChanged("LimitPercent");
                }
            }
        }

        /// <summary>
        /// Megabits per second; ApplyUpdates converts it to bytes per millisecond when saving.
        /// </summary>
        public float LimitMegabitsPerSecond
        {
            get { return m_LimitMegabitsPerSecond; }
            set
            {
                if (value != m_LimitMegabitsPerSecond)
                {
                    m_LimitMegabitsPerSecond = value;
                    OnPropertyChanged("LimitMegabitsPerSecond");
                }
            }
        }

        /// <summary>
        /// Seconds before the connection times out; ValidateTimeout accepts 0 or anything from 15
        /// upward.
        /// </summary>
        public Int16 TimeoutSeconds
        {
            get { return m_TimeoutSeconds; }
            set
            {
                if (value != m_TimeoutSeconds)
                {
                    m_TimeoutSeconds = value;
                    OnPropertyChanged("TimeoutSeconds");
                }
            }
        }

        /// <summary>
        /// Chosen from DestConnections and passed to the background test in TestThisConnection.
        /// </summary>
        public Guid AgentConfigId
        {
            get { return m_AgentConfigId; }
            set
            {
                if (value != m_AgentConfigId)
                {
                    m_AgentConfigId = value;
                    OnPropertyChanged("AgentConfigId");
                }
            }
        }

        /// <summary>
        /// Servers to offer for a Destination.  Can't be itself.  Keep along with Destination connections to ensure the right source is chosen (if multiple exist)
        /// </summary>
        public List<Server> AvailableServers
        {
            // Queried afresh on each read, so every binding or call gets a new list ordered by
            // server name.
            get
            {
                List<MFTDbHubLib.Server> NewList = null;

                NewList = new List<MFTDbHubLib.Server>();

                using (MFTEntitiesWrapper CurEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    foreach (MFTDbHubLib.Server srvr in CurEntitiesWrapper.MFTEntities.Servers.OrderBy(fn => fn.ServerName))
                    {
                        // Leaves out the current source server, server id 0 and any server whose
                        // StorageType is not 0; TestThisConnection looks the destination up in
                        // this same list, so a destination outside it is reported as not found.
                        if (srvr.ServerId != m_SourceAgentId && srvr.ServerId != 0 && srvr.StorageType == 0)
                        {
                            NewList.Add(srvr);
                        }
                    }
                }

                return NewList;
            }
        }


        /// <summary>
        /// Connections based off of the Destination server.  Keep along with available servers to ensure the right source is chosen (if multiple exist)
        /// </summary>
        public List<AgentConfig> DestConnections
        {
            // Empty when no destination is chosen; otherwise every AgentConfig whose AgentId is
            // the destination id, read fresh from the database on each access.
            get
            {
                List<AgentConfig> NewList = null;

                NewList = new List<AgentConfig>();

                if (m_DestAgentId != 0)
                {
                    using (MFTEntitiesWrapper CurEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                    {
                        MftEntities EntitiesContext = CurEntitiesWrapper.MFTEntities;

                        NewList.AddRange(EntitiesContext.AgentConfigs.Where(fn => fn.AgentId == m_DestAgentId));

                    }

                }

                return NewList;
            }
        }

        #endregion

        #region Base Class Method Overrides to Provide DataModel Manipulation

        /*  Overriden methodes to provide specialized object handling.    */

        /// <summary>
        /// Apply any changed non null values to the MFT Entity obejct and save to the database.  If the
        /// entity object is known to not exist in the database the EF framework will throw an exception
        /// unless we manually check and modify it's state.
        /// </summary>
        /// <param name="PassedContext">Not used; a new entity context is always created.</param>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            // Writes only the properties named in m_ChangedHash onto the entity, stamps the audit
            // columns and saves in a new context; then resets the change tracking, re-baselines
            // from the entity, notifies the hub and refreshes the tree.
            int ThisTraceId = 0;

            try
            {
                ThisTraceId = cSPI.SPIEnter("ConnectionObject.ApplyUpdates");

                // Nothing is written while validation errors remain; the return still passes
                // through the finally block, so the HasChanges and TreeNodeText notices are
                // raised.
                if (this.HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(String.Format("Following errors must be fixed before saving changes: {0}{1}", System.Environment.NewLine, Error));
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }

                using (MFTEntitiesWrapper CurEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = CurEntitiesWrapper.MFTEntities;

                    // Yields true when a row with this ConnectionId exists and false (the bool
                    // default) when none does.
                    bool AlreadyExists = EntityHelper.ExecuteLinqQuery<bool>(delegate ()
                    {
                        return EntitiesContext.AgentConnections.Where(c => c.ConnectionId == m_AgentConectionEntity.ConnectionId).Select(c => true).FirstOrDefault();
                    }, "AlreadyExists");

                    // Outside the wizard the entity is attached, and it is marked Modified only
                    // when its row exists.
                    if (AsWizard == false)
                    {
                        EntitiesContext.AgentConnections.Attach(m_AgentConectionEntity);
                   
                        if (AlreadyExists)
                        {
                            EntitiesContext.Entry(m_AgentConectionEntity).State = EntityState.Modified;
                        }
                        
                    }
                    else
                    {
                        // In the wizard the row may already exist because TestThisConnection saved
                        // it mid-wizard; that case becomes an update, and only a row never saved
                        // is inserted with Add.
                        if (AlreadyExists)
                        {
                            EntitiesContext.AgentConnections.Attach(m_AgentConectionEntity);
                            EntitiesContext.Entry(m_AgentConectionEntity).State = EntityState.Modified;
                        }
                        else
                        {
                            EntitiesContext.AgentConnections.Add(m_AgentConectionEntity);
                        }
                    }
                        
                    

                    // The state is set before the values are copied; each case copies one working
                    // field to its column, and names without a case are ignored.
                    foreach (string PropName in m_ChangedHash.Keys.Cast<String>())
                    {
                        switch (PropName)
                        {
                            case "SourceAgentId":
                                m_AgentConectionEntity.SourceAgentId = m_SourceAgentId;
                                break;

                            case "DestAgentId":
                                m_AgentConectionEntity.DestAgentId = m_DestAgentId;
                                break;

                            case "RoutingAgentId":
                                m_AgentConectionEntity.RoutingAgentId = m_RoutingAgentId;
                                break;

                            case "AccessName":
                                m_AgentConectionEntity.AccessName = m_AccessName;
                                break;

                            case "Priority":
                                m_AgentConectionEntity.Priority = m_Priority;
                                break;

                            case "Compression":
                                m_AgentConectionEntity.Compression = m_Compression;
                                break;

                            // This case writes the same column as "Compression"; if both names are
                            // in the changed set, the one enumerated later decides the saved
                            // level.
                            case "UseCompression":
                                if (m_UseCompression)
                                {
                                    m_AgentConectionEntity.Compression = 5;
                                }
                                else
                                {
                                    m_AgentConectionEntity.Compression = 0;
                                }

                                break;

                            case "LimitPercentOfNet":
                                m_AgentConectionEntity.LimitPercentOfNet = m_LimitPercentOfNet;
                                break;

                            // Megabits per second to bytes per millisecond: 8 Mbit/s becomes 8 ×
                            // 1000 / 8 = 1000 bytes per ms, the inverse of the conversion in
                            // SetOriginalValues.
                            case "LimitMegabitsPerSecond":
                                //Convert the megabits to bytes per ms..
                                m_AgentConectionEntity.LimitBytesPerMS = (m_LimitMegabitsPerSecond * 1000f) / 8f;
                                break;

                            case "TimeoutSeconds":
                                m_AgentConectionEntity.TimeoutSeconds = m_TimeoutSeconds;
                                break;

                            case "AgentConfigId":
                                m_AgentConectionEntity.AgentConfigId = m_AgentConfigId;
                                break;

                            // Reads the property rather than the field, which returns the same
                            // trimmed value.
                            case "SendIPAddress":
                                m_AgentConectionEntity.SendIPAddress = SendIPAddress;
                                break;
                        }
                    }

                    // The audit columns are stamped on every save, whichever properties changed,
                    // and the time is in UTC.
                    m_AgentConectionEntity.AlterDate = DateTime.UtcNow;
                    m_AgentConectionEntity.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
                    m_AgentConectionEntity.AlterHubId = Globals.g_DBHubId;

                    //Save the changes
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                }

                //Clear any UI Property change tracking.
                m_ChangedHash.Clear();
                // After a save the errors and change set are emptied and SetOriginalValues reads
                // the saved entity back, making the saved values the new baseline that
                // CancelUpdates returns to.
                ClearPropertyErrors();

                //Reset the original values
                SetOriginalValues();

                //Send a db update notification to all connected agents...

                Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = MFTDBUpdate.MFTDBUpdate_Types.AgentConnection,
                    Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                    KeyGUID = Guid.Empty,
                    KeyLong = (long)m_SourceAgentId
                });

                // The hub notice is keyed by the source agent id, with an empty GUID key; the
                // tree's connection nodes are then redrawn with the new name.
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.Connection);
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                // Raised whether the save succeeded, failed or stopped on validation errors, so
                // the displayed name and dirty state are re-read.
                OnPropertyChanged("TreeNodeText");
                OnPropertyChanged("HasChanges");

                cSPI.SPIExit(ThisTraceId);
            }
        }


        /// <summary>
        /// Overriden method to cancel changes and reset UI variables.
        /// </summary>
        public override void CancelUpdates()
        {
            // The entity is only changed inside ApplyUpdates, so reloading from it restores the
            // last saved or loaded values; the true argument raises change events so bound
            // controls show the restored values.
            try
            {
                //Clear any UI Property change tracking.
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                //Reset the original values
                SetOriginalValues(false, true);
            }
            catch (System.Exception ex)
            {
                // Unlike ApplyUpdates, a failure here is reported but not rethrown.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                OnPropertyChanged("TreeNodeText");
                OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Overridden method to facilitate the wizard creation process.
        /// </summary>
        /// <returns>True if saved otherwise false.</returns>
        /// <param name="WizardOptions">Flags used to control attributes of the wizard if needed.</param>
        public override Boolean CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            // Returns true only when the dialog is accepted and the save that follows completes
            // without an exception.
            Boolean SavedChanges = false;
            int ThisTraceId = 0;
            WizardNavigation WizNav;

            SavedChanges = false;

            try
            {
                ThisTraceId = cSPI.SPIEnter("ConnectionObject.CreateWithWizard");

                // The wizard flag must be set before SetUIProperties, which then builds only the
                // servers tab; the finally block clears it and rebuilds the full tab set.
                AsWizard = true;

                // A new entity with a fresh ConnectionId is created before SetOriginalValues,
                // which reads every field from it.
                SetUIProperties();
                CreateNewAgentConnection();
                SetOriginalValues();

                //Init object...
                this.BindingObject = this;

                // With no eligible destination the wizard is not shown and false is returned; the
                // finally block still resets the wizard state.
                if (AvailableServers.Count == 0)
                {
                    Globals.g_WPFThemes.DisplayAlert(String.Format("No Server definitions exist to be a destination.  Create the desired Server/Listener configuration before trying to create a connection."));
                    return false;

                }

                WizNav = new WizardNavigation();
                WizNav.NextOperation = WizardNavigation.Direction.Start;

                WizardFormTitle = "Create Outbound Connection";

                //Create dialog...
                this.m_WizardWindow = new WizardWindow(ref WizNav, this);

                m_WizardWindow.Owner = Globals.g_MainWindow;

                // Only an accepted dialog saves; the save inserts the row or, if a connection test
                // already stored it, updates it.
                if (m_WizardWindow.ShowDialog() == true)
                {
                    ApplyUpdates();
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.Connection, true);
                    SavedChanges = true;
                }
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                return false;
            }
            finally
            {
                // Runs on every exit, so the object always leaves wizard mode and goes back to the
                // normal tab set.
                AsWizard = false;
                m_WizardWindow = null;

                SetUIProperties();

                cSPI.SPIExit(ThisTraceId);
            }

            return SavedChanges;
        }

        /// <summary>
        /// Overriden method to delete the current object.
        /// </summary>
        /// <param name="PassedContext">The entity context to use or null if no context is being used.</param>
        /// <returns>True if deleted otherwise false.</returns>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            // Asks for confirmation, removes the row in a new context and notifies the hub; a
            // refusal or any exception returns false.
            bool isDeleted = false;
            int ThisTraceId = 0;

            isDeleted = false;

            try
            {
                ThisTraceId = cSPI.SPIEnter("ConnectionObject.DeleteItem");

                if (Globals.g_WPFThemes.DisplayConfirm(String.Format("Are you sure you want to delete this Agent Connection?")) == false)
                {
                    return isDeleted;
                }

                using (MFTEntitiesWrapper CurEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = CurEntitiesWrapper.MFTEntities;

                    // The entity is attached first so the context can track it and remove it by
                    // key.
                    EntitiesContext.AgentConnections.Attach(m_AgentConectionEntity);
                    EntitiesContext.AgentConnections.Remove(m_AgentConectionEntity);
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                }

                //Send a db update notification to all connected agents...

                Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = MFTDBUpdate.MFTDBUpdate_Types.AgentConnection,
                    Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                    KeyGUID = Guid.Empty,
                    KeyLong = m_SourceAgentId
                });


                // Set only after the save and the hub notice have both completed.
                isDeleted = true;
            }
            catch (System.Exception ex)
            {
                // Failures are reported and swallowed, leaving the result false.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                cSPI.SPIExit(ThisTraceId);
            }

            return isDeleted;
        }

        /// <summary>
        /// Overriden Property to return a display name for the current object.
        /// </summary>
        public override String ObjectName
        {
            get
            {
                // Display name built from the access name: an AccessName of "alpha" shows as "To:
                // alpha".
                return string.Format("To: {0}", m_AccessName);
            }

            set
            {
                // The name is derived, so assigned values are ignored.
                return;
            }
        }

        /// <summary>
        /// Overriden Property to return a display name for the current object type.
        /// </summary>
        public override String ObjectTypeName
        {
            get { return "Outbound Connection"; }
        }

        /// <summary>
        /// Runes the wizard for the current object and returns requested tabs for display.
        /// </summary>
        /// <param name="WizNav">Specific Wizard tab attributes.</param>
        /// <returns>A tab item for display or null if no more tabs are available.</returns>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            // Drives the wizard through UIPropertyControls with WizPropertyIdx as the current
            // position (-1 when not running); it returns the tab to show, or null when navigation
            // stops on errors, on Cancel or on Finish.
            PropTabItem CurrentTabItem = null;
            int ThisTraceId = 0;

            CurrentTabItem = null;

            try
            {
                ThisTraceId = cSPI.SPIEnter("ConnectionObject.RunWizard");

                // Cleared on each call, so the window sees errors only from this step.
                WizNav.HasErrors = false;

                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        {
                            WizPropertyIdx = 0;
                            break;
                        }

                    case WizardNavigation.Direction.GoToNext:
                        {
                            // The tab being left is validated before moving, and any error keeps
                            // the wizard on it.
                            ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);

                            if (WizPropertyIdx == -1)
                            {
                                throw (new System.ArgumentException("Must first Start wizard navigation", "NextOperation"));
                            }

                            if (HasErrors)
                            {
                                Globals.g_WPFThemes.DisplayAlert(String.Format("Following errors must be fixed before proceeding: {0}{1}", System.Environment.NewLine, Error), m_WizardWindow);
                                WizNav.HasErrors = true;
                                return CurrentTabItem;
                            }
                            else
                            {
                                // Steps forward only when valid; going past the last tab undoes
                                // the step and throws.
                                WizPropertyIdx += 1;

                                if (WizPropertyIdx >= UIPropertyControls.Count)
                                {
                                    WizPropertyIdx -= 1;
                                    throw new System.ArgumentException("Already at end of wizard navigation", "NextOperation");
                                }
                            }

                            break;
                        }

                    case WizardNavigation.Direction.GoToPrevious:
                        {
                            // Backward moves need a started wizard and a position above 0; at 0
                            // this throws instead of going below the first tab.
                            if (WizPropertyIdx == -1)
                            {
                                throw new System.ArgumentException("Must first Start wizard navigation", "NextOperation");
                            }

                            if (WizPropertyIdx == 0)
                            {
                                throw new System.ArgumentException("Already at beginning of wizard navigation", "NextOperation");
                            }

                            WizPropertyIdx -= 1;

                            break;
                        }

                    case WizardNavigation.Direction.Cancel:
                        {
                            // Ends the wizard and empties the tab list before any cleanup.
                            WizPropertyIdx = -1;
                            UIPropertyControls.Clear();

                            // A row saved by a connection test during this wizard is deleted
                            // again, so a cancelled wizard leaves nothing stored; the flag is
                            // cleared afterwards so the delete is not repeated.
                            if (AsWizard && WizardAgentConnectionWasSaved)
                            {
                                using (MFTEntitiesWrapper CurEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                                {
                                    MftEntities EntitiesContext = CurEntitiesWrapper.MFTEntities;

                                    EntitiesContext.AgentConnections.Attach(m_AgentConectionEntity);
                                    EntitiesContext.AgentConnections.Remove(m_AgentConectionEntity);
                                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                                    WizardAgentConnectionWasSaved = false;

                                }
                            }

                            return CurrentTabItem;

                        }

                    case WizardNavigation.Direction.Finish:
                        {
                            // Finish validates only the tab being shown; in wizard mode
                            // SetUIProperties builds just the servers tab, so that is the whole
                            // check.
                            ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);

                            if (this.HasErrors)
                            {
                                Globals.g_WPFThemes.DisplayAlert(String.Format("Following errors must be fixed before proceeding: {0}{1}", System.Environment.NewLine, Error), m_WizardWindow);
                                WizNav.HasErrors = true;
                                RaisePropChngOnChangedPropertyErrors();
                                return CurrentTabItem;
                            }

                            // A valid finish ends navigation and returns null; saving is left to
                            // CreateWithWizard after the dialog closes.
                            WizPropertyIdx = -1;
                            return CurrentTabItem;
                        }

                    default:
                        {
                            throw (new System.ArgumentException("Invalid NextOperation passed."));
                        }
                }

                // With the single wizard tab at position 0 and a count of 1, both HasNext and
                // HasPrevious are false.
                WizNav.HasNext = (WizPropertyIdx < (UIPropertyControls.Count - 1));
                WizNav.HasPrevious = WizPropertyIdx != 0;

                //Provide the custom title and nav button text.  The nav button functionality is handled by the window...
                switch (UIPropertyControls[WizPropertyIdx].TabType)
                {
                    // Header text follows the tab type; only the servers tab also sets a help
                    // topic, and other types leave the header as it was.
                    case PropTabItem.UIPropertyTabs.ConnectionServers:
                        WizardHeader = "Set Source and Destination Servers";
                        WizardHelpTopicId = "1036";
                        break;

                    case PropTabItem.UIPropertyTabs.ConnectionThrottling:
                        WizardHeader = "Set Throttling Values";
                        break;

                    case PropTabItem.UIPropertyTabs.ConnectionOptions:
                        WizardHeader = "Set Options for Connection";
                        break;

                    case PropTabItem.UIPropertyTabs.Security:
                        break;

                    default:
                        break;
                }

                // Only Start, GoToNext and GoToPrevious reach here; the other cases return
                // earlier.
                CurrentTabItem = UIPropertyControls[WizPropertyIdx];
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                cSPI.SPIExit(ThisTraceId);
            }

            return CurrentTabItem;

        }


        /// <summary>
        /// Overriden method to set the original property values.
        /// </summary>
        /// <param name="IsNewItem">Flag that denotes new item.</param>
        protected override void SetOriginalValues(Boolean IsNewItem = false, Boolean RaiseChangeEvents = false)
        {
            // Copies every column of the entity into its working field and records each as the
            // baseline value; the entity must not be null.
            int ThisTraceId = 0;

            try
            {
                ThisTraceId = cSPI.SPIEnter("ConnectionObject.SetOriginalValues");

                // Cleared first so the baseline holds only the values captured below.
                m_OriginalHash.Clear();

                //Note that we need a direct reference to any value for hash table to use.
                m_SourceAgentId = m_AgentConectionEntity.SourceAgentId;
                CacheOriginalPropertyValue("SourceAgentId", RaiseChangeEvents);

                // Writes go to the fields, not the setters, so the DestAgentId setter does not
                // overwrite the loaded routing id and no trimming or change checks run; the names
                // given here are the same strings the setters raise and ApplyUpdates switches on.
                m_DestAgentId = m_AgentConectionEntity.DestAgentId;
                CacheOriginalPropertyValue("DestAgentId", RaiseChangeEvents);

                m_RoutingAgentId = m_AgentConectionEntity.RoutingAgentId;
                CacheOriginalPropertyValue("RoutingAgentId", RaiseChangeEvents);

                m_AccessName = m_AgentConectionEntity.AccessName;
                CacheOriginalPropertyValue("AccessName", RaiseChangeEvents);

                m_Priority = m_AgentConectionEntity.Priority;
                CacheOriginalPropertyValue("Priority", RaiseChangeEvents);

                m_Compression = m_AgentConectionEntity.Compression;
                CacheOriginalPropertyValue("Compression", RaiseChangeEvents);

                // Derived rather than stored: any non-zero compression level loads as true.
                m_UseCompression = m_Compression != 0;
                CacheOriginalPropertyValue("UseCompression", RaiseChangeEvents);

                // Loaded as the raw stored fraction; a 0 here still displays as 100 through the
                // LimitPercent getter.
                m_LimitPercentOfNet = m_AgentConectionEntity.LimitPercentOfNet;
                CacheOriginalPropertyValue("LimitPercentOfNet", RaiseChangeEvents);

                // Convert the MS per to Megabits
                m_LimitMegabitsPerSecond = (m_AgentConectionEntity.LimitBytesPerMS * 8f) / 1000f;
                CacheOriginalPropertyValue("LimitMegabitsPerSecond", RaiseChangeEvents);

                m_TimeoutSeconds = m_AgentConectionEntity.TimeoutSeconds;
                CacheOriginalPropertyValue("TimeoutSeconds", RaiseChangeEvents);

                m_AgentConfigId = m_AgentConectionEntity.AgentConfigId;
                CacheOriginalPropertyValue("AgentConfigId", RaiseChangeEvents);

                _SendIPAddress = m_AgentConectionEntity.SendIPAddress;
                CacheOriginalPropertyValue("SendIPAddress", RaiseChangeEvents);

               
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                cSPI.SPIExit(ThisTraceId);
            }
        }

        /// <summary>
        /// Overridden method to set the UI controls for display as property tabs.
        /// </summary>
        protected override void SetUIProperties()
        {
            // Rebuilds the tab list from nothing on each call; the servers tab is always first and
            // selected.
            try
            {
                UIPropertyControls.Clear();

                PropTabItem DefaultTabItem = new PropTabItem(PropTabItem.UIPropertyTabs.ConnectionServers);
                DefaultTabItem.IsSelected = true;
                DefaultTabItem.MFTObject = this;
                UIPropertyControls.Add(DefaultTabItem);


                // The throttling tab is left out in wizard mode, so the wizard has a single step.
                if (!AsWizard)
                {
                    PropTabItem Prop2TabItem = new PropTabItem(PropTabItem.UIPropertyTabs.ConnectionThrottling);
                    Prop2TabItem.MFTObject = this;
                    UIPropertyControls.Add(Prop2TabItem);
                }
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        #endregion

        #region Agent Connection Specfic methods
        /// <summary>
        /// Create a new AgentConnection based on the current Agents Properties objet 
        /// </summary>
        public void CreateNewAgentConnection()
        {
            // Builds an unsaved entity with default values; the new ConnectionId finds no row, so
            // ApplyUpdates inserts it on the first save.
            try
            {
                //Create a new connection to an agent
                m_AgentConectionEntity = new AgentConnection();
                m_AgentConectionEntity.AccessName = "";
                m_AgentConectionEntity.AgentConfigId = Guid.Empty;
                m_AgentConectionEntity.BestBytesPerMS = 0;
                m_AgentConectionEntity.Compression = 0;
                m_AgentConectionEntity.ConnectionId = Guid.NewGuid();
                m_AgentConectionEntity.DestAgentId = 0;
                m_AgentConectionEntity.Flags = 0;
                m_AgentConectionEntity.Latency = 0;
                m_AgentConectionEntity.LimitBytesPerMS = 0;
                // A fraction of 1, which the LimitPercent property shows as 100 percent.
                m_AgentConectionEntity.LimitPercentOfNet = 1f;
                m_AgentConectionEntity.PerformanceTestDate = LandaRia.SPIBase.DBDateZero;
                m_AgentConectionEntity.Priority = 0;
                m_AgentConectionEntity.RoutingAgentId = 0;
                // Taken from the field, which holds the server id given to the constructor when no
                // entity was passed.
                m_AgentConectionEntity.SourceAgentId = m_SourceAgentId;
                // Defaults to 90 seconds, which passes ValidateTimeout's minimum of 15.
                m_AgentConectionEntity.TimeoutSeconds = 90;
                m_AgentConectionEntity.SendIPAddress = "";
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }


        // Private function that validates our required fields and displays the error to the label if an error occurs.
        void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                // Each tab validates only its own fields; the None case runs the servers-tab
                // checks, and other tabs check nothing. Failures inside are reported and
                // swallowed.
                switch (TabType)
                {

                    case MFTDesktop.PropTabItem.UIPropertyTabs.ConnectionServers:
                        ValidateSendIPAddress();
                        ValidateAccessName();
                        break;

                    case MFTDesktop.PropTabItem.UIPropertyTabs.ConnectionThrottling:
                        ValidateTimeout();
                        break;

                    case PropTabItem.UIPropertyTabs.None:
                        ValidateSendIPAddress();
                        ValidateAccessName();
                        break;

                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// An empty value is accepted; anything else must parse as an IPv4 or IPv6 address.
        /// </summary>
        private void ValidateSendIPAddress()
        {
            try
            {
                // The earlier error for this property is reset first, so only the checks below
                // decide the result.
                UpdatePropertyError("SendIPAddress", null);

                if ((SendIPAddress ?? String.Empty).Length == 0)
                {
                    return;
                }

                IPAddress TheIp = null;

                // TryParse does not throw on bad text, so a failed parse is handled here as a
                // validation error.
                if (!IPAddress.TryParse(SendIPAddress, out TheIp))
                {
                    UpdatePropertyError("SendIPAddress", "The sending IP address is not in a recognized format. ");
                }                
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        /// <summary>
        /// The access name is required and must fit into a net.tcp URI; a non-numeric port such as
        /// "alpha:xyz" makes the Uri constructor throw and is reported as invalid syntax.
        /// </summary>
        private void ValidateAccessName()
        {
            try
            {
                UpdatePropertyError("AccessName", "");

                // The empty check comes first and returns, so an empty name gets only the required
                // message.
                if (String.IsNullOrEmpty(AccessName) == true)
                {
                    UpdatePropertyError("AccessName", "You must set the access name for the destination server.");
                    return;
                }

                try
                {
                    // The Uri is built only to see whether the constructor throws; the object
                    // itself is not used.
                    Uri TheUri = new Uri(string.Format("net.tcp://{0}", AccessName));
                }
                catch (Exception)
                {
                    UpdatePropertyError("AccessName", "The syntax of your access name is invalid. ");
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// A timeout of 0 is accepted; any other value below 15, including a negative one, is
        /// rejected.
        /// </summary>
        private void ValidateTimeout()
        {
            try
            {
                UpdatePropertyError("TimeoutSeconds", "");

                if (m_TimeoutSeconds != 0 && m_TimeoutSeconds < 15)
                {
                    UpdatePropertyError("TimeoutSeconds", "Your timeout value cannot be less than 15. ");
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Saves the connection, reloads the configuration data, finds both servers and then starts
        /// the test on a background task; it returns without waiting for the outcome, and errors
        /// are reported rather than thrown.
        /// </summary>
        public void TestThisConnection()
        {
            int ThisTraceId = 0;
            Server SourceServer;
            Server DestServer;

            try
            {
                ThisTraceId = cSPI.SPIEnter("ConnectionObject.TestConnection");

                // Stops before saving when errors remain; the Error text is added only when it is
                // not empty.
                if (HasErrors == true)
                {
                    StringBuilder SB = new StringBuilder(String.Format("Following errors must be fixed before proceeding: {0}", System.Environment.NewLine), 1024);

                    if (!String.IsNullOrEmpty(Error))
                    {
                        SB.AppendFormat("{0}{1}", Error, System.Environment.NewLine);

                    }

                    Globals.g_WPFThemes.DisplayAlert(SB.ToString());
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }


                // The test runs against the stored connection, so the current edits are saved
                // first.
                ApplyUpdates();

                //Since we are using the UI thread to perform the test we have to
                //manually reload the config here. Same issue we face with the new network.
                Globals.g_cMFTDb.BuildDBConfigDataset();

                // Records the mid-wizard save so a later wizard Cancel deletes the row again.
                if (this.AsWizard)
                {
                    WizardAgentConnectionWasSaved = true;
                }

                // The destination must pass the AvailableServers filter; one that is the source,
                // has id 0 or has a non-zero StorageType is reported as not found.
                DestServer = this.AvailableServers.Where(s => s.ServerId == this.DestAgentId).FirstOrDefault();

                if (DestServer == null)
                {
                    Globals.g_WPFThemes.DisplayAlert("Destination machine was not found. ");

                    return;
                }


                using (MFTEntitiesWrapper CurEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {

                    MftEntities EntitiesContext = CurEntitiesWrapper.MFTEntities;

                    // The source server is loaded untracked so it can be passed to the background
                    // task after this context is disposed.
                    SourceServer = EntityHelper.ExecuteLinqQuery<Server>(delegate ()
                    {
                        return (from c in EntitiesContext.Servers.AsNoTracking()
                                where c.ServerId == this.m_SourceAgentId
                                select c).FirstOrDefault();

                    }, "SourceServer");


                }

                if (SourceServer == null)
                {
                    Globals.g_WPFThemes.DisplayAlert("Source machine was not found. ");

                    return;
                }

                // In the wizard the busy message goes on this object, and otherwise on the main
                // window.
                if (AsWizard)
                {
                    this.BusyTaskMessage = string.Format("Testing connection to {0}...", DestServer.ServerName);
                }
                else
                {
                    Globals.g_MainWindow.BusyTaskMessage = string.Format("Testing connection to {0}...", DestServer.ServerName);
                }


                // Started without waiting; the task receives this object and the wizard window,
                // which is null outside the wizard.
                Task.Factory.StartNew(() => TestConnection.TestEachConnection(this.AgentConfigId, SourceServer, DestServer, this, this.m_WizardWindow));

            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                return;
            }
            finally
            {
                cSPI.SPIExit(ThisTraceId);
            }
        }

        #endregion


       

        /// <summary>
        /// Names the image the tree uses for connection nodes; the constructor calls this.
        /// </summary>
        internal override void SetObjectImageName()
        {
            ObjectImageName = "ConnectionIcon";
        }
    }

}
