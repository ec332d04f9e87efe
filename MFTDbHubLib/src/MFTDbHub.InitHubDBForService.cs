/*
 * Sets up the hub database connection and checks that the local machine is a hub server.
 * InitHubDBForServiceAsync loads the local DB configuration if needed and calls
 * InitializeHubDBAsync with retries on failed opens. It then queries the Servers table for a hub
 * row and a servers row for this machine before rebuilding the configuration dataset.
 * InitializeHubDBAsync takes connection details from an MRU item or the HubConfig file, opens a
 * SqlConnection, runs the database, schema, table, stored procedure and view setup steps in that
 * order, reads DBInfo settings and stores the connection row. Both report failure through an
 * SPIException and success through null, sharing MftDBDataSet, MFTEntities and the status fields.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LandaRia;
using System.Data.SqlClient;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using WelreRix;
using SPIStdBaseWLib;
using System.Data;
using System.Linq.Expressions;
using System.Diagnostics;

namespace MFTDbHubLib {
    public partial class MFTDbHub {
        /// <summary>
        /// Initializes the hub if this is a hub service. 
        /// - Verifies and/or sets the hub connection information.
        /// - Initializes the mftEntities framework using the connection information. 
        /// - Initializes (or reinitializes) DBSchema. 
        /// - Attempts to initialize the log server. 
        /// </summary>
        public async Task<SPIException> InitHubDBForServiceAsync() {
            // The trace id returned here is handed back to SPIExit in the finally block, so the
            // enter/exit pair stays balanced on every return path, including the early returns and
            // the catch.
            int SPIEnterId = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.InitHubDBForServiceAsync", SPIBase.EnterExitTraceLevels.Default);
            // This "Not a hub service" error is built up front and returned unchanged by two early
            // exits: when no DBConfig rows exist, and when the Servers query finds no hub row. It
            // is only replaced on success (null) or by the catch block.
            SPIException MELRADEXEx = new SPIException(SPIBaseSource.cSPI, false, null, 0, "Not a hub service. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Default);
            try {
                // The configuration dataset is loaded lazily, so a caller that already loaded it
                // does not reload it here.
                if(MftDBDataSet == null) {
                    LoadMFTDbConfig();
                }
                if(MftDBDataSet.DBConfig.Count() == 0) { // no hub connection information exists. 
                    return MELRADEXEx;
                }
                // opens a connection to one of the dbcconfig database connections. 
                InitializeHubDBResponse response = await InitializeHubDBAsync(InitializeHubDBOptions.RetryFailedDBOpen);
                // A failure from InitializeHubDBAsync is passed straight up. When that happens,
                // the hub check and the dataset rebuild below never run.
                if(response.MELRADEXEx != null) {
                    return response.MELRADEXEx;
                }
                // The dbhub connection information exists ...... 
                // Verify that this is a hub. 
                using(MFTEntitiesWrapper mFTEntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted)) {
                    var EntitiesContext = mFTEntitiesWrapper.MFTEntities;
                    // Matching is case-insensitive on the machine name, and the row must have a
                    // non-zero HubId. If no row matches, FirstOrDefault over the projected bools
                    // yields false, so _IsHubService is cleared rather than left at an old value.
                    _IsHubService = EntitiesContext.Servers.Where(s => s.ServerName.ToUpper() == MachineName.LocalMachine.ComputerNameUpper && s.HubId != 0).Select(s => true).FirstOrDefault();   
                }
                // if not set return the error. 
                if(!IsHubService) { 
                    return MELRADEXEx;
                }
                // A second wrapper is used for the servers-row check. The hub check above must
                // pass before this point is reached.
                using(MFTEntitiesWrapper mFTEntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted)) {
                    var EntitiesContext = mFTEntitiesWrapper.MFTEntities;
                    // verify that this machine has a servers row. 
                    if(await EntityHelper.ExecuteLinqQueryAsync(() => EntitiesContext.Servers.Where(s => s.ServerName == MachineName.LocalMachine.ComputerName).Select(s => s.ServerId).FirstOrDefaultAsync() , "SourceAgentId") == 0) {
                        throw new ApplicationException($"No agent configuration was found for the local machine in the Hub Database. ");
                    }
                }
                // Sets the MftDBConfig hashtable with the latest configuration from the database. 
                await BuildDBConfigDatasetAsync(); 
                // A null return is the success signal for callers.
                MELRADEXEx = null;
                return MELRADEXEx;
            } catch(Exception ex) {
                // Any exception from the steps above, including the missing servers row, is turned
                // into a Critical database error and returned rather than rethrown.
                MELRADEXEx = new SPIException(SPIBaseSource.cSPI, ex, 0, "Unable to open database. ", SPIBase.EventSeverity.Critical, SPIBase.EventCategory.Database);
                // write this error to the event log since its likely that the log server information can't be obtained from the mft database. 
                using(var me = new SPIBaseW(SPIBaseSource.cSPI)) {
                    me.SPI_LogEvent(MELRADEXEx.ToString(), EventLogEntryType.Error);
                }
                return MELRADEXEx;
            } finally {
                SPIBaseSource.cSPI.SPIExit(SPIEnterId);
            }
        }
        
        // result from InitializeHubDb must be deferenced before entering any catch or finally . 
        public InitializeHubDBResponse InitializeHubDB(DbMRUItem MRUItem, InitializeHubDBOptions Options) {
            // Task.Run runs the async method on a thread-pool thread with no synchronization
            // context. Blocking on GetResult then does not wait on a continuation that needs the
            // calling thread.
            return Task.Run(async () => await InitializeHubDBAsync(Options, MRUItem)).GetAwaiter().GetResult();
        }
        public enum DBConfigSetCodes { Active, Pending };
        /// <summary>
        /// The option values are separate bits, so they can be combined; for example, 0x03 carries
        /// both RetryFailedDBOpen and UpdateFromLocalMachineOnly.
        /// </summary>
        [Flags]
        public enum InitializeHubDBOptions { None = 0x00, RetryFailedDBOpen = 0x01, UpdateFromLocalMachineOnly = 0x02 };

        /// <summary>
        /// Reads the hub connection from the MRU item if its avaialble or, if not, reads it from the HubConfig file and then attempts to open a connection. 
        /// </summary>
        public async Task<InitializeHubDBResponse> InitializeHubDBAsync(InitializeHubDBOptions Options, DbMRUItem MRUItem = null) {
            // The response object is created once and reused across retry passes of the loop
            // below. Each pass either returns it or overwrites its error.
            int SPIEnterId = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.InitHubDBAsync({MRUItem},{Options})", SPIBase.EnterExitTraceLevels.Default);
            InitializeHubDBResponse response = new InitializeHubDBResponse();
            int cw = 0;
            int retryCount = 0;
            // Each pass rebuilds the connection choice from scratch. A retry after a failed open
            // therefore re-reads the HubConfig file when no MRU item was given.
            while(true) {
                ++cw;
                try {
                    MftDBConfig.DBConfigRow DBConfigRow = null;
                    string ConnectionStringMRUCatalog = null;
                    string ConnectionStringMRULocation = null;
                    bool IsNewMRU = true;
                    DateTime FailedDate = DateTime.UtcNow;
                    if(MRUItem != null) {
                        // Catalog and data source are read from the "huburi" attribute in the MRU
                        // description. They become the database name and location matched against
                        // DBConfig rows.
                        ConnectionStringMRUCatalog = "huburi".GetAttributeValueAsString(MRUItem.Description)["initial catalog"];
                        ConnectionStringMRULocation = "huburi".GetAttributeValueAsString(MRUItem.Description)["data source"];
                        // A row matches when both database name and location equal the MRU values,
                        // ignoring case. On a match, the existing row gets a fresh connection
                        // string, the dataset is saved and the entities context is rebuilt on it.
                        for(int ci = 0; ci < MftDBDataSet.DBConfig.Rows.Count; ++ci) { // see if the mru is in the config and it is not marked as failed   
                            var DBConfigRowB = (MftDBConfig.DBConfigRow)MftDBDataSet.DBConfig.Rows[ci];
                            if(DBConfigRowB.DatabaseName.ToUpper() == ConnectionStringMRUCatalog.ToUpper() &&
                                    DBConfigRowB.DatabaseLocation.ToUpper() == ConnectionStringMRULocation.ToUpper() &&
                                    (!DBConfigRowB.FailedDate.HasValue || Options.HasFlag((InitializeHubDBOptions)DBConfigSetCodes.Active))) {
                                DBConfigRow = DBConfigRowB;
                                DBConfigRow.ConnectionString = CreateDBConnectionString(ConnectionStringMRUCatalog, ConnectionStringMRULocation);
                                UpdateDataset();
                                MFTEntities = new MftEntities(DBConfigRow.ConnectionString);
                                UpdateEntitiesConnection();
                                // IsNewMRU stays true in both other cases: when the MRU has no
                                // matching row and when no MRU was passed at all. The
                                // agent-running setup at the end therefore runs for both.
                                IsNewMRU = false; // the mru was already in the dbconfig table and it is not failed, so we'll just use the dbconfig connection information. 
                                break;
                            }
                        }
                        // The new row is created but not added to the table. It is only attached
                        // later, once the connection has opened and the setup steps have passed.
                        if(DBConfigRow == null) { // the mru is not in the dbconfig table, so build a detached row from the mru connection information. 
                            DBConfigRow = MftDBDataSet.DBConfig.NewDBConfigRow();
                            DBConfigRow.ItemId = 0;
                            DBConfigRow.DatabaseName = ConnectionStringMRUCatalog;
                            DBConfigRow.DatabaseLocation = ConnectionStringMRULocation;
                            DBConfigRow.UseAccessTokenAuth = HubConfig.UseAccessTokenAuth;
                            DBConfigRow.AccessToken = HubConfig.AccessToken;
                            DBConfigRow.AuthenticationMethod = "Integrated";
                            DBConfigRow.ConnectionString = CreateDBConnectionString(ConnectionStringMRUCatalog, ConnectionStringMRULocation);
                            DBConfigRow.UseHCI = HubConfig.UseHCI;
                            MFTEntities = new MftEntities(DBConfigRow.ConnectionString);
                            UpdateEntitiesConnection();
                        }
                    } else { // No current mru was passed in to this function. Use default information from HubConfig file. 
                        // A failure to read the HubConfig file, or the missing-token and
                        // empty-primary checks that follow, returns a Warning at once. These paths
                        // are never retried.
                        var RefreshCode = HubConfig.Refresh();
                        if(RefreshCode != HubConfig.RCodes.Success) {
                            response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, false, null, 0, $"Unable to read HubConfig file. · '{HubConfig.cHubConfigPathAndFile}' · Error Message: {RefreshCode}", SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Default);
                            return response;
                        }
                        // At least one non-empty catalog entry must exist in HubConfig before the
                        // primary catalog is used.
                        if(HubConfig.DatabaseCatalogs.Where(d => d.Length > 0).Count() < 1) {
                            response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, false, null, 0, $"No tokens found in hubconfig file: {HubConfig.cHubConfigPathAndFile}", SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Default);
                            return response;
                        }
                        if(HubConfig.PrimaryDatabaseCatalog == ""){
                            response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, false, null, 0, $"Hubconfig file: cPrimaryDBConfig does not contain an index to an existing token.", SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Default);
                            return response;
                        }
                        DBConfigRow = MftDBDataSet.DBConfig.NewDBConfigRow();
                        DBConfigRow.ItemId = 0;
                        DBConfigRow.DatabaseName = HubConfig.PrimaryDatabaseCatalog;
                        DBConfigRow.DatabaseLocation = HubConfig.PrimaryDatabaseLocation;
                        ConnectionStringMRUCatalog = DBConfigRow.DatabaseName;
                        ConnectionStringMRULocation = DBConfigRow.DatabaseLocation;
                        DBConfigRow.UseAccessTokenAuth = HubConfig.UseAccessTokenAuth;
                        DBConfigRow.AccessToken = HubConfig.AccessToken;
                        DBConfigRow.AuthenticationMethod = "Integrated";
                        DBConfigRow.ConnectionString = CreateDBConnectionString(ConnectionStringMRUCatalog, ConnectionStringMRULocation);
                        DBConfigRow.UseHCI = HubConfig.UseHCI;
                        // This inner catch returns a Warning that points to AddDatabase.sql. It
                        // skips the outer catch, so this failure is not written to the event log.
                        try {
                            UpdateDataset();
                            MFTEntities = new MftEntities(DBConfigRow.ConnectionString);
                            UpdateEntitiesConnection();
                        } catch(Exception Ex) {
                            response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, Ex, 0, $"Create (or load) the hub database using sql script AddDatabase.sql. Error: {Ex.Message}", SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Default);
                            return response;
                        }
                    }

                    // A plain SqlConnection is opened alongside the entities context. It proves
                    // the server is reachable, and the same open connection is passed to each
                    // setup step and the DBInfo query.
                    using(var Connection = new SqlConnection(DBConfigRow.ConnectionString)) { // open connection to sqlserver .... catch entities error only ..... 
                        try {
                            // The access token is assigned before OpenAsync, since SqlConnection
                            // uses it during the open.
                            if(DBConfigRow.UseAccessTokenAuth) {
                                Connection.AccessToken = DBConfigRow.AccessToken;
                            }
                            await Connection.OpenAsync();
                        } catch(Exception Ex) {
                            response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, Ex, 0, $"Configuration error: {Ex.Message}. DataSource='{ConnectionStringMRULocation}'; InitialCatalog='{ConnectionStringMRUCatalog}'", SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Default);
                            // With RetryFailedDBOpen set, each failed open increments retryCount
                            // and waits 2 seconds before `continue` restarts the loop. The open is
                            // attempted cRetrys + 1 times in total before the last error is
                            // returned. Without the flag, the first failure is returned.
                            if(Options.HasFlag(InitializeHubDBOptions.RetryFailedDBOpen)) { // retry either the MRU or a retry of the mft config db. 
                                retryCount++;
                                if(retryCount > cRetrys) {
                                    return response;
                                } else {
                                    await SPIBaseSource.cSPI.SPI_SleepAsync(TimeSpan.FromMilliseconds(2000));
                                    continue;
                                }
                            } else {
                                return response;
                            };
                        }
                        // MFTDBConfig has been verified, and in the case of MRU changed, so has the entities connection. 
                        // Ready to initialize the database. 
                        ImporterVersion = 100;
                        // DBStatus stays Initializing while the setup steps run. The first step
                        // that returns an error sets NotInitialized and returns it. Later steps
                        // run only after the earlier ones succeeded, so each works against the
                        // objects made before it.
                        DBStatus = DBStatusCode.Initializing;

                        response.MELRADEXEx = await CreateDatabasesIfNotExistsAsync(Connection);
                        if(response.MELRADEXEx != null) {
                            DBStatus = DBStatusCode.NotInitialized;
                            return response;
                        }
                        response.MELRADEXEx = await CreateSchemasIfNotExistsAsync(Connection);
                        if(response.MELRADEXEx != null) {
                            DBStatus = DBStatusCode.NotInitialized;
                            return response;
                        }
                        response.MELRADEXEx = await CreateTablesIfNotExistsAsync(Connection);
                        if(response.MELRADEXEx != null) {
                            DBStatus = DBStatusCode.NotInitialized;
                            return response;
                        }
                        response.MELRADEXEx = await CreateStoredProceduresIfNotExistsAsync(Connection);
                        if(response.MELRADEXEx != null) {
                            DBStatus = DBStatusCode.NotInitialized;
                            return response;
                        }
                        response.MELRADEXEx = await CreateViewsIfNotExistsAsync(Connection);
                        if(response.MELRADEXEx != null) {
                            DBStatus = DBStatusCode.NotInitialized;
                            return response;
                        }
                        // DBInfo is read as Name/Value pairs with names compared in lower case.
                        // Names other than the three checked here are ignored.
                        using(SqlCommand command = new SqlCommand("SELECT * FROM [dbo].[DBInfo];", Connection)) {
                            using(SqlDataReader reader = await command.ExecuteReaderAsync()) {
                                while(await reader.ReadAsync()) {
                                    string l = (reader["Name"] as string).ToLower();
                                    if(l == "debugstoredprocedures") {
                                        // Only the presence of the debugstoredprocedures row
                                        // matters here; its Value is not read.
                                        EnableForeignKeyEnforcement = true;
                                    } else if(l == "importerversion") {
                                        // A value that does not parse as an int falls back to 100.
                                        // For example, "105" gives 105 and "abc" gives 100.
                                        ImporterVersion = (int.TryParse(reader["Value"].ToString(), out int value)) ? value : 100;
                                    } else if(l == "dbversion") {
                                        DBVersion = reader["Value"].ToString();
                                    }
                                }
                            }
                        }
                        // Only a row built from the MRU or the HubConfig file is detached. A row
                        // found in the table during the MRU search is already attached, so adding
                        // it again is skipped.
                        if(DBConfigRow.RowState == DataRowState.Detached) {
                            MftDBDataSet.DBConfig.AddDBConfigRow(DBConfigRow);
                        }
                        // The dataset is saved and the entities connection refreshed after the row
                        // is in the table, so both reflect the connection that just opened.
                        UpdateDataset();
                        UpdateEntitiesConnection(); 
                        // This is the place where the database update can run so the foreign keys work.  
                        // Update the mft database (DatabaseVersion table) to the current version. 
                        await UpdateDatabaseVersionAsync();
       
                        // Clearing the error here marks success, even though earlier passes of the
                        // loop may have set it.
                        response.MELRADEXEx = null;

                        if(IsNewMRU) { // if the connection was to a new database .....  
                            // The instance Source is used when it is non-blank; otherwise the
                            // "source" system configuration value is used. Agent setup only
                            // happens when the chosen value is non-blank.
                            if(!string.IsNullOrWhiteSpace(((string.IsNullOrWhiteSpace(Source)) ? this.GetSystemConfigurationValue("source").ToString() : Source))) {
                                // The agent counts as enabled when "agentenabled" is "1" or "true"
                                // in any case, or when it is empty.
                                if(this.GetSystemConfigurationValue("agentenabled").ToLower() == "1" || this.GetSystemConfigurationValue("agentenabled").ToLower() == "true" || this.GetSystemConfigurationValue("agentenabled") == "") {
                                    // The agent-running row is read under Snapshot isolation,
                                    // without the entity MFT functions.
                                    using(var EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.Snapshot, useEntityMFTFunctions: false)) {
                                        var EntitiesContext = EntitiesWrapper.MFTEntities;
                                        var AgentRunningRowWhere = EntitiesContext.AgentRunnings.Where(ar => ar.ServerId == SourceAgentId);
                                        decimal LastRunContinuumId = AgentRunningRowWhere.Select(ar => ar.LastRunContinuumId).FirstOrDefault();
                                        // FirstOrDefault gives 0 when this server has no
                                        // AgentRunning row. That 0 is replaced by 1, so the
                                        // continuum date lookup always receives a real id.
                                        LastRunContinuumId = (LastRunContinuumId == 0) ? 1 : LastRunContinuumId;
                                        DateTime LastRunContinuumDate = (await EntitiesWrapper.GetContinuumDateAsync(EntitiesContext, LastRunContinuumId))["LocalDateTime"].ToDateTime();
                                        var AgentRunningRow = AgentRunningRowWhere.FirstOrDefault();
                                        // A row is added to the context only when none exists for
                                        // SourceAgentId. It starts disabled and not running, with
                                        // last-run UTC and local dates set one day back.
                                        if(AgentRunningRow == null) {
                                            EntitiesContext.AgentRunnings.Add(new AgentRunning() {
                                                ServerId = SourceAgentId,
                                                LastRunContinuumId = LastRunContinuumId,
                                                LastRunContinuumDate = LastRunContinuumDate,
                                                Enabled = 0,
                                                LastRunUtcDate = DateTime.UtcNow.AddDays(-1),
                                                LastRunStartUtcDate = DateTime.UtcNow,
                                                Running = 0,
                                                AutoRestart = 0,
                                                LastRunId = 0,
                                                LastRunContinuumIdQueued = 0,
                                                LastRunLocalDate = DateTime.Now.AddDays(-1)
                                            });
                                        }
                                    }
                                }
                            }
                        }
                        // Success returns from inside the using block, so the SqlConnection is
                        // disposed on the way out.
                        return response;
                    }
                } catch(Exception ex) {
                    // Unexpected exceptions on any pass end the loop without a retry. They are
                    // written to the event log as a Critical database error.
                    response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, ex, 0, "Unable to open database. ", SPIBase.EventSeverity.Critical, SPIBase.EventCategory.Database);
                    using(var me = new SPIBaseW(SPIBaseSource.cSPI)) {
                        me.SPI_LogEvent(response.MELRADEXEx.ToString(), EventLogEntryType.Error);
                    }
                    return response;
                }
            }
        }
    }
}
