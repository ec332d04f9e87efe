/*
 * Holds the hub's result types and its routines for assigning a new hub id, opening history
 * databases, and deleting root paths and rule sets along with their history data. Deleting a rule
 * set first checks that it is disabled and lists its root paths. It then deletes each root path
 * through DeleteRootPathFromDBAsync, stopping at the first error, clears queued scans in the
 * history database and removes the rule set row. Deleting a root path flags it, and possibly its
 * group, purges its rows from the history database, removes the records and then drops the volume
 * once no group refers to it. The delete routines report failures in their response objects rather
 * than throwing.
 */
namespace MFTDbHubLib
{
    // .NET Framework 4.8
    using System;
    using System.Threading.Tasks;
    using LandaRia;
    using System.Data.Entity;
    using System.Data;
    using System.Linq;
    using System.IO;
    using System.Collections.Generic;
    using System.Security.Principal;
    using SPIStdEnumLib;
    using SPICryptoLib;
    using System.Security.Cryptography;
    using SPIStdBaseWLib;
    using WelreRix;
    using MFTDbHistoryLib;
    using IxlaLia;
    using System.Data.SqlClient;
    public partial class MFTDbHub
    {
        public static int CurrentMftDbVersion { get; } = 81;

        /// <summary>
        /// The default SQL command timeout in seconds, for the Hub database.
        /// </summary>
        public static int DefaultTimeout = 300;

        /// <summary>
        /// Result of creating the hub database: an exception slot for failure plus flags telling
        /// which of the hub and history databases were newly created.
        /// </summary>
        public class CreateHubDatabaseResponse
        {
            public SPIException MELRADEXEx { get; set; }
            public bool HubDBCreated { get; set; }
            public bool HistoryDBCreated { get; set; }
        }

        public class ControlNumIncrementResponse
        {
            public long NewValue { get; set; }
            public long EndOfRange { get; set; }
        }

        /// <summary>
        /// HistoryErrors starts as an empty dictionary, so callers can add or enumerate entries
        /// without a null check. Each error is keyed by an int.
        /// </summary>
        public class InitializeHubDBResponse
        {
            public SPIException MELRADEXEx { get; set; }
            public bool DBUpgraded { get; set; }
            public bool AllHistoryDatabasesInitialized { get; set; }
            public Dictionary<int, SPIException> HistoryErrors { get; set; } = new Dictionary<int, SPIException>();
        }

        /// <summary>
        /// Returned by both delete routines. MELRADEXEx holds a failure or refusal of the delete
        /// itself. HistorySPIEx holds a history database initialization failure, which
        /// DeleteRootPathFromDBAsync records without stopping the delete.
        /// </summary>
        public class DeleteResponse
        {
            public SPIException MELRADEXEx { get; set; }
            public SPIException HistorySPIEx { get; set; }
        }

        // Creates a new hub record that identifies this hub's configuration.
        // Returns the newly created HubId.
        private async Task<short> ConfigureNewHubAsync(MftEntities EntitiesContext, short NewHubId, Server NewServer)
        {
            // RoutineIdx starts at 0 so that SPIExit in the finally block has a value even if
            // SPIEnter throws.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ConfigureNewHubAsync");

                // Generate a new hub id.
                if (NewHubId > 0)
                {
                    // A positive caller-supplied id is used as given, and both table lookups below
                    // are skipped.
                    NewServer.HubId = NewHubId;
                }
                else
                {
                    // Determine the largest hub id value being used by either Servers or HubControl.
                    NewServer.HubId = await EntityHelper.ExecuteLinqQueryAsync(() =>
                        EntitiesContext.HubControls.OrderByDescending(h => h.HubId)
                        .Select(h => h.HubId).FirstOrDefaultAsync(), "NewServer.HubId");

                    // Start with the first unused ID.
                    NewServer.HubId = checked((short)(NewServer.HubId + 1));

                    // Make sure the Servers table has an ID LARGER than what's in the HubControl table.
                    var LargestHubIdFromServers = await EntityHelper.ExecuteLinqQueryAsync(() =>
                        EntitiesContext.Servers.OrderByDescending(h => h.HubId)
                        .Select(h => h.HubId).FirstOrDefaultAsync(), "LargestHubIdFromServers");
                    // checked makes the increment throw OverflowException instead of wrapping when
                    // the largest id is already short.MaxValue (32767). An empty table yields 0
                    // from FirstOrDefaultAsync, so the candidate becomes 1.
                    LargestHubIdFromServers = checked((short)(LargestHubIdFromServers + 1));
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("NewServer.HubId={0:n0}, LargestHubIdFromServers={1:n0} ",
                        NewServer.HubId, LargestHubIdFromServers));
                    // The larger candidate wins. For example, a HubControl maximum of 3 and a
                    // Servers maximum of 5 give candidates 4 and 6, so the new hub gets 6.
                    if (LargestHubIdFromServers > NewServer.HubId) NewServer.HubId = LargestHubIdFromServers;
                }

