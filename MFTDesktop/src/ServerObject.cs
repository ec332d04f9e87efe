/*
 * Backs the desktop's editing of one machine record, which is either a computer running the
 * communications agent or a cloud, FTP or FileCatalyst storage account, all kept in the same
 * Server entity. SetOriginalValues copies the entity's columns and bit flags into typed fields and
 * caches them as originals. The property setters edit those fields and raise change notifications,
 * and ApplyUpdates writes each changed property name back into the entity, applies the active-job,
 * hub-assignment and license rules, adjusts listener rows, saves and notifies the hub. New records
 * start in CreateNewServer with a hub-issued id and are filled in through CreateWithWizard and
 * RunWizard, where a connection test may save the row early and set WizServerTestedConnection. The
 * static FindOrCreateServer maps a UNC path to a Server row through the same constructor and
 * ApplyUpdates path, while ServerUsageData and the test and send-configuration methods read
 * related rows and hand longer work to background tasks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using MFTDbHubLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using WelreRix;

using MFTConnectorLib;
using SPIComServiceSetLib;
using System.Security.Cryptography.X509Certificates;

using SPIEMailLib;
using System.Text;
using System.IO;
using System.Reflection;
using System.Windows.Interop;
using System.DirectoryServices;
using VelvaTec;
using System.Data.Entity;
using System.Security.Policy;
using System.Security.Principal;
using JalmeDor;

namespace MFTDesktop
{

    public class ServerObject : MFTObject
    {
        /// <summary>
        /// The database row this object edits. The typed fields below are working copies of its
        /// columns, loaded by SetOriginalValues and written back by ApplyUpdates. It is null until
        /// a constructor or CreateNewServer supplies one, and RefreshServerEntity sets it back to
        /// null when a reload finds no row for the current id.
        /// </summary>
        private MFTDbHubLib.Server m_ServerEntity;
        /// <summary>
        /// The modal wizard window, held only while CreateWithWizard is showing it. RunWizard
        /// alerts use it as owner, the background test and send-configuration work receive it or
        /// use its dispatcher, and CreateWithWizard's finally block sets it back to null.
        /// </summary>
        private WizardWindow m_WizardWindow;
        /// <summary>
        /// Local hub flag. SetOriginalValues derives it from HubId != 0, and ApplyUpdates compares
        /// it with the entity's HubId to decide whether to ask the database to assign or remove hub
        /// membership, putting it back when that call fails.
        /// </summary>
        private bool m_IsHubServer;
        private int m_ServerId;
        /// <summary>
        /// After SetOriginalValues exactly one of these three is true: enabled, partially disabled
        /// (entity enabled with the PartialDisable flag) or disabled. The setters do not clear one
        /// another; ApplyUpdates reads m_IsEnabled first, then m_IsPartiallyDisabled, and saves
        /// every other combination as disabled.
        /// </summary>
        private bool m_IsEnabled;
        private bool m_IsDisabled;
        private bool m_IsPartiallyDisabled;
        /// <summary>
        /// Prefix for SPIEnter trace names. RefreshServer replaces it with a form that includes the
        /// server name, so traces from different server objects can be told apart.
        /// </summary>
        private string ModuleName = "ServerObject";
        private string m_ServerName = "";

        /// <summary>
        /// Operating-system fields copied from the entity. OPSysName shows a placeholder while the
        /// type is SV_UNKNOWN, and LicenseStatus and the license check in ApplyUpdates treat a zero
        /// type as not yet probed.
        /// </summary>
        private WinAPIs.SV_101_TYPES m_SVType;
        private int m_VersionMajor;
        private int m_VersionMinor;
        private bool m_IsServer;
        private bool m_IsWorkStation;
        private string m_ServiceVersion;
        /// <summary>
        /// Product flag sets. ProductUse holds what the machine is used for, including the
        /// SupportsAgent bit behind RunAgent, and LicensedUse holds what it is licensed for. Each
        /// change through the ProductUse setter masks LicensedUse down to the bits ProductUse still
        /// has.
        /// </summary>
        private MFTEnums.ProductFlags m_LicensedUse;
        private MFTEnums.ProductFlags m_ProductUse;
        private string m_Provider;
        private Int16 m_NetType;
        private int m_NetSubType;
        private string m_DomainName;
        /// <summary>
        /// Throughput limits in megabits per second, the unit the UI shows. The entity keeps bytes
        /// per millisecond, and the conversion both ways is done in ApplyUpdates and
        /// SetOriginalValues.
        /// </summary>
        private float m_DestLimitMegabitsPerSecond;
        private float m_SystemLimitMegabitsPerSecond;
        private Int16 m_TimeoutSeconds;
        /// <summary>
        /// A fraction of the network from 0 to 1; the SystemLimitPercent property presents the same
        /// value as 0 to 100.
        /// </summary>
        private float m_SystemLimitPercentOfNet;
        private Int16 m_MaxFileCopies;
        /// <summary>
        /// Percent from 0 to 100 as shown in the UI; the entity keeps a 0 to 1 fraction, so
        /// ApplyUpdates divides by 100 and SetOriginalValues multiplies back.
        /// </summary>
        private float m_MaxDiskBusy;
        private string m_AgentTracePath;
        /// <summary>
        /// Trace settings. Most are bits in the entity's ServiceConfigFlags, while the
        /// TraceAllRuleSets group are bits in Flags. Several setters keep dependent flags
        /// consistent, for example wrap flags that need their base trace and the driver trace that
        /// needs journal tracing.
        /// </summary>
        private bool m_TraceDriver;
        private bool m_TraceIOService;
        private bool m_TraceIOServiceWrap;
        private bool m_TraceJrnlService;
        private bool m_TraceJrnlServiceWrap;
        private bool m_TraceStatusService;
        private bool m_TraceStatusServiceWrap;
        private bool m_TraceHubService;
        private bool m_TraceAllRuleSets;
        private bool m_TraceAllRuleSetsWrap;
        private bool m_TraceAllRuleSetsIO;
        private bool m_TraceAllRuleSetsJournal;
        private bool m_TraceHubServiceWrap;
        private bool m_TraceIOForAllRuleSets;
        private bool m_TraceJournalsForAllRuleSets;
        private bool m_DiscoverOtherServices;
        private bool m_OpenHandlesOnLockedReplicaFiles;

        /// <summary>
        /// Credential pair for the machine, filled by SetServerCredentials or SetStorageCredentials
        /// and required by ValidateEnabling when RunAgent is set. For Blob and Amazon storage
        /// AgentReg1 holds the translated form of the account name or key id, and
        /// StorageAccountName and AmazonAPIKeyId show the plain form.
        /// </summary>
        private string m_AgentReg1;
        private string m_AgentReg2;
        private string m_DBReg1;
        private string m_DBReg2;
        /// <summary>
        /// Certificate lookup settings returned by the credentials window and saved to the entity's
        /// CertFindType and CertMatchValue columns.
        /// </summary>
        private X509FindType m_CertFindType;
        private string m_CertMatchValue = "";
        /// <summary>
        /// Starts true. CreateNewServer sets it false for endpoints, SetOriginalValues reloads it
        /// from the HubCanInitiateConnection flag, and ApplyUpdates forces it true for a hub.
        /// </summary>
        private bool m_HubCanInitiate = true;
        private int m_MaxBlockSizeK;
        private Int16 m_PriorityAdjust;
        private string m_StorageAccessName = "";
        private MFTEnums.StorageTypes m_StorageType;
        /// <summary>
        /// Profiles offered for FTP and FileCatalyst accounts. LoadFtpProfiles appends to this
        /// collection, and the FtpProfiles getter reloads it whenever it is empty.
        /// </summary>
        private ObservableCollection<FtpProfileObject> m_FtpProfiles = new ObservableCollection<FtpProfileObject>();

        private bool m_CompressTransmissions = false;
        /// <summary>
        /// Listener defined through the nested listener wizard. ApplyUpdates saves it in the same
        /// context as the server while the wizard is running for an agent machine that has not yet
        /// been saved by a connection test.
        /// </summary>
        private ListenObject m_WizardListenObj;
        private bool m_UseUDPToCopy;
        private Guid m_FtpProfileId = Guid.Empty;
        /// <summary>
        /// True only for objects made by the name-and-type constructor. It makes the first
        /// ApplyUpdates add the entity instead of attaching it, and ApplyUpdates' finally block
        /// clears it whether or not the save succeeded.
        /// </summary>
        private bool m_ServerIsNew = false;
        /// <summary>
        /// Access name given to the default listeners; CreateDefaultListeners copies it into
        /// ListenAccessName on both rows it adds.
        /// </summary>
        private string m_NewServerAccessName = "";
        /// <summary>
        /// Trace prefix for the static FindOrCreateServer, which has no instance ModuleName to use.
        /// </summary>
        private static string SharedModuleName = "FindOrCreateServer";

        /// <summary>
        /// Tooltip for the tree icon. SetObjectImageName sets ObjectImageTooltipText and then
        /// raises a change for this property so the prefixed text refreshes.
        /// </summary>
        public string ServerImageTooltipText
        {
            get
            {
                return "Status: " + ObjectImageTooltipText;
            }
        }
        /// <summary>
        /// Maps a UNC path to its Server row, creating and saving one when none exists. Returns
        /// null when the path is not in \\server\share form or when an error is reported.
        /// </summary>
        public static MFTDbHubLib.Server FindOrCreateServer(string Path, string AgentServerName)
        {
            MFTDbHubLib.Server funcResult = null;
            int TraceMethIdx = 0;
            funcResult = null;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(SharedModuleName + "FindOrCreateServer", SPIBase.EnterExitTraceLevels.Low);
                //******

                string ServerName = "";
                // Pos becomes a 1-based position just past the host name, the form SPIBase.Mid
                // expects.
                int Pos = 0;
                MFTDbHubLib.Server AgentServer = null;

                // Only UNC paths are accepted. A path such as \\host\share\x gives "host" from
                // SPIBase.Mid, which is 1-based.
                if (SPIBase.Left(Path, 2) == @"\\")
                {
                    // IndexOf is 0-based and searches from index 2, after the two leading slashes.
                    // For \\host\share\x it finds the slash at index 6, so Pos is 7.
                    Pos = Path.IndexOf(@"\", 2) + 1;
                    // For "\\host" with no further slash, IndexOf returns -1, so Pos is 0. Pos is
                    // then set past the end so the whole remainder is taken as the name.
                    if (Pos == 0)
                    {
                        Pos = Path.Length + 1;
                    }
                    // Mid starts at 1-based position 3, the first host character, and takes Pos -
                    // 3 characters: 7 - 3 = 4 gives host. For \\host alone, Pos is the length 6
                    // plus 1, which is also 7, so the result is the same.
                    ServerName = SPIBase.Mid(Path, 3, Pos - 3);
                }
                else
                {
                    //nothing to do if the path is invalid. 
                    goto Cleanup;
                }

                MFTDbHubLib.Server CurEntity = null;
                // An empty host, as in \\\share, gives IndexOf 2, Pos 3 and a zero-length Mid, so
                // ServerName is empty and both database lookups in this block are skipped.
                if (ServerName.Length > 0)
                {
                    using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                        // The query runs with AsNoTracking inside a context that is disposed at
                        // the end of the using block, so a returned row is detached. Both sides
                        // are uppercased, so SRV1 and srv1 find the same row.
                        CurEntity = EntityHelper.ExecuteLinqQuery(TraceInfo: "ServerEntity", query: () => EntitiesContext.Servers
                            .AsNoTracking().Where(s => s.ServerName.ToUpper() == ServerName.ToUpper()).FirstOrDefault());
                        if (CurEntity != null)
                        {
                            funcResult = CurEntity;
                            goto Cleanup;
                        }

                        // Looks up the row named by AgentServerName the same case-insensitive way;
                        // the result is kept for the path-resolution step that follows.
                        AgentServer = EntityHelper.ExecuteLinqQuery(TraceInfo: "AgentServerEntity", query: () =>  EntitiesContext.Servers
                                                      .AsNoTracking()
                                                      .Where(s => s.ServerName.ToUpper() == AgentServerName.ToUpper())
                                                      .FirstOrDefault());
                    }
                }
                //******
                VelvaTec.MELRADEXPathInfo PathInfo = null;
                // ServerName cannot be empty here unless the UNC path had an empty host part. Only
                // then is the agent asked to resolve the path.
                if (string.IsNullOrEmpty(ServerName) && AgentServer != null)
                {
                    // Gets a service item for the agent machine with the MFTFileInfo flag and
                    // passes the agent's stored AgentReg1 and AgentReg2 to GetFilePathInfo, so the
                    // agent itself resolves the path. Failures come back in Exc rather than as a
                    // thrown exception.
                    ComServiceItem CSI = Globals.ServiceSet.FindOrCreateServiceItem(AgentServer.ServerName, "", MFTEnums.AgentConfig_Flags.MFTFileInfo);
                    string Reg1 = "";
                    string Reg2 = "";
                    SPIEnums.TokenPrivileges TokenOptions = 0;
                    if (AgentServer != null)
                    {
                        Reg1 = AgentServer.AgentReg1;
                        Reg2 = AgentServer.AgentReg2;
                        TokenOptions = SPIEnums.TokenPrivileges.None;
                    }
                    SPIException Exc = null;
                    PathInfo =  CSI.GetFilePathInfo(Path, true, false, false, 0, 0, "", TokenOptions, Reg1, Reg2, ref Exc);
                    // When the agent lookup fails, the path is parsed locally.
                    if (Exc != null)
                    {
                        //try to build a path for a local server without a agent record. 
                        PathInfo = new MELRADEXPathInfo(Path, false, false, 0, false, 0);
                    }
                }
                else
                {
                    //try to build a path for a local server without a agent record.  
                    PathInfo = new MELRADEXPathInfo(Path, false, false, 0, false, 0);
                }
                //******
                ServerName = PathInfo.ServerName(false);
                // ServerName now holds the name MELRADEXPathInfo reports, not the substring parsed
                // above, and the second lookup uses it. The context opened here is passed to
                // ApplyUpdates, so ApplyUpdates neither saves nor disposes it and the save happens
                // below.
                using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                    // The name comparison ignores case, so two spellings of one host never create
                    // two rows.
                    CurEntity = EntityHelper.ExecuteLinqQuery(TraceInfo: "ServerEntity", query: () => EntitiesContext.Servers
                        .AsNoTracking().Where(s => s.ServerName.ToUpper() == ServerName.ToUpper()).FirstOrDefault());
                    if (CurEntity != null)
                    {
                        funcResult = CurEntity;
                        goto Cleanup;
                    }
                    // The constructor asks the hub for a new server id through CreateNewServer and
                    // marks the object new, so ApplyUpdates adds the entity rather than attaching
                    // it.
                    ServerObject NewServerObj = new ServerObject(ServerName, MFTEnums.StorageTypes.RemoteAgent);
                    // Servers created automatically start without the agent product flag, so no
                    // listeners are generated for them.
                    NewServerObj.RunAgent = false;
                    // With a context passed in, ApplyUpdates copies the changes and queues the row
                    // but does not save or send the hub update; SaveChanges and SendDbUpdateToHub
                    // below do that work instead.
                    NewServerObj.ApplyUpdates(EntitiesContext);
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    if (Globals.cSPI.cSPILog.LogIsActive)
                    {
                        Globals.cSPI.cSPILog.InsertMsg("Saved: " + NewServerObj.m_ServerEntity.ToString(), true);
                    }
                    // Tells the hub that the Server row with this id changed, the same
                    // notification ApplyUpdates sends after its own saves.
                    Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Server, Flags = 0, KeyLong = NewServerObj.ServerId });
                    funcResult = NewServerObj.ServerEntity;
                }
                //******
                goto Cleanup;
            }
            //******
            catch (Exception exc)
            {
                // Failures are reported through DebugNotify and not rethrown. funcResult is only
                // assigned right before a jump to Cleanup, so a caller that reaches here gets
                // null.
                Globals.g_WPFThemes.DebugNotify(exc);
                goto Cleanup;
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }

        Cleanup:

            return funcResult;
        }

        /// <summary>
        /// Tree text is the name plus a state suffix. (Actions Blocked) needs both IsEnabled and
        /// IsPartiallyDisabled true, and when IsEnabled is false the suffix is (Disabled). For an
        /// enabled server named Srv1 the text is just Srv1.
        /// </summary>
        public override string TreeNodeText
        {
            get
            {
                string funcResult = null;
                funcResult = ObjectName;
                if (IsEnabled)
                {
                    if (IsPartiallyDisabled)
                    {
                        funcResult += " (Actions Blocked)";
                    }
                }
                else
                {
                    funcResult += " (Disabled)";
                }
                return funcResult;
            }
        }

        /// <summary>
        /// Hubs never show these controls; any other server uses the base class's
        /// VisiableWhenNotWizard value.
        /// </summary>
        public Visibility VisibleWhenNotAHub
        {
            get
            {
                if (IsHubServer)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return VisiableWhenNotWizard;
                }
            }
        }

        /// <summary>
        /// Agent-only controls appear only for RemoteAgent storage with the SupportsAgent bit set.
        /// The ProductUse setter raises a change for this property, so toggling RunAgent updates
        /// the view.
        /// </summary>
        public Visibility AgentOnlyVisibility
        {
            get
            {
                Visibility funcResult = Visibility.Visible;
                if (StorageType == MFTEnums.StorageTypes.RemoteAgent && RunAgent)
                {
                    funcResult = Visibility.Visible;
                }
                else
                {
                    funcResult = Visibility.Collapsed;
                }
                return funcResult;
            }
        }

        public bool InheritSecurity
        {
            get
            {
                // Read from the stored entity, not from unsaved edits.
                return ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.InheritSecurity) != 0);
            }
        }

        /// <summary>
        /// Reads the saved flag, so it can differ from HubCanInitiate, which holds the unsaved
        /// edit. Like InheritSecurity it needs a non-null entity.
        /// </summary>
        public bool HubCanInitiateConnection
        {
            get
            {
                return ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.HubCanInitiateConnection) != 0);
            }
        }

        /// <summary>
        /// Builds the object for an existing row. RefreshServer runs SetOriginalValues before
        /// SetUIProperties, so m_StorageType has already been loaded from the entity when the tab
        /// set is chosen.
        /// </summary>
        public ServerObject(MFTDbHubLib.Server ServerEntity, MftEntities EntitiesContext)
        {
            m_ServerEntity = ServerEntity;
            // RefreshServer may show a dialog and write to the database when it finds a hub marked
            // active.
            RefreshServer();
            SetObjectImageName();
        }

        /// <summary>
        /// Builds an object with no entity yet. LoadSecurity clears the security lists and returns
        /// because m_ServerEntity is null, and SetUIProperties picks tabs from the given storage
        /// type with AsWizard still false. The entity appears once CreateNewServer runs, for
        /// example through CreateWithWizard.
        /// </summary>
        public ServerObject(MFTEnums.StorageTypes StorageType)
        {
            m_StorageType = StorageType;
            LoadFtpProfiles();
            SetUIProperties();
            //****security
            LoadSecurity();
            SetObjectImageName();
        }

        public ServerObject(string ServerName, MFTEnums.StorageTypes StorageType)
        {
            //Called when creating a new object
            m_StorageType = StorageType;
            // This needs a connected hub. Without one, CreateNewServer returns before creating an
            // entity, and SetOriginalValues then fails on the null entity.
            CreateNewServer(MFTObject.WizardOptionFlags.None);
            SetOriginalValues();
            // ObjectName is set after SetOriginalValues, so it differs from the cached empty
            // original; the ObjectName case in ApplyUpdates is what copies it into the entity's
            // ServerName.
            ObjectName = ServerName;
            SetObjectImageName();
            // Makes the first ApplyUpdates add the entity as a new row instead of attaching it.
            m_ServerIsNew = true;
        }

        /// <summary>
        /// Returns Guid.Empty when there is no entity, so bindings can read it before a record
        /// exists.
        /// </summary>
        public Guid ServerFolderId
        {
            get
            {
                if (ServerEntity == null)
                    return Guid.Empty;

                return ServerEntity.ServerFolderId;
            }
        }
        /// <summary>
        /// Passing null reloads the row by the current id. If the row is gone, m_ServerEntity
        /// becomes null.
        /// </summary>
        public void RefreshServerEntity(MFTDbHubLib.Server NewEntity = null)
        {
            if (NewEntity != null)
                m_ServerEntity = NewEntity;
            else
			{
                using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                    // The lambda reads the id of the entity being replaced. FirstOrDefault runs
                    // before the assignment completes, so the old id is what the query uses; a
                    // missing row leaves m_ServerEntity null.
                    m_ServerEntity = EntityHelper.ExecuteLinqQuery(TraceInfo: "m_ServerEntity", query: () => EntitiesContext.Servers
                        .AsNoTracking().Where(s => s.ServerId == m_ServerEntity.ServerId).FirstOrDefault());
                }
			}
            // RefreshServer then reloads fields, rename lock, security, permissions and tabs from
            // whatever entity is now held, including none.
            RefreshServer();
        }


        /// <summary>
        /// Reloads everything derived from m_ServerEntity: fields with change events, the rename
        /// lock for agent machines, security items, effective permissions and finally the tab set.
        /// With a null entity it only clears the security lists and rebuilds the tabs from the
        /// current storage type.
        /// </summary>
        private void RefreshServer()
        {
            MFTEnums.DesktopRootNodeTypes DesktopRootNodeType;
            if (m_ServerEntity != null)
            {
                // Tags later trace entries with the server name, such as ServerObject[Srv1].
                ModuleName = $"ServerObject[{m_ServerEntity.ServerName}]";
                // Loads fields with change events raised, so bound controls show the reloaded
                // values.
                SetOriginalValues(false, true);
                if (m_ServerEntity.StorageType == (int)MFTEnums.StorageTypes.RemoteAgent)
                {
                    // While the hub is reachable, an agent machine cannot be renamed.
                    if (Globals.HubComService != null && Globals.HubComService.StatusConnected)
                    {
                        NameIsReadOnly = true;
                    }
                    else
                    {
                        // Uses a tracked context, because the loop below edits HubControl rows and
                        // saves them through it.
                        using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                        {
                            MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                            // The name is editable while offline. A Yes answer below locks it
                            // again and stops asking about the remaining rows.
                            NameIsReadOnly = false;
                            // Without a hub connection, every active hub row for this server is
                            // confirmed with the user. Answering "No" clears the busy flag and
                            // saves right away.
                            var l = EntitiesContext.HubControls.Where(h => h.IsHub && h.IsActive && h.ServerId == m_ServerEntity.ServerId).ToList();
                            foreach (HubControl hce in l)
                            {
                                if (Globals.g_WPFThemes.DisplayConfirm($"Is the Hub '{m_ServerEntity.ServerName}' truly active? {Environment.NewLine}If you reply 'No, its busy status will be reset. "))
                                {
                                    NameIsReadOnly = true;
                                    break;
                                }
                                hce.IsActive = false;
                                Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                            }
                        }
                    }
                }
            }

            //**** Server entity security
            LoadSecurity();

            // Zero asks for rights on the server alone. The Servers node type adds rights
            // inherited from the Servers folder.
            DesktopRootNodeType = 0;
            // SecurityIsInherited reflects the InheritSecurity flag loaded by SetOriginalValues
            // above, so this test must follow it.
            if (SecurityIsInherited)
            {
                DesktopRootNodeType = MFTEnums.DesktopRootNodeTypes.Servers;
            }

            if (m_ServerEntity != null)
            {
                // EffectiveRights combines the rights of the current user's security groups; only
                // the node type and the server id are supplied, the other ids are empty.
                Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, Guid.Empty, DesktopRootNodeType, m_ServerEntity.ServerId, Guid.Empty, Guid.Empty, Globals.CurUserSecurityGroups);
                // Only users with Modify rights may toggle inheritance.
                InheritSecurityIsEnabled = ((Permissions & SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.Modify) != 0);
            }
            // Rebuilt last because SetOriginalValues may have changed m_StorageType, which decides
            // the tab set.
            SetUIProperties();
        }

        /// <summary>
        /// Setting this only changes the local flag and raises a change. The database assignment
        /// happens in ApplyUpdates, which calls ChangeHubAssignment when this flag and HubId
        /// disagree and restores the flag when that call fails.
        /// </summary>
        public bool IsHubServer
        {
            get
            {
                return m_IsHubServer;
            }
            set
            {
                if (value != m_IsHubServer)
                {
                    m_IsHubServer = value;
                    OnPropertyChanged(nameof(IsHubServer));
                }
            }
        }

        public bool DisplayAlphaFeatures
        {
            get
            {
                return Globals.g_DisplayAlphaFeatures;
            }
        }

        public MFTDbHubLib.Server ServerEntity
        {
            get
            {
                return m_ServerEntity;
            }
        }

        /// <summary>
        /// Access name for the default listeners. The setter compares the trimmed value with the
        /// stored one, so a value that differs only in surrounding spaces is not stored.
        /// </summary>
        public string NewServerAccessName
        {
            get
            {
                return m_NewServerAccessName;
            }
            set
            {
                // The comparison uses the trimmed value, but the untrimmed value is stored.
                if ((value ?? string.Empty).Trim(' ') != m_NewServerAccessName)
                {
                    m_NewServerAccessName = value;
                    OnPropertyChanged(nameof(NewServerAccessName), true);
                }
            }
        }

        /// <summary>
        /// A change to the id is written to the entity by ApplyUpdates and also forces the check
        /// for enabled jobs using this server before saving.
        /// </summary>
        public int ServerId
        {
            get
            {
                return m_ServerId;
            }
            set
            {
                if (value != m_ServerId)
                {
                    m_ServerId = value;
                    OnPropertyChanged(nameof(ServerId));
                }
            }
        }

        /// <summary>
        /// Unlike IsDisabled and IsPartiallyDisabled, this setter does not run ValidateEnabling;
        /// the full validation in ApplyUpdates still checks it.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return m_IsEnabled;
            }
            set
            {
                if (value != m_IsEnabled)
                {
                    m_IsEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        /// <summary>
        /// Runs ValidateEnabling, which clears the IsEnabled error and re-checks credentials and
        /// listeners only while m_IsEnabled is true.
        /// </summary>
        public bool IsDisabled
        {
            get
            {
                return m_IsDisabled;
            }
            set
            {
                if (value != m_IsDisabled)
                {
                    m_IsDisabled = value;
                    ValidateEnabling();
                    OnPropertyChanged(nameof(IsDisabled));
                }
            }
        }

        public bool IsPartiallyDisabled
        {
            get
            {
                return m_IsPartiallyDisabled;
            }
            set
            {
                if (value != m_IsPartiallyDisabled)
                {
                    m_IsPartiallyDisabled = value;
                    ValidateEnabling();
                    OnPropertyChanged(nameof(IsPartiallyDisabled));
                }
            }
        }

        /// <summary>
        /// Destination server chosen for TestDestConnection, which alerts when no Server row has
        /// this id.
        /// </summary>
        private int m_DestAgentId = 0;
        public int DestAgentId
        {
            get
            {
                return m_DestAgentId;
            }
            set
            {
                // Stored without an equality check, so each assignment raises the notification,
                // even for the same value.
                m_DestAgentId = value;
                // Changing the destination rebinds the test message text.
                OnPropertyChanged("TestConnectionMessage", true);
            }
        }

        /// <summary>
        /// Queried on every read, so each binding refresh runs a database query. Rows come back
        /// untracked and ordered by name, with this server excluded by id.
        /// </summary>
        public List<MFTDbHubLib.Server> AvailableServers
        {
            get
            {
                List<MFTDbHubLib.Server> funcResult = null;

                using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                    // Candidate destinations exclude this machine and any machine that does not
                    // run an agent or has no listener.
                    funcResult = EntityHelper.ExecuteLinqQuery(TraceInfo: "AvailableServers", query: () => EntitiesContext.Servers
                            .AsNoTracking()
                            .Where(s => s.ServerId != m_ServerEntity.ServerId && (s.ProductUse & (int)MFTEnums.ProductFlags.SupportsAgent) != 0 && s.AgentConfigs.Count > 0)
                            .OrderBy(s => s.ServerName).ToList());
                }
                return funcResult;
            }
        }

        /// <summary>
        /// Names this machine through m_ServerName, so it shows the current, possibly unsaved,
        /// name.
        /// </summary>
        public string TestConnectionMessage
        {
            get
            {
                return $"Select a destination machine below and use the button to test the connection from {m_ServerName} to your selected machine. ";
            }
        }

        /// <summary>
        /// For example, version 10.0 on a server gives Operating System Version: 10.0 followed by
        /// the name GetOperatingSystemName returns. The third argument is true for a machine whose
        /// IsServer flag is off.
        /// </summary>
        public string OPSysName
        {
            get
            {
                string funcResult = null;
                // SV_UNKNOWN is the state before the machine's OS has been read, so only a
                // placeholder sentence is shown.
                if (m_SVType == WinAPIs.SV_101_TYPES.SV_UNKNOWN)
                {
                    funcResult = "Operating system type not yet determined. ";
                }
                else
                {
                    funcResult = $"Operating System Version: {VersionMajor}.{VersionMinor} {SPIBaseSource.cSPI.GetOperatingSystemName(VersionMajor, VersionMinor, !IsServer)} ";
                }
                return funcResult;
            }
        }

        /// <summary>
        /// The getter returns a display sentence, not the stored version string. The setter stores
        /// the raw string in m_ServiceVersion, and ApplyUpdates saves that field, not the sentence.
        /// With RunAgent false the sentence says no agent runs, whatever the stored version.
        /// </summary>
        public string ServiceVersion
        {
            get
            {
                if (RunAgent)
                {
                    if ((m_ServiceVersion ?? string.Empty).Length > 0)
                    {
                        return $"Communications Agent Version={m_ServiceVersion}. ";
                    }
                    else
                    {
                        return "Agent version not yet determined. ";
                    }
                }
                else
                {
                    return "This machine does not run an Agent. ";
                }
            }
            set
            {
                if (value != m_ServiceVersion)
                {
                    m_ServiceVersion = value;
                    OnPropertyChanged(nameof(ServiceVersion));
                }
            }
        }

        /// <summary>
        /// Read-only here; the values arrive only from the entity through SetOriginalValues.
        /// </summary>
        public int VersionMajor
        {
            get
            {
                return m_VersionMajor;
            }
        }

        public int VersionMinor
        {
            get
            {
                return m_VersionMinor;
            }
        }

        public WinAPIs.SV_101_TYPES SV_Type
        {
            get
            {
                return m_SVType;
            }
            set
            {
                if (value != m_SVType)
                {
                    m_SVType = value;
                    OnPropertyChanged(nameof(SV_Type));
                }
            }
        }

        public bool IsServer
        {
            get
            {
                return m_IsServer;
            }
            set
            {
                if (value != m_IsServer)
                {
                    m_IsServer = value;
                    OnPropertyChanged(nameof(IsServer));
                }
            }
        }

        public bool IsWorkStation
        {
            get
            {
                return m_IsWorkStation;
            }
            set
            {
                if (value != m_IsWorkStation)
                {
                    m_IsWorkStation = value;
                    OnPropertyChanged(nameof(IsWorkStation));
                }
            }
        }

        /// <summary>
        /// Changing the licensed flags also refreshes LicenseStatus, which is computed from them.
        /// </summary>
        public MFTEnums.ProductFlags LicensedUse
        {
            get
            {
                return m_LicensedUse;
            }
            set
            {
                if (m_LicensedUse != value)
                {
                    m_LicensedUse = value;
                    OnPropertyChanged(nameof(LicensedUse));
                    OnPropertyChanged(nameof(LicenseStatus));
                }
            }
        }
        public string LicenseStatus
        {
            get
            {
                // Order matters. An unprobed machine with no license is reported as unevaluated
                // before usage is considered.
                if (SV_Type == 0 && LicensedUse == 0)
                {
                    return "License has not been evaluated. ";
                }
                else if (ProductUse == 0 && LicensedUse == 0)
                {
                    return "Machine has no licensed references. ";
                }
                else if (((int)ProductUse & (int)(MFTEnums.ProductFlags.MFTServer | MFTEnums.ProductFlags.MFTEndpoint) & (int)LicensedUse) == 0)
                {
                    // Worked case: ProductUse with MFTServer and LicensedUse with only MFTEndpoint
                    // gives MFTServer AND (MFTServer OR MFTEndpoint) AND MFTEndpoint = 0, so this
                    // text is returned. With MFTServer in LicensedUse the AND is non-zero and the
                    // license counts as assigned.
                    return "Machine lacks a valid license. ";
                }
                else
                {
                    return "License assigned. ";
                }
            }
        }

        public MFTEnums.ProductFlags ProductUse
        {
            get
            {
                return m_ProductUse;
            }
            set
            {
                if (m_ProductUse != value)
                {
                    m_ProductUse = value;
                    // License bits for products that are no longer used are dropped. Removing
                    // SupportsAgent also removes its license bit.
                    LicensedUse = LicensedUse & m_ProductUse;
                    OnPropertyChanged(nameof(ProductUse));
                    OnPropertyChanged(nameof(LicenseStatus));
                    // RunAgent and AgentOnlyVisibility are both derived from ProductUse, so they
                    // are refreshed here rather than by setters of their own.
                    OnPropertyChanged(nameof(RunAgent));
                    OnPropertyChanged(nameof(AgentOnlyVisibility), true);
                }
            }
        }

        public string Provider
        {
            get
            {
                return m_Provider;
            }
            set
            {
                if (value != m_Provider)
                {
                    m_Provider = value;
                }
            }
        }

        public Int16 NetType
        {
            get
            {
                return m_NetType;
            }
            set
            {
                if (value != m_NetType)
                {
                    m_NetType = value;
                    OnPropertyChanged(nameof(NetType));
                }
            }
        }

        public int NetSubType
        {
            get
            {
                return m_NetSubType;
            }
            set
            {
                if (value != m_NetSubType)
                {
                    m_NetSubType = value;
                }
            }
        }

        public string DomainName
        {
            get
            {
                return m_DomainName;
            }
            set
            {
                if (value != m_DomainName)
                {
                    m_DomainName = value;
                    OnPropertyChanged(nameof(DomainName));
                }
            }
        }

        /// <summary>
        /// Same units as DestLimitMegabitsPerSecond; ApplyUpdates saves 8 Mbps as 8 * 1000 / 8 =
        /// 1000 bytes per millisecond.
        /// </summary>
        public float SystemLimitMegabitsPerSecond
        {
            get
            {
                return m_SystemLimitMegabitsPerSecond;
            }
            set
            {
                if (value != m_SystemLimitMegabitsPerSecond)
                {
                    m_SystemLimitMegabitsPerSecond = value;
                    OnPropertyChanged(nameof(SystemLimitMegabitsPerSecond));
                }
            }
        }

        /// <summary>
        /// Megabits per second. ApplyUpdates stores each megabit as 1000 / 8 = 125 bytes per
        /// millisecond, so 2 Mbps becomes 250.
        /// </summary>
        public float DestLimitMegabitsPerSecond
        {
            get
            {
                return m_DestLimitMegabitsPerSecond;
            }
            set
            {
                if (value != m_DestLimitMegabitsPerSecond)
                {
                    m_DestLimitMegabitsPerSecond = value;
                    OnPropertyChanged(nameof(DestLimitMegabitsPerSecond));
                }
            }
        }

        /// <summary>
        /// ValidateTimeout accepts 0 or any value of 15 or more.
        /// </summary>
        public Int16 TimeoutSeconds
        {
            get
            {
                return m_TimeoutSeconds;
            }
            set
            {
                if (value != m_TimeoutSeconds)
                {
                    m_TimeoutSeconds = value;
                    OnPropertyChanged(nameof(TimeoutSeconds));
                }
            }
        }

        public float SystemLimitPercent
        {
            get
            {
                // Stored 0 means unlimited, shown as 100 percent. Stored 0.25 is shown as 25.
                if (m_SystemLimitPercentOfNet == 0f)
                    return 100;
                else
                    return m_SystemLimitPercentOfNet * 100;
            }
            set
            {
                // 25 becomes 0.25. Entering 0 is saved as 1 (100 percent), so the stored value
                // never becomes 0 from the UI. Only SystemLimitPercentOfNet is persisted.
                m_SystemLimitPercentOfNet = value / 100;
                if (m_SystemLimitPercentOfNet == 0f)
                    m_SystemLimitPercentOfNet = 1f;
                OnPropertyChanged("SystemLimitPercent");
                OnPropertyChanged("SystemLimitPercentOfNet");
            }
        }

        /// <summary>
        /// The stored fraction. Setting it also raises SystemLimitPercent, so the percent view of
        /// the same value refreshes.
        /// </summary>
        public float SystemLimitPercentOfNet
        {
            get
            {
                return m_SystemLimitPercentOfNet;
            }
            set
            {
                if (value != m_SystemLimitPercentOfNet)
                {
                    m_SystemLimitPercentOfNet = value;
                    OnPropertyChanged("SystemLimitPercent");
                    OnPropertyChanged(nameof(SystemLimitPercentOfNet));
                }
            }
        }

        /// <summary>
        /// ApplyUpdates saves this unchanged; the description below tells the user that 0 leaves
        /// the limit to a computed default.
        /// </summary>
        public Int16 MaxFileCopies
        {
            get
            {
                return m_MaxFileCopies;
            }
            set
            {
                if (value != m_MaxFileCopies)
                {
                    m_MaxFileCopies = value;
                    OnPropertyChanged(nameof(MaxFileCopies));
                }
            }
        }

        public string MaxFileCopiesDescription
        {
            get
            {
                return "The agent will attempt to limit the number of simultaneous file copies to or from this machine to this number. Zero indicates a system computed default should be used. ";
            }
        }

        /// <summary>
        /// Percent in the UI; ApplyUpdates saves value / 100, so 50 is stored as 0.5.
        /// </summary>
        public float MaxDiskBusy
        {
            get
            {
                return m_MaxDiskBusy;
            }
            set
            {
                if (value != m_MaxDiskBusy)
                {
                    m_MaxDiskBusy = value;
                    OnPropertyChanged(nameof(MaxDiskBusy));
                }
            }
        }

        public string MaxDiskBusyDescription
        {
            get
            {
                return "0% to 100%. The agent will attempt to limit overall disk busy time to this percentage to allow the rest of the machine to remain responsive. Zero will use a computed default value. ";
            }
        }

        /// <summary>
        /// Trimmed of spaces on every set. ValidateAgentTracePath may replace it with the full
        /// path, which raises another change.
        /// </summary>
        public string AgentTracePath
        {
            get
            {
                return m_AgentTracePath;
            }
            set
            {
                value = (value ?? string.Empty).Trim(' ');
                if (value != m_AgentTracePath)
                {
                    m_AgentTracePath = value;
                    OnPropertyChanged(nameof(AgentTracePath));
                }
            }
        }

        public bool TraceIOService
        {
            get
            {
                return m_TraceIOService;
            }
            set
            {
                if (value != m_TraceIOService)
                {
                    m_TraceIOService = value;
                    OnPropertyChanged(nameof(TraceIOService));
                    // Wrapping needs IO tracing from either source. When both are off, wrap is
                    // cleared.
                    if (!m_TraceIOService && !TraceIOForAllRuleSets)
                        TraceIOServiceWrap = false;
                }
            }
        }

        public bool TraceIOServiceWrap
        {
            get
            {
                return m_TraceIOServiceWrap;
            }
            set
            {
                if (value != m_TraceIOServiceWrap)
                {
                    // Wrap can be turned on only while some IO tracing is active. Otherwise the
                    // request is ignored.
                    if (!value || TraceIOService || TraceIOForAllRuleSets)
                    {
                        m_TraceIOServiceWrap = value;
                        OnPropertyChanged(nameof(TraceIOServiceWrap));
                    }
                }
            }
        }

        /// <summary>
        /// Either this flag or TraceIOService keeps IO wrap allowed. Clearing the last of the two
        /// clears TraceIOServiceWrap through its setter.
        /// </summary>
        public bool TraceIOForAllRuleSets
        {
            get
            {
                return m_TraceIOForAllRuleSets;
            }
            set
            {
                if (value != m_TraceIOForAllRuleSets)
                {
                    m_TraceIOForAllRuleSets = value;
                    OnPropertyChanged(nameof(TraceIOForAllRuleSets));
                    if (!m_TraceIOForAllRuleSets && !TraceIOService)
                    {
                        TraceIOServiceWrap = false;
                    }
                }
            }
        }

        public bool TraceJrnlService
        {
            get
            {
                return m_TraceJrnlService;
            }
            set
            {
                if (value != m_TraceJrnlService)
                {
                    m_TraceJrnlService = value;
                    OnPropertyChanged(nameof(TraceJrnlService));
                    // Driver tracing depends on journal tracing, so both are cleared together.
                    if (!m_TraceJrnlService)
                    {
                        TraceDriver = false;
                        if (!TraceJournalForAllRuleSets)
                            TraceJrnlServiceWrap = false;
                    }
                }
            }
        }

        public bool TraceJrnlServiceWrap
        {
            get
            {
                return m_TraceJrnlServiceWrap;
            }
            set
            {
                if (value != m_TraceJrnlServiceWrap)
                {
                    if (!value || TraceJrnlService || TraceJournalForAllRuleSets)
                    {
                        m_TraceJrnlServiceWrap = value;
                        OnPropertyChanged(nameof(TraceJrnlServiceWrap));
                    }
                }
            }
        }

        /// <summary>
        /// Journal wrap stays allowed while this or TraceJrnlService is on. Example: with both on
        /// and wrap on, turning TraceJrnlService off keeps wrap but clears TraceDriver; turning
        /// this off as well then clears wrap.
        /// </summary>
        public bool TraceJournalForAllRuleSets
        {
            get
            {
                return m_TraceJournalsForAllRuleSets;
            }
            set
            {
                if (value != m_TraceJournalsForAllRuleSets)
                {
                    m_TraceJournalsForAllRuleSets = value;
                    OnPropertyChanged(nameof(TraceJournalForAllRuleSets));
                    if (!m_TraceJournalsForAllRuleSets && !m_TraceJrnlService)
                    {
                        TraceJrnlServiceWrap = false;
                    }
                }
            }
        }

        public bool DiscoverOtherServices
        {
            get
            {
                return m_DiscoverOtherServices;
            }
            set
            {
                if (value != m_DiscoverOtherServices)
                {
                    m_DiscoverOtherServices = value;
                    OnPropertyChanged(nameof(DiscoverOtherServices));
                }
            }
        }

        public bool TraceDriver
        {
            get
            {
                return m_TraceDriver;
            }
            set
            {
                if (value != m_TraceDriver)
                {
                    m_TraceDriver = value;
                    OnPropertyChanged(nameof(TraceDriver));
                    // Turning on the driver trace forces journal tracing on, which matches the
                    // rule in TraceJrnlService.
                    if (m_TraceDriver)
                        TraceJrnlService = true;
                }
            }
        }

        private bool _TraceTransmissionHeaders;
        /// <summary>
        /// Saved as a ServiceConfigFlags bit. For a hub, a change to it re-sends the IO, journal
        /// and status trace requests in ApplyUpdates, because each of those groups checks it.
        /// </summary>
        public bool TraceTransmissionHeaders
        {
            get
            {
                return _TraceTransmissionHeaders;
            }
            set
            {
                if (value != _TraceTransmissionHeaders)
                {
                    _TraceTransmissionHeaders = value;
                    OnPropertyChanged(nameof(TraceTransmissionHeaders));
                }
            }
        }

        public bool TraceStatusService
        {
            get
            {
                return m_TraceStatusService;
            }
            set
            {
                if (value != m_TraceStatusService)
                {
                    m_TraceStatusService = value;
                    OnPropertyChanged(nameof(TraceStatusService));
                    if (!m_TraceStatusService)
                        TraceStatusServiceWrap = false;
                }
            }
        }

        public bool TraceStatusServiceWrap
        {
            get
            {
                return m_TraceStatusServiceWrap;
            }
            set
            {
                if (value != m_TraceStatusServiceWrap)
                {
                    m_TraceStatusServiceWrap = value;
                    OnPropertyChanged(nameof(TraceStatusServiceWrap));
                    // Wrapping the status trace turns on the status trace itself. Turning the
                    // status trace off clears wrap.
                    if (m_TraceStatusServiceWrap)
                        TraceStatusService = true;
                }
            }
        }

        /// <summary>
        /// Saved as a ServiceConfigFlags bit. For a hub, changing it, its wrap flag or the trace
        /// path sends a HubService trace request after the save.
        /// </summary>
        public bool TraceHubService
        {
            get
            {
                return m_TraceHubService;
            }
            set
            {
                if (value != m_TraceHubService)
                {
                    m_TraceHubService = value;
                    OnPropertyChanged(nameof(TraceHubService));
                }
            }
        }

        /// <summary>
        /// The TraceAllRuleSets flags are saved in the entity's Flags column, not
        /// ServiceConfigFlags, and ApplyUpdates sends no hub trace request for them.
        /// </summary>
        public bool TraceAllRuleSets
        {
            get
            {
                return m_TraceAllRuleSets;
            }
            set
            {
                if (value != m_TraceAllRuleSets)
                {
                    m_TraceAllRuleSets = value;
                    OnPropertyChanged(nameof(TraceAllRuleSets));
                }
            }
        }

        public bool TraceAllRuleSetsWrap
        {
            get
            {
                return m_TraceAllRuleSetsWrap;
            }
            set
            {
                if (value != m_TraceAllRuleSetsWrap)
                {
                    m_TraceAllRuleSetsWrap = value;
                    OnPropertyChanged(nameof(TraceAllRuleSetsWrap));
                }
            }
        }

        public bool TraceAllRuleSetsIO
        {
            get
            {
                return m_TraceAllRuleSetsIO;
            }
            set
            {
                if (value != m_TraceAllRuleSetsIO)
                {
                    m_TraceAllRuleSetsIO = value;
                    OnPropertyChanged(nameof(TraceAllRuleSetsIO));
                }
            }
        }

        public bool TraceAllRuleSetsJournal
        {
            get
            {
                return m_TraceAllRuleSetsJournal;
            }
            set
            {
                if (value != m_TraceAllRuleSetsJournal)
                {
                    m_TraceAllRuleSetsJournal = value;
                    OnPropertyChanged(nameof(TraceAllRuleSetsJournal));
                }
            }
        }

        public bool TraceHubServiceWrap
        {
            get
            {
                return m_TraceHubServiceWrap;
            }
            set
            {
                if (value != m_TraceHubServiceWrap)
                {
                    m_TraceHubServiceWrap = value;
                    OnPropertyChanged(nameof(TraceHubServiceWrap));
                }
            }
        }

        public bool OpenHandlesOnLockedReplicaFiles
        {
            get
            {
                return m_OpenHandlesOnLockedReplicaFiles;
            }
            set
            {
                if (value != m_OpenHandlesOnLockedReplicaFiles)
                {
                    m_OpenHandlesOnLockedReplicaFiles = value;
                    OnPropertyChanged(nameof(OpenHandlesOnLockedReplicaFiles));
                }
            }
        }


        public X509FindType CertFindType
        {
            get
            {
                return m_CertFindType;
            }
            set
            {
                if (value != m_CertFindType)
                {
                    m_CertFindType = value;
                    OnPropertyChanged(nameof(CertFindType));
                }
            }
        }

        /// <summary>
        /// Stored trimmed; a null value becomes an empty string.
        /// </summary>
        public string CertMatchValue
        {
            get
            {
                return m_CertMatchValue;
            }
            set
            {
                if ((value ?? string.Empty).Trim(' ') != m_CertMatchValue)
                {
                    m_CertMatchValue = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged(nameof(CertMatchValue));
                }
            }
        }

        private string _StorageAccountName;
        /// <summary>
        /// The AgentReg1 setter called here translates the value back and assigns
        /// _StorageAccountName a second time, so after a set the field holds what AgentReg1 decodes
        /// to, and two change notifications are raised.
        /// </summary>
        public string StorageAccountName
        {
            get
            {
                return _StorageAccountName;
            }
            set
            {
                // The name is kept only for Blob storage and always in lowercase. Setting it
                // stores the translated form in AgentReg1.
                if (StorageType == MFTEnums.StorageTypes.Blob && value != _StorageAccountName)
                {
                    _StorageAccountName = ((value ?? "").ToLowerInvariant());
                    OnPropertyChanged("StorageAccountName", true);
                    AgentReg1 = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(_StorageAccountName, 1);
                }
            }
        }

        private string _AmazonAPIKeyId;
        /// <summary>
        /// Works like StorageAccountName, but only for Amazon storage and without lowercasing;
        /// assignments for any other storage type are ignored.
        /// </summary>
        public string AmazonAPIKeyId
        {
            get
            {
                return _AmazonAPIKeyId;
            }
            set
            {
                if (StorageType == MFTEnums.StorageTypes.AmazonStorage && value != _AmazonAPIKeyId)
                {
                    _AmazonAPIKeyId = (value ?? "");
                    OnPropertyChanged("AmazonAPIKeyId", true);
                    AgentReg1 = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(_AmazonAPIKeyId, 1);
                }
            }
        }


        /// <summary>
        /// Returns an empty string instead of null, so callers such as the StartsWith checks in
        /// ApplyUpdates can use the value directly.
        /// </summary>
        public string AgentReg1
        {
            get
            {
                if (!string.IsNullOrEmpty(m_AgentReg1))
                {
                    return m_AgentReg1;
                }
                else
                {
                    return "";
                }
            }
            set
            {
                if (m_AgentReg1 != value)
                {
                    m_AgentReg1 = value;
                    OnPropertyChanged(nameof(AgentReg1));
                    // Setting AgentReg1 decodes it back into the cloud-specific field, so the two
                    // stay in step.
                    if (StorageType == MFTEnums.StorageTypes.Blob)
                    {
                        _StorageAccountName = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(m_AgentReg1, 1).ToLowerInvariant();
                        OnPropertyChanged("StorageAccountName", true);
                    }
                    else if (StorageType == MFTEnums.StorageTypes.AmazonStorage)
                    {
                        _AmazonAPIKeyId = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(m_AgentReg1, 1);
                        OnPropertyChanged("AmazonAPIKeyId", true);
                    }

                }

            }
        }

        public string AgentReg2
        {
            get
            {
                return m_AgentReg2;
            }
            set
            {
                if (value != m_AgentReg2)
                {
                    m_AgentReg2 = value;
                    OnPropertyChanged(nameof(AgentReg2));
                }
            }
        }

        public string DBReg1
        {
            get
            {
                return m_DBReg1;
            }
            set
            {
                if (m_DBReg1 != value)
                {
                    m_DBReg1 = value;
                    OnPropertyChanged(nameof(DBReg1));
                }
            }
        }

        public string DBReg2
        {
            get
            {
                return m_DBReg2;
            }
            set
            {
                if (m_DBReg2 != value)
                {
                    m_DBReg2 = value;
                    OnPropertyChanged(nameof(DBReg2));
                }
            }
        }

        public bool HubCanInitiate
        {
            get
            {
                return m_HubCanInitiate;
            }
            set
            {
                if (value != m_HubCanInitiate)
                {
                    m_HubCanInitiate = value;
                    OnPropertyChanged(nameof(HubCanInitiate));
                }
            }
        }

        public bool AllowHubChange
        {
            get
            {
                if (AsWizard)
                    return false;
                // Every branch returns false, so hub assignment is never editable from here.
                if (m_ServerName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper && ServerEntity.HubId != 0)
                    return false;
                if (m_ServerName.ToUpperInvariant() != MachineName.LocalMachine.ComputerNameUpper)
                {
                    if ((m_ServerEntity.HubId) != 0)
                        return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Derived from the SupportsAgent bit. Setting it goes through the ProductUse setter, so
        /// turning it off also drops that bit from LicensedUse, and ApplyUpdates saves the result
        /// under the ProductUse case.
        /// </summary>
        public bool RunAgent
        {
            get
            {
                return ((ProductUse & MFTEnums.ProductFlags.SupportsAgent) != 0);
            }
            set
            {
                if (value)
                {
                    ProductUse = (ProductUse | MFTEnums.ProductFlags.SupportsAgent);
                }
                else
                {
                    ProductUse = (ProductUse & ~MFTEnums.ProductFlags.SupportsAgent);
                }
            }
        }
        private string _SendIPAddresses = "";
        /// <summary>
        /// Comma-separated list, trimmed of outer spaces. ValidateSendIPAddress checks each entry,
        /// and ApplyUpdates saves the text to the entity's SendIPAddress column.
        /// </summary>
        public string SendIPAddresses
        {
            get
            {
                return _SendIPAddresses;
            }
            set
            {
                value = (value ?? "").Trim(' ');
                if (value != _SendIPAddresses)
                {
                    _SendIPAddresses = value;
                    OnPropertyChanged("SendIPAddresses");
                }
            }
        }

        private short _HistoryRetention;
        public Int16 HistoryRetention
        {
            get
            {
                return _HistoryRetention;
            }
            set
            {
                if (value != _HistoryRetention)
                {
                    _HistoryRetention = value;
                    OnPropertyChanged(nameof(HistoryRetention));
                }
            }
        }

        public int MaxBlockSizeK
        {
            get
            {
                return m_MaxBlockSizeK;
            }
            set
            {
                if (value != m_MaxBlockSizeK)
                {
                    m_MaxBlockSizeK = value;
                    OnPropertyChanged(nameof(MaxBlockSizeK));
                }
            }
        }

        public Int16 PriorityAdjust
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
                    OnPropertyChanged(nameof(PriorityAdjust));
                }
            }
        }

        /// <summary>
        /// Saved as the MFTCompressTransmissions bit of the entity's Flags.
        /// </summary>
        public bool CompressTransmissions
        {
            get
            {
                return m_CompressTransmissions;
            }
            set
            {
                if (value != m_CompressTransmissions)
                {
                    m_CompressTransmissions = value;
                    OnPropertyChanged(nameof(CompressTransmissions));
                }
            }
        }

        /// <summary>
        /// Changing the type does not rebuild the tabs; SetUIProperties uses the field the next
        /// time it runs.
        /// </summary>
        public MFTEnums.StorageTypes StorageType
        {
            get
            {
                return m_StorageType;
            }
            set
            {
                if (value != m_StorageType)
                {
                    m_StorageType = value;
                    OnPropertyChanged(nameof(StorageType));
                }
            }
        }

        /// <summary>
        /// Host name for FTP and FileCatalyst accounts, stored trimmed; ValidateFtpProfile requires
        /// it for those types.
        /// </summary>
        public string StorageAccessName
        {
            get
            {
                return m_StorageAccessName;
            }
            set
            {
                if ((value ?? string.Empty).Trim(' ') != m_StorageAccessName)
                {
                    m_StorageAccessName = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged(nameof(StorageAccessName));
                }
            }
        }

        /// <summary>
        /// Guid.Empty means no profile is chosen; ValidateFtpProfile rejects that for FTP and
        /// FileCatalyst accounts.
        /// </summary>
        public Guid FtpProfileId
        {
            get
            {
                return m_FtpProfileId;
            }
            set
            {
                if (value != m_FtpProfileId)
                {
                    m_FtpProfileId = value;
                    OnPropertyChanged(nameof(FtpProfileId));
                }
            }
        }

        /// <summary>
        /// Saved as the UseUDPToCopy bit of the entity's Flags.
        /// </summary>
        public bool UseUDPToCopy
        {
            get
            {
                return m_UseUDPToCopy;
            }
            set
            {
                if (value != m_UseUDPToCopy)
                {
                    m_UseUDPToCopy = value;
                    OnPropertyChanged(nameof(UseUDPToCopy));
                }
            }
        }

        private List<MELRADEXCloudServices.AmazonS3.S3RegionName> _AmazonRegionNames = new List<MELRADEXCloudServices.AmazonS3.S3RegionName>();
        /// <summary>
        /// Filled on first read, and refilled whenever it is empty, from the AmazonS3 region list.
        /// </summary>
        public List<MELRADEXCloudServices.AmazonS3.S3RegionName> AmazonRegionNames
        {
            get
            {
                if (_AmazonRegionNames == null || _AmazonRegionNames.Count == 0)
                {
                    _AmazonRegionNames = MELRADEXCloudServices.AmazonS3.AmazonRegionNames;
                }
                return _AmazonRegionNames;
            }
        }

        public ObservableCollection<FtpProfileObject> FtpProfiles
        {
            get
            {
                // An empty collection triggers a reload, so an empty profile table is queried on
                // every read.
                if (m_FtpProfiles.Count == 0)
                    LoadFtpProfiles();
                return m_FtpProfiles;
            }
        }

        public void ClearFtpProfiles()
        {
            // The selection is restored after reloading because clearing the list can reset the
            // bound id.
            var save = FtpProfileId;
            m_FtpProfiles.Clear();
            LoadFtpProfiles();
            FtpProfileId = save;
        }

        /// <summary>
        /// Shows the shared options window with only the FTP tab, then reloads the profile list so
        /// profiles added or removed there appear, keeping the current selection.
        /// </summary>
        public void DisplayFTPOptions()
        {
            int TraceMethIdx = 0;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Low);
                //******
                OptionsWindow Win1 = new OptionsWindow();
                Win1.Owner = Globals.g_MainWindow;
                GlobalOptions GlobOpts = Globals.g_MainWindow.GlobalOptionsObj;
                // The tab switches live on the main window's shared GlobalOptions object, so they
                // are set just before the modal window opens.
                GlobOpts.ShowAlertTab = false;
                GlobOpts.ShowFtpTab = true;
                GlobOpts.ShowArchiveRuleTab = false;
                GlobOpts.ShowGeneralTab = false;

                Win1.ShowDialog();
                // The global options object is shared, so every tab is shown again after the
                // FTP-only dialog closes.
                GlobOpts.ShowAlertTab = true;
                GlobOpts.ShowFtpTab = true;
                GlobOpts.ShowArchiveRuleTab = true;
                GlobOpts.ShowGeneralTab = true;
                //******
                ClearFtpProfiles();
                //******
            }
            //******
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc, Globals.g_MainWindow);
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }
        }

        /// <summary>
        /// Appends rows to m_FtpProfiles without clearing it, so callers clear first when they need
        /// a fresh list. Rows with an empty profile id are left out.
        /// </summary>
        private void LoadFtpProfiles()
        {
            using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
            {
                MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                var l = EntityHelper.ExecuteLinqQuery(TraceInfo: "FTPProfileList", query: () => EntitiesContext.FtpProfiles
                            .Where(s => s.FtpProfileId != Guid.Empty)
                            .AsNoTracking().ToList());
                foreach (MFTDbHubLib.FtpProfile FTPP in l)
                {
                    m_FtpProfiles.Add(new FtpProfileObject(FTPP));
                }
            }
        }

        /// <summary>
        /// Set by TestConnections or TestDestConnection while the wizard runs, after their
        /// ApplyUpdates has saved the row. It changes how ApplyUpdates puts the entity in the
        /// context, skips the duplicate-name check, and lets Finish and Cancel in RunWizard treat
        /// the row as already saved.
        /// </summary>
        private bool WizServerTestedConnection { get; set;}

        /// <summary>
        /// Saves the edits: validates every tab, puts the entity in the context, copies each
        /// changed property into it, applies the active-job, hub and license rules, adjusts
        /// listeners, and saves and notifies the hub when it owns the context. Validation errors
        /// and active jobs stop it with an alert and leave the edits pending; other exceptions are
        /// reported and rethrown.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int TraceMethIdx = 0;
            // Set when the enable state is written or when the license check forces the server
            // disabled; after the save it makes the desktop refresh root path displays for this
            // server.
            bool bReEvaluateLicense = false;
            MFTEntitiesWrapper MftEntitiesWrapper = null;
            try
            {
                //****
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".ApplyUpdates", SPIBase.EnterExitTraceLevels.Low);
                //*****
                bool bForceDbSave = false;
                // Not read below; the enable state written to the entity is rebuilt from
                // m_IsEnabled and m_IsPartiallyDisabled in the
                // IsEnabled/IsDisabled/IsPartiallyDisabled case.
                bool bServerIsNow = m_IsEnabled || m_IsPartiallyDisabled;
                // Set when hub membership changes or when the server has enabled root paths; after
                // the save it starts a license verification.
                bool bCallLicenseCheck = false;
                //****
                if (IsHubServer)
                {
                    // Forced on for a hub before validation and before the changed-property loop
                    // that holds the HubCanInitiate case.
                    HubCanInitiate = true;
                }
                // UIPropertyTabs.None runs the full set of checks, not just those of one tab.
                ValidateByTab(PropTabItem.UIPropertyTabs.None);
                if (HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert($"Following errors must be fixed before saving changes: {Environment.NewLine}{Error}");
                    RaisePropChngOnChangedPropertyErrors();
                    // Returns before any context is opened, so nothing is attached or saved and
                    // m_ChangedHash keeps the pending edits.
                    return;
                }
                // A passed context belongs to the caller. Otherwise a wrapper is created here and
                // disposed either right after SaveChanges or in finally.
                MftEntities EntitiesContext = PassedContext;
                if (EntitiesContext == null)
                {
                    MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper();
                    EntitiesContext = MftEntitiesWrapper.MFTEntities;
                }
                // A new record is added on the first save. If a wizard connection test already
                // saved it, the later save attaches the entity as existing.
                if (!AsWizard || WizServerTestedConnection)
                {
                    // Attach marks the row as existing and Add marks it for insert. An object
                    // loaded from the database is attached, while one from the name-and-type
                    // constructor is added on its first save.
                    if (!(m_ServerIsNew))
                    {
                        EntitiesContext.Servers.Attach(m_ServerEntity);
                    }
                    else
                    {
                        EntitiesContext.Servers.Add(m_ServerEntity);
                    }
                }
                else
                {
                    // A wizard save with no earlier connection test is the first save of the row,
                    // so the entity is added.
                    EntitiesContext.Servers.Add(m_ServerEntity);
                }
                //****
                foreach (string ProptyName in m_ChangedHash.Keys.Cast<string>())
                {
                    switch (ProptyName)
                    {
                        case nameof(ObjectName):
                            // Takes the edited name; the block below replaces an empty name for
                            // storage accounts.
                            m_ServerEntity.ServerName = m_ServerName;
                            //if the name is blank on a storage account, 
                            //we take the server name automatically from the account name.
                            if (string.IsNullOrEmpty(m_ServerName) && m_StorageType != MFTEnums.StorageTypes.RemoteAgent)
                            {
                                if (AgentReg1.StartsWith("*"))
                                {
                                    m_ServerEntity.ServerName = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(AgentReg1, 1);
                                }
                                else
                                {
                                    m_ServerEntity.ServerName = AgentReg1;
                                }
                            }
                            break;
                        case nameof(ServerId):
                            m_ServerEntity.ServerId = m_ServerId;
                            bForceDbSave = true;
                            break;
                        case nameof(IsDisabled):
                        case nameof(IsEnabled):
                        case nameof(IsPartiallyDisabled):
                            // The three enable-state properties share one branch, and
                            // bReEvaluateLicense makes it run once even when all three changed. It
                            // also schedules a root path display refresh after the save.
                            if (bReEvaluateLicense == false)
                            {
                                // The state is rebuilt from scratch, clearing IsEnabled and
                                // PartialDisable first. Enabled gives IsEnabled true with no flag,
                                // partially disabled gives IsEnabled true plus PartialDisable, and
                                // anything else saves the row disabled.
                                m_ServerEntity.IsEnabled = false;
                                m_ServerEntity.Flags = m_ServerEntity.Flags & ~((int)MFTEnums.Server_Flags.PartialDisable);
                                if (m_IsEnabled)
                                {
                                    m_ServerEntity.IsEnabled = true;
                                }
                                else if (m_IsPartiallyDisabled)
                                {
                                    m_ServerEntity.IsEnabled = true;
                                    m_ServerEntity.Flags = (m_ServerEntity.Flags | (int)MFTEnums.Server_Flags.PartialDisable);
                                }
                                bReEvaluateLicense = true;
                            }
                            break;
                        case nameof(SV_Type):
                            m_ServerEntity.SV_Type = (int)m_SVType;
                            break;
                        case nameof(VersionMajor):
                            m_ServerEntity.VersionMajor = (int)m_VersionMajor;
                            break;
                        case nameof(VersionMinor):
                            m_ServerEntity.VersionMinor = (int)m_VersionMinor;
                            break;
                        // IsServer maps to the Server bit of SV_Flags; every other SV_Flags bit is
                        // kept.
                        case nameof(IsServer):
                            if (m_IsServer)
                            {
                                m_ServerEntity.SV_Flags = (m_ServerEntity.SV_Flags | (int)MFTEnums.Server_SV_Flags.Server);
                            }
                            else
                            {
                                m_ServerEntity.SV_Flags = (m_ServerEntity.SV_Flags & ~((int)MFTEnums.Server_SV_Flags.Server));
                            }
                            break;
                        case nameof(ServiceVersion):
                            m_ServerEntity.ServiceVersion = m_ServiceVersion;
                            break;

                        case nameof(LicensedUse):
                            m_ServerEntity.LicensedUse = (int)m_LicensedUse;
                            break;
                        // The Workstation bit decides whether the license check below asks for an
                        // endpoint or a server license, and which icon SetObjectImageName picks.
                        case nameof(IsWorkStation):
                            if (m_IsWorkStation)
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags | ((int)MFTEnums.Server_Flags.Workstation);
                            }
                            else
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags & ~((int)MFTEnums.Server_Flags.Workstation);
                            }
                            break;
                        case nameof(CompressTransmissions):
                            if (m_CompressTransmissions)
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags | ((int)MFTEnums.Server_Flags.MFTCompressTransmissions);
                            }
                            else
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags & ~((int)MFTEnums.Server_Flags.MFTCompressTransmissions);
                            }
                            break;
                        case nameof(ProductUse):
                            // A product change can remove the agent, so it forces the check for
                            // enabled jobs, like ServerId and HubCanInitiate.
                            m_ServerEntity.ProductUse = (int)m_ProductUse;
                            bForceDbSave = true;
                            break;
                        case nameof(Provider):
                            m_ServerEntity.Provider = m_Provider;
                            break;
                        case nameof(NetType):
                            m_ServerEntity.NetType = m_NetType;
                            break;
                        case nameof(NetSubType):
                            m_ServerEntity.NetSubType = m_NetSubType;
                            break;
                        case nameof(DomainName):
                            m_ServerEntity.DomainName = m_DomainName;
                            break;
                        case nameof(DestLimitMegabitsPerSecond):
                            // Megabits per second to bytes per millisecond: multiply by 1,000,000,
                            // divide by 8 for bytes, divide by 1000 for ms. 80 Mbps gives 80 *
                            // 1000 / 8 = 10000 bytes/ms. SetOriginalValues applies the inverse.
                            m_ServerEntity.DestLimitBytesPerMS = m_DestLimitMegabitsPerSecond * 1000 / 8;
                            break;
                        case nameof(SystemLimitMegabitsPerSecond):
                            // Same conversion as the destination limit: 8 Mbps is saved as 8 *
                            // 1000 / 8 = 1000 bytes per millisecond.
                            m_ServerEntity.SystemLimitBytesPerMS = m_SystemLimitMegabitsPerSecond * 1000 / 8;
                            break;
                        case nameof(TimeoutSeconds):
                            m_ServerEntity.TimeoutSeconds = m_TimeoutSeconds;
                            break;
                        case nameof(SystemLimitPercentOfNet):
                            // Saved unchanged, since the 0 to 1 fraction is already the stored
                            // form, unlike MaxDiskBusy.
                            m_ServerEntity.SystemLimitPercentOfNet = m_SystemLimitPercentOfNet;
                            break;
                        case nameof(MaxDiskBusy):
                            // The UI holds 0–100 percent and the entity a 0–1 fraction. 50 is
                            // stored as 0.5; SetOriginalValues multiplies by 100 on load.
                            m_ServerEntity.MaxDiskBusy = m_MaxDiskBusy / 100;
                            break;
                        case nameof(MaxFileCopies):
                            m_ServerEntity.MaxFileCopies = m_MaxFileCopies;
                            break;
                        case nameof(AgentTracePath):
                            m_ServerEntity.AgentTracePath = m_AgentTracePath;
                            break;
                        // Each trace case sets or clears one bit with OR or AND NOT, leaving every
                        // other bit of ServiceConfigFlags as it was.
                        case nameof(TraceDriver):
                            if (m_TraceDriver)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.MFTTraceDriver);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.MFTTraceDriver);
                            }
                            break;
                        case nameof(TraceTransmissionHeaders):
                            if (TraceTransmissionHeaders)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TraceTransmissionHeaders);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TraceTransmissionHeaders);
                            }
                            break;
                        case nameof(TraceIOService):
                            if (m_TraceIOService)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TraceIOService);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TraceIOService);
                            }
                            break;
                        case nameof(TraceIOServiceWrap):
                            if (m_TraceIOServiceWrap)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TraceIOServiceWrap);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TraceIOServiceWrap);
                            }
                            break;
                        case nameof(TraceJrnlService):
                            if (m_TraceJrnlService)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TraceJrnlService);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TraceJrnlService);
                            }
                            break;
                        case nameof(TraceJrnlServiceWrap):
                            if (TraceJrnlServiceWrap)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TraceJrnlServiceWrap);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TraceJrnlServiceWrap);
                            }
                            break;
                        case nameof(TraceStatusService):
                            if (m_TraceStatusService)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TracetraceStatusService);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TracetraceStatusService);
                            }
                            break;
                        case nameof(TraceStatusServiceWrap):
                            if (m_TraceStatusServiceWrap)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TracetraceStatusServiceWrap);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TracetraceStatusServiceWrap);
                            }
                            break;
                        case nameof(TraceHubService):
                            if (m_TraceHubService)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TraceHubService);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TraceHubService);
                            }
                            break;
                        // The TraceAllRuleSets cases write the Flags column instead of
                        // ServiceConfigFlags.
                        case nameof(TraceAllRuleSets):
                            if (m_TraceAllRuleSets)
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags | ((int)MFTEnums.Server_Flags.TraceAllRuleSets);
                            }
                            else
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags & ~((int)MFTEnums.Server_Flags.TraceAllRuleSets);
                            }
                            break;
                        case nameof(TraceAllRuleSetsWrap):
                            if (m_TraceAllRuleSetsWrap)
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags | ((int)MFTEnums.Server_Flags.TraceAllRuleSetsWrap);
                            }
                            else
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags & ~((int)MFTEnums.Server_Flags.TraceAllRuleSetsWrap);
                            }
                            break;
                        case nameof(TraceAllRuleSetsIO):
                            if (m_TraceAllRuleSetsIO)
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags | ((int)MFTEnums.Server_Flags.TraceAllRuleSetsForIO);
                            }
                            else
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags & ~((int)MFTEnums.Server_Flags.TraceAllRuleSetsForIO);
                            }
                            break;
                        case nameof(TraceAllRuleSetsJournal):
                            if (m_TraceAllRuleSetsJournal)
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags | ((int)MFTEnums.Server_Flags.TraceAllRuleSetsForJournal);
                            }
                            else
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags & ~((int)MFTEnums.Server_Flags.TraceAllRuleSetsForJournal);
                            }
                            break;
                        case nameof(TraceHubServiceWrap):
                            if (m_TraceHubServiceWrap)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TraceHubServiceWrap);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TraceHubServiceWrap);
                            }
                            break;
                        case nameof(TraceIOForAllRuleSets):
                            if (m_TraceIOForAllRuleSets)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TraceIOForAllRuleSets);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TraceIOForAllRuleSets);
                            }
                            break;
                        case nameof(TraceJournalForAllRuleSets):
                            if (m_TraceJournalsForAllRuleSets)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.TraceJournalForAllRuleSets);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.TraceJournalForAllRuleSets);
                            }
                            break;
                        case nameof(OpenHandlesOnLockedReplicaFiles):
                            if (m_OpenHandlesOnLockedReplicaFiles)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.OpenHandlesOnLockedReplicaFiles);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.OpenHandlesOnLockedReplicaFiles);
                            }
                            break;
                        case nameof(DiscoverOtherServices):
                            if (m_DiscoverOtherServices)
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags | ((int)MFTEnums.Server_ServiceConfigsFlags.DiscoverOtherServices);
                            }
                            else
                            {
                                m_ServerEntity.ServiceConfigFlags = m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.DiscoverOtherServices);
                            }
                            break;

                        case nameof(AgentReg1):
                            // The entity first gets the getter value, an empty string when the
                            // field is null; for cloud types the branch below may replace it.
                            m_ServerEntity.AgentReg1 = AgentReg1;
                            // Only cloud storage types keep AgentReg1 as an account name that gets
                            // encrypted here. Agent, FileCatalyst and FTP values are stored as
                            // entered.
                            if (m_StorageType != MFTEnums.StorageTypes.RemoteAgent && m_StorageType != MFTEnums.StorageTypes.FileCatalyst && m_StorageType != MFTEnums.StorageTypes.Ftp)
                            {
                                //if the name was blank and the AgentReg1=AccountName we really need to fill in Object Name
                                //we could have also filled in the name when Account name changed BUT we wanted to leave open the chance to enter a vanity name different than account. 
                                if (AgentReg1.StartsWith("*"))
                                {
                                    // When a name was entered, this break skips the re-translation
                                    // below, because the value is already encoded.
                                    if (!string.IsNullOrEmpty(m_ServerName))
                                        break;
                                    m_ServerEntity.ServerName = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(AgentReg1, 1);
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(m_ServerName))
                                        m_ServerEntity.ServerName = AgentReg1;
                                }
                                if (StorageType == MFTEnums.StorageTypes.AmazonStorage)
                                {
                                    _AmazonAPIKeyId = AgentReg1;
                                }
                                // The field is translated and written to the entity a second time,
                                // so the stored value replaces the plain one assigned above.
                                m_AgentReg1 = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(m_AgentReg1, 1);
                                m_ServerEntity.AgentReg1 = AgentReg1;
                            }
                            break;
                        case nameof(AgentReg2):
                            m_ServerEntity.AgentReg2 = m_AgentReg2;
                            break;
                        case nameof(DBReg1):
                            m_ServerEntity.DBReg1 = m_DBReg1;
                            break;
                        case nameof(DBReg2):
                            m_ServerEntity.DBReg2 = m_DBReg2;
                            break;
                        case nameof(CertFindType):
                            // The X509FindType enum is stored as its integer value and cast back
                            // in SetOriginalValues.
                            m_ServerEntity.CertFindType = (int)m_CertFindType;
                            break;
                        case nameof(CertMatchValue):
                            m_ServerEntity.CertMatchValue = m_CertMatchValue;
                            break;
                        case nameof(HubCanInitiate):
                            if (m_HubCanInitiate)
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags | ((int)MFTEnums.Server_Flags.HubCanInitiateConnection);
                                // Hub-initiated connections and outbound directives exclude each
                                // other. Setting one flag always clears the other.
                                m_ServerEntity.ServiceConfigFlags = (m_ServerEntity.ServiceConfigFlags & ~((int)MFTEnums.Server_ServiceConfigsFlags.DirectivesOutbound));
                            }
                            else
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags & ~((int)MFTEnums.Server_Flags.HubCanInitiateConnection);
                                m_ServerEntity.ServiceConfigFlags = (m_ServerEntity.ServiceConfigFlags | (int)MFTEnums.Server_ServiceConfigsFlags.DirectivesOutbound);
                            }
                            // Changing who opens the connection affects running jobs, so this
                            // forces the active-ruleset check below.
                            bForceDbSave = true;
                            break;
                        case nameof(PriorityAdjust):
                            m_ServerEntity.PriorityAdjust = m_PriorityAdjust;
                            break;
                        case nameof(StorageType):
                            // Cast to Int16 to match the entity property, and cast back to the
                            // enum in SetOriginalValues.
                            m_ServerEntity.StorageType = (Int16)m_StorageType;
                            break;
                        case nameof(StorageAccessName):
                            m_ServerEntity.StorageAccessName = m_StorageAccessName;
                            break;
                        case nameof(SendIPAddresses):
                            m_ServerEntity.SendIPAddress = this.SendIPAddresses;
                            break;
                        case nameof(HistoryRetention):
                            m_ServerEntity.HistoryRetention = this.HistoryRetention;
                            break;
                        case nameof(FtpProfileId):
                            m_ServerEntity.FtpProfileId = this.m_FtpProfileId;
                            break;
                        case nameof(UseUDPToCopy):
                            if (m_UseUDPToCopy)
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags | ((int)MFTEnums.Server_Flags.UseUDPToCopy);
                            }
                            else
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags & ~((int)MFTEnums.Server_Flags.UseUDPToCopy);
                            }
                            break;
                        case nameof(SecurityIsInherited):
                            // m_SecurityIsInherited is the base-class field that SetOriginalValues
                            // loads from the InheritSecurity flag.
                            if (m_SecurityIsInherited)
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags | ((int)MFTEnums.Server_Flags.InheritSecurity);
                            }
                            else
                            {
                                m_ServerEntity.Flags = m_ServerEntity.Flags & ~((int)MFTEnums.Server_Flags.InheritSecurity);
                            }
                            break;
                        case nameof(MaxBlockSizeK):
                            m_ServerEntity.MaxBlockSizeK = m_MaxBlockSizeK;
                            break;
                    }
                }
                //*****
                if (!(AsWizard) && bForceDbSave)
                {
                    // This check runs only outside the wizard and only when ServerId, ProductUse
                    // or HubCanInitiate changed; a single enabled job using the server blocks the
                    // whole save.
                    string ActiveRulesets = ActiveRulesetsUsingServer();
                    if (!string.IsNullOrEmpty(ActiveRulesets))
                    {
                        Globals.g_WPFThemes.DisplayAlert($"The following jobs must be disabled before updating this server - {ActiveRulesets}");
                        // Reload replaces the entity's values with the database row, undoing the
                        // copies made above. m_ChangedHash is not cleared on this path, so the
                        // object still shows its edits as pending.
                        EntitiesContext.Entry(m_ServerEntity).Reload();
                        return;
                    }
                }

                // Set when hub membership changed in this save; it suppresses the separate server
                // update and the hub trace requests after the save.
                bool ChangeHubInfo = false;
                // Hub membership is changed through the database first. The local flag follows
                // only when the call reports success, which is 0 for removal and a positive hub id
                // for assignment. On failure the flag is put back.
                if (!m_IsHubServer && m_ServerEntity.HubId != 0)
                {
                    if (Globals.g_cMFTDb.ChangeHubAssignment(m_ServerEntity.ServerId, false) == 0)
                    {
                        // Removal succeeded, so HubId is cleared locally to match the database and
                        // a license verification is queued for after the save.
                        m_ServerEntity.HubId = 0;
                        m_IsHubServer = false;
                        HubCanInitiate = true;
                        bCallLicenseCheck = true;
                        ChangeHubInfo = true;
                    }
                    else
                    {
                        m_IsHubServer = true;
                    }
                }
                else if (m_IsHubServer && m_ServerEntity.HubId == 0)
                {
                    // Asks for assignment; a positive return is the new hub id, which is stored in
                    // HubId.
                    Int16 HubId = Globals.g_cMFTDb.ChangeHubAssignment(m_ServerEntity.ServerId, true);
                    if (HubId > 0)
                    {
                        m_ServerEntity.HubId = HubId;
                        HubCanInitiate = true;
                        bCallLicenseCheck = true;
                        ChangeHubInfo = true;
                    }
                    else
                    {
                        m_IsHubServer = false;
                    }
                }

                //**********************
                if (m_ServerEntity.IsEnabled && EntityHelper.ExecuteLinqQuery(TraceInfo: "HasRoots", query: () => (from v in EntitiesContext.Volumes
                                                                                                join rp in EntitiesContext.RootPaths on v.VolumeId equals rp.VolumeId
                                                                                                where v.ServerId == m_ServerEntity.ServerId && rp.IsEnabled && (v.Flags & (int)MFTEnums.Volume_Flags.Deleted) == 0
                                                                                                        && (rp.Flags & (int)MFTEnums.RootPath_Flags.DeleteFromDB) == 0
                                                                                                select true).FirstOrDefault()))
                {
                    // Reached only for an enabled server with at least one enabled root path on a
                    // non-deleted volume, ignoring root paths marked for deletion; such a server
                    // always gets a license verification after the save.
                    bCallLicenseCheck = true;
                    var CurEntity = EntityHelper.ExecuteLinqQuery(TraceInfo: "CurEntity", query: () => EntitiesContext.Servers.AsNoTracking().Where(s => s.ServerId == m_ServerEntity.ServerId).FirstOrDefault());
                    // License and OS fields are taken from the stored row, not from the edits.
                    // Values typed in this session cannot grant a license.
                    m_ServerEntity.ProductUse = CurEntity.ProductUse;
                    m_ServerEntity.LicensedUse = CurEntity.LicensedUse;
                    m_ServerEntity.SV_Type = CurEntity.SV_Type;
                    m_ServerEntity.SV_Flags = CurEntity.SV_Flags;
                    // SV_Type 0 means the OS was never probed, so the license type cannot be
                    // decided. For hub-initiated machines the user is only warned, and the server
                    // stays enabled.
                    if (m_ServerEntity.SV_Type == 0)
                    {
                        if ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.HubCanInitiateConnection) != 0)
                        {
                            Globals.g_WPFThemes.DisplayAlert(
                                $"Access to {m_ServerEntity.ServerName} failed, which prevented the determination of the license type needed. " +
                                $"Verify that your agent credentials are valid and test your connection. {Environment.NewLine}" +
                                "Jobs accessing this machine may fail until the machine is properly accessed and licensed. ");
                        }
                    }
                    else
                    {
                        // The required license follows the machine role. Example: a workstation
                        // that is not a hub needs MFTEndpoint, and the same machine with a
                        // non-zero HubId needs MFTServer.
                        MFTEnums.ProductFlags LicenseFlags = MFTEnums.ProductFlags.MFTServer;
                        string MachineType = "MFT Server";
                        if ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.Workstation) != 0)
                        {
                            MachineType = "MFT Endpoint";
                            LicenseFlags = MFTEnums.ProductFlags.MFTEndpoint;
                        }
                        // A hub needs the server license even when the machine is flagged as a
                        // workstation, so this check comes after the workstation check.
                        if (m_ServerEntity.HubId != 0)
                        {
                            MachineType = "MFT Hub";
                            LicenseFlags = MFTEnums.ProductFlags.MFTServer;
                        }
                        if ((m_ServerEntity.LicensedUse & (int)LicenseFlags) == 0)
                        {
                            Globals.g_WPFThemes.DisplayAlert(
                                $"{m_ServerEntity.ServerName} does not have a valid license for {MachineType}. {Environment.NewLine}" +
                                "This machine cannot be enabled until the machine is properly licensed. ");
                            // An unlicensed server is saved as disabled, not rejected.
                            m_ServerEntity.IsEnabled = false;
                            // bReEvaluateLicense makes the root path displays refresh after the
                            // save, since the server is now saved disabled.
                            bReEvaluateLicense = true;
                        }
                    }
                }

                // Stamped on every save, whatever changed: UTC time, the user and machine names,
                // and this desktop's hub id.
                m_ServerEntity.AlterDate = DateTime.UtcNow;
                m_ServerEntity.AlterUser = SPIBaseW.UserAndMachineNames;
                m_ServerEntity.AlterHubId = Globals.g_DBHubId;
                if (SecurityItemsHasChanges)
                {
                    // Deleted security items are applied first, then changed items; unchanged
                    // items are skipped.
                    foreach (SecurityItem SecItem in m_DeletedSecurityItems)
                    {
                        SecItem.ApplyUpdates(EntitiesContext);
                    }
                    foreach (SecurityItem SecItem in m_SecurityItems)
                    {
                        if (SecItem.HasChanges)
                            SecItem.ApplyUpdates(EntitiesContext);
                    }
                }

                bool DefaultListenCreated = false;
                // During the wizard, listeners are created before the first save, unless a
                // connection test has already saved the record.
                if (AsWizard && m_StorageType == MFTEnums.StorageTypes.RemoteAgent && !WizServerTestedConnection)
                {
                    // CreateDefaultListeners returns true only when it adds the two rows, and the
                    // flag stops the later listener branch from adding them again in this save.
                    DefaultListenCreated = CreateDefaultListeners(EntitiesContext);
                    if (m_WizardListenObj != null)
                    {
                        // The listener from WizardDefineListener is saved in the same context, so
                        // one SaveChanges writes it with the server.
                        m_WizardListenObj.ApplyUpdates(EntitiesContext);
                    }
                }
                //******  Listens
                var ListenConnections = EntityHelper.ExecuteLinqQuery(TraceInfo: "ListenConnections", query: () => EntitiesContext.AgentConfigs.Where(ac => ac.AgentId == m_ServerId).ToList());
                // Matches connections where this server is the destination, the source or the
                // routing agent.
                var OutboundConnections = EntityHelper.ExecuteLinqQuery(TraceInfo: "OutboundConnections", query: () => EntitiesContext.AgentConnections.Where(c => c.DestAgentId == m_ServerId || c.SourceAgentId == m_ServerId || c.RoutingAgentId == m_ServerId).ToList());
                // When rows exist this branch can only remove them; when none exist the else
                // branch may add the default pair.
                if (ListenConnections.Count > 0 || OutboundConnections.Count > 0)
                {
                    // Without hub-initiated connections, or without an agent, every listener and
                    // connection that references this machine is deleted. Routing entries that
                    // name it are included.
                    if (!(HubCanInitiate) || !RunAgent)
                    {
                        foreach (AgentConnection AgentConn in OutboundConnections)
                        {
                            EntitiesContext.AgentConnections.Remove(AgentConn);
                            if (Globals.cSPI.cSPILog.LogIsActive)
                            {
                                Globals.cSPI.cSPILog.InsertMsg("Removing: " + AgentConn.ToString(), true);
                            }
                        }
                        foreach (AgentConfig LsnCfg in ListenConnections)
                        {
                            EntitiesContext.AgentConfigs.Remove(LsnCfg);
                            if (Globals.cSPI.cSPILog.LogIsActive)
                            {
                                Globals.cSPI.cSPILog.InsertMsg("Removing: " + LsnCfg.ToString(), true);
                            }
                        }
                    }
                }
                else
                {
                    // A machine that has no listeners but can be reached by the hub gets the
                    // default pair.
                    if (RunAgent && HubCanInitiate)
                    {
                        if (!(DefaultListenCreated)) //already did this. 
                        {
                            DefaultListenCreated = CreateDefaultListeners(EntitiesContext);
                        }
                    }
                }
                // With a context passed in, the caller owns saving and disposal. Hub notification,
                // license checks and trace requests then run only in the caller's own path.
                if (PassedContext == null)
                {
                    // One SaveChanges writes the entity, security items, listener changes and any
                    // wizard listener together.
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    if (Globals.cSPI.cSPILog.LogIsActive)
                    {
                        Globals.cSPI.cSPILog.InsertMsg("Saved: " + m_ServerEntity.ToString(), true);
                    }
                    // The wrapper is disposed and nulled here so the finally block does not
                    // dispose it a second time.
                    MftEntitiesWrapper.Dispose();
                    MftEntitiesWrapper = null;
                    if (SecurityItemsHasChanges)
                    {
                        // Signalled only after the save, so the signal follows committed security
                        // rows.
                        SecurityItem.SignalSecurityChange();
                    }
                    if (bReEvaluateLicense)
                    {
                        // Refreshes root path displays for this server after an enable-state or
                        // license change.
                        Globals.g_MFTDesktopRoots.UpdateRootPathDisplays(m_ServerEntity.ServerId);
                    }
                    bool ErrorMessageDisplayed = false;
                    // A hub reassignment is assumed to notify the hub already, so a separate
                    // server update is sent only when membership did not change.
                    if (!ChangeHubInfo)
                    {
                        Globals.SendDbUpdateToHub(new MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Server, Flags = 0, KeyLong = m_ServerEntity.ServerId });
                    }
                    if (bCallLicenseCheck)
                    {
                        // A hub checks its own licensing through the main window; any other server
                        // is verified alone by passing a list holding only its id.
                        if (IsHubServer)
                        {
                            Globals.g_MainWindow.CheckIfLicensed();
                        }
                        else
                        {
                            List<int> sl = new List<int>();
                            sl.Add(ServerId);
                            Globals.g_cSyncLicense.VerifyLicense(true, sl);
                        }
                    }
                    // Trace changes for a hub take effect right away through the hub connector.
                    // Each group is sent only if one of its properties changed, and sending stops
                    // at the first error that is shown to the user.
                    if (IsHubServer && !ChangeHubInfo)
                    { 
                        if (Globals.HubConnector != null)
                        {
                            // The same request object is reused for every group. Only
                            // LogDetailLevel and RequestType are reset each time, and TraceFolder
                            // is shared.
                            MFTTraceRequest TraceRequest = new MFTTraceRequest();
                            // TraceFolder is set once from AgentTracePath and sent with every
                            // group below.
                            TraceRequest.TraceFolder = AgentTracePath;
                            // The hub group is sent when the trace path or either hub trace
                            // setting changed. The CachedPropertyChanged checks here and below
                            // come before m_ChangedHash.Clear and SetOriginalValues near the end
                            // of the method.
                            if (CachedPropertyChanged("AgentTracePath") || CachedPropertyChanged("TraceHubService") || CachedPropertyChanged("TraceHubServiceWrap"))
                            {
                                TraceRequest.LogDetailLevel = SPIEnums.LogDetailLevels.None;
                                TraceRequest.LogDetailLevel |= SPIEnums.LogDetailLevels.HubService;
                                // Example: TraceHubService on with wrap off gives TraceStart, wrap
                                // on gives TraceStartWrap, and both off gives TraceStop.
                                if (!TraceHubService && !TraceHubServiceWrap)
                                {
                                    TraceRequest.RequestType =  MFTTraceRequest.RequestTypes.TraceStop;
                                }
                                else if (TraceHubServiceWrap)
                                {
                                    TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStartWrap;
                                }
                                else
                                {
                                    TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStart;
                                }
                                SPIException Exc = Globals.HubConnector.HubTraceRequest(TraceRequest);
                                // HubTraceRequest returns its failure as an SPIException. Only
                                // exceptions at ErrMsgBox severity or above are shown, and showing
                                // one skips every remaining group.
                                if (Exc != null && Exc.EventSeverity >= SPIBase.EventSeverity.ErrMsgBox)
                                {
                                    Globals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(Exc));
                                    ErrorMessageDisplayed = true;
                                }
                            }
                            if (!ErrorMessageDisplayed)
                            {
                                if (CachedPropertyChanged("TraceIOService") || CachedPropertyChanged("TraceIOServiceWrap") || CachedPropertyChanged("TraceIOForAllRuleSets") || CachedPropertyChanged("TraceTransmissionHeaders"))
                                {
                                    // The detail level is rebuilt for each group. Example:
                                    // TraceIOForAllRuleSets on with TraceIOService and wrap off
                                    // sets IOHelper but still sends TraceStop, because the request
                                    // type looks only at the service and wrap flags.
                                    TraceRequest.LogDetailLevel = SPIEnums.LogDetailLevels.None;
                                    if (TraceIOService)
                                    {
                                        TraceRequest.LogDetailLevel |= SPIEnums.LogDetailLevels.IOService;
                                    }
                                    if (TraceIOForAllRuleSets)
                                    {
                                        TraceRequest.LogDetailLevel |= SPIEnums.LogDetailLevels.IOHelper;
                                    }
                                    if (!TraceIOService && !TraceIOServiceWrap)
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStop;
                                    }
                                    else if (TraceIOServiceWrap)
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStartWrap;
                                    }
                                    else
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStart;
                                    }
                                    SPIException Exc = Globals.HubConnector.HubTraceRequest(TraceRequest);
                                    if (Exc != null && Exc.EventSeverity >= SPIBase.EventSeverity.ErrMsgBox)
                                    {
                                        Globals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(Exc));
                                        ErrorMessageDisplayed = true;
                                    }
                                }
                            }
                            if (!ErrorMessageDisplayed)
                            {
                                if (CachedPropertyChanged("TraceJrnlService") || CachedPropertyChanged("TraceJrnlServiceWrap") || CachedPropertyChanged("TraceJournalForAllRuleSets") || CachedPropertyChanged("TraceTransmissionHeaders"))
                                {
                                    // Journal group, built the same way: JournalService and
                                    // JournalHelper bits, with the request type from
                                    // TraceJrnlService and its wrap flag.
                                    TraceRequest.LogDetailLevel = SPIEnums.LogDetailLevels.None;
                                    if (TraceJrnlService)
                                    {
                                        TraceRequest.LogDetailLevel |= SPIEnums.LogDetailLevels.JournalService;
                                    }
                                    if (TraceJournalForAllRuleSets)
                                    {
                                        TraceRequest.LogDetailLevel |= SPIEnums.LogDetailLevels.JournalHelper;
                                    }
                                    if (!TraceJrnlService && !TraceJrnlServiceWrap)
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStop;
                                    }
                                    else if (TraceJrnlServiceWrap)
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStartWrap;
                                    }
                                    else
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStart;
                                    }
                                    SPIException Exc = Globals.HubConnector.HubTraceRequest(TraceRequest);
                                    if (Exc != null && Exc.EventSeverity >= SPIBase.EventSeverity.ErrMsgBox)
                                    {
                                        Globals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(Exc));
                                        ErrorMessageDisplayed = true;
                                    }
                                }
                            }
                            if (!ErrorMessageDisplayed)
                            {
                                if (CachedPropertyChanged("TraceStatusService") || CachedPropertyChanged("TraceStatusServiceWrap") || CachedPropertyChanged("TraceTransmissionHeaders"))
                                {
                                    // Status group: only the StatusService bit, with the same
                                    // stop, start or wrap choice.
                                    TraceRequest.LogDetailLevel = SPIEnums.LogDetailLevels.None;
                                    if (TraceStatusService)
                                    {
                                        TraceRequest.LogDetailLevel |= SPIEnums.LogDetailLevels.StatusService;
                                    }
                                    if (!TraceStatusService && !TraceStatusServiceWrap)
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStop;
                                    }
                                    else if (TraceStatusServiceWrap)
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStartWrap;
                                    }
                                    else
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStart;
                                    }
                                    SPIException Exc = Globals.HubConnector.HubTraceRequest(TraceRequest);
                                    if (Exc != null && Exc.EventSeverity >= SPIBase.EventSeverity.ErrMsgBox)
                                    {
                                        Globals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(Exc));
                                        ErrorMessageDisplayed = true;
                                    }
                                }
                            }
                            if (!ErrorMessageDisplayed)
                            {
                                if (CachedPropertyChanged("TraceDriver"))
                                {
                                    // Driver tracing has no wrap option, so the request only
                                    // starts or stops it.
                                    TraceRequest.LogDetailLevel = SPIEnums.LogDetailLevels.None;
                                    TraceRequest.LogDetailLevel |= SPIEnums.LogDetailLevels.JournalDriver;
                                    if (!TraceDriver)
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStop;
                                    }
                                    else
                                    {
                                        TraceRequest.RequestType = MFTTraceRequest.RequestTypes.TraceStart;
                                    }
                                    SPIException Exc = Globals.HubConnector.HubTraceRequest(TraceRequest);
                                    if (Exc != null && Exc.EventSeverity >= SPIBase.EventSeverity.ErrMsgBox)
                                    {
                                        Globals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(Exc));
                                        ErrorMessageDisplayed = true;
                                    }
                                }
                            }
                        }
                    }
                    
                }

                //*****
                m_ChangedHash.Clear();
                // After this reset SetOriginalValues reloads every field from the saved entity, so
                // the object shows no pending edits. With a passed context the reset also happens,
                // before the caller's own save.
                ClearPropertyErrors();
                SetOriginalValues();
                Globals.RefreshSecurityTable();
                LoadSecurity();
                SetObjectImageName();
                // Registers the object by id in the global server dictionary the first time it is
                // saved; an existing entry for that id is left as it is.
                if (Globals.g_ServerDictionary.ContainsKey(ServerId) == false)
                    Globals.g_ServerDictionary.Add(ServerId, this);
                //******
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.Computer);
                //*****
            }
            //******
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
                // Rethrown after reporting, so callers see the failure; finally still disposes an
                // owned wrapper and clears m_ServerIsNew.
                throw;
            }
            finally
            {
                if (MftEntitiesWrapper != null)
                {
                    MftEntitiesWrapper.Dispose();
                    MftEntitiesWrapper = null;
                }
                // This resets even if saving failed, so a later save attaches the entity instead
                // of adding it again.
                m_ServerIsNew = false;
                // Refreshes the tree text, the pending-changes state and the name for bindings on
                // every exit, including the early returns.
                OnPropertyChanged(nameof(TreeNodeText), true);
                OnPropertyChanged(nameof(HasChanges), true);
                OnPropertyChanged(nameof(ObjectName), true);
                Globals.cSPI.SPIExit(TraceMethIdx);
            }
        }

        /// <summary>
        /// Discards edits by clearing change tracking and errors and reloading every field from
        /// m_ServerEntity with change events, then rebuilding the security items. The entity is not
        /// re-read from the database, and failures are reported but not rethrown.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues(false, true);
                LoadSecurity();
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                OnPropertyChanged(nameof(TreeNodeText), true);
                OnPropertyChanged(nameof(HasChanges), true);
            }
        }

        /// <summary>
        /// Runs the new-machine wizard: checks the hub connection, switches to the wizard page set,
        /// creates a fresh entity with a hub-issued id and shows WizardWindow modally. On success
        /// the record is saved unless a connection test already did so, and a tree node is added.
        /// It returns true only in that case.
        /// </summary>
        public override bool CreateWithWizard(MFTObject.WizardOptionFlags WizardOptions = MFTObject.WizardOptionFlags.None)
        {
            bool funcResult = false;
            int TraceMethIdx = 0;
            funcResult = false;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".CreateWithWizard", SPIBase.EnterExitTraceLevels.Low);
                if (Globals.cSPI.cSPILog.LogIsActive)
                {
                    Globals.cSPI.cSPILog.InsertMsg($"WizardOptions={WizardOptions}");
                }
                //******
                Globals.g_MainWindow.MFTMainControl.ConnectToHubStatusService();
                // The status service is connected just before this check, so HubConnected reflects
                // the current state; without a hub the wizard never opens.
                if (!Globals.HubConnector.HubConnected )
                {
                    Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can define or update a machine. ");
                    goto Cleanup;
                }
                // AsWizard must be set before SetUIProperties so the short wizard page set is
                // built.
                AsWizard = true;
                SetUIProperties();
                CreateNewServer(WizardOptions);
                SetOriginalValues();
                // The object binds itself as the data source for the wizard pages.
                BindingObject = this;
                WizardNavigation WizNav = new WizardNavigation();
                // Start makes RunWizard reset the page index to the first page.
                WizNav.NextOperation = WizardNavigation.Direction.Start;

                if (StorageType == MFTEnums.StorageTypes.RemoteAgent)
                {
                    WizardFormTitle = "Create Computer";
                }
                else if (StorageType == MFTEnums.StorageTypes.AmazonStorage)
                {
                    WizardFormTitle = "Define Amazon S3 Storage Account";
                }
                else if (StorageType == MFTEnums.StorageTypes.Blob)
                {
                    WizardFormTitle = "Define Azure Storage Account";
                }
                else if (StorageType == MFTEnums.StorageTypes.GoogleStorage)
                {
                    WizardFormTitle = "Define Google Storage Account";
                }
                else if (StorageType == MFTEnums.StorageTypes.Ftp)
                { 
                    WizardFormTitle = "Define FTP Storage Account";
                }
                else if (StorageType == MFTEnums.StorageTypes.FileCatalyst)
                { 
                    WizardFormTitle = "Define FileCatalyst Storage Account";
                }

                // After ShowDialog, true saves and adds the node and false does neither; a null
                // result counts as success only when a connection test has already saved the row.
                m_WizardWindow = new WizardWindow(ref WizNav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
                //******
                bool? DialogResult1 = m_WizardWindow.ShowDialog();
                //******
                if (DialogResult1 ?? WizServerTestedConnection)
                {
                    // After a connection test the record is already saved, so it is not saved
                    // again.
                    if (!WizServerTestedConnection)
                    {
                        ApplyUpdates();
                    }
                    // The new node is selected unless the caller passed DoNotSelectNode.
                    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.Computer, (WizardOptions & WizardOptionFlags.DoNotSelectNode) == 0);
                    funcResult = true;
                }
                //******
                goto Cleanup;
            }
            //******
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
                goto Cleanup;
            }
            finally
            {
                // Always leaves wizard mode and rebuilds the normal property tabs, even on
                // failure.
                AsWizard = false;
                m_WizardWindow = null;
                SetUIProperties();
                Globals.cSPI.SPIExit(TraceMethIdx);
            }

        Cleanup:

            return funcResult;
        }

        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            // Computers are not deleted from the console tree; false tells the caller nothing was
            // removed.
            return false;
        }

        /// <summary>
        /// Values are trimmed of spaces before comparison and storage, so ' Srv1 ' and 'Srv1' count
        /// as the same name. Storage accounts may leave it empty, and ApplyUpdates then names the
        /// row from AgentReg1.
        /// </summary>
        public override string ObjectName
        {
            get
            {
                return m_ServerName;
            }
            set
            {
                value = (value ?? string.Empty).Trim(' ');
                if (value != m_ServerName)
                {
                    m_ServerName = value;
                    OnPropertyChanged(nameof(ObjectName));
                    OnPropertyChanged(nameof(TreeNodeText), true);
                }
            }
        }

        /// <summary>
        /// Uses the local hub flag, so an unsaved hub edit already changes the type shown.
        /// </summary>
        public override string ObjectTypeName
        {
            get
            {
                string funcResult = null;
                if (m_IsHubServer)
                {
                    funcResult = "Hub";
                }
                else
                {
                    funcResult = "Server";
                }
                return funcResult;
            }
        }

        /// <summary>
        /// Builds a new, unsaved Server entity with an id from the hub and explicit starting
        /// values, then loads its security. Without a hub connection it alerts and returns, leaving
        /// m_ServerEntity unchanged; a hub warning or an id that does not fit an int throws, and
        /// exceptions are rethrown.
        /// </summary>
        private void CreateNewServer(MFTObject.WizardOptionFlags WizardOptions)
        {
            int TraceMethIdx = 0;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".CreateNewServer", SPIBase.EnterExitTraceLevels.Low);
                //******

                Globals.g_MainWindow.MFTMainControl.ConnectToHubStatusService();
                if (!Globals.HubConnector.HubConnected)
                {
                    Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can define or update a machine. ");
                    goto Cleanup;
                }

                // The new server id comes from a range held by the hub, so ids do not clash across
                // hubs. checked throws if the range value does not fit in an int.
                MFTHubRequest HubRequest = new MFTHubRequest() { RequestType = MFTHubRequest.RequestTypes.NewServerId };
                MFTHubResponse HubResponse = Globals.HubConnector.HubRequest(HubRequest);
                // A warning response becomes an exception at ErrMsgBox severity, which the catch
                // below reports and rethrows.
                if (HubResponse.IsWarning)
                    throw new SPIException(Globals.cSPI, null, 0, HubResponse.Message, SPIBase.EventSeverity.ErrMsgBox, SPIBase.EventCategory.Unknown);

                //*****
                int NewId = checked((int)HubResponse.RangeNext);

                // Each column gets an explicit starting value. Both callers in this object then
                // run SetOriginalValues, which turns these values into the originals that later
                // edits are compared with.
                m_ServerEntity = new MFTDbHubLib.Server();
                m_ServerEntity.ServerId = NewId;
                m_ServerEntity.ServerName = "";
                m_ServerEntity.SV_Type = 0;
                m_ServerEntity.VersionMajor = 9;
                m_ServerEntity.VersionMinor = 0;
                m_ServerEntity.Provider = "";
                m_ServerEntity.NetType = 0;
                m_ServerEntity.NetSubType = 0;
                m_ServerEntity.SV_Flags = 0;
                m_ServerEntity.Security = "";
                m_ServerEntity.Security2 = 0;
                m_ServerEntity.DateChecked = SPIBase.DBDateZero;
                m_ServerEntity.AgentReg1 = "";
                m_ServerEntity.AgentReg2 = "";
                m_ServerEntity.DomainName = "";
                // New servers inherit security by default. Endpoints start with outbound
                // directives, and other servers start with hub-initiated connections.
                m_ServerEntity.Flags = (int)MFTEnums.Server_Flags.InheritSecurity;
                // m_HubCanInitiate is set directly to match the flag chosen here, and
                // SetOriginalValues later reads the same value back from HubCanInitiateConnection.
                if ((WizardOptions & WizardOptionFlags.ForEndpoint) != 0)
                {
                    m_ServerEntity.Flags |= (int)MFTEnums.Server_Flags.Workstation;
                    m_ServerEntity.ServiceConfigFlags = (int)MFTEnums.Server_ServiceConfigsFlags.DirectivesOutbound;
                    m_HubCanInitiate = false;
                }
                else
                {
                    m_ServerEntity.Flags |= (int)MFTEnums.Server_Flags.HubCanInitiateConnection;
                    m_ServerEntity.ServiceConfigFlags = 0;
                    m_HubCanInitiate = true;
                }
                m_ServerEntity.AgentTracePath = "";
                m_ServerEntity.ServiceVersion = "";
                m_ServerEntity.SendIPAddress = "";
                m_ServerEntity.ClientId = "";
                m_ServerEntity.CertFindType = 7;
                m_ServerEntity.CertMatchValue = "";
                m_ServerEntity.LicensedUse = 0;
                m_ServerEntity.DestLimitBytesPerMS = 0;
                m_ServerEntity.SystemLimitBytesPerMS = 0;
                m_ServerEntity.SystemLimitPercentOfNet = 1;
                m_ServerEntity.MaxDiskBusy = 0;
                m_ServerEntity.MaxFileCopies = 0;
                m_ServerEntity.DBReg1 = "";
                m_ServerEntity.DBReg2 = "";
                m_ServerEntity.HubId = 0;
                // New servers start enabled, so SetOriginalValues makes m_IsEnabled the one true
                // state flag.
                m_ServerEntity.IsEnabled = true;
                m_ServerEntity.MaxDiskBusy = 0;
                m_ServerEntity.MaxFileCopies = 0;
                // ProductUse starts as the raw value 4 and not as a named flag.
                m_ServerEntity.ProductUse = 4;

                // Uses m_StorageType, which the constructor has already set.
                m_ServerEntity.StorageType = (Int16)m_StorageType;
                m_ServerEntity.StorageAccessName = "";
                m_ServerEntity.FtpProfileId = Guid.Empty;
                m_ServerEntity.HistoryRetention = 0;
                //****
                LoadSecurity();
                //******
            }
            //******
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
                throw;
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }

        Cleanup:

            return;
        }

        /// <summary>
        /// Moves the wizard between the pages in UIPropertyControls, with WizPropertyIdx as the
        /// current page and -1 meaning not started or finished. It returns the page to show, or
        /// null for Cancel, Finish and blocked moves; WizNav.HasErrors tells the caller that
        /// validation stopped the move.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem funcResult = null;
            int TraceMethIdx = 0;
            funcResult = null;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".RunWizard", SPIBase.EnterExitTraceLevels.Low);
                //******
                WizNav.HasErrors = false;
                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        // Start always goes to page 0 without validation.
                        WizPropertyIdx = 0;
                        break;
                    case WizardNavigation.Direction.GoToNext:
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        // Validation runs before the -1 check, so an unstarted wizard fails by
                        // indexing UIPropertyControls[-1].
                        if (WizPropertyIdx == -1)
                        {
                            throw new ArgumentException("Must first Start wizard navigation", "NextOperation");
                        }
                        if (HasErrors == true)
                        {
                            Globals.g_WPFThemes.DisplayAlert($"Following errors must be fixed before proceeding: {Environment.NewLine}{Error}", m_WizardWindow);
                            WizNav.HasErrors = true;
                            goto Cleanup;
                        }
                        // Example: on page 0 of three pages, a valid Next moves to page 1.
                        WizPropertyIdx = WizPropertyIdx + 1;
                        if (WizPropertyIdx >= UIPropertyControls.Count)
                        {
                            // The index is rolled back before throwing, so the wizard stays on the
                            // last page.
                            WizPropertyIdx = WizPropertyIdx - 1; 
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
                        WizPropertyIdx = WizPropertyIdx - 1;
                        break;
                    case WizardNavigation.Direction.Cancel:
                        WizPropertyIdx = -1;
                        // Cancel discards the page list and, if a connection test has already
                        // saved the row during this wizard, deletes it with a direct SQL statement
                        // keyed by the server id.
                        UIPropertyControls.Clear();
                        //We may have already saved the server during TestConnections
                        if (AsWizard && m_ServerEntity.ServerId != 0 && WizServerTestedConnection)
                        {
                            using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                            {
                                MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                                Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Delete Servers Where ServerId=@P0 ", m_ServerEntity.ServerId);
                            }
                        }

                        goto Cleanup;
                    case WizardNavigation.Direction.Finish:
                        //in this case we save the record when the TestConnection button was clicked. 
                        if (WizServerTestedConnection)
                        {
                            // Finish after a connection test ends without further validation,
                            // because that save already went through ApplyUpdates.
                            WizPropertyIdx = -1;
                            goto Cleanup;
                        }
                        // Otherwise only the page currently shown is validated here; the full
                        // checks run in ApplyUpdates when CreateWithWizard saves.
                        ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
                        if (HasErrors == true)
                        {
                            Globals.g_WPFThemes.DisplayAlert($"Following errors must be fixed before proceeding: {Environment.NewLine}{Error}", m_WizardWindow);
                            WizNav.HasErrors = true;
                            goto Cleanup;
                        }
                        if (RunAgent)
                        {
                            // Agent machines need both credential halves before the wizard can
                            // finish.
                            if ((m_AgentReg1 ?? string.Empty).Length == 0 || (m_AgentReg2 ?? string.Empty).Length == 0)
                            {
                                Globals.g_WPFThemes.DisplayAlert("You must specify credentials for this machine before it can be saved. ");
                                WizNav.HasErrors = true;
                                goto Cleanup;
                            }
                        }
                        // Finish returns null with the index back at -1; saving is left to
                        // CreateWithWizard.
                        WizPropertyIdx = -1;
                        goto Cleanup;
                    default:
                        throw new ArgumentException("Invalid NextOperation passed.");
                }
                // Previous is hidden only on the first page. Next is hidden only on the last.
                WizNav.HasNext = WizPropertyIdx < UIPropertyControls.Count - 1;
                // Example with three pages: index 0 gives HasNext true and HasPrevious false, and
                // index 2 gives HasNext false and HasPrevious true.
                WizNav.HasPrevious = WizPropertyIdx != 0;
                switch (UIPropertyControls[WizPropertyIdx].TabType)
                {
                    case PropTabItem.UIPropertyTabs.ServerGeneral:
                        WizardHeader = "Define your machine configuration";
                        WizardHelpTopicId = "1032";
                        break;
                    case PropTabItem.UIPropertyTabs.ServerNewServer:
                        WizardHeader = "Define your machine configuration";
                        WizardHelpTopicId = "1033";
                        break;
                    // The security page keeps whatever header and help topic were last set.
                    case PropTabItem.UIPropertyTabs.Security:
                        break;
                }
                funcResult = UIPropertyControls[WizPropertyIdx];
                //******
                goto Cleanup;
            }
            //******
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
                throw;
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }

        Cleanup:

            return funcResult;
        }

        /// <summary>
        /// Copies every edited column from m_ServerEntity into its field and caches it as the
        /// original, passing RaiseChangeEvents to each cache call. Exceptions are reported and
        /// swallowed: with a null entity the originals are cleared and the first read throws,
        /// leaving the fields as they were.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int TraceMethIdx = 0;
            try
            {
                //****
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".SetOriginalValues", SPIBase.EnterExitTraceLevels.Low);
                //*****
                m_OriginalHash.Clear();

                // Each value is copied from the entity and cached as the original. HasChanges
                // compares against this, so every property saved in ApplyUpdates needs a matching
                // line here.
                m_ServerName = m_ServerEntity.ServerName;
                CacheOriginalPropertyValue("ObjectName", RaiseChangeEvents);

                m_ServerId = m_ServerEntity.ServerId;
                CacheOriginalPropertyValue("ServerId", RaiseChangeEvents);

                // Feeds SecurityIsInherited, which RefreshServer and LoadSecurity read after this
                // runs.
                m_SecurityIsInherited = (m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.InheritSecurity) != 0;
                CacheOriginalPropertyValue("SecurityIsInherited", RaiseChangeEvents);

                m_IsEnabled = false;
                m_IsDisabled = false;
                m_IsPartiallyDisabled = false;
                // Example: IsEnabled true with PartialDisable set gives only
                // m_IsPartiallyDisabled, and IsEnabled false gives only m_IsDisabled whatever the
                // flag holds.
                if (m_ServerEntity.IsEnabled)
                {
                    if ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.PartialDisable) != 0)
                    {
                        m_IsPartiallyDisabled = true;
                    }
                    else
                    {
                        m_IsEnabled = true;
                    }
                }
                else
                {
                    m_IsDisabled = true;
                }
                // Hub state comes from HubId, the value ApplyUpdates compares it with to detect a
                // change. The field is set without a notification and then cached below.
                m_IsHubServer = (m_ServerEntity.HubId != 0);

                CacheOriginalPropertyValue("IsEnabled", RaiseChangeEvents);
                CacheOriginalPropertyValue("IsHubServer", RaiseChangeEvents);
                CacheOriginalPropertyValue("IsDisabled", RaiseChangeEvents);
                CacheOriginalPropertyValue("IsPartiallyDisabled", RaiseChangeEvents);

                // Cast back from the stored integer; 0 is the value the license code treats as not
                // probed.
                m_SVType = (WinAPIs.SV_101_TYPES)m_ServerEntity.SV_Type;
                CacheOriginalPropertyValue("SV_Type", RaiseChangeEvents);

                m_VersionMajor = m_ServerEntity.VersionMajor;
                CacheOriginalPropertyValue("VersionMajor", RaiseChangeEvents);

                m_VersionMinor = m_ServerEntity.VersionMinor;
                CacheOriginalPropertyValue("VersionMinor", RaiseChangeEvents);

                m_IsServer = ((m_ServerEntity.SV_Flags & (int)MFTEnums.Server_SV_Flags.Server) != 0);
                CacheOriginalPropertyValue("IsServer", RaiseChangeEvents);

                m_ServiceVersion = m_ServerEntity.ServiceVersion;
                CacheOriginalPropertyValue("ServiceVersion", RaiseChangeEvents);

                // Products and licenses are cast from the stored integers into ProductFlags.
                m_LicensedUse = (MFTEnums.ProductFlags)m_ServerEntity.LicensedUse;
                CacheOriginalPropertyValue("LicensedUse", RaiseChangeEvents);

                m_IsWorkStation = ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.Workstation) != 0);
                CacheOriginalPropertyValue("IsWorkStation", RaiseChangeEvents);

                m_ProductUse = (MFTEnums.ProductFlags)m_ServerEntity.ProductUse;
                CacheOriginalPropertyValue("ProductUse", RaiseChangeEvents);

                m_Provider = m_ServerEntity.Provider;
                CacheOriginalPropertyValue("Provider", RaiseChangeEvents);

                m_NetType = m_ServerEntity.NetType;
                CacheOriginalPropertyValue("NetType", RaiseChangeEvents);

                m_NetSubType = m_ServerEntity.NetSubType;
                CacheOriginalPropertyValue("NetSubType", RaiseChangeEvents);

                m_DomainName = m_ServerEntity.DomainName;
                CacheOriginalPropertyValue("DomainName", RaiseChangeEvents);

                // The inverse of the save conversion: 10000 bytes/ms * 8 / 1000 = 80 Mbps.
                m_DestLimitMegabitsPerSecond = m_ServerEntity.DestLimitBytesPerMS * 8 / 1000;
                CacheOriginalPropertyValue("DestLimitMegabitsPerSecond", RaiseChangeEvents);

                m_SystemLimitMegabitsPerSecond = m_ServerEntity.SystemLimitBytesPerMS * 8 / 1000;
                CacheOriginalPropertyValue("SystemLimitMegabitsPerSecond", RaiseChangeEvents);

                m_TimeoutSeconds = m_ServerEntity.TimeoutSeconds;
                CacheOriginalPropertyValue("TimeoutSeconds", RaiseChangeEvents);

                m_SystemLimitPercentOfNet = m_ServerEntity.SystemLimitPercentOfNet;
                CacheOriginalPropertyValue("SystemLimitPercentOfNet", RaiseChangeEvents);

                m_MaxFileCopies = m_ServerEntity.MaxFileCopies;
                CacheOriginalPropertyValue("MaxFileCopies", RaiseChangeEvents);

                m_MaxDiskBusy = m_ServerEntity.MaxDiskBusy * 100;
                CacheOriginalPropertyValue("MaxDiskBusy", RaiseChangeEvents);

                m_MaxBlockSizeK = m_ServerEntity.MaxBlockSizeK;
                CacheOriginalPropertyValue("MaxBlockSizeK", RaiseChangeEvents);

                // Loaded as stored, without the trim the property setter applies.
                m_AgentTracePath = m_ServerEntity.AgentTracePath;
                CacheOriginalPropertyValue("AgentTracePath", RaiseChangeEvents);

                // Each trace boolean is a bit test on ServiceConfigFlags or Flags, the reverse of
                // the matching case in ApplyUpdates.
                m_TraceDriver = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.MFTTraceDriver) != 0);
                CacheOriginalPropertyValue("TraceDriver", RaiseChangeEvents);
                _TraceTransmissionHeaders = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TraceTransmissionHeaders) != 0);
                CacheOriginalPropertyValue("TraceTransmissionHeaders", RaiseChangeEvents);

                m_TraceIOService = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TraceIOService) != 0);
                CacheOriginalPropertyValue("TraceIOService", RaiseChangeEvents);

                m_TraceIOServiceWrap = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TraceIOServiceWrap) != 0);
                CacheOriginalPropertyValue("TraceIOServiceWrap", RaiseChangeEvents);

                m_TraceJrnlService = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TraceJrnlService) != 0);
                CacheOriginalPropertyValue("TraceJrnlService", RaiseChangeEvents);

                m_TraceJrnlServiceWrap = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TraceJrnlServiceWrap) != 0);
                CacheOriginalPropertyValue("TraceJrnlServiceWrap", RaiseChangeEvents);

                m_TraceStatusService = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TracetraceStatusService) != 0);
                CacheOriginalPropertyValue("TraceStatusService", RaiseChangeEvents);

                m_TraceStatusServiceWrap = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TracetraceStatusServiceWrap) != 0);
                CacheOriginalPropertyValue("TraceStatusServiceWrap", RaiseChangeEvents);

                m_TraceHubService = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TraceHubService) != 0);
                CacheOriginalPropertyValue("TraceHubService", RaiseChangeEvents);

                m_TraceAllRuleSets = ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.TraceAllRuleSets) != 0);
                CacheOriginalPropertyValue("TraceAllRuleSets", RaiseChangeEvents);

                m_TraceAllRuleSetsWrap = ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.TraceAllRuleSetsWrap) != 0);
                CacheOriginalPropertyValue("TraceAllRuleSetsWrap", RaiseChangeEvents);

                m_TraceAllRuleSetsIO = ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.TraceAllRuleSetsForIO) != 0);
                CacheOriginalPropertyValue("TraceAllRuleSetsIO", RaiseChangeEvents);

                m_TraceAllRuleSetsJournal = ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.TraceAllRuleSetsForJournal) != 0);
                CacheOriginalPropertyValue("TraceAllRuleSetsJournal", RaiseChangeEvents);

                m_TraceHubServiceWrap = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TraceHubServiceWrap) != 0);
                CacheOriginalPropertyValue("TraceHubServiceWrap", RaiseChangeEvents);

                m_TraceIOForAllRuleSets = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TraceIOForAllRuleSets) != 0);
                CacheOriginalPropertyValue("TraceIOForAllRuleSets", RaiseChangeEvents);

                m_TraceJournalsForAllRuleSets = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.TraceJournalForAllRuleSets) != 0);
                CacheOriginalPropertyValue("TraceJournalForAllRuleSets", RaiseChangeEvents);

                m_OpenHandlesOnLockedReplicaFiles = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.OpenHandlesOnLockedReplicaFiles) != 0);
                CacheOriginalPropertyValue("OpenHandlesOnLockedReplicaFiles", RaiseChangeEvents);

                m_DiscoverOtherServices = ((m_ServerEntity.ServiceConfigFlags & (int)MFTEnums.Server_ServiceConfigsFlags.DiscoverOtherServices) != 0);
                CacheOriginalPropertyValue("DiscoverOtherServices", RaiseChangeEvents);
                
                // Loaded in its stored form, which for cloud accounts is the translated value; the
                // branches below recover the plain account name or key id.
                m_AgentReg1 = m_ServerEntity.AgentReg1;
                CacheOriginalPropertyValue("AgentReg1", RaiseChangeEvents);
                // The storage type is read from the entity here, because m_StorageType is
                // reloaded further down.
                if ((MFTEnums.StorageTypes)m_ServerEntity.StorageType == MFTEnums.StorageTypes.Blob)
                {
                    // Only values starting with "*" are decoded. Otherwise the cloud field keeps
                    // its previous content.
                    if (m_AgentReg1.StartsWith("*"))
                        _StorageAccountName =  SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(m_AgentReg1, 1).ToLowerInvariant();
                    OnPropertyChanged("StorageAccountName", true);
                }
                else if ((MFTEnums.StorageTypes)m_ServerEntity.StorageType == MFTEnums.StorageTypes.AmazonStorage)
                {
                    if (m_AgentReg1.StartsWith("*"))
                        _AmazonAPIKeyId = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(m_AgentReg1, 1);
                    OnPropertyChanged("AmazonAPIKeyId", true);
                }

                m_AgentReg2 = m_ServerEntity.AgentReg2;
                CacheOriginalPropertyValue("AgentReg2", RaiseChangeEvents);

                m_DBReg1 = m_ServerEntity.DBReg1;
                CacheOriginalPropertyValue("DBReg1", RaiseChangeEvents);

                m_DBReg2 = m_ServerEntity.DBReg2;
                CacheOriginalPropertyValue("DBReg2", RaiseChangeEvents);

                m_CertFindType = (X509FindType)m_ServerEntity.CertFindType;
                CacheOriginalPropertyValue("CertFindType", RaiseChangeEvents);

                m_CertMatchValue = m_ServerEntity.CertMatchValue;
                CacheOriginalPropertyValue("CertMatchValue", RaiseChangeEvents);

                // Loaded from the saved flag, the same bit the HubCanInitiateConnection property
                // reads.
                m_HubCanInitiate = ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.HubCanInitiateConnection) != 0);
                CacheOriginalPropertyValue("HubCanInitiate", RaiseChangeEvents);

                // RunAgent is derived from ProductUse and has no field of its own, so only its
                // original value is cached.
                CacheOriginalPropertyValue("RunAgent", RaiseChangeEvents);

                m_PriorityAdjust = m_ServerEntity.PriorityAdjust;
                CacheOriginalPropertyValue("PriorityAdjust", RaiseChangeEvents);

                // Loaded after the AgentReg1 branches; SetUIProperties and the validators read
                // this field.
                m_StorageType = (MFTEnums.StorageTypes)m_ServerEntity.StorageType;
                CacheOriginalPropertyValue("StorageType", RaiseChangeEvents);

                m_StorageAccessName = m_ServerEntity.StorageAccessName;
                CacheOriginalPropertyValue("StorageAccessName", RaiseChangeEvents);

                m_CompressTransmissions = ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.MFTCompressTransmissions) != 0);
                CacheOriginalPropertyValue("CompressTransmissions", RaiseChangeEvents);

                m_UseUDPToCopy = ((m_ServerEntity.Flags & (int)MFTEnums.Server_Flags.UseUDPToCopy) != 0);
                CacheOriginalPropertyValue("UseUDPToCopy", RaiseChangeEvents);

                _SendIPAddresses = m_ServerEntity.SendIPAddress;
                CacheOriginalPropertyValue("SendIPAddresses", RaiseChangeEvents);

                _HistoryRetention = m_ServerEntity.HistoryRetention;
                CacheOriginalPropertyValue("HistoryRetention", RaiseChangeEvents);

                m_FtpProfileId = m_ServerEntity.FtpProfileId;
                CacheOriginalPropertyValue("FtpProfileId", RaiseChangeEvents);

                // OPSysName is built from the OS fields, so it is refreshed once after they load.
                OnPropertyChanged("OPSysName", true);
            }

            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }

        }

        /// <summary>
        /// Rebuilds UIPropertyControls, the tabs in edit mode and the pages in wizard order, from
        /// m_StorageType and AsWizard. Cloud, FTP and FileCatalyst accounts get their account tab
        /// plus throttling in both modes, and a storage type not listed leaves the list empty.
        /// Exceptions are reported and rethrown.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                UIPropertyControls.Clear();
                if (m_StorageType == MFTEnums.StorageTypes.RemoteAgent)
                {

                    // The wizard shows a short three-page sequence. Edit mode shows the full tab
                    // set.
                    if (!AsWizard)
                    {
                        PropTabItem PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerGeneral);
                        // The first tab added is the one marked selected.
                        PTI.IsSelected = true;
                        PTI.MFTObject = this;
                        UIPropertyControls.Add(PTI);

                        PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerOptions);
                        PTI.MFTObject = this;
                        UIPropertyControls.Add(PTI);

                        PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerUsage);
                        PTI.MFTObject = this;
                        UIPropertyControls.Add(PTI);

                        PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerThrottling);
                        PTI.MFTObject = this;
                        UIPropertyControls.Add(PTI);

                        PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerLogging);
                        PTI.MFTObject = this;
                        UIPropertyControls.Add(PTI);

                        //****security        
                        PTI = new PropTabItem(PropTabItem.UIPropertyTabs.Security);
                        PTI.MFTObject = this;
                        UIPropertyControls.Add(PTI);
                    }
                    else
                    {
                        // The first two wizard pages are the ones RunWizard sets headers for; the
                        // completion page keeps the header of the page before it.
                        PropTabItem PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerNewServer);
                        PTI.IsSelected = true;
                        PTI.MFTObject = this;
                        UIPropertyControls.Add(PTI);

                        PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerGeneral);
                        PTI.IsSelected = true;
                        PTI.MFTObject = this;
                        UIPropertyControls.Add(PTI);

                        PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerWizardComplete);
                        PTI.MFTObject = this;
                        UIPropertyControls.Add(PTI);
                    }
                }
                else if (m_StorageType == MFTEnums.StorageTypes.AmazonStorage)
                {
                    PropTabItem PTI = new PropTabItem(PropTabItem.UIPropertyTabs.AmazonStorage);
                    PTI.IsSelected = true;
                    PTI.MFTObject = this;
                    UIPropertyControls.Add(PTI);

                    PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerThrottling);
                    PTI.MFTObject = this;
                    UIPropertyControls.Add(PTI);
                }
                else if (m_StorageType == MFTEnums.StorageTypes.Blob)
                {
                    PropTabItem PTI = new PropTabItem(PropTabItem.UIPropertyTabs.AzureStorage);
                    PTI.IsSelected = true;
                    PTI.MFTObject = this;
                    UIPropertyControls.Add(PTI);

                    PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerThrottling);
                    PTI.MFTObject = this;
                    UIPropertyControls.Add(PTI);
                }
                else if (m_StorageType == MFTEnums.StorageTypes.GoogleStorage)
                {
                    PropTabItem PTI = new PropTabItem(PropTabItem.UIPropertyTabs.GoogleStorage);
                    PTI.IsSelected = true;
                    PTI.MFTObject = this;
                    UIPropertyControls.Add(PTI);

                    PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerThrottling);
                    PTI.MFTObject = this;
                    UIPropertyControls.Add(PTI);
                }
                else if (m_StorageType == MFTEnums.StorageTypes.Ftp)
                {
                    PropTabItem PTI = new PropTabItem(PropTabItem.UIPropertyTabs.FtpServerAccount);
                    PTI.IsSelected = true;
                    PTI.MFTObject = this;
                    UIPropertyControls.Add(PTI);

                    PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerThrottling);
                    PTI.MFTObject = this;
                    UIPropertyControls.Add(PTI);
                }
                else if (m_StorageType == MFTEnums.StorageTypes.FileCatalyst)
                {
                    PropTabItem PTI = new PropTabItem(PropTabItem.UIPropertyTabs.FileCatalystServer);
                    PTI.IsSelected = true;
                    PTI.MFTObject = this;
                    UIPropertyControls.Add(PTI);

                    PTI = new PropTabItem(PropTabItem.UIPropertyTabs.ServerThrottling);
                    PTI.MFTObject = this;
                    UIPropertyControls.Add(PTI);
                }
            }

            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
                throw;
            }
        }

        /// <summary>
        /// Runs the checks that belong to one tab. Each check clears its own error first, so
        /// repeated runs replace old messages. Tabs with no case here, such as the Amazon, Google
        /// and FileCatalyst account tabs, validate nothing until the full None run in ApplyUpdates.
        /// </summary>
        private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
        {
            try
            {
                switch (TabType)
                {
                    case PropTabItem.UIPropertyTabs.ServerNewServer:
                        // The new-server page checks only the name.
                        ValidateServerName();
                        break;
                    case PropTabItem.UIPropertyTabs.ServerGeneral:
                        // The general page checks the enable rules and, for FTP and FileCatalyst
                        // accounts, the host and profile.
                        ValidateEnabling();
                        ValidateFtpProfile();
                        break;
                    case PropTabItem.UIPropertyTabs.ServerOptions:
                        ValidateSendIPAddress();
                        break;
                    case PropTabItem.UIPropertyTabs.ServerThrottling:
                        // Throttling checks only the timeout; the rate, percentage and disk fields
                        // have no checks here.
                        ValidateTimeout();
                        break;
                    // None is the full validation run before saving. It shares its checks with the
                    // Azure tab.
                    case PropTabItem.UIPropertyTabs.None:
                    case PropTabItem.UIPropertyTabs.AzureStorage:
                        ValidateServerName();
                        ValidateEnabling();
                        ValidateStorageAcctName();
                        ValidateAzureAccessKey();
                        ValidateAgentTracePath();
                        ValidateFtpProfile();
                        break;
                    case PropTabItem.UIPropertyTabs.ServerLogging:
                        ValidateAgentTracePath();
                        break;
                    case PropTabItem.UIPropertyTabs.FtpServerAccount:
                        ValidateServerName();
                        ValidateFtpProfile();
                        break;
                    case PropTabItem.UIPropertyTabs.Security:
                        //nothing to validate as security validated by SecurityUI
                        break;
                }
            }
            catch (Exception exc)
            {
                // Exceptions from any check are reported and swallowed here, including the ones
                // ValidateFtpProfile rethrows.
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Opens the credentials window prefilled with the current user value, certificate find
        /// type and match value. An empty returned value leaves every field unchanged; otherwise
        /// the window's values replace AgentReg1, AgentReg2 and the certificate settings.
        /// </summary>
        public void SetServerCredentials()
        {
            try
            {
                CredentialsWindow Win1 = new CredentialsWindow();
                Win1.Owner = Globals.g_MainWindow;
                X509FindType FindType = m_CertFindType;
                string sInput = AgentReg1;
                string sMatchVal = CertMatchValue;
                string sRet = Win1.GetCredentials(ref sInput, null, ref FindType, ref sMatchVal, MFTTreeNode.MFTNodeType.Computer);
                if ((sRet ?? string.Empty).Length == 0)
                {
                    return;
                }
                AgentReg1 = sInput;
                AgentReg2 = sRet;
                CertFindType = FindType;
                // This assignment has no effect, because the next line sets CertMatchValue anyway.
                if (CertFindType == X509FindType.FindByTimeNotYetValid)
                { 
                    CertMatchValue = "";
                }
                CertMatchValue = sMatchVal;
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// FTP and FileCatalyst accounts take both values from the window. Cloud accounts receive
        /// only AgentReg2, since their AgentReg1 comes from StorageAccountName or AmazonAPIKeyId.
        /// An empty return leaves the fields unchanged.
        /// </summary>
        public void SetStorageCredentials()
        {
            try
            {
                CredentialsWindow Win1 = new CredentialsWindow();
                Win1.Owner = Globals.g_MainWindow;
                if (m_StorageType == MFTEnums.StorageTypes.Ftp ||
                    m_StorageType == MFTEnums.StorageTypes.FileCatalyst )
                {
                    string sInput = AgentReg1;
                    X509FindType FindType = X509FindType.FindByTimeNotYetValid;
                    string sMatchVal = "";
                    string sRet = Win1.GetCredentials(ref sInput, null, ref FindType, ref sMatchVal, MFTTreeNode.MFTNodeType.FtpProxyServer);
                    if ((sRet ?? string.Empty).Length == 0)
                    {
                        return;
                    }
                    AgentReg1 = sInput;
                    AgentReg2 = sRet;
                }
                else
                {
                    string sInput = "";
                    X509FindType FindType = X509FindType.FindByTimeNotYetValid;
                    string sMatchVal = "";
                    string sRet = Win1.GetCredentials(ref sInput, null, ref FindType, ref sMatchVal, MFTTreeNode.MFTNodeType.StorageAccount);
                    if ((sRet ?? string.Empty).Length == 0)
                    {
                        return;
                    }
                    AgentReg2 = sRet;
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// The name is required for agent machines only and must be unique among the other Server
        /// rows. Storage accounts may leave it empty because ApplyUpdates names them from
        /// AgentReg1.
        /// </summary>
        private void ValidateServerName()
        {
            try
            {
                UpdatePropertyError(nameof(ObjectName), null);
                // After a wizard connection test the record is already saved, and the
                // duplicate-name check would find it.
                if (WizServerTestedConnection)
                    return;
                if (string.IsNullOrEmpty(m_ServerName))
                {
                    if (m_StorageType == MFTEnums.StorageTypes.RemoteAgent)
                    {
                        UpdatePropertyError(nameof(ObjectName), "You must specify a name for the Server. ");
                    }
                }
                else if (AsWizard || m_ChangedHash.ContainsKey(nameof(ObjectName)))
                {
                    // The database check runs in the wizard or when the name changed, so saving
                    // with an unchanged name runs no query.
                    using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                        // Compares with SQL equality, so case handling follows the database;
                        // FindOrCreateServer uppercases both sides instead. The row with this
                        // object's own id is excluded.
                        if (EntityHelper.ExecuteLinqQuery(TraceInfo: "AlreadyExists", query: () => (from s in EntitiesContext.Servers where s.ServerName == m_ServerName && s.ServerId != ServerId
                                                                                  select true).FirstOrDefault()))
                        {
                            UpdatePropertyError(nameof(ObjectName), "A Server with the same name is already defined. You must choose a different Server or cancel your changes. ");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Examples: 0 and 15 pass, while 10 fails.
        /// </summary>
        private void ValidateTimeout()
        {
            try
            {
                UpdatePropertyError(nameof(TimeoutSeconds), "");
                // 0 means the default. Any other value must be at least 15 seconds.
                if ((TimeoutSeconds != 0) && (TimeoutSeconds < 15))
                {
                    UpdatePropertyError(nameof(TimeoutSeconds), "Your timeout value cannot be less than 15. ");
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        private void ValidateAgentTracePath()
        {
            try
            {
                UpdatePropertyError(nameof(AgentTracePath), null);
                // An empty path is allowed and leaves the error cleared.
                if ((AgentTracePath ?? string.Empty).Length > 0)
                {
                    try
                    {
                        // Example: C:\trace\..\logs passes the drive-letter check and is rewritten
                        // by GetFullPath to C:\logs, while a relative path such as trace is
                        // rejected.
                        if (Path.IsPathRooted(AgentTracePath))
                        {
                            // The path must use a drive letter, such as C:\trace. UNC and rooted
                            // paths without a drive letter are rejected.
                            if (AgentTracePath.Length < 2 || AgentTracePath.Substring(1,1)!=":")
                            {
                                UpdatePropertyError(nameof(AgentTracePath), "The trace logging path must reference a local drive letter, as viewed by the job. ");
                                goto NoFurtherValidate;
                            }
                            // Assigning through the property trims the value and raises a change
                            // when GetFullPath altered it.
                            AgentTracePath = Path.GetFullPath(AgentTracePath);
                        }
                        else
                        {
                            UpdatePropertyError(nameof(AgentTracePath), "Your trace path is invalid. ");
                        }
                    }
                    catch (Exception exc)
                    {
                        // Exceptions from the path APIs become a validation error that carries
                        // their message.
                        UpdatePropertyError(nameof(AgentTracePath), "Your trace path is invalid. \r\n" + SPIException.SPI_ExceptionMessage(exc));
                    }
                }
            NoFurtherValidate:;
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// An entry such as abc sets an error naming that entry and stops the loop, so only the
        /// first bad entry is reported.
        /// </summary>
        private void ValidateSendIPAddress()
        {
            try
            {
                UpdatePropertyError("SendIPAddresses", null);
                //*******************
                if ((SendIPAddresses ?? string.Empty).Length > 0)
                {
                    // Entries are split on commas only. A space after a comma makes an entry fail
                    // parsing.
                    foreach (string ip in SendIPAddresses.Split(','))
                    {
                        IPAddress a = null;
                        // TryParse returns false for text it cannot read instead of throwing.
                        if (!IPAddress.TryParse(ip, out a))
                        {
                            UpdatePropertyError("SendIPAddresses", $"'{ip}' does not appear to be a valid IP address. ");
                            break;
                        }
                    }
                }
            }

            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Only Blob accounts are checked, and the errors are attached to AgentReg1, where the
        /// account name is stored.
        /// </summary>
        private void ValidateStorageAcctName()
        {
            try
            {
                if (m_StorageType != MFTEnums.StorageTypes.Blob)
                {
                    return;
                }
                UpdatePropertyError(nameof(AgentReg1), null);
                //*******************
                if (string.IsNullOrEmpty(StorageAccountName))
                {
                    UpdatePropertyError(nameof(AgentReg1), "You must specify a name for the Azure Storage Account. ");
                }
                else if (StorageAccountName != StorageAccountName.ToLowerInvariant())
                { 
                    UpdatePropertyError(nameof(AgentReg1), "The Azure Storage Account name must be lowercase. ");
                }

            }

            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        private void ValidateAzureAccessKey()
        {
            try
            {
                // Every non-agent storage type is checked here, and the message always names
                // Azure.
                if (m_StorageType == MFTEnums.StorageTypes.RemoteAgent)
                {
                    return;
                }
                UpdatePropertyError(nameof(AgentReg2), null);
                //*******************
                if (string.IsNullOrEmpty(AgentReg2))
                {
                    UpdatePropertyError(nameof(AgentReg2), "You must provide the access key for the Azure Storage Account. ");
                }
            }

            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        /// <summary>
        /// Runs the nested listener wizard for this server id and the current permissions and
        /// returns whether it completed. A listener kept here is saved by ApplyUpdates in the same
        /// context as the server.
        /// </summary>
        public bool WizardDefineListener()
        {
            bool funcResult = false;
        //************ 
            try
            {
        //************
                m_WizardListenObj = new ListenObject(null, m_ServerId, Permissions);
                // Runs nested inside the server wizard. When it is cancelled, no listener object
                // is kept.
                funcResult = m_WizardListenObj.CreateWithWizard(MFTObject.WizardOptionFlags.IsNested); //Enable listen page
                if (!(funcResult))
                {
                    m_WizardListenObj = null;
                }
        //************
            }
        //************
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            return funcResult;
        }

        /// <summary>
        /// Clears both errors, then for FTP and FileCatalyst accounts requires a host name and a
        /// profile. Unlike the other validators it rethrows, and ValidateByTab's catch then reports
        /// and swallows the exception.
        /// </summary>
        private void ValidateFtpProfile()
        {
            try
            {
                UpdatePropertyError(nameof(FtpProfileId), "");
                UpdatePropertyError(nameof(StorageAccessName), "");
                if (m_StorageType != MFTEnums.StorageTypes.Ftp && m_StorageType != MFTEnums.StorageTypes.FileCatalyst)
                {
                    return;
                }
                // The value is trimmed again here, and the property setter trims as well.
                StorageAccessName = (StorageAccessName ?? string.Empty).Trim(' ');
                if ((StorageAccessName ?? string.Empty).Length == 0)
                {
                    UpdatePropertyError(nameof(StorageAccessName), "You must specify the DNS name or IP address for your FTP server. ");
                }
                if (m_FtpProfileId == Guid.Empty)
                {
                    UpdatePropertyError(nameof(FtpProfileId), "You must specify a FTP profile."); 
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
                throw;
            }
        }
        
        /// <summary>
        /// A machine with RunAgent needs both credential values whatever its storage type. Called
        /// from the IsDisabled and IsPartiallyDisabled setters, the ServerGeneral tab and the full
        /// validation.
        /// </summary>
        public void ValidateEnabling()
        {
            try
            {
                UpdatePropertyError(nameof(IsEnabled), "");
                // Disabled or partially disabled servers skip the credential checks.
                if (m_IsEnabled == false)
                {
                    return;
                }
                if (RunAgent)
                {
                    if (string.IsNullOrEmpty(m_AgentReg1) || string.IsNullOrEmpty(m_AgentReg2))
                    {
                        UpdatePropertyError(nameof(IsEnabled), "You must set the credentials needed to access this server.");
                    }
                }
                // The listener check below applies only to agent machines.
                if (m_StorageType != MFTEnums.StorageTypes.RemoteAgent)
                {
                    return;
                }
                // Skipped in the wizard, where default listeners are added during the save.
                if (RunAgent && m_HubCanInitiate && !AsWizard)
                {
                    using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                        // The && !HubCanInitiate term is false inside this branch, so the listener
                        // error is never raised here.
                        if (!EntityHelper.ExecuteLinqQuery(TraceInfo: "AlreadyExists", query: () => (from s in EntitiesContext.AgentConfigs where s.AgentId == m_ServerId
                                                                                   select true).FirstOrDefault()) && !HubCanInitiate)
                        {
                            UpdatePropertyError(nameof(IsEnabled), "You must define the listener configuration in order for the hub to initiate direct connections.");
                        }
                    }
                }
            }

            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
        }

        //There are two times this function might get called. One time is during a wizard ApplyUpdates(), and the other when connections are synced. 
        private bool CreateDefaultListeners(MftEntities EntitiesContext)
        {
            // Default listeners exist only for hub-initiated machines, and none are added if any
            // listener already exists.
            if (HubCanInitiate == false)
            {
                return false;
            }
            // Adds the two default listener rows to the passed context only; the caller's
            // SaveChanges writes them. It returns true only when the rows were added.
            int TraceMethIdx = 0;
            bool funcResult = false;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Low);
                //******
                if (EntityHelper.ExecuteLinqQuery(TraceInfo: "HasConnections", query: () => EntitiesContext.AgentConfigs.Where(ac => ac.AgentId == m_ServerId).Select(ac => true).FirstOrDefault()))
                {
                    if (Globals.cSPI.cSPILog.LogIsActive)
                    {
                        Globals.cSPI.cSPILog.InsertMsg("Connections are already present.");
                    }
                    goto Cleanup;
                }
                // Both rows use the Embedded binding and the same port and access name; they
                // differ in encryption type and flags.
                AgentConfig LsnCfg = new AgentConfig();
                LsnCfg.AgentConfigId = Guid.NewGuid();
                LsnCfg.AgentId = m_ServerId;
                LsnCfg.BindingType = (int)MFTEnums.BindingTypes.Embedded;
                LsnCfg.EncryptionType = (int)MFTEnums.EncryptionTypes.TCP;
                LsnCfg.Flags = (int)MFTEnums.AgentConfig_Flags.None;
                // Both defaults use port 7033: one plain TCP listener and one web-service queue
                // listener.
                LsnCfg.PortNumber = 7033;
                LsnCfg.ListenAccessName = NewServerAccessName;
                LsnCfg.AlterDate = DateTime.UtcNow;
                LsnCfg.AlterUser = SPIBaseW.UserAndMachineNames;
                LsnCfg.AlterHubId = Globals.g_DBHubId;
                EntitiesContext.AgentConfigs.Add(LsnCfg);
                AgentConfig LsnCfg2 = new AgentConfig();
                LsnCfg2.AgentConfigId = Guid.NewGuid();
                LsnCfg2.AgentId = m_ServerId;
                LsnCfg2.BindingType = (int)MFTEnums.BindingTypes.Embedded;
                // The second row takes the encryption type the configuration library defines as
                // its default.
                LsnCfg2.EncryptionType = (int)SPIComConfigLib.ConnectionConfig.DefaultConfigEncryptionType;
                LsnCfg2.Flags = (int)MFTEnums.AgentConfig_Flags.WebServiceQueue;
                LsnCfg2.PortNumber = 7033;
                LsnCfg2.ListenAccessName = NewServerAccessName;
                LsnCfg2.AlterDate = DateTime.UtcNow;
                LsnCfg2.AlterUser = SPIBaseW.UserAndMachineNames;
                LsnCfg2.AlterHubId = Globals.g_DBHubId;
                EntitiesContext.AgentConfigs.Add(LsnCfg2);
                // True tells the caller that rows were added in this context, so it does not add
                // them again.
                funcResult = true;

Cleanup:;
                return funcResult;
        //******
            }
        //******
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }
        }

        /// <summary>
        /// Tests from this machine to the one chosen in DestAgentId: validates the Options tab,
        /// saves through ApplyUpdates, rebuilds the configuration dataset, reloads both rows and
        /// starts the test on a worker thread. A missing row on either side stops with an alert.
        /// </summary>
        public void TestDestConnection()
        {
            int TraceMethIdx = 0;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".TestConnection", SPIBase.EnterExitTraceLevels.Low);
                //******
                MFTDbHubLib.Server DestServer = null;
                MFTDbHubLib.Server SourceServer = null;
                // Only the Options tab is checked here, which covers SendIPAddresses; ApplyUpdates
                // still runs its own full validation.
                ValidateByTab(PropTabItem.UIPropertyTabs.ServerOptions);
                if (HasErrors)
                {
                    StringBuilder sb = new StringBuilder("Following errors must be fixed before proceeding: " + Environment.NewLine, 1024);
                    if (!string.IsNullOrEmpty(Error))
                    {
                        sb.AppendFormat("{0}" + Environment.NewLine, Error);
                    }
                    Globals.g_WPFThemes.DisplayAlert(sb.ToString());
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }
                //*****
                ApplyUpdates();
                if (AsWizard)
                {
                    // Marks the wizard record as saved, which changes how Finish and Cancel behave
                    // in RunWizard.
                    WizServerTestedConnection = true;
                }
                // Rebuilds the configuration dataset from the database so the test uses the rows
                // just saved.
                Globals.g_cMFTDb.BuildDBConfigDataset();
                using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                    SourceServer = EntityHelper.ExecuteLinqQuery(TraceInfo: "SourceServer", query: () => EntitiesContext.Servers
                            .AsNoTracking().Where(s => s.ServerId == ServerId).FirstOrDefault());
                    DestServer = EntityHelper.ExecuteLinqQuery(TraceInfo: "DestServer", query: () => EntitiesContext.Servers
                            .AsNoTracking().Where(s => s.ServerId == DestAgentId).FirstOrDefault());
                }
                if (SourceServer == null)
                {
                    Globals.g_WPFThemes.DisplayAlert("Source machine record was not found. ");
                    return;
                }
                if (DestServer == null)
                {
                    Globals.g_WPFThemes.DisplayAlert("Destination machine record was not found. ");
                    return;
                }
                if (AsWizard)
                {
                    // In the wizard the busy text goes on this object; otherwise it goes on the
                    // main window.
                    BusyTaskMessage = $"Testing connection to {DestServer.ServerName}...";
                }
                else
                {
                    Globals.g_MainWindow.BusyTaskMessage = $"Testing connection to {DestServer.ServerName}...";
                }
                // The test runs on a worker thread and reports back through this object or the
                // wizard window.
                Task.Factory.StartNew(() => TestConnection.TestEachConnection(Guid.Empty, SourceServer, DestServer, this, m_WizardWindow));
                //******
            }
            //******
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }
        }

        /// <summary>
        /// Tests from the hub's own Server row to this machine. Unlike TestDestConnection it stops
        /// when the save left changes pending and when this machine has no listener entries in the
        /// rebuilt configuration.
        /// </summary>
        public void TestConnections()
        {
            int TraceMethIdx = 0;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".TestConnections", SPIBase.EnterExitTraceLevels.Low);
                //******
                MFTDbHubLib.Server DestServer = null;
                MFTDbHubLib.Server SourceServer = null;
                ValidateByTab(PropTabItem.UIPropertyTabs.ServerGeneral);
                if (HasErrors)
                {
                    StringBuilder sb = new StringBuilder("Following errors must be fixed before proceeding: " + Environment.NewLine, 1024);
                    if (!string.IsNullOrEmpty(Error))
                    {
                        sb.AppendFormat("{0}" + Environment.NewLine, Error);
                    }
                    Globals.g_WPFThemes.DisplayAlert(sb.ToString());
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }
                //*****
                ApplyUpdates();
                if (AsWizard)
                {
                    WizServerTestedConnection = true;
                }
                // A save that was blocked, for example by active jobs, leaves changes pending, so
                // the test stops here.
                if (HasChanges == true)
                {
                    return;
                }
                Globals.g_cMFTDb.BuildDBConfigDataset();
                // Rebuild the config dataset first. A machine with no listener cannot be
                // contacted.
                if (Globals.ServiceSet.clsSPIComConfig.FindOrCreateServiceConfig(m_ServerName, "").DestinationConfigs.Count == 0)
                {
                    // Stops when the rebuilt configuration holds no destination entries for this
                    // name.
                    Globals.g_WPFThemes.DisplayAlert($"No inbound listening connections are defined for {m_ServerName}.");
                    return;
                }
                using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                    // The source is the Server row whose HubId equals this desktop's hub id.
                    SourceServer = EntityHelper.ExecuteLinqQuery(TraceInfo: "SourceServer", query: () => EntitiesContext.Servers
                            .AsNoTracking().Where(s => s.HubId == Globals.g_DBHubId).FirstOrDefault());
                    if (SourceServer == null)
                    {
                        Globals.g_WPFThemes.DisplayAlert("The Server definition for the Hub machine was not found. ");
                        return;
                    }
                    DestServer = EntityHelper.ExecuteLinqQuery(TraceInfo: "DestServer", query: () => EntitiesContext.Servers
                            .AsNoTracking().Where(s => s.ServerId == ServerId).FirstOrDefault());
                }
                if (AsWizard)
                {
                    BusyTaskMessage = $"Testing connections to {m_ServerName}...";
                }
                else
                {
                    Globals.g_MainWindow.BusyTaskMessage = $"Testing connections to {m_ServerName}...";
                }
                // TestEachConnection receives this object and the wizard window, which is null
                // outside the wizard.
                Task.Factory.StartNew(() => TestConnection.TestEachConnection(Guid.Empty, SourceServer, DestServer, this, m_WizardWindow));
                //******
            }
            //******
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }
        }

        /// <summary>
        /// Saves pending edits, checks that the machine has listener entries, sets a busy message
        /// and sends the configuration on a worker thread. The HasErrors test reads the result of
        /// earlier validation; ApplyUpdates then validates again before saving.
        /// </summary>
        public void SendConfigurationToAgent(bool RestartAgent)
        {
            int TraceMethIdx = 0;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".SendConfigurationToAgent", SPIBase.EnterExitTraceLevels.Low);
                //******
                if (HasChanges == true)
                {
                    if (HasErrors == true)
                    {
                        StringBuilder sb = new StringBuilder("Following errors must be fixed before proceeding: " + Environment.NewLine, 1024);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            sb.AppendFormat("{0}" + Environment.NewLine, Error);
                        }
                        Globals.g_WPFThemes.DisplayAlert(sb.ToString());
                        RaisePropChngOnChangedPropertyErrors();
                        return;
                    }
                    ApplyUpdates();
                }
                //*****
                if (Globals.ServiceSet.clsSPIComConfig.FindOrCreateServiceConfig(m_ServerName, "").DestinationConfigs.Count == 0)
                {
                    Globals.g_WPFThemes.DisplayAlert($"No inbound listening connections are defined for {m_ServerName}.");
                    return;
                }
                if (AsWizard)
                {
                    BusyTaskMessage = $"Sending configuration to {m_ServerName}...";
                }
                else
                {
                    Globals.g_MainWindow.BusyTaskMessage = $"Sending configuration to {m_ServerName}...";
                }
                // Sending and restarting run off the UI thread. The result is shown through the
                // dispatcher in finally.
                Task.Factory.StartNew(() => { SendConfigToAgentTask(RestartAgent); });
                //******
            }
            //******
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }
        }

        /// <summary>
        /// Runs on a worker thread: rebuilds the configuration dataset, connects to the machine's
        /// status service, builds configuration XML for this machine alone, merges it on the agent
        /// and optionally restarts the agent. ExitMessage collects the outcome, and finally shows
        /// it through a dispatcher.
        /// </summary>
        private void SendConfigToAgentTask(bool RestartAgent)
        {
            int TraceMethIdx = 0;
            string ExitMessage = "";

            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".SendConfigToAgentTask", SPIBase.EnterExitTraceLevels.Low);
                //******
                Globals.g_cMFTDb.BuildDBConfigDataset();
                ComServiceItem SI = Globals.ServiceSet.FindOrCreateServiceItem(m_ServerName);
                SPIException Exc = null;

                // A failed connect throws the returned exception when there is one; otherwise it
                // records a failure message and returns, and finally still shows that message.
                if (!SI.StatusConnectToService(ref Exc))
                {
                    if (Exc != null)
                    {
                        throw Exc;
                    }
                    ExitMessage += $"The attempt to send configuration changes to {m_ServerName} failed. ";
                    return;
                }
                HashSet<string> SendList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The set ignores case, so uppercasing only normalizes its single entry.
                SendList.Add(m_ServerName.ToUpperInvariant());
                // Credentials go through the service item's ProcessValue before the config XML is
                // built for this machine only.
                string XmlConfig = Globals.ServiceSet.clsSPIComConfig.CloneDBtoXML(SI.ProcessValue(AgentReg1), SI.ProcessValue(AgentReg2), SendList);
                {
                    // An exception from the merge goes to the catch, which appends a failure
                    // message to ExitMessage.
                    SI.StatusMergeConfig(XmlConfig, "");
                    ExitMessage = $"Configuration was successfully transmitted to {m_ServerName}. ";
                    //********
                    if (RestartAgent)
                    {
                        BusyTaskMessage = $"Restarting service on {m_ServerName}...";
                        // A null result is treated as a successful restart.
                        Exc = SI.RestartServices();
                        if (Exc == null)
                        {
                            ExitMessage += "The agent service has been restarted. ";
                            // Restarting the hub's own agent drops the hub link. Reconnection is
                            // retried for up to two minutes, with no delay between attempts.
                            if (ServerEntity.ServerId == Globals.g_DBHubId)
                            {
                                //we may lose connection to the restarting agent. So let's see if we can re-connect. 
                                DateTime Timeout = DateTime.UtcNow.AddMinutes(2);
                                while (DateTime.UtcNow < Timeout)
                                {
                                    SPIException Exc1 = null;
                                    if (Globals.HubConnector.HubConnectToService(ref Exc1))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A failed restart keeps the success message for the transfer and
                            // appends the restart error after it.
                            ExitMessage = ExitMessage + "The attempt to restart the agent service failed. \r\n" + SPIException.SPI_ExceptionMessage(Exc);
                        }
                    }
                }
            }
            //******
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc);
                ExitMessage = ExitMessage + $"The attempt to send configuration changes to {m_ServerName} failed. " + "\r\n" + SPIException.SPI_ExceptionMessage(exc);
                // The return inside catch still runs finally, which shows ExitMessage, so failures
                // are reported too.
                return;
            }
            finally
            {
                // In the wizard, the busy text is cleared from the worker thread. The main
                // window's text is cleared on its dispatcher.
                if (AsWizard)
                {
                    BusyTaskMessage = "";
                    m_WizardWindow.Dispatcher.BeginInvoke(new Action(() => {
                        Globals.g_WPFThemes.DisplayAlert(ExitMessage, timeoutInMs: 800);
                    }));
                }
                else
                {
                    Globals.g_MainWindow.Dispatcher.BeginInvoke(new Action(() => {
                        Globals.g_MainWindow.BusyTaskMessage = "";
                        Globals.g_WPFThemes.DisplayAlert(ExitMessage, timeoutInMs: 800);
                    }));
                }
                Globals.cSPI.SPIExit(TraceMethIdx);
            }
        }

        private class UsageItem
        {
            public string RuleSetName { get; set; }
            public Guid RuleSetId { get; set; }
            public int AgentId { get; set; }
            public string ServerName { get; set; }
            public MFTEnums.RuleSet_Flags RuleSetFlags { get; set; }
        }

        /// <summary>
        /// One row of the usage view: a ruleset with this machine and, when another machine takes
        /// part, that machine's name and roles.
        /// </summary>
        public class ServerUsageItem
        {
            public string RuleSetName { get; set; }
            public Guid RuleSetId { get; set; }
            public int AgentId { get; set; }
            public int ServerId { get; set; }
            public MFTEnums.RuleSet_Flags RuleSetFlags { get; set; }
            //This machine properties
            public bool ThisIsSource { get; set; }
            public bool ThisIsDestination { get; set; }
            public string ThisMachineName { get; set; }
            //Other machine properties
            public bool OtherIsSource { get; set; }
            public bool OtherIsDestination { get; set; }
            public bool MessagesAreForwarded { get; set; }
            /// <summary>
            /// Example: OtherServerName B with OtherAgentName B gives B, and with agent A it gives
            /// B (via A).
            /// </summary>
            public string OtherComputerName
            {
                get
                {
                    if (OtherServerName == OtherAgentName)
                    {
                        return OtherServerName;
                    }
                    else
                    {
                        return $"{OtherServerName} (via {OtherAgentName})";
                    }
                }
            }
            public string OtherServerName { get; set; }
            public string OtherAgentName { get; set; }
            public float Latency { get; set; }
            public float HighestMbps { get; set; }
        }

        /// <summary>
        /// Builds the usage list afresh on each read. It loads root paths whose volume is on this
        /// server or whose outbound or forward server list contains this name, drops deleted and
        /// errored entries and disabled rulesets, then folds each ruleset's rows into pairs of this
        /// machine and each other machine. Failures are reported and the rows built so far are
        /// returned.
        /// </summary>
        public List<ServerUsageItem> ServerUsageData
        {
            get
            {
                List<ServerUsageItem> funcResult = null;
                int TraceMethIdx = 0;
                funcResult = new List<ServerUsageItem>();
                try
                {
                    //******
                    TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".ServerUsageData", SPIBase.EnterExitTraceLevels.Low);
                    //******

                    using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                        // Contains on the server lists is a substring match on the stored text.
                        // The enabled filter on rulesets runs in memory after ToList.
                        List<ServerUsageItem> UsageItems = EntityHelper.ExecuteLinqQuery(TraceInfo: "UsageItems", query: () => (from RootPath r in EntitiesContext.RootPaths
                                    join v in EntitiesContext.Volumes on r.VolumeId equals v.VolumeId
                                    join s in EntitiesContext.Servers on v.ServerId equals s.ServerId
                                    join rs1 in EntitiesContext.RuleSets on r.RuleSetId equals rs1.RuleSetId
                                    where (v.ServerId == m_ServerId || r.OutboundServerList.Contains(m_ServerName) || r.ForwardServerList.Contains(m_ServerName)) && (v.Flags & (int)MFTEnums.Volume_Flags.Deleted) == 0
                                        && (r.Flags & (int)MFTEnums.RootPath_Flags.DeleteFromDB) == 0 && (r.Flags & (int)MFTEnums.RootPath_Flags.HasErrors) == 0
                                    select new
                                    {
                                        // RuleSetEnabled is carried in the projection so the
                                        // filter can run after the query; ServerId and AgentId
                                        // both take the volume's server id, and ThisMachineName
                                        // that server's name.
                                        RuleSetEnabled = rs1.IsEnabled,
                                        RuleSetName = rs1.RuleSetName,
                                        RuleSetId = r.RuleSetId,
                                        AgentId = v.ServerId,
                                        ServerName = s.ServerName,
                                        RuleSetFlags = rs1.Flags
                                    }).ToList()
                                    .Where(u => u.RuleSetEnabled)
                                    .Select(u => new ServerUsageItem() { RuleSetName = u.RuleSetName, RuleSetId = u.RuleSetId, AgentId = u.AgentId, ServerId = u.AgentId, ThisMachineName = u.ServerName, RuleSetFlags = (MFTEnums.RuleSet_Flags)u.RuleSetFlags })
                                    .ToList());

                        foreach (ServerUsageItem ViaUsageItem in UsageItems)
                        {
                            // OtherAgentName is never set at this point, so the suffix ends in an
                            // empty name.
                            if (ServerId != ViaUsageItem.AgentId)
                            {
                                ViaUsageItem.ThisMachineName += $" (via {ViaUsageItem.OtherAgentName})";
                            }
                        }
                        //At this point, anything we know is being reported from the perspectives of the target machine and the destination machine are both in the list. 
                        UsageItems = UsageItems.OrderBy(u => u.RuleSetName).ThenBy(u => u.ThisMachineName).ToList();
                        //******
                        ServerObject.ServerUsageItem LastServerUsageItem = null;
                        // LastServerUsageItem is the anchor row of the current ruleset group, and
                        // DupList holds that group's partner rows until the group is flushed.
                        List<ServerObject.ServerUsageItem> DupList = null;
                        //******
                        foreach (ServerUsageItem CurUsageItem in UsageItems)
                        {
                            // A new ruleset flushes the previous group. A group with no partner
                            // rows outputs its first row by itself.
                            if (LastServerUsageItem == null || CurUsageItem.RuleSetId != LastServerUsageItem.RuleSetId)
                            {
                                if (LastServerUsageItem != null)
                                {
                                    //Ok we finished with one rule set.
                                    if (DupList.Count == 0)
                                    {
                                        DupList.Add(LastServerUsageItem);
                                    }
                                    foreach (ServerUsageItem USI in DupList)
                                    {
                                        funcResult.Add(USI);
                                    }
                                }
                                // Example: ruleset R with rows for A and B makes A the anchor and
                                // adds one partner row A with other machine B, so one pair row is
                                // output; a ruleset with only a row for A outputs A by itself.
                                LastServerUsageItem = CurUsageItem;
                                DupList = new List<ServerUsageItem>();
                            }
                            else
                            {
                                // Repeated rows for the same machine combine their source and
                                // destination roles into the group's first row and its partner
                                // rows.
                                if (CurUsageItem.ThisMachineName == LastServerUsageItem.ThisMachineName)
                                { 
                                    //Alter the server details, merging this data into both records.
                                    if (CurUsageItem.ThisIsSource)
                                    {
                                        LastServerUsageItem.ThisIsSource = true;
                                    }
                                    if (CurUsageItem.ThisIsDestination)
                                    {
                                        LastServerUsageItem.ThisIsDestination = true;
                                    }
                                    // Partner rows already created take the anchor's merged roles,
                                    // so every row of the group agrees.
                                    foreach (ServerUsageItem DupUsageItem in DupList)
                                    {
                                        DupUsageItem.ThisIsSource = LastServerUsageItem.ThisIsSource;
                                        DupUsageItem.ThisIsDestination = LastServerUsageItem.ThisIsDestination;
                                    }
                                }
                                else
                                {
                                    // Each other machine gets one partner row per ruleset. Later
                                    // rows OR their roles into it.
                                    ServerUsageItem DupServerUsageItem = DupList.Where(u => u.OtherComputerName == CurUsageItem.ThisMachineName).FirstOrDefault();
                                    if (DupServerUsageItem == null)
                                    {
                                        // A partner row copies the anchor's ruleset and roles and
                                        // records the other machine's name, agent name and roles;
                                        // forwarding, speed and latency start at false and zero.
                                        DupServerUsageItem = new ServerUsageItem() { RuleSetName = LastServerUsageItem.RuleSetName, RuleSetId = LastServerUsageItem.RuleSetId, AgentId = LastServerUsageItem.AgentId, ThisMachineName = LastServerUsageItem.ThisMachineName, ThisIsDestination = LastServerUsageItem.ThisIsDestination, ThisIsSource = LastServerUsageItem.ThisIsSource, OtherAgentName = CurUsageItem.OtherAgentName, OtherServerName = CurUsageItem.ThisMachineName, OtherIsDestination = CurUsageItem.ThisIsDestination, OtherIsSource = CurUsageItem.ThisIsSource, MessagesAreForwarded = false, HighestMbps = 0, Latency = 0, RuleSetFlags = LastServerUsageItem.RuleSetFlags, ServerId = CurUsageItem.ServerId };
                                        DupList.Add(DupServerUsageItem);
                                    }
                                    else
                                    {
                                        DupServerUsageItem.OtherIsSource = DupServerUsageItem.OtherIsSource || CurUsageItem.ThisIsSource;
                                        DupServerUsageItem.OtherIsDestination = DupServerUsageItem.OtherIsDestination || CurUsageItem.ThisIsDestination;
                                    }
                                }
                            }
                        }
                        //******
                        if (LastServerUsageItem != null)
                        {
                            //Ok we finished with one rule set.
                            if (DupList.Count == 0)
                            {
                                DupList.Add(LastServerUsageItem);
                            }
                            // The final group is flushed here, since no later ruleset row triggers
                            // it inside the loop.
                            foreach (ServerUsageItem USI in DupList)
                            {
                                funcResult.Add(USI);
                            }
                        }
                    }
                    //******
                    goto Cleanup;
                }
                //******
                catch (Exception exc)
                {
                    Globals.g_WPFThemes.DebugNotify(exc);
                    goto Cleanup;
                }
                finally
                {
                    Globals.cSPI.SPIExit(TraceMethIdx);
                }
            Cleanup:
                return funcResult;
            }
        }

        /// <summary>
        /// Lists the distinct names of enabled rulesets with a live root path on this server,
        /// joined with commas, for example Job1,Job2. ApplyUpdates blocks a forced save when the
        /// result is not empty.
        /// </summary>
        private string ActiveRulesetsUsingServer()
        {
            string funcResult = null;
            funcResult = "";
            try
            {
                List<string> RuleSetList = new List<string>();
                using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                    var VolList = EntityHelper.ExecuteLinqQuery(TraceInfo: "VolList", query: () => (from v in EntitiesContext.Volumes.AsNoTracking()
                            join rp in EntitiesContext.RootPaths on v.VolumeId equals rp.VolumeId
                            where v.ServerId == m_ServerEntity.ServerId && (v.Flags & (int)MFTEnums.Volume_Flags.Deleted) == 0
                                && (rp.Flags & (int)MFTEnums.RootPath_Flags.DeleteFromDB) == 0
                            select rp).ToList());
                    foreach (RootPath RootPath in VolList)
                    {
                        // Each root path triggers its own ruleset query.
                        RuleSet RootRuleSet = EntityHelper.ExecuteLinqQuery(TraceInfo: "RootRuleSet", query: () => EntitiesContext.RuleSets
                               .AsNoTracking().Where(v => v.RuleSetId == RootPath.RuleSetId).FirstOrDefault());
                        // The name is read through the lazy navigation property, while the enabled
                        // flag comes from a separate query. A missing ruleset row throws and
                        // yields an empty result.
                        if (RootRuleSet.IsEnabled && !RuleSetList.Contains(RootPath.RuleSet.RuleSetName))
                        {
                            // List.Contains compares names case-sensitively, so names differing
                            // only in case are both listed.
                            RuleSetList.Add(RootPath.RuleSet.RuleSetName);
                        }
                    }
                    if (RuleSetList.Count > 0)
                    {
                        // An empty string means no enabled job uses the server.
                        funcResult = string.Join(",", RuleSetList);
                    }
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            return funcResult;
        }

        /// <summary>
        /// Rebuilds m_SecurityItems from the cached table: the server's own rows, plus the
        /// Servers-folder rows when security is inherited, sorted by group name.
        /// </summary>
        private void LoadSecurity()
        {
            int TraceMethIdx = 0;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".LoadSecurity", SPIBase.EnterExitTraceLevels.Low);
                //******
                m_SecurityItems.Clear();
                // Pending deletions are dropped with the items, so unsaved security edits are lost
                // on reload.
                m_DeletedSecurityItems.Clear();
                //***fill
                if (m_ServerEntity == null)
                    return;

                // Reads the cached security table, not the database. Call
                // Globals.RefreshSecurityTable first to pick up saved changes.
                List<MFTDbHubLib.Security> src = Globals.g_SecurityTable.Where((s) => s.ServerId == m_ServerEntity.ServerId).OrderBy((s) => s.GroupName).ToList();
                // SecurityIsInherited reads m_SecurityIsInherited, so the result depends on
                // SetOriginalValues having run for the current entity.
                if (SecurityIsInherited)
                {
                    //we now have Security records for the machine AND for the Servers folder for security inherited hence the filter. 
                    var NeededRecords = Globals.g_SecurityTable.Where((s) => s.DesktopFolderId == Guid.Empty && s.DesktopRootNodeType == (int)MFTEnums.DesktopRootNodeTypes.Servers).OrderBy((s) => s.GroupName).ToList();
                    src.AddRange(NeededRecords);
                }
                foreach (var fn in src.OrderBy((fn) => fn.GroupName))
                {
                    // Records with ServerId 0 come from the Servers folder and are marked
                    // inherited.
                    SecurityItem SecItem = new SecurityItem(fn, fn.ServerId == 0, false, this);
                    m_SecurityItems.Add(SecItem);
                }
            }
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }
        }

        /// <summary>
        /// Reacts to the inherit switch before it is saved. Turning it on reads the Servers-folder
        /// rows from the database, not the cached table, and merges them into the current items
        /// without a reload, so other unsaved edits survive. Turning it off asks whether to copy or
        /// drop the inherited items.
        /// </summary>
        protected override void InheritSecurityChanged(ref bool IsNowInherited)
        {
            int TraceMethIdx = 0;
            MessageBoxResult MBResult = MessageBoxResult.None;
            try
            {
                //******
                TraceMethIdx = Globals.cSPI.SPIEnter(ModuleName + ".InheritSecurityChanged", SPIBase.EnterExitTraceLevels.Low);
                //******
                if (IsNowInherited)
                {
                    //*** First we must reload those security items that are inherited from the program-wide settings. 
                    using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = MftEntitiesWrapper.MFTEntities;
                        var SecurityRefresh = EntityHelper.ExecuteLinqQuery(TraceInfo: "InheritedSecuriy", query: () => EntitiesContext.Securities
                            .AsNoTracking().Where(v => v.DesktopRootNodeType == (int)MFTEnums.DesktopRootNodeTypes.Servers && v.RuleSetId == Guid.Empty).OrderBy(v => v.GroupName).ToList());
                        // Explicit entries whose group also appears in the inherited set are
                        // marked deleted, so the inherited entry takes their place on save.
                        var LastSecurity = (from ss in m_SecurityItems where !ss.IsInherited select ss).ToList();
                        foreach (SecurityItem SecItem in LastSecurity)
                        {
                            //a non-inherited item that matches an inherited group is replaced by the inherited one. 
                            if (SecurityRefresh.Where(fn => fn.GroupName == SecItem.GroupName).FirstOrDefault() != null)
                            {
                                //deleted rows in the wpf binding need to be copied into the deleted list of SecurityItems for saving. 
                                m_DeletedSecurityItems.Add(SecItem);
                                SecItem.IsDeleted = true;
                            }
                        }
                        //Do not call LoadSecurity, which will blow away edits to all security records. We simply want to update the ones that are inherited. 
                        //we must remove deleted records from our copy here, not in the foreach above.
                        foreach (SecurityItem SecItem in m_DeletedSecurityItems)
                        {
                            LastSecurity.Remove(SecItem);
                        }
                        foreach (Security Sec in SecurityRefresh)
                        {
                            // Built with the inherited flag set, matching how LoadSecurity marks
                            // Servers-folder rows.
                            LastSecurity.Add(new SecurityItem(Sec, true, false, this));
                        }
                        m_SecurityItems.Clear();
                        foreach (SecurityItem SecItem in LastSecurity.OrderBy(fn => fn.GroupName))
                        {
                            m_SecurityItems.Add(SecItem);
                        }
                    }
                    if (m_SecurityItems.Count != 0)
                    {
                        // The list was just filled in group-name order, so this selects the first
                        // group alphabetically.
                        SelectedSecurityItem = m_SecurityItems.First();
                    }
                }
                else
                {
                    // Yes copies the inherited entries as explicit ones for this server. No drops
                    // them. Cancel puts the inherit flag back through the ref parameter.
                    MBResult = MessageBox.Show("Should Parent's security be copied to this object?", string.Empty, MessageBoxButton.YesNoCancel);
                    if (MBResult == MessageBoxResult.Yes)
                    {
                        List<SecurityItem> oldSecurity = new List<SecurityItem>();
                        List<SecurityItem> newSecurity = new List<SecurityItem>();
                        foreach (SecurityItem SSI in m_SecurityItems)
                        {
                            if (SSI.IsInherited)
                            {
                                // The id arguments re-key the copy to this server alone.
                                SecurityItem SSICopy = SSI.Clone(0, m_ServerId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty);
                                newSecurity.Add(SSICopy);
                                oldSecurity.Add(SSI);
                            }
                        }
                        // Copies are added before the inherited originals are removed.
                        foreach (SecurityItem SSI in newSecurity)
                        {
                            m_SecurityItems.Add(SSI);
                        }
                        foreach (SecurityItem SSI in oldSecurity)
                        {
                            m_SecurityItems.Remove(SSI);
                        }
                    }
                    else if (MBResult == MessageBoxResult.No)
                    {
                        // ToList takes a snapshot, so removing items does not break the loop.
                        foreach (SecurityItem SSI in m_SecurityItems.ToList())
                        {
                            if (SSI.IsInherited)
                            {
                                m_SecurityItems.Remove(SSI);
                            }
                        }
                    }
                    else
                    {
                        // Cancel writes true back through the ref parameter, so the caller keeps
                        // inheritance on and the items stay as they were.
                        IsNowInherited = true;
                    }
                    if (m_SecurityItems.Count != 0)
                    {
                        SelectedSecurityItem = m_SecurityItems.OrderBy(si => si.GroupName).First();
                    }
                }
                // Raised after every path, including Cancel, so bindings re-read the
                // pending-changes state.
                RaiseHasChanges();
                //******
            }
            //******
            catch (Exception exc)
            {
                Globals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                Globals.cSPI.SPIExit(TraceMethIdx);
            }
        }

        /// <summary>
        /// Chooses the icon and tooltip from state and role: the state picks the enabled,
        /// no-actions or disabled set, and the role picks hub first, then server rack or
        /// workstation from IsWorkStation. Example: enabled, not a hub, workstation gives
        /// WorkstationIcon. It then refreshes the tree text and the tooltip property.
        /// </summary>
        internal override void SetObjectImageName()
        {
            ObjectImageTooltipText = "";
            // Partial disable is checked only while enabled, matching how SetOriginalValues
            // decodes the enable state.
            if (IsEnabled)
            {
                if (IsPartiallyDisabled)
                {
                    ObjectImageTooltipText = "Actions are Disabled for Machine";
                    if (IsHubServer)
                    {
                        ObjectImageName = "MFTHubNoActionsIcon";
                    }
                    else if (!IsWorkStation)
                    {
                        ObjectImageName = "ServerRackNoActionsIcon";
                    }
                    else
                    {
                        ObjectImageName = "WorkstationNoActionsIcon";
                    }
                }
                else
                {
                    ObjectImageTooltipText = "Machine is Enabled";
                    if (IsHubServer)
                    {
                        ObjectImageName = "MFTHubIcon";
                    }
                    else if (!IsWorkStation)
                    {
                        ObjectImageName = "ServerRackIcon";
                    }
                    else
                    {
                        ObjectImageName = "WorkstationIcon";
                    }
                }
            }
            else
            {
                ObjectImageTooltipText = "Machine is Disabled";
                if (IsHubServer)
                {
                    ObjectImageName = "DisabledMFTHubIcon";
                }
                else if (!IsWorkStation)
                {
                    ObjectImageName = "DisabledServerRackIcon";
                }
                else
                {
                    ObjectImageName = "DisabledWorkstationIcon";
                }
            }
            OnPropertyChanged(nameof(TreeNodeText), true);
            OnPropertyChanged(nameof(ServerImageTooltipText), true);
        }
    }

}
