/*
 * Opens the hub SQL Server database chosen by an MRU item, or the most recently used configuration
 * row when none is given, and prepares this instance to use it. It picks or builds a configuration
 * row, recovers stored credentials with a machine certificate or symmetric translation, and builds
 * and tests a connection string, retrying connection-level failures for a while. It then reads the
 * stored schema version, runs the version conversion chain under an upgrade marker held in the
 * control values, and settles the hub identity against the Server and HubControl tables. Once the
 * history databases have opened, it updates the configuration file and rebuilds the MRU list.
 * Errors are returned in the response rather than thrown, and the prior connection string is put
 * back when the open fails.
 */
using System;
using System.Linq;
using LandaRia;
using SPIStdEnumLib;
using WelreRix;
using System.Threading.Tasks;

using System.IO;
using System.Data.SqlClient;
using System.Data.Entity;
using System.Transactions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Data;
using SPICryptoLib;
using SPIStdBaseWLib;
using SPIComConfigLib;

using MFTDbHistoryLib;

namespace MFTDbHubLib
{
public partial class MFTDbHub
{
    /// <summary>
    /// Returns a response whose MELRADEXEx is null on success. Every SPIException raised inside is
    /// caught and stored there, and any other exception is wrapped. Instance state (_HubId,
    /// _HubName, DBProviderConnectionString, m_RegisterKey, m_LastConfigOpened and the MRU list)
    /// changes as the steps run.
    /// </summary>
    public async Task<InitializeHubDBResponse> InitializeHubDBAsync( DbMRUItem MRUItem, InitializeHubDBOptions Options )
    {
        // Saved so the finally block can put the connection string back when the open fails,
        // leaving the previous database in use.
        String PriorConnectionString = DBProviderConnectionString ?? "";
        InitializeHubDBResponse IHR = new InitializeHubDBResponse();
        bool UpgradeFlagSet = false;
        // The trace handle is released by SPIExit in the finally block on every exit path,
        // including the early returns.
        int iTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".InitializeHubDBAsync");

        try
        {
            // Cleared before anything else so a failed open does not leave the identifier of the
            // previously opened database.
            _DBGuid = Guid.Empty;

            if ((DBProviderName??String.Empty).Length == 0)
                throw new ApplicationException("You cannot access the database before setting DBProviderName.");

            // The configuration dataset is loaded lazily on first use; every later lookup in this
            // method reads MftDBDataSet.
            if (MftDBDataSet == null) LoadMFTDbConfig();

            MftDBConfig.DBConfigRow DBConfigRow = null;

            if (MRUItem != null)
            {
                // Null registers become empty strings so the emptiness test and the prefix check
                // further down can read them without null checks.
                MRUItem.Register1 = MRUItem.Register1??"";
                MRUItem.Register2 = MRUItem.Register2??"";

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Attempting to open: " + MRUItem.ToString(), true);
                            
                // Looks the item up by DBConfigId. When no row matches, the new row built below is
                // still detached and is only added to the table near the end of the method.
                DBConfigRow = MftDBDataSet.DBConfig.Where(m => m.DBConfigId == MRUItem.DBConfigId).FirstOrDefault();
                if (DBConfigRow == null)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("MRUItem.DBConfigId={0} was not found in the database configuration file. ", MRUItem.DBConfigId), true);

                    // An MRU item missing from the config file opens through a new row built
                    // from the item, added to the file once the open succeeds. It uses the
                    // default machine-certificate lookup.
                    DBConfigRow = MftDBDataSet.DBConfig.NewDBConfigRow(); 
                    // Same default certificate lookup as the fallback applied to existing rows
                    // further down: a subject distinguished name built from the local computer
                    // name.
                    DBConfigRow.CertFindType = (int)X509FindType.FindBySubjectDistinguishedName;
                    DBConfigRow.CertMatchValue = String.Format("CN={0}, O=Example Vendor","SPIMFT-" + MachineName.LocalMachine.ComputerName);
                    DBConfigRow.DatabaseName = MRUItem.DatabaseName;
                    DBConfigRow.DBConfigId = MRUItem.DBConfigId;
                    DBConfigRow.FailoverPartner = "";
                    DBConfigRow.Flags = 0;
                    DBConfigRow.HubId = MRUItem.HubId;
                    DBConfigRow.HubName = MRUItem.HubName;
                    DBConfigRow.LastAccess = MRUItem.LastAccess;
                    DBConfigRow.Register1 = MRUItem.Register1;
                    DBConfigRow.Register2 = MRUItem.Register2;
                    DBConfigRow.SQLInstanceName = MRUItem.SQLInstanceName;
                    DBConfigRow.SqlOnlyForHub = MRUItem.SqlOnlyForHub;
                }
            }
            else
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Opening the last database accessed. ", true);
                            
