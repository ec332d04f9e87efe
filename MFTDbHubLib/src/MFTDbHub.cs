/*
 * Manages a hub's SQL Server database. It holds the provider connection string and builds Entity
 * Framework contexts from it, keeps a most-recent-first list of known database configurations, and
 * creates and seeds a brand-new hub database. Setting DBProviderConnectionString clears the cached
 * entity connection string, so the next CreateMftEntitiesContext or CreateMftEntitiesWrapper call
 * rebuilds it from that string and DBProviderName. CreateHubDatabaseAsync relies on this order: it
 * sets the connection string first, opens a wrapper to build and seed the schema, writes the
 * control values, and then creates the history tables in the same database. HubDBGuid caches the
 * database's identity and is reset whenever a new database is created.
 */
using SPIComConfigLib;
using IxlaLia;
using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Mapping;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using SPICryptoLib;
using MFTDbHistoryLib;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace MFTDbHubLib
{
    public partial class MFTDbHub
    {
        internal SPICrypto cCrypto;

        SPIComConfig m_clsSPIComConfig;

        MftDBConfig.DBConfigRow m_LastConfigOpened;

        /// <summary>
        /// Backs the read-only IsHubService property.
        /// </summary>
        private bool _IsHubService;

        /// <summary>
        /// Stays null until DbMRUList is first read, which builds it from MftDBDataSet.
        /// </summary>
        private ObservableCollection<DbMRUItem> _DbMRUList;

        /// <summary>
        /// Returns the connection string with its SQL login masked, for logging. It finds the
        /// user-id key, keeps everything before it, writes "(SQL credentials);" in its place, drops
        /// the user-id segment and the one segment after it, and appends the rest. A null input
        /// gives an empty string.
        /// </summary>
        internal static string DisplayableConnectionString(string ConnectionString)
        {
            string rVal = null;
            int iPos = 0;

            ConnectionString = ConnectionString ?? "";

            // The search runs on an upper-cased copy, so "User ID=", "user id=" and "USER ID=" all
            // match; "UID=" is tried only when no "USER ID=" is found.
            iPos = ConnectionString.ToUpperInvariant().IndexOf("USER ID=");
            if (iPos < 0)
            {
                iPos = ConnectionString.ToUpperInvariant().IndexOf("UID=");
                if (iPos < 0)
                {
                    // With no login key, as with integrated security, there is nothing to mask and
                    // the string is returned as it is.
                    return ConnectionString;
                }
            }

            // A position of 0 means the key starts the string, so there is no prefix to keep.
            if (iPos > 0)
                rVal = ConnectionString.Substring(0, iPos);
            else
                rVal = "";
            rVal += "(SQL credentials);";
            // For example, "Data Source=S;User ID=u;Password=p;Initial Catalog=D" finds the key at
            // 14, keeps "Data Source=S;", skips past the ';' after "u" and the ';' after "p", and
            // returns "Data Source=S;(SQL credentials);Initial Catalog=D".
            iPos = ConnectionString.IndexOf(";", iPos);
            if (iPos > 0)
            {
                iPos++;
                // When the user-id segment is the last one, only the prefix and the marker are
                // returned.
                if (iPos >= ConnectionString.Length)
                    return rVal;
                // Whatever segment follows the user id is dropped without checking its key. If no
                // further ';' is found, the text after the user id is not appended.
                iPos = ConnectionString.IndexOf(";", iPos);
                if (iPos > 0)
                {
                    iPos++;
                    if (iPos >= ConnectionString.Length)
                        return rVal;
                    rVal += ConnectionString.Substring(iPos);
                }
            }
            return rVal;
        }

        /// <summary>
        /// Compares DBProviderName with the ADO.NET invariant name of the SQL Server client
        /// provider.
        /// </summary>
        private bool IsSQLServer
        {
            get
            {
                return (DBProviderName == "System.Data.SqlClient");
            }
        }



        /// <summary>
        /// Loaded on demand by LoadMFTDbConfig when DbMRUList finds it null. Its DBConfig rows are
        /// the source of the MRU list and are deleted by RemoveDbMRU.
        /// </summary>
        public MftDBConfig MftDBDataSet;

        /// <summary>
        /// Cached entity connection string built from DBProviderConnectionString and
        /// DBProviderName. An empty value makes the next context creation rebuild it.
        /// </summary>
        string _EntityConnectionString;

        public string DBProviderConnectionString
        {
            get
            {
                return _DBProviderConnectionString;
            }
            // Clearing the cache here stops later contexts from still reaching the previous
            // database after the provider string changes.
            private set
            {
                _EntityConnectionString = "";
                _DBProviderConnectionString = value;
                // The log receives the masked form, so the SQL login does not appear in it.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("DBProviderConnectionString: " + DisplayableConnectionString(DBProviderConnectionString), true, true);
            }
        }

        string _MftDBConfigFolder;

        public bool IsHubService => _IsHubService;

        /// <summary>
        /// Reads the "DatabaseGuid" control value synchronously on first use and keeps it. It
        /// passes the current, empty _DBGuid as the second argument. If the read gives Guid.Empty,
        /// the next access reads it again.
        /// </summary>
        public Guid HubDBGuid
        {
            get
            {
                if (_DBGuid == Guid.Empty)
                {
                    _DBGuid = SPIBaseSource.cSPI.ExecuteAsyncFunction(
                        () => this.ControlValueGetAsync("DatabaseGuid", this._DBGuid));
                }
                return _DBGuid;
            }
        }

        /// <summary>
        /// Built once and then cached. Rows sorted by descending LastAccess are copied into
        /// DbMRUItem objects with 1-based Ordinals. Later changes to MftDBDataSet do not show up
        /// here unless RemoveDbMRU makes them.
        /// </summary>
        public ObservableCollection<DbMRUItem> DbMRUList
        {
            get
            {
                if (_DbMRUList == null)
                {
                    if (MftDBDataSet == null)
                    {
                        // Loads the configuration on first access so the query below has a data
                        // set to read.
                        LoadMFTDbConfig();
                    }
                    
                    List<DbMRUItem> Temp = MftDBDataSet.DBConfig.OrderByDescending(m => m.LastAccess).Select(
                        m => new DbMRUItem()
                        {
                            DatabaseName = m.DatabaseName,
                            DBConfigId = m.DBConfigId,
                            HubId = m.HubId,
                            HubName = m.HubName,
                            LastAccess = m.LastAccess,
                            Ordinal = 0,
                            Register1 = m.Register1,
                            Register2 = m.Register2,
                            SqlOnlyForHub = m.SqlOnlyForHub,
                            SQLInstanceName = m.SQLInstanceName
                        }).ToList();

                    // With three rows accessed on days 3, 1 and 2, the sort puts them in the order
                    // 3, 2, 1, and they receive Ordinals 1, 2 and 3. The most recent row is always
                    // 1.
                    for (int i=1;i<=Temp.Count;i++)
                    {
                        Temp[i - 1].Ordinal = i;
                    }
                    _DbMRUList = new ObservableCollection<DbMRUItem>(Temp);
                }
                return _DbMRUList;
            }
        }

        /// <summary>
        /// Removes an entry from the cached MRU list and deletes the first DBConfig row whose
        /// DatabaseName and SQLInstanceName match it, ignoring case, then saves the configuration.
        /// The list and the stored configuration stay in step.
        /// </summary>
        public void RemoveDbMRU(DbMRUItem MRUItemToDelete)
        {
            int RoutineIdx = 0;

            try
            {
                // The index returned by SPIEnter must go to SPIExit, which the finally block does
                // on every path.
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".RemoveDbMRU", SPIBase.EnterExitTraceLevels.devtrace);

                // Reading DbMRUList here also loads MftDBDataSet if needed, so the query below
                // never runs against a null data set.
                DbMRUList.Remove(MRUItemToDelete);

                // The match uses names rather than DBConfigId, so the row is found by instance and
                // database, case-insensitively.
                var Item = MftDBDataSet.DBConfig.Where(m => ((m.DatabaseName.ToUpperInvariant() == MRUItemToDelete.DatabaseName.ToUpperInvariant())
                    && (m.SQLInstanceName.ToUpperInvariant() == MRUItemToDelete.SQLInstanceName.ToUpperInvariant()))).FirstOrDefault();

                // With no matching row nothing is deleted, saved or logged. The item has still
                // been removed from the in-memory list.
                if (Item != null)
                {
                    Item.Delete();
                    SaveMFTDbConfig();
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Removed MRU for {0}, Database={1}",
                            MRUItemToDelete.SQLInstanceName, MRUItemToDelete.DatabaseName), true, true);
                }
            }
            catch (Exception ex)
            {
                // The error is attached for the tracing framework and then rethrown, so the caller
                // still sees the original exception.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Returns a new, caller-owned MftEntities context on the current database. It throws
        /// ApplicationException if DBProviderConnectionString or DBProviderName is empty.
        /// Non-default isolation levels are applied to the new context before it is returned.
        /// </summary>
        public MftEntities CreateMftEntitiesContext(IsolationLevel IsolationLevel = IsolationLevel.ReadCommitted, bool SuspendExecutionStrategy = false)
        {
            MftEntities rVal = null;

            // The entity connection string is built only when the cache is empty, meaning the
            // first call after DBProviderConnectionString was last set.
            if (string.IsNullOrEmpty(_EntityConnectionString))
            {
                if (string.IsNullOrEmpty(DBProviderConnectionString))
                    throw new ApplicationException("You cannot access the database before setting DBProviderConnectionString.");

                if (string.IsNullOrEmpty(DBProviderName))
                    throw new ApplicationException("You cannot access the database before setting DBProviderName.");

                EntityConnectionStringBuilder ECSB = new EntityConnectionStringBuilder();
                // The metadata points at the model's conceptual, storage and mapping resources
                // embedded in the loaded assemblies.
                ECSB.Metadata = @"res://*/MftDbModel.csdl|res://*/MftDbModel.ssdl|res://*/MftDbModel.msl";
                ECSB.Provider = DBProviderName;
                ECSB.ProviderConnectionString = DBProviderConnectionString;
                _EntityConnectionString = ECSB.ConnectionString;
            }

            rVal = new MftEntities(_EntityConnectionString);

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                // SQL command tracing is attached only when logging is active and the LogDBCmds
                // bit is set in the detail level.
                if (((uint)SPIBaseSource.cSPI.cSPILog.DetailLevel & (uint)SPIStdEnumLib.SPIEnums.LogDetailLevels.LogDBCmds) != 0)
                    rVal.Database.Log = TraceDBLog;
            }

            rVal.Database.CommandTimeout = DefaultTimeout;

            // ReadCommitted, the default, sends no SET statement. Any other level goes through
            // SetIsolationLevel.
            if (IsolationLevel != IsolationLevel.ReadCommitted)
            {
                SetIsolationLevel(IsolationLevel, rVal);
            }

            // SuspendExecutionStrategy is written on the MELRADEXEntityConfiguration type rather
            // than on this context, so the value from the latest call is the one in effect for
            // every context.
            MELRADEXEntityConfiguration.SuspendExecutionStrategy = SuspendExecutionStrategy;

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Created MFTEntitiesContext. DefaultTimeout={0:n0}, SuspendExecutionStrategy={1}, IsolationLevel={2}",
                    DefaultTimeout, SuspendExecutionStrategy, IsolationLevel), true, true);
            return rVal;
        }

        /// <summary>
        /// Follows the same steps as CreateMftEntitiesContext but returns an MFTEntitiesWrapper
        /// around the context. It also logs the wrapper's NumActiveContexts count. Callers dispose
        /// the wrapper, as CreateHubDatabaseAsync does with a using block.
        /// </summary>
        public MFTEntitiesWrapper CreateMftEntitiesWrapper(IsolationLevel IsolationLevel = IsolationLevel.ReadCommitted, bool SuspendExecutionStrategy = false)
        {
            MFTEntitiesWrapper rVal = null;

            // This shares the _EntityConnectionString cache with CreateMftEntitiesContext, so
            // whichever method runs first after the provider string changes builds it for both.
            if (string.IsNullOrEmpty(_EntityConnectionString))
            {
                if (string.IsNullOrEmpty(DBProviderConnectionString))
                    throw new ApplicationException("You cannot access the database before setting DBProviderConnectionString.");

                if (string.IsNullOrEmpty(DBProviderName))
                    throw new ApplicationException("You cannot access the database before setting DBProviderName.");

                EntityConnectionStringBuilder ECSB = new EntityConnectionStringBuilder();
                ECSB.Metadata = @"res://*/MftDbModel.csdl|res://*/MftDbModel.ssdl|res://*/MftDbModel.msl";
                ECSB.Provider = DBProviderName;
                ECSB.ProviderConnectionString = DBProviderConnectionString;
                _EntityConnectionString = ECSB.ConnectionString;
            }

            rVal = new MFTEntitiesWrapper(_EntityConnectionString);

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                if (((uint)SPIBaseSource.cSPI.cSPILog.DetailLevel & (uint)SPIStdEnumLib.SPIEnums.LogDetailLevels.LogDBCmds) != 0)
                    rVal.MFTEntities.Database.Log = TraceDBLog;
            }

            rVal.MFTEntities.Database.CommandTimeout = DefaultTimeout;

            if (IsolationLevel != IsolationLevel.ReadCommitted)
            {
                SetIsolationLevel(IsolationLevel, rVal.MFTEntities);
            }

            MELRADEXEntityConfiguration.SuspendExecutionStrategy = SuspendExecutionStrategy;

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("NumActiveContexts={0:n0}, DefaultTimeout={1:n0}, SuspendExecutionStrategy={2}, IsolationLevel={3}",
                    MFTEntitiesWrapper.NumActiveContexts, DefaultTimeout, SuspendExecutionStrategy, IsolationLevel), true, true);
            return rVal;
        }

        /// <summary>
        /// Sends SQL Server's SET DEADLOCK_PRIORITY with the number as given. SQL Server accepts
        /// numeric priorities from -10 to 10.
        /// </summary>
        public void SetDeadlockPriority(int DeadlockPriority, MftEntities EntitiesContext)
        {
            ExecuteSqlCommand(EntitiesContext, "SET DEADLOCK_PRIORITY " + DeadlockPriority.ToString());
        }

        /// <summary>
        /// Maps the .NET isolation level to the matching T-SQL SET TRANSACTION ISOLATION LEVEL
        /// statement and runs it through ExecuteSqlCommand on the given context.
        /// </summary>
        public void SetIsolationLevel(IsolationLevel IsolationLevel, MftEntities EntitiesContext)
        {
            switch (IsolationLevel)
            {
                case IsolationLevel.ReadCommitted:
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
                    break;
                case IsolationLevel.ReadUncommitted:
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
                    break;
                case IsolationLevel.RepeatableRead:
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL REPEATABLE READ");
                    break;
                case IsolationLevel.Serializable:
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL SERIALIZABLE");
                    break;
                case IsolationLevel.Snapshot:
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL SNAPSHOT");
                    break;
                // Levels with no T-SQL statement here, such as Chaos or Unspecified, send nothing
                // to the server and are only logged.
                default:
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("IsolationLevel={0} is unsupported. ", IsolationLevel), true, true);
                    break;
            }
        }



        public short HubId => _HubId;

        public string HubName => _HubName;

        /// <summary>
        /// The hub model's create script without the history tables (FileIdDefinitions, FileStates,
        /// JobStatistics, QueuedFolderScans, RootCheckpoints): CreateHubDatabaseAsync then creates
        /// the hub's history in the same database, which creates them and refuses a database that
        /// already has them.
        /// </summary>
        private static string HubCreateTableScript(System.Data.Entity.Core.Objects.ObjectContext HubContext)
        {
            // The names are matched case-sensitively against "[dbo].[Name] " with the trailing
            // space, so a table whose name only begins with one of these is kept. For example, the
            // chunks preamble, A, FileStates, B rejoin as "preamble create table A create table
            // B". The preamble chunk never starts with "[dbo]." and is always kept.
            string[] HistoryTables = { "FileIdDefinitions", "FileStates", "JobStatistics", "QueuedFolderScans", "RootCheckpoints" };
            // The script holds one "create table [dbo].[Name] (...);" statement per table.
            return string.Join("create table ", HubContext.CreateDatabaseScript().Split(new[] { "create table " }, StringSplitOptions.None)
                .Where(Table => !HistoryTables.Any(Name => Table.StartsWith("[dbo].[" + Name + "] "))));
        }

        /// <summary>
        /// Creates the hub database, or takes over an empty existing one, then builds the schema,
        /// seeds it, writes the control values and creates the history tables. Failures are not
        /// thrown: the catch turns them into Response.MELRADEXEx. HubDBCreated and HistoryDBCreated
        /// show how far the work got. Anything created before a failure stays in place.
        /// </summary>
        public async Task<CreateHubDatabaseResponse> CreateHubDatabaseAsync(InitializeHubDBOptions Options, string SQLInstanceName, string DatabaseName, string DatabasePath, string Register1, string Register2, string FailoverServer, string AgentReg1, string AgentReg2, X509FindType AgentCertFindType, string AgentCertMatchValue)
        {
            CreateHubDatabaseResponse Response = new CreateHubDatabaseResponse();
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter((this.ModuleName + ".CreateHubDatabaseAsync"), SPIBase.EnterExitTraceLevels.devtrace);
                // Clears the cached identity so HubDBGuid cannot return the previous database's
                // Guid while this one is being built.
                _DBGuid = Guid.Empty;

                // Connection for the new database: multiple active result sets, async processing,
                // two reconnect retries, a 30-second connect timeout and a pool of up to 1000
                // connections.
                SqlConnectionStringBuilder SCSB = new SqlConnectionStringBuilder();
                SCSB.ApplicationName = "EntityFramework";
                SCSB.DataSource = SQLInstanceName;
                SCSB.FailoverPartner = FailoverServer;
                SCSB.InitialCatalog = DatabaseName;
                SCSB.MultipleActiveResultSets = true;
                SCSB.AsynchronousProcessing = true;
                SCSB.ConnectRetryCount = 2;
                SCSB.ConnectTimeout = 30;
                // Strict or Mandatory turns encryption on, and Optional turns it off. With none of
                // the three set, the builder's defaults stay. In both set cases
                // TrustServerCertificate follows its own flag.
                if ((Options & InitializeHubDBOptions.EncryptConnectionStrict) != 0 || (Options & InitializeHubDBOptions.EncryptConnectionMandatory) != 0)
                {
                    SCSB.Encrypt = true;
                    SCSB.TrustServerCertificate = (Options & InitializeHubDBOptions.TrustServerCertificate) != 0;
                }
                else if ((Options & InitializeHubDBOptions.EncryptConnectionOptional) != 0)
                {
                    SCSB.Encrypt = false;
                    SCSB.TrustServerCertificate = (Options & InitializeHubDBOptions.TrustServerCertificate) != 0;
                }
                
                SCSB.MaxPoolSize = 1000;
                EntityHelper.DisableTransparentNetworkIPResolution(SCSB);
                // A non-empty Register2 selects SQL authentication with Register1 and Register2 as
                // login and password. Otherwise integrated security is used and Register1 is
                // ignored.
                if ((Register2 ?? string.Empty).Length > 0)
                {
                    SCSB.IntegratedSecurity = false;
                    SCSB.UserID = Register1;
                    SCSB.Password = Register2;
                }
                else
                    SCSB.IntegratedSecurity = true;

                // Assigning the property also clears the cached entity connection string, so the
                // wrapper below connects to this new database.
                DBProviderConnectionString = SCSB.ConnectionString;

                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper()) 
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    
                    // A file path is used only when the database does not exist yet. With an empty
                    // path, the database must already exist for the connection to open.
                    if (((DatabasePath ?? string.Empty).Length > 0) && (EntitiesContext.Database.Exists() == false))
                    {
                        // This second connection has no initial catalog, because the target
                        // database does not exist yet. It copies the encryption and credential
                        // choices from the first one.
                        SqlConnectionStringBuilder SCSB2 = new SqlConnectionStringBuilder();
                        SCSB2.ApplicationName = "EntityFramework";
                        SCSB2.DataSource = SQLInstanceName;
                        SCSB2.AsynchronousProcessing = true;
                        SCSB2.ConnectRetryCount = 2;
                        SCSB2.ConnectTimeout = 30;
                        SCSB2.Encrypt = SCSB.Encrypt;
                        SCSB2.TrustServerCertificate = SCSB.TrustServerCertificate;
                        SCSB2.MaxPoolSize = 1000;
                        EntityHelper.DisableTransparentNetworkIPResolution(SCSB2);
                        if ((Register2 ?? string.Empty).Length > 0)
                        {
                            SCSB2.IntegratedSecurity = false;
                            SCSB2.UserID = Register1;
                            SCSB2.Password = Register2;
                        }
                        else
                            SCSB2.IntegratedSecurity = true;

                        // The name is escaped twice: ']' is doubled for the bracketed identifier
                        // and a single quote is doubled for the logical file names inside string
                        // literals.
                        string BracketName = (DatabaseName ?? "").Replace("]", "]]");
                        string LiteralName = (DatabaseName ?? "").Replace("'", "''");
                        using (SqlConnection SQLconn = new SqlConnection(SCSB2.ConnectionString))
                        {
                            await SQLconn.OpenAsync();
                            // The log file sits beside the data file, named after the path minus
                            // its last four characters. For example, "D:\Data\Hub.mdf" gives
                            // "D:\Data\Hub_log.ldf". A path shorter than four characters makes
                            // Substring throw, and the catch reports it.
                            using (SqlCommand SQLCmd = new SqlCommand(string.Format("CREATE DATABASE [{0}] ON PRIMARY (NAME = '{3}', FILENAME='{1}', FILEGROWTH = 50MB) LOG ON (NAME = '{3}_Log', FILENAME = '{2}', SIZE = 20, FILEGROWTH = 20%) COLLATE Latin1_General_CI_AS_KS_WS ",
                        BracketName, DatabasePath.Replace("'", "''"), (DatabasePath.Substring(0, DatabasePath.Length - 4) + "_log.ldf").Replace("'", "''"), LiteralName), SQLconn))
                            {
                                await SQLCmd.ExecuteNonQueryAsync();
                            }
                            // Auto-close and auto-shrink are turned off. Open sessions get 30
                            // seconds before they are rolled back.
                            using (SqlCommand SQLCmd = new SqlCommand(string.Format("ALTER DATABASE [{0}] SET AUTO_CLOSE OFF WITH ROLLBACK AFTER 30 SECONDS", BracketName), SQLconn))
                            {
                                await SQLCmd.ExecuteNonQueryAsync();
                            }
                            using (SqlCommand SQLCmd = new SqlCommand(string.Format("ALTER DATABASE [{0}] SET AUTO_SHRINK OFF WITH ROLLBACK AFTER 30 SECONDS", BracketName), SQLconn))
                            {
                                await SQLCmd.ExecuteNonQueryAsync();
                            }
                        }
                    }
                    else
                    {
                        // An existing database is accepted only if it holds no user tables whose
                        // names don't start with "sys".
                        using (SqlConnection SQLconn = new SqlConnection(this.DBProviderConnectionString))
                        {
                            await SQLconn.OpenAsync();
                            using (SqlCommand SQLCmd = new SqlCommand("select count(*) from sys.Tables where type='U' and name not like 'sys%'", SQLconn))
                            {
                                if ((Convert.ToInt32(await SQLCmd.ExecuteScalarAsync())) > 0)
                                {
                                    Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, string.Format("The database ({0}, {1}) contains user tables and cannot be used. ", SQLInstanceName, DatabaseName),
                                        SPIBase.EventSeverity.severe, SPIBase.EventCategory.DataAndFiles);
                                    // The database is refused before any table is created. The
                                    // using blocks still dispose the connection and the wrapper,
                                    // and the finally block still calls SPIExit.
                                    return Response;
                                }
                            }
                        }
                    }

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating tables and schema for connection: " + MFTDbHub.DisplayableConnectionString(this.DBProviderConnectionString), true, true);

                    // Forces the context's initializer to run now, before the hub tables are
                    // created on a separate connection.
                    EntitiesContext.Database.Initialize(true);
                    using (SqlConnection SQLconn = new SqlConnection(DBProviderConnectionString))
                    {
                        var objectContext = (EntitiesContext as System.Data.Entity.Infrastructure.IObjectContextAdapter).ObjectContext;
                        // The history tables are left out of this script because MFTDBHistory
                        // creates them at the end and refuses a database that already has them.
                        string CreateTableScript = HubCreateTableScript(objectContext);
                        await SQLconn.OpenAsync();
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating tables:" + Environment.NewLine + CreateTableScript, true, true);
                        using (SqlCommand SQLCmd = new SqlCommand(CreateTableScript, SQLconn))
                        {
                            await SQLCmd.ExecuteNonQueryAsync();
                        }
                    }

                    // Placeholder "(Dummy)" rows with Guid.Empty or 0 keys follow. Each is saved
                    // before the next is added.
                    DesktopFolder MyDesktopFolder = new DesktopFolder()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        DesktopFolderId = System.Guid.Empty,
                        Flags = 1,
                        FolderName = "(Dummy)",
                        FolderDescription = ""
                    };

                    EntitiesContext.DesktopFolders.Add(MyDesktopFolder);

                    await SaveChangesAsync(EntitiesContext);

                    // The rule set refers to the dummy desktop folder's Guid.Empty, which is saved
                    // just before it.
                    RuleSet MyRuleSet = new RuleSet()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        DesktopFolderId = System.Guid.Empty,
                        RuleSetDesc = "",
                        RuleSetName = "(Dummy)",
                        RuleSetId = System.Guid.Empty
                    };

                    EntitiesContext.RuleSets.Add(MyRuleSet);

                    await SaveChangesAsync(EntitiesContext);

                    ServerFolder MyServerFolder = new ServerFolder()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterHubId = 0,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        FolderDescription = "",
                        FolderName = "(Dummy)",
                        Flags = 0,
                        FolderType = 0,
                        ParentServerFolderId = System.Guid.Empty,
                        ServerFolderId = System.Guid.Empty
                    };

                    EntitiesContext.ServerFolders.Add(MyServerFolder);

                    await SaveChangesAsync(EntitiesContext);

                    Server MyServer = new Server
                    {
                        AgentOptions = 0,
                        AgentReg1 = "",
                        AgentReg2 = "",
                        AgentTracePath = "",
                        AlterDate = DateTime.UtcNow,
                        AlterHubId = 0,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        CertFindType = (int)X509FindType.FindByTimeNotYetValid,
                        CertMatchValue = "",
                        ClientId = "",
                        DateChecked = SPIBase.DBDateZero,
                        DBReg1 = "",
                        DBReg2 = "",
                        DomainName = "",
                        Flags = 0,
                        HubId = 0,
                        IsEnabled = true,
                        LicensedUse = 0,
                        MaxBlockSizeK = 0,
                        MaxDiskBusy = 0.0f,
                        MaxFileCopies = 0,
                        NetSubType = 0,
                        NetType = 0,
                        ProductUse = 0,
                        Provider = "",
                        Security = "",
                        Security2 = 0,
                        SendIPAddress = "",
                        ServerId = 0,
                        ServerName = "(Dummy)",
                        ServiceConfigFlags = 0,
                        ServiceVersion = "",
                        StorageAccessName = "",
                        StorageType = 0,
                        SV_Flags = 0,
                        SV_Type = 0,
                        SystemLimitBytesPerMS = 0.0F,
                        SystemLimitPercentOfNet = 1f,
                        VersionMajor = 0,
                        VersionMinor = 0
                    };

                    EntitiesContext.Servers.Add(MyServer);

                    await SaveChangesAsync(EntitiesContext);

                    Volume MyVolume = new Volume()
                    {
                        AgentId = 0,
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        VolumeId = 0,
                        VolumeName = "(Dummy)",
                        VolumePath = ""
                    };

                    EntitiesContext.Volumes.Add(MyVolume);

                    await SaveChangesAsync(EntitiesContext);

                    FtpProfile MyFtpProfile = new FtpProfile()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        CertificateHash = "",
                        CertificatePassword = "",
                        CertificatePath = "",
                        ClientIdentifier = "",
                        CongestionControlAggression = 0,
                        CongestionControlStrategy = 0,
                        Flags2 = 0,
                        FtpProfileId = System.Guid.Empty,
                        HostName = "",
                        LocalWorkingDirectory = "",
                        ProfileName = "(Dummy)",
                        ProxyBypass = "",
                        ProxyName = "",
                        ProxyPassword = "",
                        ProxyUserName = "",
                        SSHFingerPrint = ""
                    };

                    EntitiesContext.FtpProfiles.Add(MyFtpProfile);

                    await SaveChangesAsync(EntitiesContext);

                    ArchiveRule MyArchiveRule = new ArchiveRule()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        ArchiveRuleId = System.Guid.Empty,
                        ArchiveRuleName = "(Dummy)",
                    };


                    EntitiesContext.ArchiveRules.Add(MyArchiveRule);

                    await SaveChangesAsync(EntitiesContext);

                    // The root path refers to the dummy rule set's Guid.Empty and the dummy
                    // volume's 0. Both rows are already saved at this point.
                    RootPath MyRootPath = new RootPath()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        AltRootPath = "",
                        BackupRootPathId = System.Guid.Empty,
                        FileId = 0,
                        FtpRegister1 = "",
                        FtpRegister2 = "",
                        IsBackupRoot = false,
                        LastBackupPurgeDate = SPIBase.DBDateZero,
                        LastRootScanDate = SPIBase.DBDateZero,
                        LastRootScanDuration = 0,
                        LastRootScanNumFiles = 0,
                        LastRootScanNumFolders = 0,
                        LastStopped = SPIBase.DBDateZero,
                        Path = "(Dummy)",
                        RootGroupId = 0,
                        RootPathId = System.Guid.Empty,
                        RuleSetId = System.Guid.Empty,
                        ScheduleId = System.Guid.Empty,
                        StorageType = 0,
                        VolumeId = 0
                    };

                    EntitiesContext.RootPaths.Add(MyRootPath);

                    await SaveChangesAsync(EntitiesContext);

                    // The real default group gets a fresh Guid, so it never collides with the
                    // Guid.Empty dummy folder.
                    DesktopFolder DefaultDesktopGroup = new DesktopFolder()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        DesktopFolderId = System.Guid.NewGuid(),
                        Flags = 1,
                        FolderName = "(Default Group)",
                        FolderDescription = ""
                    };

                    EntitiesContext.DesktopFolders.Add(DefaultDesktopGroup);

                    await SaveChangesAsync(EntitiesContext);

                    // The "Always On" set and its single interval are saved together by the one
                    // SaveChangesAsync call below. They use the fixed MFTEnums.AlwaysOnIntervalId.
                    IntervalSet AlwaysOnIntervalSet = new IntervalSet()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterHubId = 1,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        Flags = 0,
                        IntervalSetId = MFTEnums.AlwaysOnIntervalId,
                        IntervalSetName = "Always On"
                    };

                    EntitiesContext.IntervalSets.Add(AlwaysOnIntervalSet);

                    // The interval is enabled on all seven days, with StartTime and EndTime both
                    // 0.
                    Interval AlwaysOnIntervalSinglet = new Interval()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterHubId = 1,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        EndTime = 0.0f,
                        Flags = 0,
                        IntervalId = System.Guid.NewGuid(),
                        IntervalSetId = AlwaysOnIntervalSet.IntervalSetId,
                        PriorityAdjust = 0,
                        StartTime = 0.0f,
                        UseOnFriday = true,
                        UseOnMonday = true,
                        UseOnSaturday = true,
                        UseOnSunday = true,
                        UseOnThursday = true,
                        UseOnTuesday = true,
                        UseOnWednesday = true
                    };

                    EntitiesContext.Intervals.Add(AlwaysOnIntervalSinglet);

                    await SaveChangesAsync(EntitiesContext);

                    // The "Manual Start" schedule uses the fixed MFTEnums.ManualStartScheduleId,
                    // Flags 8, and critical as the maximum error severity for both local and
                    // remote finish scripts.
                    Schedule ManualScheduleSchedule = new Schedule()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterHubId = 1,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        Description = "",
                        FilterFileSize = 0.0f,
                        Flags = 8,
                        LocalScriptOnFinish = "",
                        LocalScriptOnFinishMaxError = Convert.ToInt16(SPIBase.EventSeverity.critical),
                        LocalScriptOnStart = "",
                        LocalScriptWait = 0,
                        Recurrence = "",
                        RemoteScriptOnFinish = "",
                        RemoteScriptOnFinishMaxError = Convert.ToInt16(SPIBase.EventSeverity.critical),
                        RemoteScriptOnStart = "",
                        RemoteScriptWait = 0,
                        Repeat = 0,
                        RepeatInterval = 0,
                        RepeatUntil = 0,
                        RetryCount = 0,
                        RetryWait = 0,
                        RunTime = 0,
                        SchedInterval = 0,
                        ScheduleId = MFTEnums.ManualStartScheduleId,
                        ScheduleName = "Manual Start",
                        TermTime = 0
                    };

                    EntitiesContext.Schedules.Add(ManualScheduleSchedule);

                    await SaveChangesAsync(EntitiesContext);

                    // DBInitialize.sql is read from the application folder. If it cannot be read,
                    // the exception ends creation through the catch.
                    string SQLText = File.ReadAllText(SPIBaseSource.cSPI.SPI_GetAppPath() + @"DBInitialize.sql");
                    await ExecuteSQLScriptAsync(SQLText, EntitiesContext);

                    // This runs after the seed rows exist and passes on the agent login and
                    // certificate search settings given by the caller.
                    await SetHubIdForNewDatabaseAsync(EntitiesContext, AgentReg1, AgentReg2, AgentCertFindType, AgentCertMatchValue);

                    await CreateDefaultArchiveRulesAsync(EntitiesContext);
                }

                // These control values are written after the using block has closed the wrapper
                // that built the schema.
                await ControlValueSetAsync("MftDBVersion", CurrentMftDbVersion);
                // The new Guid is set in the field first, so HubDBGuid returns it without reading
                // the database, and that value is stored as "DatabaseGuid".
                _DBGuid = Guid.NewGuid();
                await ControlValueSetAsync("DatabaseGuid", this.HubDBGuid);
                await ControlValueSetAsync("ProductName", SPIBaseSource.cSPI.ProductName);

                // Set before the history step, so a history failure returns HubDBCreated true with
                // the history error.
                Response.HubDBCreated = true;

                // The history tables go into the same instance and database, with an empty path
                // and the same credentials and failover server. The call passes the current HubId
                // and the new HubDBGuid.
                MFTDBHistory.CreateHistoryDatabaseResponse HistResponse = await (new MFTDBHistory(SPIBaseSource.cSPI, HubId, HubDBGuid, HubModel.hubN)).CreateHistoryDatabaseAsync(MFTDBHistory.InitializeHistoryDBOptions.None, SQLInstanceName,
                    DatabaseName, "", Register1, Register2, FailoverServer);

                if (HistResponse.MELRADEXEx != null)
                {
                    Response.MELRADEXEx = HistResponse.MELRADEXEx;
                    return Response;
                }
                Response.HistoryDBCreated = true;
                return Response;
            }
            catch (Exception ex)
            {
                // Any exception, including SQL errors and file errors, is wrapped as a severe
                // database error in the response instead of being thrown.
                Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, ex, 0, "", SPIBase.EventSeverity.severe, SPIBase.EventCategory.Database);
                return Response;
            }
            finally
            {
                // Runs on every return path, including the early refusal and the catch, so each
                // SPIEnter has its matching SPIExit.
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
    }
}
