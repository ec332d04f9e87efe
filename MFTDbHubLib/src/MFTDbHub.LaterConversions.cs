/*
 * Upgrades the hub database schema one version at a time, seeds the default archive rules, and
 * wraps raw SQL queries. Each ConvertDatabaseNtoMAsync opens an entities wrapper at ReadCommitted
 * and raises the command timeout. It runs its DDL through ExecuteSqlCommandAsync, then, after the
 * wrapper is disposed, records the new number in the MftDBVersion control value. If an exception
 * escapes, it is reported through SPI_AssertErrAttach and the method returns false without
 * advancing the version. Every method is bracketed by SPIEnter and SPIExit for DB-level tracing.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.IO;
using System.Data.Entity.Core;
using System.Data;
using static SPIBaseSource;
using WelreRix;

namespace MFTDbHubLib
{
    public partial class MFTDbHub
    {
#region DBConversions

/// <summary>
/// Drops a FileStates index. A failure of the DROP itself is reported but swallowed, so the version
/// still advances to 73 even when the index was already gone.
/// </summary>
private async System.Threading.Tasks.Task<bool> ConvertDatabase72to73Async()
{
// Starts at 0 so the finally block has a value to pass to SPIExit even if SPIEnter throws before
// assigning it.
int RoutineIdx = 0;
try
{
RoutineIdx = cSPI.SPIEnter (ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TRACE_DB_ONLY);
using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
{
MftEntities e = EntitiesWrapper.MFTEntities;
// 600 seconds (ten minutes) per command, applied to every statement run through this context.
e.Database.CommandTimeout = 600;
try {
await ExecuteSqlCommandAsync(e, "DROP INDEX [IX_ParentFolderId_VolumeId] ON [dbo].[FileStates] ");
} catch (Exception ex) {SPI_AssertErrAttach(ex, "", "");}
}
// Runs only after the using block has disposed the wrapper. Any uncaught failure above skips it,
// so the stored version stays at its old value and a later run can retry this step.
await ControlValueSetAsync("MftDBVersion", 73);
return true;
}
catch (Exception ex)
{
	// Exceptions are reported and turned into a false result rather than rethrown, so callers must
	// check the returned bool.
	SPI_AssertErrAttach (ex, "", "");
	return false;
}
finally
{
// Pairs with SPIEnter on every exit path: success, handled failure, or an exception from
// ControlValueSetAsync.
cSPI.SPIExit(RoutineIdx);
}
}

/// <summary>
/// Adds a DbId column to RootGroups and RuleSets.
/// </summary>
private async System.Threading.Tasks.Task<bool> ConvertDatabase74to75Async()
{
int RoutineIdx = 0;
try
{
RoutineIdx = cSPI.SPIEnter (ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TRACE_DB_ONLY);
using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
{
var EntitiesContext = EntitiesWrapper.MFTEntities;
EntitiesContext.Database.CommandTimeout = 600;
// NOT NULL columns on tables that already hold rows need the DEFAULT 0 constraint, which fills
// existing rows with 0. The two ALTERs are separate commands, so if the second throws the first
// has already been sent.
await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE dbo.RootGroups ADD DbId int NOT NULL CONSTRAINT DF_RootGroups_DbId DEFAULT 0 ");
await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE dbo.RuleSets ADD DbId int NOT NULL CONSTRAINT DF_RuleSets_DbId DEFAULT 0 ");
}
await ControlValueSetAsync("MftDBVersion", 75);
return true;
}
catch (Exception ex)
{
	SPI_AssertErrAttach (ex, "", "");
	return false;
}
finally
{
cSPI.SPIExit(RoutineIdx);
}
}

/// <summary>
/// Redefines the delete trigger on RootPaths through ALTER TRIGGER, so the trigger must already
/// exist.
/// </summary>
private async System.Threading.Tasks.Task<bool> ConvertDatabase75to76Async()
{
int RoutineIdx = 0;
try
{
RoutineIdx = cSPI.SPIEnter (ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TRACE_DB_ONLY);
using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
{
MftEntities e = EntitiesWrapper.MFTEntities;
e.Database.CommandTimeout = 600;
			// The trigger exits early when no rows were deleted. Otherwise it removes dependent
			// rows keyed by the deleted RootPathIds, removes the root paths named by the deleted
			// rows' BackupRootPathId apart from the one literal id excluded in the WHERE clause,
			// and writes one Tombstones row per deleted path with DeleteType 1, the UTC time and
			// Path as Description.
			await ExecuteSqlCommandAsync(e, "ALTER TRIGGER [dbo].[RootPaths_DeleteTrigger] ON [dbo].[RootPaths] "
			 + "AFTER DELETE AS BEGIN "
			 + "if @@rowcount = 0  Return "
			 + "SET NOCOUNT ON; "
/* Detete mapping of all paths (except root) that use our paths (only root should have one path) */
			 + "Delete RulePaths Where RootPathId In (Select RootPathId From deleted) "