                // Selecting true and taking FirstOrDefaultAsync yields true if any HubControl row
                // has IsHub set and false if none does, without loading whole rows.
                bool OtherHubsPresent = await EntityHelper.ExecuteLinqQueryAsync(() =>
                    EntitiesContext.HubControls.Where(h => h.IsHub).Select(h => true).FirstOrDefaultAsync(),
                        "OtherHubsPresent");

                // Update the SQL information for this Server row.
                HubControl c = new HubControl();

                c.AlterDate = DateTime.UtcNow;
                c.HubId = NewServer.HubId;
                c.HubDBGuid = HubDBGuid;
                c.Flags = 0;
                c.IsActive = false;		// The service restarted, so nothing is working yet.
                // The first hub to register becomes both group master and hub master. A hub added
                // when another IsHub row exists becomes neither.
                c.IsGroupMaster = !OtherHubsPresent;
                c.IsHubMaster = !OtherHubsPresent;
                c.IsHub = true;
                c.ServerId = NewServer.ServerId;
                c.ServerName = NewServer.ServerName;

                // Initial dimension values.
                c.RuleSetInstanceIdNext = 1;

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(c.ToString());

                // The row is only added to the context. The method never saves, so the row reaches
                // the database only when EntitiesContext is saved later.
                EntitiesContext.HubControls.Add(c);
                return NewServer.HubId;
            }
            catch (Exception ex)
            {
                // Passes the exception to SPI_AssertErrAttach, then rethrows it with throw; so the
                // caller receives the original exception and stack trace.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }  // MFTDbHub.ConfigureNewHubAsync

        /// <summary>
        /// Writes the message without checking LogIsActive, unlike the other log calls in this
        /// file.
        /// </summary>
        private void TraceDBLog(string Msg)
        {
            // Log the message.
            SPIBaseSource.cSPI.cSPILog.InsertMsg(Msg);
        }

        /// <summary>
        /// Gets the MFTDBHistory object for the specified historical database.
        /// </summary>
        /// <param name="DbId"></param>
        public async Task<MFTDBHistory> GetHistoryClassAsync(int DbId)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".GetHistoryClassAsync");

                // The object is built for any DbId, but only DbId 0 is initialized here, with
                // empty server, database and credential strings. Any other id is returned without
                // InitializeHistoryDBAsync being called.
                MFTDBHistory cDBHist = new MFTDBHistory(SPIBaseSource.cSPI, HubId, HubDBGuid, DbId);
                MFTDBHistory.InitializeHistoryDBResponse InitResponse = null;
                if (DbId == 0)
                {
                    InitResponse = await cDBHist.InitializeHistoryDBAsync(MFTDBHistory.InitializeHistoryDBOptions.None, "", "", "", "", "");
                }

                // Did something bad happen?
                if (InitResponse != null && InitResponse.MELRADEXEx != null) throw InitResponse.MELRADEXEx;