                var query = MftDBDataSet.DBConfig;
                // With no MRU item, the row with the newest LastAccess is chosen. An empty table
                // yields null and fails at the next check.
                DBConfigRow = query.OrderByDescending(m => m.LastAccess).FirstOrDefault();
            }
            
            if (DBConfigRow == null)
                throw new SPIException(SPIBaseSource.cSPI, null, 0, "No database has been configured. ", 
                    SPIBase.EventSeverity.ErrorCritical, SPIBase.EventCategory.Data);

            // Rows read from the file can hold null registers, so they are normalized here in the
            // same way as the MRU item.
            DBConfigRow.Register1 = DBConfigRow.Register1 ?? "";
            DBConfigRow.Register2 = DBConfigRow.Register2 ?? "";

            // A row that lacks either cert setting falls back to the machine-name subject lookup,
            // so the certificate branch always has a find type and a match value.
            if (DBConfigRow.IsCertMatchValueNull() || (DBConfigRow.CertMatchValue??String.Empty).Length == 0 ||
               DBConfigRow.IsCertFindTypeNull())
            {
                DBConfigRow.CertFindType = (int)X509FindType.FindBySubjectDistinguishedName;
                DBConfigRow.CertMatchValue = String.Format("CN={0}, O=Example Vendor", "SPIMFT-" + MachineName.LocalMachine.ComputerName);
            }

            string varDBUser = "";
            String varDBPwd = "";
            bool RetryOpenDB = false;
            // The retry deadline is fixed once, before the retry label, so retries never extend
            // it. Failed opens keep retrying for at most about four minutes from this point.
            DateTime ExpireRetryTime = DateTime.UtcNow.AddMinutes(4.0);

        // Each retry comes back here and rebuilds everything from the credentials onward,
        // re-checking program termination first.
        RetryOpenDBAgain:

            DBProviderConnectionString = "";

            // Checked on every attempt so a shutdown during the retry loop ends the open with a
            // log-only error instead of another wait.
            if (SPIBaseSource.cSPI.SPI_TerminateProgram)
            {
                IHR.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, "Program is terminating.", 
                    SPIBase.EventSeverity.ErrorLogOnly, SPIBase.EventCategory.System);

                return IHR;
            }

            // Credentials are decoded only when Register1 is non-empty and the caller is the hub
            // program or the row is not limited to the hub. Otherwise both stay empty and the
            // connection uses integrated security.
            if (!String.IsNullOrEmpty(DBConfigRow.Register1))
            {
                if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.SPIMFTHub || DBConfigRow.SqlOnlyForHub == false)
                {
                    // The prefix selects certificate-based (asymmetric) decryption; registers
                    // without it go through symmetric translation instead.
                    if (DBConfigRow.Register1.StartsWith("*7"))
                    {
                        X509FindType XFT =  (X509FindType)DBConfigRow.CertFindType;
                        String XFV = DBConfigRow.CertMatchValue;

                        // A stored find type of FindByTimeExpired is not used as a search. It is
                        // replaced by the default subject distinguished name lookup built from the
                        // computer name.
                        if (XFT == X509FindType.FindByTimeExpired)
                        {
                            String MachineName = "SPIMFT-" + SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
                            XFT = X509FindType.FindBySubjectDistinguishedName;
                            XFV = String.Format("CN={0}, O=Example Vendor", MachineName);
                        }

                        // Searches only the local machine certificate store, so the certificate
                        // must be installed for the machine rather than for the user.
                        var cert = CertificateCreator.FindCert(StoreLocation.LocalMachine, XFV, XFT);

                        if (cert == null) 
                            throw new SPIException( SPIBaseSource.cSPI, null, 0, "The required Hub database certificate was not found. " + 
                                                "Create a new certificate by starting the Desktop as Administrator and " +
                                                "re-opening your database explicitly or create a new database. You will need to provide new credentials " +
                                                "for your database to trigger creating the certificate. Multiple Hub configurations may need to import " +
                                                "the required certificate. ",
                                                SPIBase.EventSeverity.ErrorCritical, SPIBase.EventCategory.Data);

                        // The private key is kept in m_RegisterKey as XML including private
                        // parameters. It is passed on to OpenAllHistoryDatabasesAsync further down
                        // along with the decoded credentials.
                        m_RegisterKey = cert.GetRSAPrivateKey().ToXmlString(true);

                        using (var asymCrypto = new SPICrypto.Asymmetric())
                        {
                            // Substring(2) strips the two-character prefix, and the remainder is
                            // treated as Base64 ciphertext. Register2 is assumed to carry the same
                            // prefix, since it is stripped the same way.
                            varDBUser = asymCrypto.Decrypt(new SPICrypto.Data(){ Base64 = DBConfigRow.Register1.Substring(2) }, m_RegisterKey).Text;

                            varDBPwd = asymCrypto.Decrypt(new SPICrypto.Data(){ Base64 = DBConfigRow.Register2.Substring(2) }, m_RegisterKey).Text;
                        }
                    }
                    else
                    {
                        // Registers without the prefix are translated symmetrically, each register
                        // with its own second argument.
                        varDBUser = SPICrypto.Symmetric.TranslateFrom(DBConfigRow.Register1, 1);
                        varDBPwd = SPICrypto.Symmetric.TranslateFrom(DBConfigRow.Register2, 2);
                    }
                }
            }

            // MARS and asynchronous processing are enabled on the connection, with two reconnect
            // retries and a 30-second connect timeout.
            var connectionStringBuilder = new SqlConnectionStringBuilder()
            {
                ApplicationName = "EntityFramework",
                DataSource = DBConfigRow.SQLInstanceName,
                FailoverPartner = DBConfigRow.FailoverPartner??"",
                InitialCatalog = DBConfigRow.DatabaseName,
                MultipleActiveResultSets = true,
                AsynchronousProcessing = true,
                ConnectRetryCount = 2,
                ConnectTimeout = 30
            };

            // ENABLE SQL Server 2019 ENCRYPTION HERE
            if ((Options & InitializeHubDBOptions.EncryptConnectionStrict) != 0 ||
                (Options & InitializeHubDBOptions.EncryptConnectionMandatory) != 0 )
            {
                // Strict or mandatory encryption forces Encrypt on, and the optional flag forces
                // it off. With none of these flags, the builder's defaults for Encrypt and
                // TrustServerCertificate are left as they are.
                connectionStringBuilder.Encrypt = true;
                connectionStringBuilder.TrustServerCertificate = (Options & InitializeHubDBOptions.TrustServerCertificate) != 0;
            }
            else if ((Options & InitializeHubDBOptions.EncryptConnectionOptional) != 0)
            {
                connectionStringBuilder.Encrypt = false;
                connectionStringBuilder.TrustServerCertificate = (Options & InitializeHubDBOptions.TrustServerCertificate) != 0;
            }

            // The pool limit is raised to 1000 connections for this connection string.
            connectionStringBuilder.MaxPoolSize = 1000;
            EntityHelper.DisableTransparentNetworkIPResolution(connectionStringBuilder);

            // The password alone decides the authentication mode: any non-empty password switches
            // to SQL authentication with the decoded user, and an empty one selects Windows
            // integrated security.
            if ((varDBPwd??String.Empty).Length > 0)
            {
                connectionStringBuilder.IntegratedSecurity = false;
                connectionStringBuilder.UserID = varDBUser;
                connectionStringBuilder.Password = varDBPwd;
            }
            else
            {
                connectionStringBuilder.IntegratedSecurity = true;
            }

            // Stored before the version read because ControlValueGetAsync and the other instance
            // calls below take no connection string argument.
            DBProviderConnectionString = connectionStringBuilder.ConnectionString;

            int XferDBVersion = 0;
            bool ConnectionWarmedUp = false;
            SPIException ConnectionEx = null;

            // A plain SqlConnection is opened first so that connection failures surface as
            // SqlException, which is the exception type that decides whether to retry.
            try
            {
                using (SqlConnection connection = new SqlConnection(DBProviderConnectionString))
                {
                    await connection.OpenAsync();

                    ConnectionWarmedUp = true;
                }

                // A missing MftDBVersion control value reads as 0. If this read fails after the
                // open succeeded, ConnectionWarmedUp is already true, so execution continues with
                // version 0 into the uninitialized-database check.
                XferDBVersion = await ControlValueGetAsync("MftDBVersion", 0);
            }
            catch (SqlException SqlEx)
            {
                ConnectionEx = new SPIException(SPIBaseSource.cSPI, SqlEx, 0, "Unable to open database.",
                                                 SPIBase.EventSeverity.ErrorCritical, SPIBase.EventCategory.Data);

                // Retries only SQL errors of class 20 or higher, only when the caller asked for
                // retries, and only before the four-minute deadline. For example, a class 14 login
                // failure is reported at once.
                RetryOpenDB = SqlEx.Class >= 20 && (Options & InitializeHubDBOptions.RetryFailedDBOpen) != 0 && DateTime.UtcNow < ExpireRetryTime;
            }
            catch (Exception OpenEx)
            {
                ConnectionEx = new SPIException(SPIBaseSource.cSPI, OpenEx, 0, "Unable to open database.",
                                                 SPIBase.EventSeverity.ErrorCritical, SPIBase.EventCategory.Data);
                // Exceptions that are not SQL exceptions are never retried.
                RetryOpenDB = false;
            }

            if (!ConnectionWarmedUp) 
            {
                if (RetryOpenDB)
                {
                    // Blocks the current thread for 10 seconds, then jumps back to rebuild the
                    // connection string and try again.
                    System.Threading.Thread.Sleep(10000);
                    goto RetryOpenDBAgain;
                }

                // The last connection error is attached as the inner exception so its detail
                // reaches the event log.
                throw new SPIException(SPIBaseSource.cSPI, ConnectionEx, 0, String.Format("The database ({0}, {1}) does not exist or cannot be opened. ", DBConfigRow.SQLInstanceName, DBConfigRow.DatabaseName), 
                                                 SPIBase.EventSeverity.ErrorCritical, SPIBase.EventCategory.Data);
            }


            // Version 0 means the database is either empty or belongs to something else. Any user
            // table whose name does not start with 'sys' is taken as a foreign schema; with none,
            // the caller is told to run the initialize action.
            if (XferDBVersion == 0)
            {
                using (SqlConnection connection = new SqlConnection(DBProviderConnectionString))
                {
                    await connection.OpenAsync();

                    using (SqlCommand command = new SqlCommand("select count(*) from sys.Tables where type='U' and name not like 'sys%'", connection))
                    {
                        if (Convert.ToInt32(await command.ExecuteScalarAsync()) > 0)
                            throw new System.ApplicationException(String.Format("The database ({0}, {1}) does not appear to be a SureSync MFT database. ", DBConfigRow.SQLInstanceName, DBConfigRow.DatabaseName));
                    }
                }

                throw new SPIException(SPIBaseSource.cSPI, null, 0, String.Format("The database ({0}, {1}) is not initialized. ", DBConfigRow.SQLInstanceName, DBConfigRow.DatabaseName) + Environment.NewLine + 
                                                "Use the 'Initialize an empty MFT Hub database' action to initialize this empty database. ",
                                                 SPIBase.EventSeverity.Error, SPIBase.EventCategory.None);
            }


            // Taken from the configuration row for now; it may be replaced after the Server
            // records are read below.
            _HubId = DBConfigRow.HubId;

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("HubId set to {0:n0}", _HubId), true);
            
                        
            // Check for HistoryUpdate interruption...

            String HistoryUpdateControlValue = await ControlValueGetAsync("HistoryUpdate", "");
            
            // A non-empty HistoryUpdate value marks an interrupted history modification, and the
            // database is refused until that operation finishes.
            if (!String.IsNullOrEmpty(HistoryUpdateControlValue))
            {
                throw new SPIException(SPIBaseSource.cSPI, ConnectionEx, 0, 
                                                String.Format("The database ({0}, {1}) has History being modified on {2}. ", 
                                                       DBConfigRow.SQLInstanceName, DBConfigRow.DatabaseName, HistoryUpdateControlValue) +
                                                "That operation must completed before the Hub service can start. ",
                                                SPIBase.EventSeverity.ErrorCritical, SPIBase.EventCategory.Configuration);
            }


            // TEMPORARY WORK-AROUND - add the UNIQUE constraint on the RuleSet containing folderId and rulesetname 
            // The query also fixes the problem where some databases were accidentally initialized with the wrong initialization
            // script which only happened to impact SPIMFT AWS planning databases.

            if (XferDBVersion == 74 || XferDBVersion == 75 || XferDBVersion == 76)
            {
                // Applies only to versions 74 to 76. If the RuleSets index IX_FolderId_RuleSetName
                // is missing, DBInitialize.sql from the application folder is run against the
                // database.
                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    var XEntities1 = EntitiesWrapper.MFTEntities;

                    var QueryResults = SqlQuery<int>(XEntities1, @"SELECT COUNT(*) as index_count FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.RuleSets') AND name='IX_FolderId_RuleSetName' ");

                    // An empty result set is treated the same as a zero count.
                    if (QueryResults.Count == 0 || QueryResults[0] == 0)
                    {
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Repairing DB by adding scripts. ", true);
                        
                        string ScriptSQL = System.IO.File.ReadAllText(SPIBaseSource.cSPI.SPI_GetAppPath() + "DBInitialize.sql");
                        await ExecuteSQLScriptAsync(ScriptSQL, XEntities1);
                    }
                }
            }

            // Dependent upon where we are in the DB upgrade process the following may change...

            if (XferDBVersion != CurrentMftDbVersion)
            {
                // DBDateZero is the fallback when no UpgradeStartTime is stored, which reads as no
                // upgrade in progress.
                DateTime UpgradeStartTime = SPIBase.DBDateZero;

                UpgradeStartTime = await ControlValueGetAsync("UpgradeStartTime", UpgradeStartTime);

                // Some programs like the desktop are able to accept a prior version and require the move
                // forward to be a manual step...

                if ((Options & InitializeHubDBOptions.AcceptPriorVersion) == 0)
                {
                    // An upgrade stamp newer than one day blocks the open unless in debug mode.
                    // For example, a stamp three hours old blocks, while one 30 hours old is
                    // treated as abandoned and taken over.
                    if (UpgradeStartTime > DateTime.UtcNow.AddDays(-1) && SPIBaseSource.cSPI.DebugMode == false)
                        throw new SPIException(SPIBaseSource.cSPI, ConnectionEx, 0, 
                                                String.Format("The database ({0}, {1}) is being upgraded by another program and cannot be opened at this time. ", DBConfigRow.SQLInstanceName, DBConfigRow.DatabaseName) +
                                                String.Format("The upgrade started {0:yyyy-MM-dd HH:mm:ss}. ", UpgradeStartTime.ToLocalTime()),
                                                SPIBase.EventSeverity.ErrorCritical, SPIBase.EventCategory.Configuration);


                    // Stamps the upgrade start and sets the flag so the finally block resets the
                    // stamp to DBDateZero however the method exits.
                    UpgradeStartTime = DateTime.UtcNow;
                    await ControlValueSetAsync("UpgradeStartTime", UpgradeStartTime);

                    UpgradeFlagSet = true;
                }


                // Any work done to the Hub database must also be done against both the MFT..hubdb@HubName and the
                // MFT..hubHistDB@<HubName> or the associated MFT..histDB@<HubName> in the case of the SPIMFTDATA database type.

                // *********************************************************************************

                if (XferDBVersion == 66)
                    if (await ConvertDatabase66to67Async()) XferDBVersion = 67;

                // Each step runs only if the previous one left the version at its source number. A
                // step that returns false stops the chain at that version, which the compatibility
                // check below then rejects. For example, 70 becomes 71, then 72, then 73 in one
                // call.
                if (XferDBVersion == 67)
                    if (await ConvertDatabase67to68Async()) XferDBVersion = 68;

                if (XferDBVersion == 68)
                    if (await ConvertDatabase68to69Async()) XferDBVersion = 69;

                if (XferDBVersion == 69)
                    if (await ConvertDatabase69to70Async()) XferDBVersion = 70;

                if (XferDBVersion == 70)
                    if (await ConvertDatabase70to71Async()) XferDBVersion = 71;

                if (XferDBVersion == 71)
                    if (await ConvertDatabase71to72Async()) XferDBVersion = 72;

                if (XferDBVersion == 72)
                    if (await ConvertDatabase72to73Async()) XferDBVersion = 73;

                // With AcceptPriorVersion, a database that reaches 73 returns a successful
                // response here. The steps after this point are skipped: the later conversions,
                // the LastAccess update, hub identity resolution, history opening and the
                // configuration and MRU updates.
                if (XferDBVersion == 73 && (Options & InitializeHubDBOptions.AcceptPriorVersion) != 0)
                {
                    // do not update the hub version to the current version until the header has been
                    // processed; this is an important feature of how the history database structure
                    // is updated to be consistent with the hub

                    XferDBVersion = 74;

                    return IHR;
                }

                // Versions 74 and above continue converting one step at a time up to 81, including
                // when AcceptPriorVersion is set.
                if (XferDBVersion == 74)
                    if (await ConvertDatabase74to75Async()) XferDBVersion = 75;

                if (XferDBVersion == 75)
                    if (await ConvertDatabase75to76Async()) XferDBVersion = 76;

                if (XferDBVersion == 76)
                    if (await ConvertDatabase76to77Async()) XferDBVersion = 77;

                if (XferDBVersion == 77)
                    if (await ConvertDatabase77to78Async()) XferDBVersion = 78;

                if (XferDBVersion == 78)
                    if (await ConvertDatabase78to79Async()) XferDBVersion = 79;

                if (XferDBVersion == 79)
                    if (await ConvertDatabase79to80Async()) XferDBVersion = 80;

                if (XferDBVersion == 80)
                    if (await ConvertDatabase80to81Async()) XferDBVersion = 81;

                // ********************************
                // Do NOT change the version level here because the Database Maintenance Assistant
                // must be able to find all HUB and HubHist databases in the proper incremental 
                // merge order to successfully maintain all HubHist databases.


                if (XferDBVersion != CurrentMftDbVersion)
                {
                    // Raised whenever the chain did not end at CurrentMftDbVersion, including
                    // versions below 66, above 81 or stopped by a failed step.
                    throw new SPIException(SPIBaseSource.cSPI, null, 0, String.Format("The database ({0}, {1}) is not at a compatible version level. ", DBConfigRow.SQLInstanceName, DBConfigRow.DatabaseName),
                                                SPIBase.EventSeverity.ErrorCritical, SPIBase.EventCategory.Data);
                }

            } // END: if (DBVersion != CurrentMFTDBVersion)...



            // Stamped in memory so this row sorts first in the MRU list rebuilt below.
            DBConfigRow.LastAccess = DateTime.UtcNow;
            m_LastConfigOpened = DBConfigRow;

            // Support multiple hubs against one configuration file; in this case the last program
            // to open the same database must have agreement as value value of HubId but the HubName
            // is solely used or informational purposes.

            if (DBConfigRow.HubId == 0 || String.IsNullOrEmpty(DBConfigRow.HubName))
            {
                // Reads every Server record with a non-zero HubId. None: the local computer name
                // becomes HubName and HubId is kept. One: that record is used. Several: the one
                // named after this computer wins, otherwise the first returned.
                using (MFTEntitiesWrapper OpenHubEntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    var ZeroHubIds = from h in OpenHubEntitiesWrapper.MFTEntities.Servers where h.HubId != 0 select h;

                    var HubIdRecords = ZeroHubIds.Select(h => new {h.ServerName, h.HubId}).ToList();

                    if (HubIdRecords.Count == 0)
                    {
                        DBConfigRow.HubName = MachineName.LocalMachine.ComputerName;
                    }
                    else if (HubIdRecords.Count == 1)
                    {
                        DBConfigRow.HubName = HubIdRecords[0].ServerName;
                        DBConfigRow.HubId = HubIdRecords[0].HubId;
                    }
                    else // prefer the first of that name if the tie-breaker is required
                    {
                        // The comparison is case-insensitive because both sides are upper-cased.
                        var PreferHubId = HubIdRecords.Where(h => h.ServerName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper).FirstOrDefault();
                       
                        if (PreferHubId != null)
                        {
                            DBConfigRow.HubName = PreferHubId.ServerName;
                            DBConfigRow.HubId = PreferHubId.HubId;
                        }
                        else
                        {
                            DBConfigRow.HubName = HubIdRecords[0].ServerName;
                            DBConfigRow.HubId = HubIdRecords[0].HubId;
                        }
                    }
                }

                // Refreshed so the HubControl lookup below uses the resolved identity.
                _HubId = DBConfigRow.HubId;
            }


            // If there is still a mis-match between DBConfigRow.HubId (that is there is no match between the Server records
            // and the HubId returned by the previous query - this code re-reads the Server record which was just written to
            // cure the problem.

            using (MFTEntitiesWrapper OpenHubEntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
            {
                var XEntities1 = OpenHubEntitiesWrapper.MFTEntities;

                // Read without tracking because only its ServerId is needed. A missing HubControl
                // or Server record fails the open.
                var HubRecord = XEntities1.HubControls
                    .AsNoTracking()
                    .Where(h => h.HubId == this.HubId)
                    .FirstOrDefault();

                if (HubRecord == null) 
                    throw new ApplicationException(String.Format("Failed to find the HubControl record for HubId={0:n0}. ", this.HubId));

                // Loaded with tracking so a HubId change on it can be saved.
                var ThisServer = XEntities1.Servers.Where(s => s.ServerId == HubRecord.ServerId).FirstOrDefault();

                if (ThisServer == null)
                    throw new ApplicationException(String.Format("Failed to find the Server record for ServerId={0:n0} for HubId={1:n0}. ", HubRecord.ServerId, this.HubId));
            
                // The hub name always comes from the Server record, whatever the configuration row
                // holds.
                _HubName = ThisServer.ServerName;

                // Rewrites the Server record's HubId when it differs, so the database and the
                // identity used in this session agree.
                if (ThisServer.HubId != this.HubId)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format(@"Changing HubId={0} to {1} for ServerId={2:n0}, {3}", ThisServer.HubId, this.HubId, ThisServer.ServerId, ThisServer.ServerName), true);

                    ThisServer.HubId = this.HubId;

                    await SaveChangesAsync(XEntities1);
                }
            }


            // History databases are opened only by the hub program. A false result returns before
            // the configuration file and MRU list are changed.
            if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.SPIMFTHub)
            {
                if (!await OpenAllHistoryDatabasesAsync(IHR, Options, DBConfigRow, m_RegisterKey, varDBUser, varDBPwd))
                    return IHR;
            }

            // A row built from an MRU item missing from the configuration file joins it once the
            // database has opened, so the MRU list and the saved file include it.
            if (DBConfigRow.RowState == DataRowState.Detached)
                MftDBDataSet.DBConfig.AddDBConfigRow(DBConfigRow);

            DateTime ExpireMRUDate = DateTime.UtcNow.AddYears(-1);

            // Eliminate the SPIMFT Hub config file when SPIMFT A9S config file is opened
            
            var List3 = MftDBDataSet.DBConfig.Where(m => m.SqlOnlyForHub == true && m != DBConfigRow).ToList();

            // Deletes every other row marked SqlOnlyForHub and saves the file. SaveMFTDbConfig is
            // called only in this case in this method.
            if (List3.Count > 0)
            {
                foreach (var Item2 in List3)
                    Item2.Delete();

                SaveMFTDbConfig();
            }

            if (DbMRUList != null)
            {
                // The MRU list is rebuilt from every configuration row, newest LastAccess first,
                // including the just-opened row.
                var List1 = MftDBDataSet.DBConfig
                    .OrderByDescending(m => m.LastAccess)
                    .Select(m => new DbMRUItem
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

                DbMRUList.Clear();

                // Ordinals are 1-based in recency order, so three rows get 1, 2 and 3 with the
                // newest at 1.
                for (int Ordinal = 1; Ordinal <= List1.Count; Ordinal = checked(Ordinal + 1))
                {
                    var Item2 = List1[Ordinal - 1];

                    // Entries for the opened hub show the name resolved from its Server record
                    // rather than the stored one.
                    if (Item2.HubId == HubId)
                        Item2.HubName = HubName;

                    Item2.Ordinal = Ordinal;

                    DbMRUList.Add(Item2);
                }
            }
        }
        catch (SPIException MELRADEXEx)
        {
            // Expected failures are handed back to the caller in the response instead of being
            // rethrown.
            IHR.MELRADEXEx = MELRADEXEx;
        }
        catch (Exception ex)
        {
            // Any other exception is wrapped with a generic open-failure message.
            IHR.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, true, ex, 0, "Unable to open the MFT database. ", 
                SPIBase.EventSeverity.Error, SPIBase.EventCategory.System);
        }
        finally
        {
            // Runs on success, failure and early return alike, so an interrupted upgrade does not
            // block other programs for a day.
            if (UpgradeFlagSet == true)
                await ControlValueSetAsync("UpgradeStartTime", SPIBase.DBDateZero);

            // On failure, the previous connection string is restored and the error is written to
            // the Windows event log.
            if (IHR.MELRADEXEx != null)
            {
                this.DBProviderConnectionString = PriorConnectionString;

                using (SPIStdBaseWLib.SPIBaseW temp1 = new SPIStdBaseWLib.SPIBaseW(SPIBaseSource.cSPI))
                    temp1.SPI_LogEvent(IHR.MELRADEXEx.ToString(), System.Diagnostics.EventLogEntryType.Error, 0);
            }

            // Closes the trace section opened at entry.
            SPIBaseSource.cSPI.SPIExit(iTrace);
        }

        // Reached after success or after an exception has been stored in the response; the early
        // returns above leave through the finally block too.
        return IHR;
    }
}
}