/* Delete all backup root paths (except our root) (no longer needed for old Backup Server) */
			 + "Delete RootPaths Where RootPathId <> '00000000-0000-0000-0000-0000000000000000' and RootPathId In (Select BackupRootPathId From deleted) "
			 + "Delete VolumeCheckpoints Where RootPathId In (Select RootPathId From deleted) "
			 + "Delete Security Where RootPathId In (Select RootPathId From deleted) "
			 + "Delete QueuedActions Where DestRootPathId In (Select RootPathId From deleted) "
			 + "Delete QueuedActions Where SourceRootPathId In (Select RootPathId From deleted); "
			 + "Delete DelayedStateScans Where RootPathId In (Select RootPathId From deleted); "
/* Make entry in Tombstones table to track delete(s) at Tombstone ServerId */
			 + "Insert into Tombstones (GuidKey, GuidKey2, BigIntKey, BigIntKey2, DeleteType, DeleteDate, Description) "
			 + "Select RootPathId, RuleSetId, FileId, RootGroupId, 1, GETUTCDATE(), Path From deleted; "
			 + "END "
			 );
}
await ControlValueSetAsync("MftDBVersion", 76);
return true;
}
catch (Exception ex)
{
	SPI_AssertErrAttach (ex, "", "");
	return false;
}
finally
{
cSPI.SPIExit(RoutineIdx);
}
}

/// <summary>
/// Adds a RetryCount counter to QueuedStateScans, starting at 0 for existing rows.
/// </summary>
private async System.Threading.Tasks.Task<bool> ConvertDatabase76to77Async()
{
int RoutineIdx = 0;
try
{
RoutineIdx = cSPI.SPIEnter (ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TRACE_DB_ONLY);
using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
{
MftEntities e = EntitiesWrapper.MFTEntities;
e.Database.CommandTimeout = 600;
await ExecuteSqlCommandAsync(e, "ALTER TABLE dbo.QueuedStateScans ADD RetryCount smallint NOT NULL CONSTRAINT DF_QueuedStateScans_RetryCount DEFAULT 0 ");
}
await ControlValueSetAsync("MftDBVersion", 77);
return true;
}
catch (Exception ex)
{
	SPI_AssertErrAttach (ex, "", "");
	return false;
}
finally
{
cSPI.SPIExit(RoutineIdx);
}
}

/// <summary>
/// Rebuilds the Volumes index on (ServerId, VolumePath) under a single name.
/// </summary>
private async System.Threading.Tasks.Task<bool> ConvertDatabase77to78Async()
{
int RoutineIdx = 0;
try
{
RoutineIdx = cSPI.SPIEnter (ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TRACE_DB_ONLY);
using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
{
var EntitiesContext = EntitiesWrapper.MFTEntities;
EntitiesContext.Database.CommandTimeout = 600;
			// The index may exist under either of two names. The underscored name is tried first
			// and, only if that DROP throws, the other name. Both failures are ignored, so the
			// CREATE below runs whichever index was present.
			try {
				await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX IX_ServerId_VolumePath ON dbo.Volumes ");
			} catch (Exception) {
				try {
					await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX IX_ServerIdVolumePath ON dbo.Volumes ");
				} catch (Exception) {}
			}
			// Recreated under the underscored name. An exception here is not caught locally, so
			// the method returns false and the version stays at 77.
			await ExecuteSqlCommandAsync(EntitiesContext, "CREATE NONCLUSTERED INDEX IX_ServerId_VolumePath ON dbo.Volumes "
			 + "(ServerId, VolumePath) WITH(STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) "
			 + "ON[PRIMARY] ");
}
await ControlValueSetAsync("MftDBVersion", 78);
return true;
}
catch (Exception ex)
{
	SPI_AssertErrAttach (ex, "", "");
	return false;
}
finally
{
cSPI.SPIExit(RoutineIdx);
}
}