                return cDBHist;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }  // MFTDbHub.GetHistoryClassAsync

        /// <summary>
        /// Deletes the specified Root Path and its History, and removes an unused Root Group and Volume.
        /// </summary>
        /// <param name="RootPathId"></param>
        /// <returns></returns>
        public async Task<DeleteResponse> DeleteRootPathFromDBAsync(Guid RootPathId)
        {
            // Response is created before the try block, so every exit, including the catch,
            // returns this same object with at most its exception fields set.
            DeleteResponse Response = new DeleteResponse();
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteRootPathFromDBAsync");

                // 1. Delete the Root Path record.
                RootPath RootRecord = null;
                // This first context covers the root path, group and history cleanup. It is
                // disposed in the finally block before a second context checks the volume.
                var EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                try
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities; 
                    RootRecord = await EntityHelper.ExecuteLinqQueryAsync(() =>
                            EntitiesContext.RootPaths.Where(m => m.RootPathId == RootPathId).FirstOrDefaultAsync(), "RootRecord");

                    // A missing root path is reported in the response rather than thrown, and
                    // nothing else is touched.
                    if (RootRecord == null)
                    {
                        Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0,
                            string.Format("The RootPath record for RootPathId={0} was not found. ", RootPathId));
                        return Response;
                    }

                    RuleSet RuleSetRecord = await EntityHelper.ExecuteLinqQueryAsync(() =>
                        EntitiesContext.RuleSets.Where(m => m.RuleSetId == RootRecord.RuleSetId).FirstOrDefaultAsync(), "RuleSetRecord");

                    // Do not allow removing an Active rule set or Root Path.
                    if (RuleSetRecord != null && RuleSetRecord.IsEnabled && RootRecord.IsEnabled)
                    {
                        // The delete is refused only when both the rule set and the root path are
                        // enabled. A disabled rule set, a disabled root path or a missing rule set
                        // lets it go ahead.
                        Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0,
                            string.Format("The RootPath '{0}' must be disabled before it can be deleted. ", RootRecord.Path),
                                SPIBase.EventSeverity.eumWarningLight, SPIBase.EventCategory.eumAbortQuestion);
                        return Response;
                    }

                    // Mark the Root Path for removal.
                    RootRecord.Flags |= (int)RootPath.FlagValues.Deleting;
                    // The Deleting flag must be saved before the group check. The group query
                    // below reads the database and excludes flagged rows, so this root path no
                    // longer counts as active in its own group.
                    await SaveChangesAsync(EntitiesContext);

                    // See if the RootGroup record should be removed.
                    RootGroup RootGroupRecord = await EntityHelper.ExecuteLinqQueryAsync(() =>
                        EntitiesContext.RootGroups.Where(m => m.RootGroupId == RootRecord.RootGroupId).FirstOrDefaultAsync(), "RootGroupRecord");
                    if (RootGroupRecord != null)
                    {
                        // True if any root path in the group still lacks the Deleting flag. If
                        // none remain, the group is flagged Deleted and saved, and its row is
                        // removed only after the root path row is gone.
                        var AnyActiveRootsInGroup = await EntityHelper.ExecuteLinqQueryAsync(() =>
                            EntitiesContext.RootPaths.Where(m => m.RootGroupId == RootRecord.RootGroupId &&
                                ((m.Flags & (int)RootPath.FlagValues.Deleting) == 0)).Select(m => true).FirstOrDefaultAsync(), "AnyActiveRootsInGroup");
                        if (AnyActiveRootsInGroup == false)
                        {
                            RootGroupRecord.Flags |= (int)RootGroup.FlagValues.Deleted;
                            await SaveChangesAsync(EntitiesContext);
                        }
                    }

                    // Delete the history data of this Root Path.
                    MFTDBHistory clsHistory = null;
                    if (RuleSetRecord != null)
                    {
                        int DbId = RuleSetRecord.DbId;
                        // Read with AsNoTracking because the row is only used to open the history
                        // database and is never saved.
                        HistoryDatabase HistDBRecord = await EntityHelper.ExecuteLinqQueryAsync(() =>
                            EntitiesContext.HistoryDatabases.AsNoTracking().Where(m => m.DbId == DbId).FirstOrDefaultAsync(),
                                "HustDBRecord");
                        if (HistDBRecord != null)
                        {
                            clsHistory = new MFTDBHistory(SPIBaseSource.cSPI, HubId, HubDBGuid, DbId);
                            string UserName = "";
                            string Password = "";
                            // The first two characters of DBReg1 choose the scheme. With the "*7"
                            // marker, both DBReg1 and DBReg2 are Base64 after those two characters
                            // and are decrypted with m_RegisterKey. Otherwise each value goes
                            // through symmetric translation with its own key selector.
                            if (HistDBRecord.DBReg1.StartsWith("*7"))
                            {
                                using (SPICrypto.Asymmetric Crypto = new SPICrypto.Asymmetric())
                                {
                                    UserName = Crypto.Decrypt(new SPICrypto.Data() { Base64 = HistDBRecord.DBReg1.Substring(2) }, m_RegisterKey).Text;
                                    Password = Crypto.Decrypt(new SPICrypto.Data() { Base64 = HistDBRecord.DBReg2.Substring(2) }, m_RegisterKey).Text;
                                }
                            }
                            else
                            {
                                UserName = SPICrypto.Symmetric.TranslateFrom(HistDBRecord.DBReg1, (int)MFTDBHistory.EncryptKey.Private);
                                Password = SPICrypto.Symmetric.TranslateFrom(HistDBRecord.DBReg2, (int)MFTDBHistory.EncryptKey.PrivatePwd);
                            }
                            var InitStatus = await clsHistory.InitializeHistoryDBAsync(MFTDBHistory.InitializeHistoryDBOptions.None,
                                HistDBRecord.DBServer, HistDBRecord.DBFailoverServer, HistDBRecord.DBDatabase, UserName, Password);
                            // A history database that fails to initialize is recorded in
                            // HistorySPIEx and its cleanup is skipped, but the root path deletion
                            // still continues.
                            if (InitStatus.MELRADEXEx != null)
                            {
                                Response.HistorySPIEx = InitStatus.MELRADEXEx;
                                clsHistory = null;
                            }
                        }
                    }
                    // Skipped when the rule set, its HistoryDatabase row or the initialization is
                    // missing.
                    if (clsHistory != null)
                    {
                        // Data specific to this Root Path
                        using (var HistWrapper = clsHistory.CreateMFTHistoryEntitiesWrapper(IsolationLevel.ReadCommitted))
                        {
                            var HistContext = HistWrapper.MFTHistoryEntities;
                            // 1200 seconds, four times DefaultTimeout, applied to this history
                            // context only.
                            HistContext.Database.CommandTimeout = 1200;
                            // Removes queued actions that name this root path as destination or as
                            // source, then its delayed state scans, queued archive thins and
                            // checkpoints. Each statement runs as its own command with the id
                            // bound to @P0.
                            await clsHistory.ExecuteSqlCommandAsync(HistContext, "Delete QueuedActions Where DestRootPathId=@P0 ", 
                                RootRecord.RootPathId);
                            await clsHistory.ExecuteSqlCommandAsync(HistContext, "Delete QueuedActions Where SourceRootPathId=@P0 ", 
                                RootRecord.RootPathId);
                            await clsHistory.ExecuteSqlCommandAsync(HistContext, "Delete DelayedStateScans Where RootPathId=@P0 ", 
                                RootRecord.RootPathId);
                            await clsHistory.ExecuteSqlCommandAsync(HistContext, "Delete QueuedArchiveThins Where RootPathId=@P0 ",  
                                RootRecord.RootPathId);
                            await clsHistory.ExecuteSqlCommandAsync(HistContext, "Delete RootCheckpoints Where RootPathId=@P0 ", 
                                RootRecord.RootPathId);
                        }
                    }

                    // Remove the Root Path RECORD.
                    EntitiesContext.RootPaths.Remove(RootRecord);
                    // The root path row is removed only after the history cleanup. An exception
                    // there jumps to the catch below and leaves the row in place with its Deleting
                    // flag saved.
                    await SaveChangesAsync(EntitiesContext);

                    // Remove the RootGroup record and release association of the Group to the VolumeId and ServerId.
                    if (RootGroupRecord !=null && (RootGroupRecord.Flags & (int)RootGroup.FlagValues.Deleted) != 0)
                    {
                        // Only a group flagged Deleted above is removed. A group that still has
                        // active root paths keeps its row.
                        EntitiesContext.RootGroups.Remove(RootGroupRecord);
                        await SaveChangesAsync(EntitiesContext);
                    }
                }
                finally
                {
                    EntitiesWrapper?.Dispose();
                }

                // Determine if the volume and computer references can be released.
                EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                try
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    // RootRecord still holds VolumeId after its context was disposed. The volume
                    // row is deleted by raw SQL only when no RootGroup refers to it, and a group
                    // removed above no longer counts.
                    var VolumeHasReferences = await EntityHelper.ExecuteLinqQueryAsync(() =>
                        EntitiesContext.RootGroups.Where(m => m.VolumeId == RootRecord.VolumeId).Select(m => true).FirstOrDefaultAsync(), 
                            "VolumeHasReferences");
                    if (VolumeHasReferences == false)
                    {
                        await ExecuteSqlCommandAsync(EntitiesContext, "Delete Volumes Where VolumeId=@P0 ", RootRecord.VolumeId);
                    }
                }
                finally
                {
                    EntitiesWrapper?.Dispose();
                }

                return Response;
            }
            catch (Exception XC)
            {
                // Any exception from the lookups, history cleanup, saves or volume delete is
                // wrapped into MELRADEXEx and returned instead of thrown.
                Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, XC, 0, "Unable to delete Root Path");
                return Response;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }  // MFTDbHub.DeleteRootPathFromDBAsync

        /// <summary>
        /// Deletes the specified Rule Set and its Root Paths.
        /// </summary>
        /// <param name="RuleSetId"></param>
        /// <returns></returns>
        public async Task<DeleteResponse> DeleteRuleSetFromDBAsync(Guid RuleSetId)
        {
            DeleteResponse Response = new DeleteResponse();
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteRuleSetFromDBAsync");

                // Delete all Root Paths that reference this Rule Set.
                List<Guid> RootPathIdList = null;
                // The rule set is read with AsNoTracking and this context is disposed before the
                // root paths are deleted. Each DeleteRootPathFromDBAsync call opens its own
                // contexts.
                var EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                RuleSet RuleSetRecord;
                try
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    RuleSetRecord = await EntityHelper.ExecuteLinqQueryAsync(() =>
                        EntitiesContext.RuleSets.AsNoTracking().Where(m => m.RuleSetId == RuleSetId).FirstOrDefaultAsync(),
                            "RuleSetRecord");
                    if (RuleSetRecord == null)
                    {
                        Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0,
                            string.Format("The RuleSet record for RuleSetId={0} was not found. ", RuleSetId));
                        return Response;
                    }
                    // Checked before any root path is touched, so an enabled rule set leaves
                    // everything in place.
                    if (RuleSetRecord.IsEnabled)
                    {
                        Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0,
                            string.Format("The Rule Set '{0}' must be disabled before it can be deleted. ", RuleSetRecord.RuleSetName), 
                                SPIBase.EventSeverity.eumWarningLight, SPIBase.EventCategory.eumAbortQuestion); // Ask client to take action.
                        return Response;
                    }

                    // Only the ids are loaded. An empty list skips the loop, and the rule set
                    // itself is still deleted.
                    RootPathIdList = await EntityHelper.ExecuteLinqQueryAsync(() =>
                        EntitiesContext.RootPaths.AsNoTracking().Where(m => m.RuleSetId == RuleSetId).Select(m => m.RootPathId).ToListAsync(),
                            "RootPathIdList");
                }
                finally
                {
                    EntitiesWrapper?.Dispose();
                }

                // Remove all root paths within this rule set.
                DeleteResponse ResponseRP;
                // Root paths are deleted one at a time. The first MELRADEXEx stops the loop and
                // returns, leaving the rule set and the remaining root paths in place. A root
                // path's HistorySPIEx is not checked and is not copied into this response.
                foreach (Guid RootPathId in RootPathIdList)
                {
                    ResponseRP = await DeleteRootPathFromDBAsync(RootPathId);
                    if (ResponseRP.MELRADEXEx != null)
                    {
                        Response.MELRADEXEx = ResponseRP.MELRADEXEx;
                        return Response;
                    }
                }

                // Remove rule set data.
                EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted);
                try
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    // The private overload returns null when the HistoryDatabase row is missing or
                    // fails to initialize. In that case QueuedStateScans are not cleared, but the
                    // rule set row is still deleted below.
                    MFTDBHistory clsHistory = await GetHistoryClassAsync(RuleSetRecord.DbId, EntitiesContext);
                    if (clsHistory != null)
                    {
                        using (var HistWrapper = clsHistory.CreateMFTHistoryEntitiesWrapper(IsolationLevel.ReadCommitted))
                        {
                            var HistContext = HistWrapper.MFTHistoryEntities;
                            HistContext.Database.CommandTimeout = 1200;
                            await clsHistory.ExecuteSqlCommandAsync(HistContext, "Delete QueuedStateScans Where RuleSetId=@P0 ", RuleSetId);
                        }
                    }

                    // Raw SQL removes the rule set row after all of its root paths have been
                    // deleted above.
                    await ExecuteSqlCommandAsync(EntitiesContext, "Delete RuleSets Where RuleSetId=@P0 ", RuleSetId);
                }
                finally
                {
                    EntitiesWrapper?.Dispose();
                }

                return Response;
            }
            catch (Exception XC)
            {
                // As in DeleteRootPathFromDBAsync, the exception is returned in the response
                // rather than thrown.
                Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, XC, 0, "Unable to delete Root Path");
                return Response;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }  // MFTDbHub.DeleteRuleSetFromDBAsync()

        /// <summary>
        /// Constructs an MFTDBHistory object for the specified DB.
        /// </summary>
        private async Task<MFTDBHistory> GetHistoryClassAsync(int DbId, MftEntities EntitiesContext)
        {
            // Unlike the public overload, this one looks up the HistoryDatabase row, decodes its
            // stored credentials and initializes the object with the row's server, failover server
            // and database. Null means either no row or a failed initialization, and that error is
            // not kept.
            MFTDBHistory clsHistory = null;

            HistoryDatabase HistDBRecord = await EntityHelper.ExecuteLinqQueryAsync(() =>
                EntitiesContext.HistoryDatabases.AsNoTracking().Where(m => m.DbId == DbId).FirstOrDefaultAsync(),
                    "HustDBRecord");

            if (HistDBRecord != null)
            {
                clsHistory = new MFTDBHistory(SPIBaseSource.cSPI, HubId, HubDBGuid, DbId);
                string ServerName = "";
                string Password = "";
                // Uses the same two credential schemes as DeleteRootPathFromDBAsync. The first
                // decoded value is kept in ServerName and passed in the argument position that
                // DeleteRootPathFromDBAsync fills with UserName.
                if (HistDBRecord.DBReg1.StartsWith("*7"))
                {
                    using (SPICrypto.Asymmetric m_cCrypto = new SPICrypto.Asymmetric())
                    {
                        ServerName = m_cCrypto.Decrypt(new SPICrypto.Data() { Base64 = HistDBRecord.DBReg1.Substring(2) }, m_RegisterKey).Text;
                        Password = m_cCrypto.Decrypt(new SPICrypto.Data() { Base64 = HistDBRecord.DBReg2.Substring(2) }, m_RegisterKey).Text;
                    }
                }
                else
                {
                    ServerName = SPICrypto.Symmetric.TranslateFrom(HistDBRecord.DBReg1, (int)MFTDBHistory.EncryptKey.Private);
                    Password = SPICrypto.Symmetric.TranslateFrom(HistDBRecord.DBReg2, (int)MFTDBHistory.EncryptKey.PrivatePwd);
                }
                var InitStatus = await clsHistory.InitializeHistoryDBAsync(MFTDBHistory.InitializeHistoryDBOptions.None,
                    HistDBRecord.DBServer, HistDBRecord.DBFailoverServer, HistDBRecord.DBDatabase, ServerName, Password);
                // On failure the InitStatus exception is dropped, and the caller sees only null.
                if (InitStatus.MELRADEXEx != null) clsHistory = null;
            }

            return clsHistory;
        }  // MFTDbhub.GetHistoryClassAsync
    } // Class MFTDbHub
} // Namespace
