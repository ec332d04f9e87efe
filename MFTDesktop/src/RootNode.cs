/*
 * Supplies one fixed group node of the desktop tree: a RootNodeTypes value picks its label, its
 * description and the loader that fills Children. A loader opens its own entities context, runs
 * no-tracking queries, wraps every row in a desktop object and returns the list. On an exception
 * it reports through Globals.g_WPFThemes.DebugNotify and returns the list it holds. Rule, alert,
 * volume and connection loaders read the parent object passed to the constructor. Server, job
 * group and rule objects come from the global dictionaries when present and are added otherwise,
 * so later loads return the same instances. The Computers and Storage loader first inserts any
 * missing built-in server folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MFTDbHubLib;
using Trigger = MFTDbHubLib.Trigger;
using WelreRix;
using SPIStdEnumLib;
using MFTCommonLib;

namespace MFTDesktop
{
    public partial class RootNode
    {
        #region Properties and definitions

        /// <summary>
        /// Prefix for the trace entry name. LoadRestoreRuleSets joins it with the current method
        /// name, so its trace entry reads "RootNode.LoadRestoreRuleSets".
        /// </summary>
        private const string ModuleName = "RootNode";

        /// <summary>
        /// Groups a root node can show; the type chooses both the labels and which loader fills
        /// Children.
        /// </summary>
        public enum RootNodeTypes
        {
            /// <summary>
            /// Undefined, or any value with no case, shows "Unknown type" in both DisplayText and
            /// RootDescription and gets an empty Children list.
            /// </summary>
            Undefined = 0,
            /// <summary>
            /// Values count up from here: RuleSets is 2, Schedules 3, IntervalSets 4 and so on, up
            /// to FTP at 14.
            /// </summary>
            ComputersAndStorage = 1,
            RuleSets,
            Schedules,
            IntervalSets,
            RootPaths,
            Rules,
            VolumeAndShares,
            InboundConnections,
            OutboundConnections,
            AlertFilters,
            /// <summary>
            /// AzureStorage is 11 and AmazonStorage 12, though DisplayText and RootDescription test
            /// Amazon first; the order of switch cases has no effect on which case matches.
            /// </summary>
            AzureStorage,
            AmazonStorage,
            GoogleStorage,
            FTP,
            /// <summary>
            /// Restores is set to 17, so the values after FTP jump from 14 to 17; Triggers is 18
            /// and TriggerEventGroups is 19. Values may be stored or compared as numbers, so new
            /// members must not shift these.
            /// </summary>
            Restores = 17,
            Triggers,
            TriggerEventGroups
        }

        /// <summary>
        /// Set by the constructor; DisplayText, RootDescription and Children all switch on it.
        /// </summary>
        private RootNodeTypes m_Type;
        /// <summary>
        /// Context for the loaders that work under one item. Rules and AlertFilters cast it to
        /// RuleSetObject, while VolumeAndShares, InboundConnections and OutboundConnections cast it
        /// to ServerObject.
        /// </summary>
        private MFTObject m_ParentNodeObject;

        /// <summary>
        /// The parent object is needed by the per-server and per-job-group loaders; the top-level
        /// groups can take null.
        /// </summary>
        public RootNode(RootNodeTypes Type, MFTObject ParentNodeObject)
        {
            // Nothing ties Type to the class of the parent here. A mismatch only shows when
            // Children casts the parent, and the loader then reports the failure and returns an
            // empty list.
            m_Type = Type;
            m_ParentNodeObject = ParentNodeObject;
        }

        public RootNodeTypes NodeType { get { return m_Type; } }
        /// <summary>
        /// Returns true for every node type, without looking at m_Type or the parent.
        /// </summary>
        public bool IsReadOnly { get { return true; } }

        /// <summary>
        /// The tree label for the node. Several labels differ from the enum names: RuleSets shows
        /// as "Job Groups", Schedules as "Schedule Definitions" and FTP as "FTP Servers", so search
        /// by enum value rather than by label text.
        /// </summary>
        public string DisplayText
        {
            get
            {
                // Start value only. Every path through the switch, the default included,
                // overwrites it, so the getter never returns null.
                string Result = null;

                switch(m_Type)
                {
                    case RootNodeTypes.ComputersAndStorage:
                        Result = "Computers and Storage";
                        break;

                    case RootNodeTypes.IntervalSets:
                        Result = "Interval Sets";
                        break;

                    case RootNodeTypes.RuleSets:
                        Result = "Job Groups";
                        break;

                    case RootNodeTypes.Schedules:
                        Result = "Schedule Definitions";
                        break;

                    case RootNodeTypes.RootPaths:
                        Result = "Root Paths";
                        break;

                    case RootNodeTypes.Rules:
                        Result = "Rules";
                        break;

                    case RootNodeTypes.VolumeAndShares:
                        Result = "Volumes and Shares";
                        break;

                    case RootNodeTypes.InboundConnections:
                        Result = "Inbound Connections";
                        break;

                    case RootNodeTypes.OutboundConnections:
                        Result = "Outbound Connections";
                        break;

                    case RootNodeTypes.AlertFilters:
                        Result = "Alert Filters";
                        break;

                    case RootNodeTypes.AmazonStorage:
                        Result = "Amazon S3 Storage Accounts";
                        break;

                    case RootNodeTypes.AzureStorage:
                        Result = "Azure Storage Accounts";
                        break;

                    case RootNodeTypes.GoogleStorage:
                        Result = "Google Storage Accounts";
                        break;

                    case RootNodeTypes.FTP:
                        Result = "FTP Servers";
                        break;

                    case RootNodeTypes.Restores:
                        // Read on every access, so the text follows the hub the tool is currently
                        // connected to.
                        Result = string.Format("Restores for Hub {0}", Globals.HubConnector.ComputerName);
                        break;

                    case RootNodeTypes.Triggers:
                        Result = "Triggers";
                        break;

                    case RootNodeTypes.TriggerEventGroups:
                        Result = "Trigger Event Groups";
                        break;

                    default:
                        Result = "Unknown type";
                        break;
                }

                return Result;
            }
        }

        /// <summary>
        /// Longer help text for the group, chosen by the same kind of switch on m_Type as
        /// DisplayText. A type added to the enum needs a case in both getters, or it shows "Unknown
        /// type" here.
        /// </summary>
        public string RootDescription
        {
            get
            {
                string Result = null;

                switch(m_Type)
                {
                    case RootNodeTypes.ComputersAndStorage:
                        Result = "This group lists all computers, volumes, storage services, and root paths.";
                        break;

                    case RootNodeTypes.IntervalSets:
                        Result = "This group holds all Interval Sets.";
                        break;

                    case RootNodeTypes.RuleSets:
                        Result = "This Job Group contains other Job Groups and Job definitions.";
                        break;

                    case RootNodeTypes.Schedules:
                        Result = "This group holds all of the Schedules defined in your database.";
                        break;

                    case RootNodeTypes.RootPaths:
                        Result = "This group lists all of Root Paths defined in your Job.";
                        break;

                    case RootNodeTypes.Rules:
                        Result = "This group holds all of the Rules that apply to the Job.";
                        break;

                    case RootNodeTypes.VolumeAndShares:
                        Result = "This group lists the Volumes and Shares defined for your computer.";
                        break;

                    case RootNodeTypes.InboundConnections:
                        // The \r\n\r\n in this text puts a blank line between the one-line summary
                        // and the longer explanation when the text is displayed.
                        Result = "This group contains all of the inbound connection configurations used by this machine to receive messages from other machines. \r\n\r\nYou may define listen ports that should be used to receive messages from a Hub service or other agents. By default, agents will listen on two connections. One is used for configuration values and a more efficient connection is used for data. These may be deleted if you configure an outbound connection to a Hub service. A single connection may also be used for both data and configuration values.";
                        break;

                    case RootNodeTypes.OutboundConnections:
                        // Same layout as the inbound text: a one-line summary, a blank line made
                        // by \r\n\r\n, then the details.
                        Result = "This group lists all outbound connections defined for this machine for connecting to other machines. \r\n\r\nOutbound connections are used to define direct agent to agent connections without having to relay messages through the Hub service. When no outbound connections are defined to other agents, the agent will attempt to connect via the NetBios name to another machine. If this connection attempt fails, no error is reported and messages are relayed through the Hub service.";
                        break;

                    case RootNodeTypes.AlertFilters:
                        Result = "This group holds any Alert Filters for the Job.";
                        break;

                    case RootNodeTypes.AmazonStorage:
                        Result = "This group holds definitions of your available Amazon storage accounts.";
                        break;

                    case RootNodeTypes.AzureStorage:
                        Result = "This group holds definitions of your available Azure storage accounts.";
                        break;

                    case RootNodeTypes.GoogleStorage:
                        Result = "This group holds definitions of your available Google storage accounts.";
                        break;

                    case RootNodeTypes.FTP:
                        Result = "This group holds definitions for FTP servers.";
                        break;

                    case RootNodeTypes.Restores:
                        Result = "This group holds file and folder Restore definitions.";
                        break;

                    case RootNodeTypes.Triggers:
                        Result = "This group holds trigger definitions.";
                        break;

                    case RootNodeTypes.TriggerEventGroups:
                        Result = "This group holds triggering event definitions";
                        break;

                    default:
                        Result = "Unknown type";
                        break;
                }

                return Result;
            }
        }
        #endregion

        #region Database management
        /// <summary>
        /// Ensures the built-in server folders exist, creating any that are missing, then returns
        /// the top-level folders for the Computers and Storage group. On any failure the error is
        /// reported and the list holds whatever was added before it, possibly empty.
        /// </summary>
        internal List<ServerFolderObject> LoadComputerAndVolumeRoots()
        {
            List<ServerFolderObject> FolderObjects = null;

            // Created before the try, so callers always get a list object. It is empty when the
            // failure happens before anything is added.
            FolderObjects = new List<ServerFolderObject>();

            try
            {
                // Set by any of the nine existence checks below that adds a row. When all folders
                // already exist, the method writes nothing to the database.
                bool NeedSave = false;

                // The context lives until after SaveChanges and the user folder query. The catch
                // sits outside this using, so the context is already disposed when the error is
                // reported.
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    // All lookups and insertions below share this one context, so every row added
                    // with Add is picked up by the single SaveChanges on the same context.
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    // Each built-in folder has a fixed id, so the lookup by id is how the code
                    // knows whether it was already created. If a row is missing it is inserted
                    // with the same id, which keeps the check repeatable on the next load.
                    ServerFolder HubsNode = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        // FirstOrDefault yields null when no row has the fixed Hubs id, and that
                        // null is what triggers the insert below.
                        return (from e in EntitiesContext.ServerFolders.AsNoTracking()
                                where e.ServerFolderId == MFTEnums.ServerFolderId_Hubs
                                select e).FirstOrDefault();
                    }, "HubNode");

                    // Each lookup uses AsNoTracking, so a row found here is never attached to the
                    // context; only new rows added with Add are saved by the single SaveChanges
                    // below.
                    if (HubsNode == null)
                    {
                        // Built-in folder rows are filled field by field. The same pattern repeats
                        // for each folder below, changing only the id, name, description,
                        // FolderType and, for storage children, ParentServerFolderId.
                        ServerFolder NewServerFolder = new ServerFolder();
                        NewServerFolder.ServerFolderId = MFTEnums.ServerFolderId_Hubs;
                        NewServerFolder.FolderDescription = "This group contains those Servers that have been defined as SureSync MFT Hubs.";
                        NewServerFolder.FolderName = "Hubs";
                        // FolderType is stored as a byte. The user folder query further down tells
                        // built-in folders from user folders by this column.
                        NewServerFolder.FolderType = (byte)MFTEnums.ServerFolderTypes.Hubs;
                        // The flag values are added, not ORed, which gives the same result only
                        // while ServersFolder and CanDelete are distinct single bits.
                        NewServerFolder.Flags = (int)MFTEnums.ServerFolderFlags.ServersFolder + (int)MFTEnums.ServerFolderFlags.CanDelete;
                        // Audit fields: the hub id from Globals.g_DBHubId, the current UTC time
                        // and the fixed user name "System" record that this loader made the row.
                        NewServerFolder.AlterHubId = Globals.g_DBHubId;
                        NewServerFolder.AlterDate = DateTime.UtcNow;
                        NewServerFolder.AlterUser = "System";

                        EntitiesContext.ServerFolders.Add(NewServerFolder);
                        // Stored back into HubsNode so the list below can wrap the new entity.
                        // Without it HubsNode would stay null and the ServerFolderObject would be
                        // built from null.
                        HubsNode = NewServerFolder;

                        NeedSave = true;
                    }

                    ServerFolder ServersNode = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from e in EntitiesContext.ServerFolders.AsNoTracking()
                                where e.ServerFolderId == MFTEnums.ServerFolderId_Servers
                                select e).FirstOrDefault();
                    }, "ServersNode");

                    if (ServersNode == null)
                    {
                        ServerFolder NewServerFolder = new ServerFolder();
                        NewServerFolder.ServerFolderId = MFTEnums.ServerFolderId_Servers;
                        NewServerFolder.FolderDescription = "This group contains all computers and network shares identified as servers. This also includes computers whose operating system has not been identified.";
                        NewServerFolder.FolderName = "Servers";
                        NewServerFolder.FolderType = (byte)MFTEnums.ServerFolderTypes.Servers;
                        NewServerFolder.Flags = (int)MFTEnums.ServerFolderFlags.ServersFolder + (int)MFTEnums.ServerFolderFlags.CanDelete;
                        NewServerFolder.AlterHubId = Globals.g_DBHubId;
                        NewServerFolder.AlterDate = DateTime.UtcNow;
                        NewServerFolder.AlterUser = "System";

                        EntitiesContext.ServerFolders.Add(NewServerFolder);
                        // Same reason as for Hubs: ServersNode must point at the new entity before
                        // it is wrapped below.
                        ServersNode = NewServerFolder;

                        NeedSave = true;
                    }

                    ServerFolder WorkstationsNode = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from e in EntitiesContext.ServerFolders.AsNoTracking()
                                where e.ServerFolderId == MFTEnums.ServerFolderId_Workstations
                                select e).FirstOrDefault();
                    }, "WorkstationsNode");

                    if (WorkstationsNode == null)
                    {
                        ServerFolder NewServerFolder = new ServerFolder();
                        NewServerFolder.ServerFolderId = MFTEnums.ServerFolderId_Workstations;
                        NewServerFolder.FolderDescription = "This group contains all computers and network shares identified as workstations.";
                        NewServerFolder.FolderName = "Workstations";
                        NewServerFolder.FolderType = (byte)MFTEnums.ServerFolderTypes.Workstations;
                        NewServerFolder.Flags = (int)MFTEnums.ServerFolderFlags.ServersFolder + (int)MFTEnums.ServerFolderFlags.CanDelete;
                        NewServerFolder.AlterHubId = Globals.g_DBHubId;
                        NewServerFolder.AlterDate = DateTime.UtcNow;
                        NewServerFolder.AlterUser = "System";

                        EntitiesContext.ServerFolders.Add(NewServerFolder);
                        // WorkstationsNode now holds the new entity, so the third list entry
                        // exists even on the first run against an empty table.
                        WorkstationsNode = NewServerFolder;

                        NeedSave = true;
                    }

                    ServerFolder StorageAcctNode = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from e in EntitiesContext.ServerFolders.AsNoTracking()
                                where e.ServerFolderId == MFTEnums.ServerFolderId_StorageAccounts
                                select e).FirstOrDefault();
                    }, "StorageAcctNode");

                    if (StorageAcctNode == null)
                    {
                        ServerFolder NewServerFolder = new ServerFolder();
                        NewServerFolder.ServerFolderId = MFTEnums.ServerFolderId_StorageAccounts;
                        NewServerFolder.FolderDescription = "This group lists the supported FTP and cloud storage account types.";
                        NewServerFolder.FolderName = "Storage Accounts";
                        NewServerFolder.FolderType = (byte)MFTEnums.ServerFolderTypes.StorageAccounts;
                        NewServerFolder.Flags = (int)MFTEnums.ServerFolderFlags.ServersFolder + (int)MFTEnums.ServerFolderFlags.CanDelete;
                        NewServerFolder.AlterHubId = Globals.g_DBHubId;
                        NewServerFolder.AlterDate = DateTime.UtcNow;
                        NewServerFolder.AlterUser = "System";

                        EntitiesContext.ServerFolders.Add(NewServerFolder);
                        // Kept for the end of the method, where the Storage Accounts folder is
                        // appended as the last list entry.
                        StorageAcctNode = NewServerFolder;

                        NeedSave = true;
                    }

                    // The Amazon, Azure, Google, FTP and FileCatalyst folders are children of
                    // Storage Accounts, so they are only created here and not added to the
                    // returned list; the Storage Accounts node renders them.
                    ServerFolder AmazonAcctNode = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from e in EntitiesContext.ServerFolders.AsNoTracking()
                                where e.ServerFolderId == MFTEnums.ServerFolderId_AmazonAccounts
                                select e).FirstOrDefault();
                    }, "AmazonAccountNode");

                    // Unlike the four top-level folders, the new entity is not stored back into
                    // AmazonAcctNode. The variable only serves the existence test.
                    if (AmazonAcctNode == null)
                    {
                        ServerFolder NewServerFolder = new ServerFolder();
                        NewServerFolder.ServerFolderId = MFTEnums.ServerFolderId_AmazonAccounts;
                        NewServerFolder.FolderDescription = "Amazon storage accounts.";
                        NewServerFolder.FolderName = "Amazon Storage Accounts";
                        NewServerFolder.FolderType = (byte)MFTEnums.ServerFolderTypes.AmazonAccounts;
                        NewServerFolder.Flags = (int)MFTEnums.ServerFolderFlags.ServersFolder + (int)MFTEnums.ServerFolderFlags.CanDelete;
                        // The parent id must match the Storage Accounts folder id created above;
                        // saving both in one batch keeps the child from ever pointing at a missing
                        // parent row.
                        NewServerFolder.ParentServerFolderId = MFTEnums.ServerFolderId_StorageAccounts;
                        NewServerFolder.AlterHubId = Globals.g_DBHubId;
                        NewServerFolder.AlterDate = DateTime.UtcNow;
                        NewServerFolder.AlterUser = "System";

                        EntitiesContext.ServerFolders.Add(NewServerFolder);

                        NeedSave = true;
                    }

                    ServerFolder AzureAcctNode = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from e in EntitiesContext.ServerFolders.AsNoTracking()
                                where e.ServerFolderId == MFTEnums.ServerFolderId_AzureAccounts
                                select e).FirstOrDefault();
                    }, "AzureAccountNode");

                    if (AzureAcctNode == null)
                    {
                        ServerFolder NewServerFolder = new ServerFolder();
                        NewServerFolder.ServerFolderId = MFTEnums.ServerFolderId_AzureAccounts;
                        NewServerFolder.FolderDescription = "Azure storage accounts.";
                        NewServerFolder.FolderName = "Azure Storage Accounts";
                        NewServerFolder.FolderType = (byte)MFTEnums.ServerFolderTypes.AzureAccounts;
                        NewServerFolder.Flags = (int)MFTEnums.ServerFolderFlags.ServersFolder + (int)MFTEnums.ServerFolderFlags.CanDelete;
                        // Same parent id as the Amazon folder, so the Azure folder also sits under
                        // Storage Accounts.
                        NewServerFolder.ParentServerFolderId = MFTEnums.ServerFolderId_StorageAccounts;
                        NewServerFolder.AlterHubId = Globals.g_DBHubId;
                        NewServerFolder.AlterDate = DateTime.UtcNow;
                        NewServerFolder.AlterUser = "System";

                        EntitiesContext.ServerFolders.Add(NewServerFolder);

                        NeedSave = true;
                    }

                    ServerFolder GoogleAcctNode = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from e in EntitiesContext.ServerFolders.AsNoTracking()
                                where e.ServerFolderId == MFTEnums.ServerFolderId_GoogleAccounts
                                select e).FirstOrDefault();
                    }, "GoogleAccountNode");

                    if (GoogleAcctNode == null)
                    {
                        ServerFolder NewServerFolder = new ServerFolder();
                        NewServerFolder.ServerFolderId = MFTEnums.ServerFolderId_GoogleAccounts;
                        NewServerFolder.FolderDescription = "Google storage accounts.";
                        NewServerFolder.FolderName = "Google Storage Accounts";
                        NewServerFolder.FolderType = (byte)MFTEnums.ServerFolderTypes.GoogleAccounts;
                        NewServerFolder.Flags = (int)MFTEnums.ServerFolderFlags.ServersFolder + (int)MFTEnums.ServerFolderFlags.CanDelete;
                        NewServerFolder.ParentServerFolderId = MFTEnums.ServerFolderId_StorageAccounts;
                        NewServerFolder.AlterHubId = Globals.g_DBHubId;
                        NewServerFolder.AlterDate = DateTime.UtcNow;
                        NewServerFolder.AlterUser = "System";

                        EntitiesContext.ServerFolders.Add(NewServerFolder);

                        NeedSave = true;
                    }

                    ServerFolder FTPAcctNode = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from e in EntitiesContext.ServerFolders.AsNoTracking()
                                where e.ServerFolderId == MFTEnums.ServerFolderId_FTPServers
                                select e).FirstOrDefault();
                    }, "FTPServersNode");

                    if (FTPAcctNode == null)
                    {
                        ServerFolder NewServerFolder = new ServerFolder();
                        NewServerFolder.ServerFolderId = MFTEnums.ServerFolderId_FTPServers;
                        // For this folder and the next, the description simply repeats the folder
                        // name.
                        NewServerFolder.FolderDescription = "FTP Servers";
                        NewServerFolder.FolderName = "FTP Servers";
                        NewServerFolder.FolderType = (byte)MFTEnums.ServerFolderTypes.FTPServers;
                        NewServerFolder.Flags = (int)MFTEnums.ServerFolderFlags.ServersFolder + (int)MFTEnums.ServerFolderFlags.CanDelete;
                        NewServerFolder.ParentServerFolderId = MFTEnums.ServerFolderId_StorageAccounts;
                        NewServerFolder.AlterHubId = Globals.g_DBHubId;
                        NewServerFolder.AlterDate = DateTime.UtcNow;
                        NewServerFolder.AlterUser = "System";

                        EntitiesContext.ServerFolders.Add(NewServerFolder);

                        NeedSave = true;
                    }

                    ServerFolder FileCatalystNode = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from e in EntitiesContext.ServerFolders.AsNoTracking()
                                where e.ServerFolderId == MFTEnums.ServerFolderId_FileCatalystServers
                                select e).FirstOrDefault();
                    }, "FileCatalystServersNode");

                    if (FileCatalystNode == null)
                    {
                        ServerFolder NewServerFolder = new ServerFolder();
                        NewServerFolder.ServerFolderId = MFTEnums.ServerFolderId_FileCatalystServers;
                        NewServerFolder.FolderDescription = "FileCatalyst Servers";
                        NewServerFolder.FolderName = "FileCatalyst Servers";
                        NewServerFolder.FolderType = (byte)MFTEnums.ServerFolderTypes.FileCatalystAccounts;
                        NewServerFolder.Flags = (int)MFTEnums.ServerFolderFlags.ServersFolder + (int)MFTEnums.ServerFolderFlags.CanDelete;
                        // Last of the five storage children. Each of them points at
                        // ServerFolderId_StorageAccounts as its parent.
                        NewServerFolder.ParentServerFolderId = MFTEnums.ServerFolderId_StorageAccounts;
                        NewServerFolder.AlterHubId = Globals.g_DBHubId;
                        NewServerFolder.AlterDate = DateTime.UtcNow;
                        NewServerFolder.AlterUser = "System";

                        EntitiesContext.ServerFolders.Add(NewServerFolder);

                        NeedSave = true;
                    }


                    // One SaveChanges covers every folder added above, so either all missing
                    // built-in folders are written together or the exception handler logs the
                    // failure and none are.
                    if (NeedSave == true)
                    {
                        // If this throws, the catch below reports it and FolderObjects is still
                        // empty, because nothing is added to it until after the save. The group
                        // then shows no folders at all.
                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                    }

                    // Fixed order in the tree: Hubs, Servers, Workstations, then user folders by
                    // name, with Storage Accounts last.
                    ServerFolderObject HubsElement = new ServerFolderObject(HubsNode);
                    // The ServerFolderObject wraps either the row read from the database or the
                    // entity just saved, depending on which branch ran above.
                    FolderObjects.Add(HubsElement);

                    ServerFolderObject ServersElement = new ServerFolderObject(ServersNode);
                    FolderObjects.Add(ServersElement);

                    ServerFolderObject WorkstationsElement = new ServerFolderObject(WorkstationsNode);
                    FolderObjects.Add(WorkstationsElement);

                    // Only top-level user folders are listed; a child folder has a non-empty
                    // ParentServerFolderId and is drawn under its parent.
                    List<ServerFolder> UserServerFolders = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        // Built-in folders were written above with their own FolderType values, so
                        // they stay out of this result as long as UserDefined differs from those
                        // types. Example: user folders Beta and Alpha end up between Workstations
                        // and Storage Accounts as Alpha, then Beta.
                        return (from f in EntitiesContext.ServerFolders.AsNoTracking()
                                where f.FolderType == (short)MFTEnums.ServerFolderTypes.UserDefined
                                       && f.ParentServerFolderId == Guid.Empty // Only list top level folders here; child folders are rendered from the parent folder
                                orderby f.FolderName
                                select f).ToList<ServerFolder>();
                    }, "UserFolders");

                    foreach (ServerFolder CurrServerFolder in UserServerFolders)
                    {
                        ServerFolderObject UserFolderElement = new ServerFolderObject(CurrServerFolder);
                        FolderObjects.Add(UserFolderElement);
                    }

                    // Put the storage accounts at the end.
                    ServerFolderObject StorageElement = new ServerFolderObject(StorageAcctNode);
                    FolderObjects.Add(StorageElement);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }

            return FolderObjects;
        }

        /// <summary>
        /// Returns top-level job group folders sorted by name; subfolders come from each folder
        /// object.
        /// </summary>
        internal List<DesktopFolderObject> LoadRuleSetsRoots()
        {
            List<DesktopFolderObject> DesktopFolderObjects = null;

            // Allocated before the try and never reassigned, so the method does not return null. A
            // failed query leaves it empty.
            DesktopFolderObjects = new List<DesktopFolderObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    // An empty DesktopFolderId is excluded, so a row with that id is never shown
                    // as a top-level job group even though its parent is also empty.
                    List<DesktopFolder> TopLevelDesktopFolders = (from f in EntitiesContext.DesktopFolders.AsNoTracking()
                                                                  where f.ParentFolderId == Guid.Empty && f.DesktopFolderId != Guid.Empty
                                                                  orderby f.FolderName
                                                                  select f).ToList<DesktopFolder>();

                    // Objects are added in the query's FolderName order, so the list keeps that
                    // sort without a second ordering step.
                    foreach (DesktopFolder CurrDesktopFolder in TopLevelDesktopFolders)
                    {
                        DesktopFolderObject SubObject = new DesktopFolderObject(CurrDesktopFolder);
                        DesktopFolderObjects.Add(SubObject);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported and swallowed; folders wrapped before the failure stay in the returned
                // list.
                Globals.g_WPFThemes.DebugNotify(ex);
            }

            return DesktopFolderObjects;
        }

        /// <summary>
        /// Returns every schedule ordered by ScheduleName, each wrapped in a new ScheduleObject.
        /// Each call builds fresh objects, and on failure the error is reported and the list holds
        /// the objects added so far.
        /// </summary>
        internal List<ScheduleObject> LoadSchedulesForRoot()
        {
            List<ScheduleObject> ScheduleObjects = null;

            ScheduleObjects = new List<ScheduleObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    // Has no filter and needs no parent, so every schedule in the database is
                    // listed.
                    List<Schedule> ScheduleList
                        = (from s in EntitiesContext.Schedules.AsNoTracking()
                           orderby s.ScheduleName
                           select s).ToList<Schedule>();

                    foreach (Schedule Current in ScheduleList)
                    {
                        ScheduleObject Object = new ScheduleObject(Current);
                        ScheduleObjects.Add(Object);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            return ScheduleObjects;
        }

        /// <summary>
        /// Returns all interval sets ordered by IntervalSetName as new IntervalSetObject instances,
        /// with no cache and no parent needed. Failures are reported and leave the list as filled
        /// so far.
        /// </summary>
        internal List<IntervalSetObject> LoadIntervalSetsForRoot()
        {
            List<IntervalSetObject> IntervalSetObjects = null;

            IntervalSetObjects = new List<IntervalSetObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    List<IntervalSet> IntervalSetList
                        = (from i in EntitiesContext.IntervalSets.AsNoTracking()
                           orderby i.IntervalSetName
                           select i).ToList<IntervalSet>();

                    foreach(IntervalSet Current in IntervalSetList)
                    {
                        IntervalSetObject Object = new IntervalSetObject(Current);
                        IntervalSetObjects.Add(Object);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            return IntervalSetObjects;
        }

        /// <summary>
        /// Returns the rules of the parent job group in RuleNumber order.
        /// </summary>
        internal List<RuleObject> LoadRulesForRuleSet()
        {
            List<RuleObject> RuleObjects = null;

            RuleObjects = new List<RuleObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    // This node only has rules when it was created with a parent; without one the
                    // list stays empty.
                    if (m_ParentNodeObject != null)
                    {
                        // The parent must be a RuleSetObject; any other type throws an
                        // InvalidCastException, which the handler below reports, leaving the list
                        // empty.
                        RuleSetObject RuleSetItem = (RuleSetObject)m_ParentNodeObject;

                        // Only rules whose RuleSetId matches the parent job group are read, and
                        // ordering by RuleNumber fixes their position in the tree. Example: rule
                        // numbers 3, 1, 2 are listed as 1, 2, 3.
                        List<Rule> Rules
                            = (from r in EntitiesContext.Rules.AsNoTracking()
                               where r.RuleSetId == RuleSetItem.RuleSetId
                               orderby r.RuleNumber
                               select r).ToList<Rule>();

                        foreach (Rule CurrRule in Rules)
                        {
                            RuleObject RuleItm;

                            // Rule objects are shared through the global dictionary, so a rule
                            // already loaded elsewhere is reused rather than rebuilt, and its
                            // state is not refreshed from this query.
                            if (Globals.g_RuleDictionary.TryGetValue(CurrRule.RuleId, out RuleItm) == false)
                            {
                                // The rule receives the job group, that group's Permissions and
                                // its RuleNumber. Because the object is cached, these are the
                                // values in effect when the rule was first built.
                                RuleItm = new RuleObject(CurrRule, RuleSetItem, RuleSetItem.Permissions, CurrRule.RuleNumber);

                                // TryGetValue has just missed this key, so Add does not meet a
                                // duplicate. A second row with the same RuleId would find this
                                // entry in its own lookup and reuse it.
                                Globals.g_RuleDictionary.Add(CurrRule.RuleId, RuleItm);
                            }
                            // Either the cached or the new object is added, so the list has one
                            // entry per query row, in RuleNumber order.
                            RuleObjects.Add(RuleItm);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported and swallowed; rules added before the failure stay in the returned
                // list.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            return RuleObjects;
        }

        /// <summary>
        /// Returns one alert definition per distinct AlertDefnId among the job group's filters,
        /// sorted by alert name.
        /// </summary>
        internal List<AlertDefnObj> LoadAlertFiltersForRuleSet()
        {
            List<AlertDefnObj> AlertObjects = null;

            // This initial empty list is what the method returns when there is no parent or when
            // anything throws. The collected results replace it only at the very end, so a failure
            // never yields a partial set.
            AlertObjects = new List<AlertDefnObj>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    // Declared outside the lambdas so both queries below can read the job group's
                    // RuleSetId through it.
                    RuleSetObject RuleSetObj;

                    MftEntities EntitiesContext = EnW.MFTEntities;

                    if (m_ParentNodeObject != null)
                    {
                        RuleSetObj = (RuleSetObject)m_ParentNodeObject;

                        Guid LastAlertDefnId = Guid.Empty;

                        // Working list, filled in AlertDefnId order and sorted by name only after
                        // the loop.
                        List<AlertDefnObj> AllAlertDefnObject = new List<AlertDefnObj>();

                        // Sorting filters by AlertDefnId puts duplicates next to each other, so
                        // comparing with the previous id is enough to skip repeats. Example: ids
                        // A, A, B give two lookups, not three.
                        foreach (AlertFilter AlertFilter
                            in EntityHelper.ExecuteLinqQuery<List<AlertFilter>>(() =>
                            {
                                return (from f in EntitiesContext.AlertFilters.AsNoTracking()
                                 where f.RuleSetId == RuleSetObj.RuleSetId
                                 orderby f.AlertDefnId
                                 select f).ToList<AlertFilter>();
                            }, "AlertFilterList"))
                        {
                            // The first filter always passes this check, because a filter row with
                            // an empty AlertDefnId would already equal the starting value and be
                            // skipped.
                            if (AlertFilter.AlertDefnId != LastAlertDefnId)
                            {
                                // One lookup per distinct AlertDefnId. FirstOrDefault returns null
                                // when no definition has that id.
                                AlertDefn AlertItem = EntityHelper.ExecuteLinqQuery<AlertDefn>(() =>
                                {
                                    return (from f in EntitiesContext.AlertDefns.AsNoTracking()
                                     where f.AlertDefnId == AlertFilter.AlertDefnId
                                     select f).FirstOrDefault<AlertDefn>();
                                }, "AlertDefn");

                                // A filter that points to a missing definition is dropped, but its
                                // id is still remembered so its other filters are skipped too.
                                if (AlertItem != null)
                                {
                                    // Each definition object is tied to the job group: it receives
                                    // the group's RuleSetId, its Permissions and the RuleSetObject
                                    // itself.
                                    AlertDefnObj ADObj
                                        = new AlertDefnObj(AlertItem, RuleSetObj.RuleSetId, RuleSetObj.Permissions, RuleSetObj);
                                    AllAlertDefnObject.Add(ADObj);
                                }

                                LastAlertDefnId = AlertFilter.AlertDefnId;
                            }
                        }

                        // The result is ordered again by name because the loop order follows the
                        // ids, not the names.
                        AlertObjects = AllAlertDefnObject.OrderBy(fn => fn.AlertName).ToList<AlertDefnObj>();
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            return AlertObjects;
        }

        /// <summary>
        /// Returns the volumes and shares for the parent server, sorted by name.
        /// </summary>
        internal List<VolumeObject> LoadVolumeAndSharesForServer()
        {
            List<VolumeObject> VolumeObjects = null;

            VolumeObjects = new List<VolumeObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    // The parent must be a ServerObject; a null parent or another type makes the
                    // query fail and the handler returns an empty list.
                    ServerObject ServerItm = (ServerObject)m_ParentNodeObject;

                    // Volumes are matched to the parent by ServerId and sorted by VolumeName
                    // alone.
                    List<Volume> Volumes
                        = (from v in EntitiesContext.Volumes.AsNoTracking()
                           where v.ServerId == ServerItm.ServerId
                           orderby v.VolumeName
                           select v).ToList<Volume>();

                    foreach (Volume CurrVolume in Volumes)
                    {
                        // Each volume takes the server's Permissions; the server object itself is
                        // not passed.
                        VolumeObject VolumeObj = new VolumeObject(CurrVolume, ServerItm.Permissions);
                        VolumeObjects.Add(VolumeObj);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            return VolumeObjects;
        }

        #region Connections
        /// <summary>
        /// Returns the listen configurations of the parent server, grouped by binding type and then
        /// by port.
        /// </summary>
        private List<ListenObject> LoadListenConfigsForServer()
        {
            // This loader is private, unlike the other loaders here; Children calls it for
            // InboundConnections.
            List<ListenObject> ListenObjects = null;

            ListenObjects = new List<ListenObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    ServerObject ServerItm = (ServerObject)m_ParentNodeObject;

                    // AgentId is matched to the parent's ServerId, and the two-key sort groups
                    // configs by BindingType first. Example: two configs of one binding type on
                    // ports 9000 and 8000 are listed as 8000, then 9000.
                    List<AgentConfig> ListenConfigs
                        = (from a in EntitiesContext.AgentConfigs.AsNoTracking()
                           where a.AgentId == ServerItm.ServerId
                           orderby a.BindingType, a.PortNumber
                           select a).ToList<AgentConfig>();

                    foreach (AgentConfig CurrConfig in ListenConfigs)
                    {
                        // The ServerId is passed along with the row and the server's Permissions.
                        ListenObject ListenObj = new ListenObject(CurrConfig, ServerItm.ServerId, ServerItm.Permissions);
                        ListenObjects.Add(ListenObj);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            return ListenObjects;
        }

        /// <summary>
        /// Returns the outbound connections whose source is the parent server, sorted by access
        /// name.
        /// </summary>
        internal List<ConnectionObject> LoadConnectionsForServer()
        {
            List<ConnectionObject> ConnectionObjects = null;

            ConnectionObjects = new List<ConnectionObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    ServerObject ServerItm = (ServerObject)m_ParentNodeObject;

                    // Only connections whose SourceAgentId is this server are listed. A connection
                    // where the server is the target does not appear under it.
                    List<AgentConnection> AgentConnections
                        = (from c in EntitiesContext.AgentConnections.AsNoTracking()
                           where c.SourceAgentId == ServerItm.ServerId
                           orderby c.AccessName
                           select c).ToList<AgentConnection>();

                    foreach (AgentConnection CurrConnection in AgentConnections)
                    {
                        ConnectionObject ConnectionObj = new ConnectionObject(CurrConnection, ServerItm.ServerId, ServerItm.Permissions);
                        ConnectionObjects.Add(ConnectionObj);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }

            return ConnectionObjects;
        }
        #endregion

        /// <summary>
        /// Returns the servers of one storage type, sorted by name.
        /// </summary>
        internal List<ServerObject> LoadServersList(MFTEnums.StorageTypes StorageType)
        {
            List<ServerObject> ServerObjects = null;

            ServerObjects = new List<ServerObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    // StorageType is compared as an int, so the enum value passed in must match
                    // the number stored in the Servers table. Children passes Amazon, Azure,
                    // Google or ServerFTP here.
                    List<Server> ServerEntities = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from s in EntitiesContext.Servers.AsNoTracking()
                                where s.StorageType == (int)StorageType
                                orderby s.ServerName
                                select s).ToList<Server>();
                    }, "ServerEntities");

                    foreach (Server CurrServer in ServerEntities)
                    {
                        ServerObject ServerItem = null;

                        // Server objects are shared through the global dictionary, so a cached
                        // entry is returned as is, even if the row in the database has changed
                        // since.
                        if (Globals.g_ServerDictionary.TryGetValue(CurrServer.ServerId, out ServerItem) == false)
                        {
                            // Built while the context is still open; the constructor receives
                            // EntitiesContext, which is disposed when this using block ends.
                            ServerItem = new ServerObject(CurrServer, EntitiesContext);

                            // The dictionary is keyed by ServerId alone, so one entry serves every
                            // storage type.
                            Globals.g_ServerDictionary.Add(CurrServer.ServerId, ServerItem);
                        }
                        // ServerObjects follows the query's ServerName order, whether the object
                        // came from the cache or was just built.
                        ServerObjects.Add(ServerItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            return ServerObjects;
        }

        /// <summary>
        /// Returns job groups that sit in no desktop folder, ordered by sequence and then name,
        /// reusing cached objects.
        /// </summary>
        internal List<RuleSetObject> LoadRestoreRuleSets()
        {
            List<RuleSetObject> RuleSetObjects = null;
            // Starts at 0 so the finally block has a value to pass even if SPIEnter throws before
            // assigning it.
            int MethodId = 0;

            RuleSetObjects = new List<RuleSetObject>();

            try
            {
                // The trace handle is closed in the finally block, so enter and exit stay paired
                // even when loading throws.
                MethodId = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Method);

                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    // Sorted by RuleSetSeq first and name second. Example: seq 1 "Beta" comes
                    // before seq 2 "Alpha", and two rows with seq 1 are ordered by name.
                    List<RuleSet> RuleSetEntities = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        // An empty RuleSetId is excluded so a row with that id never becomes a
                        // restore entry.
                        return (from r in EntitiesContext.RuleSets.AsNoTracking()
                                where r.DesktopFolderId == Guid.Empty && r.RuleSetId != Guid.Empty
                                orderby r.RuleSetSeq, r.RuleSetName
                                select r).ToList<RuleSet>();
                    }, "RuleSetEntities");
                    foreach (RuleSet CurrRuleSet in RuleSetEntities)
                    {
                        RuleSetObject RuleSetItem = null;

                        // A cached RuleSetObject is returned as it is, whichever arguments it was
                        // built with.
                        if (Globals.g_RuleSetDictionary.TryGetValue(CurrRuleSet.RuleSetId, out RuleSetItem) == false)
                        {
                            // A null third argument is passed for every object created here.
                            RuleSetItem = new RuleSetObject(CurrRuleSet, CurrRuleSet.DesktopFolderId, null);

                            Globals.g_RuleSetDictionary.Add(CurrRuleSet.RuleSetId, RuleSetItem);
                        }
                        RuleSetObjects.Add(RuleSetItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported and swallowed like the other loaders; job groups added before the
                // failure stay in the list.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(MethodId);
            }
            return RuleSetObjects;
        }

        /// <summary>
        /// Returns all triggers sorted by name; each call builds new objects, with no cache.
        /// </summary>
        internal List<TriggerObject> LoadTriggers()
        {
            List<TriggerObject> TriggerObjects = null;

            TriggerObjects = new List<TriggerObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    // Trigger here names the MFTDbHubLib entity through the using alias. The alias
                    // settles the clash with the WPF Trigger class in System.Windows.
                    List<Trigger> TriggerEntities = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from r in EntitiesContext.Triggers.AsNoTracking()
                                orderby r.TriggerName
                                select r).ToList<Trigger>();
                    }, "TriggerEntities");

                    foreach (Trigger CurrTrigger in TriggerEntities)
                    {
                        // A new TriggerObject is built per row with no dictionary lookup, so two
                        // reads of Children give different instances for the same trigger.
                        TriggerObject TriggerItem = new TriggerObject(CurrTrigger);
                        TriggerObjects.Add(TriggerItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            return TriggerObjects;
        }

        /// <summary>
        /// Returns all trigger event groups sorted by name; each call builds new objects.
        /// </summary>
        internal List<TriggerEventGroupObject> LoadTriggerEventGroups()
        {
            List<TriggerEventGroupObject> TriggerEventGroupObjects = null;

            TriggerEventGroupObjects = new List<TriggerEventGroupObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    // No filter: every trigger event group is read, ordered by GroupName.
                    List<TriggerEventGroup> GroupEntities = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from r in EntitiesContext.TriggerEventGroups.AsNoTracking()
                                orderby r.GroupName
                                select r).ToList<TriggerEventGroup>();
                    }, "GroupEntities");

                    foreach (TriggerEventGroup CurrGroup in GroupEntities)
                    {
                        TriggerEventGroupObject GroupItem = new TriggerEventGroupObject(CurrGroup);
                        TriggerEventGroupObjects.Add(GroupItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            return TriggerEventGroupObjects;
        }
        #endregion

        /// <summary>
        /// Rebuilt from the database on every get, so each read of Children runs fresh queries and
        /// may insert missing server folders. Callers that read it more than once should keep the
        /// result.
        /// </summary>
        public IEnumerable<MFTObject> Children
        {
            get
            {
                // Every branch below assigns it, the final else included, so the getter returns
                // null only if a loader does.
                IEnumerable<MFTObject> Children = null;

                try
                {
                    // Each named type has one branch in this chain. A new enum member needs a
                    // branch here as well as cases in DisplayText and RootDescription, or its node
                    // stays empty.
                    if (m_Type == RootNodeTypes.ComputersAndStorage)
                    {
                        // A List<ServerFolderObject> can be assigned here because IEnumerable<out
                        // T> is covariant. Each loader's element type must be a reference type
                        // derived from MFTObject for these assignments to compile.
                        Children = this.LoadComputerAndVolumeRoots();
                    }
                    else if (m_Type == RootNodeTypes.RuleSets)
                    {
                        Children = this.LoadRuleSetsRoots();
                    }
                    else if (m_Type == RootNodeTypes.IntervalSets)
                    {
                        Children = this.LoadIntervalSetsForRoot();
                    }
                    else if(m_Type == RootNodeTypes.Schedules)
                    {
                        Children = this.LoadSchedulesForRoot();
                    }
                    else if (m_Type == RootNodeTypes.Rules)
                    {
                        // Rules and AlertFilters need a RuleSetObject parent, while
                        // VolumeAndShares and the two connection types need a ServerObject parent.
                        Children = this.LoadRulesForRuleSet();
                    }
                    else if (m_Type == RootNodeTypes.RootPaths)
                    {
                        // LoadRootPathsForRuleSet is not in this file; it lives in another part of
                        // this partial class.
                        Children = this.LoadRootPathsForRuleSet();
                    }
                    else if (m_Type == RootNodeTypes.VolumeAndShares)
                    {
                        Children = this.LoadVolumeAndSharesForServer();
                    }
                    else if (m_Type == RootNodeTypes.InboundConnections)
                    {
                        Children = this.LoadListenConfigsForServer();
                    }
                    else if (m_Type == RootNodeTypes.OutboundConnections)
                    {
                        Children = this.LoadConnectionsForServer();
                    }
                    else if (m_Type == RootNodeTypes.AlertFilters)
                    {
                        Children = this.LoadAlertFiltersForRuleSet();
                    }
                    else if (m_Type == RootNodeTypes.AmazonStorage)
                    {
                        // The four storage groups share one loader and differ only in the
                        // StorageTypes value passed. The FTP group uses ServerFTP.
                        Children = this.LoadServersList(MFTEnums.StorageTypes.Amazon);
                    }
                    else if (m_Type == RootNodeTypes.AzureStorage)
                    {
                        Children = this.LoadServersList(MFTEnums.StorageTypes.Azure);
                    }
                    else if (m_Type == RootNodeTypes.GoogleStorage)
                    {
                        Children = this.LoadServersList(MFTEnums.StorageTypes.Google);
                    }
                    else if (m_Type == RootNodeTypes.FTP)
                    {
                        Children = this.LoadServersList(MFTEnums.StorageTypes.ServerFTP);
                    }
                    else if (m_Type == RootNodeTypes.Restores)
                    {
                        // Restores ignores the parent object and lists the job groups that sit
                        // outside any desktop folder.
                        Children = this.LoadRestoreRuleSets();
                    }
                    else if (m_Type == RootNodeTypes.Triggers)
                    {
                        Children = this.LoadTriggers();
                    }
                    else if (m_Type == RootNodeTypes.TriggerEventGroups)
                    {
                        Children = this.LoadTriggerEventGroups();
                    }
                    else
                    {
                        // Reached for Undefined and any value without a branch, so such a node
                        // shows no children instead of raising an error.
                        Children = new List<MFTObject>();
                    }
                }
                catch (Exception)
                {
                    // Rethrows with the original stack; the loaders below catch their own
                    // exceptions, so this only sees failures from the dispatch itself.
                    throw;
                }

                return Children;
            }
        }
    }
}