/// <summary>
/// Drops VolumeCheckpoints, creates and seeds HistoryControls, and adds three columns to Alerts.
/// </summary>
private async System.Threading.Tasks.Task<bool> ConvertDatabase78to79Async()
{
int RoutineIdx = 0;
try
{
RoutineIdx = cSPI.SPIEnter (ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TRACE_DB_ONLY);
using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
{
var EntitiesContext = EntitiesWrapper.MFTEntities;
EntitiesContext.Database.CommandTimeout = 600;
			// After this drop, any trigger that still deletes from VolumeCheckpoints would fail,
			// which the 80-to-81 step accounts for.
			await ExecuteSqlCommandAsync(EntitiesContext, "DROP table VolumeCheckpoints ");
			// A name/value table with one row per ItemName, the clustered primary key, and typed
			// value columns alongside audit columns.
			await ExecuteSqlCommandAsync(EntitiesContext, "CREATE TABLE [dbo].[HistoryControls]"
			 + "([ItemName][varchar](255) NOT NULL, [CurrencyValue][money] NULL, [DateValue][datetime2](7) NULL, [FloatValue][float] NULL, [BigIntValue][bigint] NULL, "
			 + "[ItemDescription][varchar](255) NULL, [StringValue][nvarchar](max) NULL, [AlterHubId][smallint] NOT NULL, [AlterDate][smalldatetime] NOT NULL, [AlterUser][nvarchar](255) NOT NULL, "
			 + "CONSTRAINT[PK_ItemName] PRIMARY KEY CLUSTERED ([ItemName] ASC) "
			 + "WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY]"
			 + ") ON[PRIMARY] ");
			// Defaults are added as separately named constraints after the table exists, one ALTER
			// each.
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE[dbo].[HistoryControls] ADD CONSTRAINT[HistoryControl.CurrencyValue]  DEFAULT((0)) FOR[CurrencyValue] ");
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE[dbo].[HistoryControls] ADD CONSTRAINT[HistoryControl.DateValue]  DEFAULT(CONVERT([datetime], '2000-01-01 00:00:00', (120))) FOR[DateValue] ");
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE[dbo].[HistoryControls] ADD CONSTRAINT[HistoryControl.FloatValue]  DEFAULT((0)) FOR[FloatValue] ");
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE[dbo].[HistoryControls] ADD CONSTRAINT[DF_HistoryControl_BigInt]  DEFAULT((0)) FOR[BigIntValue] ");
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE[dbo].[HistoryControls] ADD CONSTRAINT[HistoryControl.ItemDescription]  DEFAULT('') FOR[ItemDescription] ");
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE[dbo].[HistoryControls] ADD CONSTRAINT[HistoryControl.StringValue]  DEFAULT('') FOR[StringValue] ");
			// Must come before the inserts below: AlterUser is NOT NULL and those inserts omit it,
			// so they rely on this '' default.
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE[dbo].[HistoryControls] ADD CONSTRAINT[HistoryControl.LastUser]  DEFAULT('') FOR[AlterUser] ");
			// Seeds control rows through the @P0 parameter. HubDBGuid copies the hub's current
			// value, MftDBHistoryVersion starts at 1, HistoryDBGuid gets a fresh random Guid, DbId
			// starts at 0, and ProductName comes from cSPI. Each row has AlterHubId 1 and the UTC
			// time.
			await ExecuteSqlCommandAsync(EntitiesContext, "insert into HistoryControls (ItemName, StringValue, AlterHubId, AlterDate) values ('HubDBGuid', @P0, 1, GETUTCDATE()) ", HubDBGuid.ToString());
			await ExecuteSqlCommandAsync(EntitiesContext, "insert into HistoryControls (ItemName, BigIntValue, AlterHubId, AlterDate) values ('MftDBHistoryVersion', 1, 1, GETUTCDATE()) ");
			await ExecuteSqlCommandAsync(EntitiesContext, "insert into HistoryControls (ItemName, StringValue, AlterHubId, AlterDate) values ('HistoryDBGuid', @P0, 1, GETUTCDATE()) ", Guid.NewGuid().ToString());
			await ExecuteSqlCommandAsync(EntitiesContext, "insert into HistoryControls (ItemName, BigIntValue, AlterHubId, AlterDate) values ('DbId', 0, 1, GETUTCDATE()) ");
			await ExecuteSqlCommandAsync(EntitiesContext, "insert into HistoryControls (ItemName, StringValue, AlterHubId, AlterDate) values ('ProductName', @P0, 1, GETUTCDATE()) ", cSPI.ProductName);
			// One ALTER adds all three Alerts columns. Each has a default so existing rows satisfy
			// NOT NULL.
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE dbo.Alerts ADD DbId int NOT NULL CONSTRAINT DF_Alerts_DbId DEFAULT((0)), "
			 + "SourceRelPathOffset int NOT NULL CONSTRAINT DF_Alerts_SourceRelPathOffset DEFAULT 0, "
			 + "DestRelPathOffset int NOT NULL CONSTRAINT DF_Alerts_DestRelPathOffset DEFAULT 0 ");
}
await ControlValueSetAsync("MftDBVersion", 79);
return true;
}
catch (Exception ex)
{
	SPI_AssertErrAttach (ex, "", "");
	return false;
}
finally
{
cSPI.SPIExit(RoutineIdx);
}
}

/// <summary>
/// Adds LastExecId bigint counters, defaulting to 0, to DesktopFolders and RuleSets.
/// </summary>
private async System.Threading.Tasks.Task<bool> ConvertDatabase79to80Async()
{
int RoutineIdx = 0;
try
{
RoutineIdx = cSPI.SPIEnter (ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TRACE_DB_ONLY);
using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
{
var EntitiesContext = EntitiesWrapper.MFTEntities;
EntitiesContext.Database.CommandTimeout = 600;
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE dbo.DesktopFolders ADD LastExecId bigint NOT NULL CONSTRAINT DF_DesktopFolders_LastExecId DEFAULT 0 ");
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE dbo.RuleSets ADD LastExecId bigint NOT NULL CONSTRAINT DF_RuleSets_LastExecId DEFAULT 0 ");
}
await ControlValueSetAsync("MftDBVersion", 80);
return true;
}
catch (Exception ex)
{
	SPI_AssertErrAttach (ex, "", "");
	return false;
}
finally
{
cSPI.SPIExit(RoutineIdx);
}
}

/// <summary>
/// Widens FtpProfiles.TlsCipherSuites to BigInt and recreates the RootPaths delete trigger.
/// </summary>
private async System.Threading.Tasks.Task<bool> ConvertDatabase80to81Async()
{
int RoutineIdx = 0;
try
{
RoutineIdx = cSPI.SPIEnter (ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TRACE_DB_ONLY);
using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
{
var EntitiesContext = EntitiesWrapper.MFTEntities;
EntitiesContext.Database.CommandTimeout = 600;
			// SQL Server refuses to ALTER COLUMN while a default constraint is bound to it, so the
			// constraint is dropped first. The bare catch tolerates its absence.
			try {
				await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE [dbo].[FtpProfiles] drop  CONSTRAINT [FtpProfiles.TlsCipherSuites] ");
			} catch {}
			await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE dbo.FtpProfiles ALTER COLUMN TlsCipherSuites BigInt ");
			// Dropped and created rather than altered. The new body no longer deletes from
			// VolumeCheckpoints (dropped in the 78-to-79 step), QueuedActions or
			// DelayedStateScans, but keeps the RulePaths, backup RootPaths and Security cleanup
			// and the Tombstones insert.
			await ExecuteSqlCommandAsync(EntitiesContext, "DROP TRIGGER [dbo].[RootPaths_DeleteTrigger] ");
			await ExecuteSqlCommandAsync(EntitiesContext, "CREATE TRIGGER [dbo].[RootPaths_DeleteTrigger] ON  [dbo].[RootPaths] "
			 + "AFTER DELETE AS BEGIN "
			 + "if @@rowcount = 0  Return "
			 + "SET NOCOUNT ON; "
/* Detete mapping of all paths (except root) that use our paths (only root should have one path) */
			 + "Delete RulePaths Where RootPathId In (Select RootPathId From deleted) "
/* Delete all backup root paths (except our root) (no longer needed for old Backup Server) */
			 + "Delete RootPaths Where RootPathId <> '00000000-0000-0000-0000-0000000000000000' and RootPathId In (Select BackupRootPathId From deleted) "
			 + "Delete Security Where RootPathId In (Select RootPathId From deleted) "
/* Make entry in Tombstones table to track delete(s) at Tombstone ServerId */
			 + "Insert into Tombstones (GuidKey, GuidKey2, BigIntKey, BigIntKey2, DeleteType, DeleteDate, Description) "
			 + "select RootPathId, RuleSetId, FileId, RootGroupId, 1, GETUTCDATE(), Path from deleted; "
			 + "END "
			 );
}
await ControlValueSetAsync("MftDBVersion", 81);
return true;
}
catch (Exception ex)
{
	SPI_AssertErrAttach (ex, "", "");
	return false;
}
finally
{
cSPI.SPIExit(RoutineIdx);
}
}
#endregion

/// <summary>
/// Adds five ArchiveRules, each with its ArchiveRuleIntervals, to the supplied context and saves
/// them in one call. All durations are in seconds. Any failure is rethrown as an
/// ApplicationException that carries only the formatted message, not the original exception as
/// inner exception.
/// </summary>
private async System.Threading.Tasks.Task CreateDefaultArchiveRulesAsync(MftEntities EntitiesContext)
{
int RoutineIdx = 0;
try
{
// The trace name is a literal string here rather than taken from reflection as in the conversion
// methods.
RoutineIdx = cSPI.SPIEnter(ModuleName + ".CreateDefaultArchiveRulesAsync", LandaRia.SPIBase.EnterExitTraceLevels.TRACE_DB_ONLY);

ArchiveRule ar = new ArchiveRule();

ar.AlterDate = DateTime.UtcNow;
ar.AlterHubId = HubId;
ar.AlterUser = "System";
// 90 days: 90 * 86,400 = 7,776,000 seconds.
ar.ArchiveRetention = 90 * 24 * 60 * 60;
ar.ArchiveRuleId = Guid.NewGuid();
ar.ArchiveRuleName = "Normal Documents";
ar.Flags = 0;
ar.RecentVersions = 3;
EntitiesContext.ArchiveRules.Add(ar);

// Each interval is tied to its rule by copying ArchiveRuleId, and it reuses the rule's audit
// fields, so the rule's fields must be set before the interval is built.
ArchiveRuleInterval ari = new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
// The interval Flags use the single-bit values 1, 2, 4 and 8 across the rules, and each interval
// sets exactly one of them.
ari.Flags = 1;
// One day: 24 * 60 * 60 = 86,400 seconds.
ari.IntervalEnd = 24 * 60 * 60;
ari.MaxVersions = 3;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

ari = new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
ari.Flags = 2;
ari.IntervalEnd = 7 * 24 * 60 * 60;
ari.MaxVersions = 5;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

ari = new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
ari.Flags = 8;
// Three years of 365 days: 3 * 365 * 86,400 = 94,608,000 seconds.
ari.IntervalEnd = 3 * 365 * 24 * 60 * 60;
ari.MaxVersions = 5;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

// Reassigning ar does not affect the rule already added, since the context holds that object. The
// intervals below take the new rule's id.
ar = new ArchiveRule();
ar.AlterDate = DateTime.UtcNow;
ar.AlterHubId = HubId;
ar.AlterUser = "System";
ar.ArchiveRetention = 90 * 24 * 60 * 60;
ar.ArchiveRuleId = Guid.NewGuid();
ar.ArchiveRuleName = "3-Year Documents";
ar.Flags = 0;
ar.RecentVersions = 2;
EntitiesContext.ArchiveRules.Add(ar);

ari =  new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
ari.Flags = 1;
ari.IntervalEnd = 24 * 60 * 60;
ari.MaxVersions = 3;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

ari = new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
ari.Flags = 4;
ari.IntervalEnd = 90 * 24 * 60 * 60;
ari.MaxVersions = 6;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

ari = new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
ari.Flags = 8;
ari.IntervalEnd = 3 * 365 * 24 * 60 * 60;
ari.MaxVersions = 5;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

ar = new ArchiveRule();
ar.AlterDate = DateTime.UtcNow;
ar.AlterHubId = HubId;
ar.AlterUser = "System";
ar.ArchiveRetention = 90 * 24 * 60 * 60;
ar.ArchiveRuleId = Guid.NewGuid();
ar.ArchiveRuleName = "7-Year Documents";
ar.Flags = 0;
ar.RecentVersions = 3;
EntitiesContext.ArchiveRules.Add(ar);

ari =  new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
ari.Flags = 2;
// Fourteen days: 14 * 86,400 = 1,209,600 seconds.
ari.IntervalEnd = 14 * 24 * 60 * 60;
ari.MaxVersions = 5;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

ari = new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
ari.Flags = 4;
ari.IntervalEnd = 90 * 24 * 60 * 60;
ari.MaxVersions = 5;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

ari = new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
ari.Flags = 8;
// Seven years: 7 * 365 * 86,400 = 220,752,000 seconds.
ari.IntervalEnd = 7 * 365 * 24 * 60 * 60;
ari.MaxVersions = 4;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

ar = new ArchiveRule();
ar.AlterDate = DateTime.UtcNow;
ar.AlterHubId = HubId;
ar.AlterUser = "System";
// This rule's retention is one day instead of the 90 days used by the document rules.
ar.ArchiveRetention = 24 * 60 * 60;
ar.ArchiveRuleId = Guid.NewGuid();
ar.ArchiveRuleName = "Temporary Files";
ar.Flags = 0;
ar.RecentVersions = 1;
EntitiesContext.ArchiveRules.Add(ar);

ari =  new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
ari.Flags = 1;
ari.IntervalEnd = 24 * 60 * 60;
ari.MaxVersions = 3;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

ar = new ArchiveRule();
ar.AlterDate = DateTime.UtcNow;
ar.AlterHubId = HubId;
ar.AlterUser = "System";
ar.ArchiveRetention = 50 * 365 * 24 * 60 * 60;
ar.ArchiveRuleId = Guid.NewGuid();
ar.ArchiveRuleName = "All Copies Forever";
ar.Flags = 0;
ar.RecentVersions = 1;
EntitiesContext.ArchiveRules.Add(ar);

ari = new ArchiveRuleInterval();
ari.AlterDate = ar.AlterDate;
ari.AlterHubId = ar.AlterHubId;
ari.AlterUser = ar.AlterUser;
ari.ArchiveRuleId = ar.ArchiveRuleId;
ari.ArchiveRuleIntervalId = Guid.NewGuid();
ari.Flags = 8;
ari.IntervalEnd = 50 * 365 * 24 * 60 * 60;
// The largest int, so this interval's version count has no practical limit.
ari.MaxVersions = int.MaxValue;
EntitiesContext.ArchiveRuleIntervals.Add(ari);

// Nothing is written until this call. The rules and intervals above go to the database together
// through one SaveChanges.
await SaveChangesAsync(EntitiesContext);
}
catch (Exception ex)
{
throw new ApplicationException("Unexpected error: " + LandaRia.SPIException.SPI_ExceptionMessage(ex));
}
finally
{
cSPI.SPIExit(RoutineIdx);
}
}

/// <summary>
/// Runs a raw SQL query through EntityHelper, passing this hub's provider connection string along
/// with the context, and returns the rows as a List of T.
/// </summary>
public List<T> SqlQuery<T>(DbContext EntitiesContext, string sql, params object[] parameters)
{
return EntityHelper.SqlQuery<T> (EntitiesContext, sql, DBProviderConnectionString, parameters);
}

/// <summary>
/// The awaitable counterpart of SqlQuery, with the same arguments and connection string.
/// </summary>
public async System.Threading.Tasks.Task<List<T>> SqlQueryAsync<T>(DbContext EntitiesContext, string sql, params object[] parameters)
{
return await EntityHelper.SqlQueryAsync<T> (EntitiesContext, sql, DBProviderConnectionString, parameters);
}
}

}
