/*
 * Builds a DBAgentConfig dataset from this database's Servers, AgentConfigs and AgentConnections
 * tables and hands it to the SPIComConfig object. It also holds the stepwise schema conversions
 * from version 66 to 72. The build first makes sure a database GUID is stored as a control value.
 * It then loads the servers and gives each one a service-config GUID, cached in
 * BuildDBConfigDataset_SavedServiceConfigIds so later builds on the same hub reuse it. Agent
 * configs and connections are linked to those GUIDs. Each ConvertDatabase method runs raw SQL
 * through ExecuteSqlCommandAsync and writes the next MftDBVersion control value after its SQL
 * steps; on failure it returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;
using System.Data.Entity;

using LandaRia;
using WelreRix;
using SPIComConfigLib;
using IxlaLia;
using MFTDbHistoryLib;

namespace MFTDbHubLib
{
	using static SPIBaseSource;

	public partial class MFTDbHub
	{
		/// <summary>
		/// Fills a fresh in-memory dataset and returns true. Any exception goes to
		/// SPI_AssertErrAttach and is rethrown, so callers get an exception rather than false.
		/// ForClient adds the routing-server query and chooses UpdateConfiguration over
		/// ReplaceDataset.
		/// </summary>
		public async Task<bool> BuildDBConfigDatasetAsync(bool ForClient, int SourceAgentId)
		{
			// Starts at 0 so the finally block can still call SPIExit if SPIEnter throws.
			int RoutineIdx = 0;
			try
			{
				RoutineIdx = cSPI.SPIEnter(ModuleName + ".BuildDBConfigDatasetAsync");

				DBAgentConfig ImportDB = new DBAgentConfig();

				// Retrieve the Database guid for this database
				Guid DBGuid = Guid.Empty;

				DBGuid = await ControlValueGetAsync("DatabaseGuid", DBGuid);
				// An empty GUID means none is stored yet. A new one is generated and saved in
				// braces ("B") format, so later builds read back the same identity.
				if (DBGuid == Guid.Empty)
				{
					DBGuid = Guid.NewGuid();
					await ControlValueSetAsync("DatabaseGUID", DBGuid.ToString("B"));
				}

				// The wrapper is disposed at the end of this block, so every query below must
				// finish inside it. DsName reads as "database on server", taken from the live
				// connection.
				using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
					string DsName = string.Format("{0} on {1}", EntitiesContext.Database.Connection.Database, EntitiesContext.Database.Connection.DataSource);
					// ImportDB was just constructed, so this lookup finds nothing on a first pass
					// and one SourceDatabases row is added for DBGUID.
					DBAgentConfig.SourceDatabasesRow SourceDBRow = ImportDB.SourceDatabases.FindByDBGUID(DBGuid);
					if (SourceDBRow == null)
					{
						SourceDBRow = ImportDB.SourceDatabases.NewSourceDatabasesRow();
						SourceDBRow.AlterDate = DateTime.UtcNow;
						SourceDBRow.DBDateZero = SPIBase.DBDateZero;
						SourceDBRow.DBGUID = DBGuid;
						SourceDBRow.Description = DsName;
						SourceDBRow.Flags = 0;
						SourceDBRow.SchemaVersion = m_clsSPIComConfig.DBSchemaVersion;
						ImportDB.SourceDatabases.AddSourceDatabasesRow(SourceDBRow);
					}

					// Client builds also query servers flagged IsRoutingServer. The merge below
					// compares ServerId, so a server returned by both queries appears only once.
					var ServerItems = await EntityHelper.ExecuteLinqQueryAsync(() => (from t in EntitiesContext.Servers select t).ToListAsync(), "ServerItems");
					if (ForClient)
					{
						var RoutingServers = await EntityHelper.ExecuteLinqQueryAsync(() => (from t in EntitiesContext.Servers where (t.Flags & (int)SPIStdEnumLib.MFTEnums.Server_Flags.IsRoutingServer) != 0 select t).ToListAsync(), "RoutingServers");

						// Add RoutingServers server to ServerItems if not already there
						foreach (Server RoutingServer in RoutingServers)
						{
							// The projection yields true for each match. FirstOrDefault gives
							// false on an empty sequence, meaning no server with this id is in
							// ServerItems yet.
							if ((from s in ServerItems where s.ServerId == RoutingServer.ServerId select true).FirstOrDefault() == false)
								ServerItems.Add(RoutingServer);
						}
					}

					foreach (Server ServerItem in ServerItems)
					{
						Guid ServerServiceConfigId = default(Guid);
						// Service-config GUIDs are kept per ServerId in a member dictionary, so
						// repeated builds on this hub give a server the same ServiceConfigId,
						// while a new server gets a new GUID. The two loops below index this
						// dictionary directly and rely on this loop having filled it first.
						if (!BuildDBConfigDataset_SavedServiceConfigIds.TryGetValue(ServerItem.ServerId, out ServerServiceConfigId))
						{
							ServerServiceConfigId = Guid.NewGuid();
							BuildDBConfigDataset_SavedServiceConfigIds.Add(ServerItem.ServerId, ServerServiceConfigId);
						}
						DBAgentConfig.ServiceConfigsRow SCRow = ImportDB.ServiceConfigs.NewServiceConfigsRow();
						SCRow.AgentOptions = ServerItem.AgentOptions;
						SCRow.AlterDate = DateTime.UtcNow;
						SCRow.AlterUser = "system";
						SCRow.CertFindType = ServerItem.CertFindType;
						SCRow.CertMatchValue = ServerItem.CertMatchValue;
						SCRow.ComputerName = ServerItem.ServerName;
						SCRow.DBGUID = DBGuid;
						SCRow.DestLimitBytesPerMS = ServerItem.DestLimitBytesPerMS;
						SCRow.Flags = ServerItem.ServiceConfigFlags;
						// MaxDiskBusy is scaled by 100 into a short; for example 0.75 becomes 75.
						// Convert.ToInt16 rounds to the nearest value and throws OverflowException
						// above 32767, which the outer catch rethrows.
						SCRow.MaxDiskBusy = Convert.ToInt16(ServerItem.MaxDiskBusy * 100F);
						// MaxFileCopies, ServerId and SID get fixed values here instead of being
						// copied from the Server entity.
						SCRow.MaxFileCopies = short.MaxValue;
						SCRow.SendIPAddress = ServerItem.SendIPAddress;
						SCRow.ServerId = 0;
						SCRow.ServiceConfigId = ServerServiceConfigId;
						SCRow.SID = "";
						SCRow.SystemLimitBytesPerMS = ServerItem.SystemLimitBytesPerMS;
						SCRow.SystemLimitPercentOfNet = ServerItem.SystemLimitPercentOfNet;
						SCRow.TracePath = ServerItem.AgentTracePath;
						SCRow.VersionMajor = ServerItem.VersionMajor;
						SCRow.VersionMinor = ServerItem.VersionMinor;
						ImportDB.ServiceConfigs.AddServiceConfigsRow(SCRow);
					}

					Guid ServiceConfigId;
					foreach (Server ServerItem in ServerItems)
					{
						// The indexer cannot miss for servers in ServerItems, because the loop
						// above added every one. The query lambda captures this iteration's
						// ServerItem and is awaited before the next iteration starts.
						ServiceConfigId = BuildDBConfigDataset_SavedServiceConfigIds[ServerItem.ServerId];
						var ConfigItems = await EntityHelper.ExecuteLinqQueryAsync(() => (from t in EntitiesContext.AgentConfigs where t.AgentId == ServerItem.ServerId select t).ToListAsync(), $"ConfigItems for {ServerItem.ServerName}");
						foreach (AgentConfig ConfigItem in ConfigItems)
						{
							DBAgentConfig.AgentConfigsRow ACRow = ImportDB.AgentConfigs.NewAgentConfigsRow();
							ACRow.AgentConfigId = ConfigItem.AgentConfigId;
							ACRow.AccessName = ConfigItem.ListenAccessName;
							ACRow.AlterDate = ConfigItem.AlterDate;
							ACRow.AlterUser = ConfigItem.AlterUser;
							ACRow.BindingType = ConfigItem.BindingType;
							ACRow.EncryptionType = ConfigItem.EncryptionType;
							ACRow.Flags = ConfigItem.Flags;
							// LimitBytesPerMS, LimitPercentOfNet and TimeoutSeconds are fixed at
							// 0, 1 and 0 rather than read from the AgentConfig entity.
							ACRow.LimitBytesPerMS = 0;
							ACRow.LimitPercentOfNet = 1;
							ACRow.TimeoutSeconds = 0;
							ACRow.PortNumber = ConfigItem.PortNumber;
							ACRow.ServiceConfigId = ServiceConfigId;
							ImportDB.AgentConfigs.AddAgentConfigsRow(ACRow);
						}
					}

					foreach (Server ServerItem in ServerItems)
					{
						ServiceConfigId = BuildDBConfigDataset_SavedServiceConfigIds[ServerItem.ServerId];
						// Connections are selected by routing agent. So RoutingAgentId equals the
						// current ServerId, and SourceServiceConfigId and RouteServiceConfigId
						// receive the same GUID.
						var ConnItems = await EntityHelper.ExecuteLinqQueryAsync(() => (from t in EntitiesContext.AgentConnections where t.RoutingAgentId == ServerItem.ServerId select t).ToListAsync(), "ConnItems");
						foreach (AgentConnection ConnItem in ConnItems)
						{
							// DestAgentId must belong to a loaded server. A connection pointing
							// anywhere else throws KeyNotFoundException here, which aborts the
							// whole build through the outer catch.
							Guid DestServiceConfigId = BuildDBConfigDataset_SavedServiceConfigIds[ConnItem.DestAgentId];
							Guid RouteServiceConfigId = BuildDBConfigDataset_SavedServiceConfigIds[ConnItem.RoutingAgentId];
							DBAgentConfig.AgentConnectionsRow ACRow = ImportDB.AgentConnections.NewAgentConnectionsRow();
							ACRow.AccessName = ConnItem.AccessName;
							ACRow.AlterDate = ConnItem.AlterDate;
							ACRow.BestBytesPerMS = ConnItem.BestBytesPerMS;
							ACRow.Compression = ConnItem.Compression;
							ACRow.ConnectionId = ConnItem.ConnectionId;
							ACRow.DestServiceConfigId = DestServiceConfigId;
							ACRow.Flags = ConnItem.Flags;
							ACRow.Latency = ConnItem.Latency;
							ACRow.LimitBytesPerMS = ConnItem.LimitBytesPerMS;
							ACRow.LimitPercentOfNet = ConnItem.LimitPercentOfNet;
							ACRow.PerformanceTestDate = ConnItem.PerformanceTestDate;
							ACRow.Priority = ConnItem.Priority;
							ACRow.RouteAgentConfigId = ConnItem.AgentConfigId;
							ACRow.RouteServiceConfigId = RouteServiceConfigId;
							ACRow.SendIPAddress = ConnItem.SendIPAddress;
							ACRow.SourceServiceConfigId = ServiceConfigId;
							ACRow.TimeoutSeconds = ConnItem.TimeoutSeconds;
							ImportDB.AgentConnections.AddAgentConnectionsRow(ACRow);
						}
					}

					// AcceptChanges marks every added row Unchanged, so the dataset handed on has
					// no pending row changes.
					ImportDB.AcceptChanges();

					// Client builds go to UpdateConfiguration, which receives ErrorList by
					// reference; other builds pass the dataset to ReplaceDataset.
					if (ForClient)
					{
						List<string> ErrorList = null;
						m_clsSPIComConfig.UpdateConfiguration(ImportDB, ref ErrorList);
					}
					else
					{
						m_clsSPIComConfig.ReplaceDataset(ImportDB);
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				throw;
			}
			finally
			{
				cSPI.SPIExit(RoutineIdx);
			}
		}

		/// <summary>
		/// Forwards to EntityHelper, adding this hub's DBProviderConnectionString and the value
		/// from SPIBase.StackFrame(true, 1). It returns EntityHelper's count.
		/// </summary>
		public int SaveChanges(MftEntities EntitiesContext)
		{
			return EntityHelper.SaveChanges(EntitiesContext, DBProviderConnectionString, SPIBase.StackFrame(true, 1));
		}

		/// <summary>
		/// Async form of SaveChanges, with the same added arguments.
		/// </summary>
		public async Task<int> SaveChangesAsync(MftEntities EntitiesContext)
		{
			return await EntityHelper.SaveChangesAsync(EntitiesContext, DBProviderConnectionString, SPIBase.StackFrame(true, 1));
		}

		/// <summary>
		/// The sql text and parameters are forwarded unchanged. The conversions below use the async
		/// form of this wrapper.
		/// </summary>
		public int ExecuteSqlCommand(MftEntities EntitiesContext, string sql, params object[] parameters)
		{
			return EntityHelper.ExecuteSqlCommand(EntitiesContext, sql, DBProviderConnectionString, SPIBase.StackFrame(true, 1), parameters);
		}

		public async Task<int> ExecuteSqlCommandAsync(MftEntities EntitiesContext, string sql, params object[] parameters)
		{
			return await EntityHelper.ExecuteSqlCommandAsync(EntitiesContext, sql, DBProviderConnectionString, SPIBase.StackFrame(true, 1), parameters);
		}

		/// <summary>
		/// Marks folder FileIds in FileStates. Current states (ArchiveNumber 0) get bit 16 in
		/// Attributes, and archived states (ArchiveNumber not 0) get bit 1024 in Flags. The WHERE
		/// clauses skip rows that already carry the bit, so a rerun changes nothing.
		/// </summary>
		private async Task<bool> ConvertDatabase66to67Async()
		{
			int RoutineIdx = 0;
			try
			{
				// The routine name comes from reflection on the current method.
				RoutineIdx = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

				using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
					// The timeout is 600 seconds, since these statements can scan whole tables.
					EntitiesContext.Database.CommandTimeout = 600;

					// Both updates share this inner catch, so an SQL failure is only recorded and
					// the version still advances to 67.
					try
					{ 
						await ExecuteSqlCommandAsync(EntitiesContext, "update fs Set Attributes = Attributes | 16 from FileStates as fs inner join FileIdDefinitions as fd on fs.FileId = fd.FileId where fd.IsFolder = 1 and (fs.Attributes & 16) = 0 and fs.ArchiveNumber = 0 ");
						await ExecuteSqlCommandAsync(EntitiesContext, "update fs Set Flags = fs.Flags | 1024 from FileStates as fs inner join FileIdDefinitions as fd on fs.FileId = fd.FileId where fd.IsFolder = 1 and (fs.Flags & 1024) = 0 and fs.ArchiveNumber <> 0 ");
					}
					catch (Exception ex)
					{
						SPI_AssertErrAttach(ex);
					}
				}

				// This runs after the wrapper is disposed. If it throws, the method returns false.
				await ControlValueSetAsync("MftDBVersion", 67);
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				return false;
			}
			finally
			{
				cSPI.SPIExit(RoutineIdx);
			}

			return true;
		}

		/// <summary>
		/// Unlike 66to67, this method has no inner catch. The first failing statement skips the
		/// rest, including the version write, and the method returns false with MftDBVersion left
		/// at 67.
		/// </summary>
		private async Task<bool> ConvertDatabase67to68Async()
		{
			int RoutineIdx = 0;
			try
			{
				RoutineIdx = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

				using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
					EntitiesContext.Database.CommandTimeout = 600;

					// Both old indexes are dropped before the table, since DROP INDEX names the
					// table they sit on.
					await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_ObjectType_AlterDate] ON [dbo].[ChangeLogs] ");
					await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_AlterDate] ON [dbo].[ChangeLogs] ");
					// Dropping the table discards any existing ChangeLogs rows. The new table gets
					// IX_AlterDate and IX_TableName_AlterDate, and IX_ObjectType_AlterDate is not
					// recreated.
					await ExecuteSqlCommandAsync(EntitiesContext, "DROP TABLE [dbo].[ChangeLogs] ");
					await ExecuteSqlCommandAsync(EntitiesContext, "CREATE TABLE [dbo].[ChangeLogs]( [ChangeId] [bigint] NOT NULL, [ActionType] [smallint] NOT NULL, [TableName] [nvarchar](255) NOT NULL, [ColumnName] [nvarchar](255) NOT NULL, [ColumnType] [nvarchar](255) NOT NULL, [KeyType] [nvarchar](255) NOT NULL, [ObjectKey] [nvarchar](255) NOT NULL, [OldValue] [nvarchar](max) NOT NULL, [NewValue] [nvarchar](max) NOT NULL, [Flags] [int] NOT NULL, [AlterDate] [date] NOT NULL, [AlterUser] [nvarchar](255) NOT NULL, CONSTRAINT [PK_ChangeLog] PRIMARY KEY CLUSTERED ([ChangeId] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ) ON [PRIMARY] ");
					await ExecuteSqlCommandAsync(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_AlterDate] ON [dbo].[ChangeLogs] ([AlterDate] ASC)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
					await ExecuteSqlCommandAsync(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_TableName_AlterDate] ON [dbo].[ChangeLogs] ([TableName] ASC,[AlterDate] ASC)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");

					// ServerUsages is keyed on (UsageDate, MachineName), so it holds one row per
					// machine per usage timestamp.
					await ExecuteSqlCommandAsync(EntitiesContext, "CREATE TABLE [dbo].[ServerUsages]( [UsageDate] [smalldatetime] NOT NULL, [MachineName] [nvarchar](255) NOT NULL, [ItemsScanned] [bigint] NOT NULL, [ItemsAdded] [bigint] NOT NULL, [ItemsReplaced] [bigint] NOT NULL, [ItemsDeleted] [bigint] NOT NULL, [ItemsAltered] [bigint] NOT NULL, [NumFolderScans] [bigint] NOT NULL, [NumRetries] [bigint] NOT NULL, [SourceBytes] [bigint] NOT NULL, [DestinitionBytes] [bigint] NOT NULL, [BytesTransmitted] [bigint] NOT NULL, [JournalItemsRead] [bigint] NOT NULL, [Compares] [bigint] NOT NULL, [StateScans] [bigint] NOT NULL, [Flags] [int] NOT NULL, CONSTRAINT [PK_ServerUsages] PRIMARY KEY CLUSTERED ([UsageDate] ASC,[MachineName] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ) ON [PRIMARY] ");
				}

				await ControlValueSetAsync("MftDBVersion", 68);
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				return false;
			}
			finally
			{
				cSPI.SPIExit(RoutineIdx);
			}

			return true;
		}

		/// <summary>
		/// Recreates ChangeLogs a second time. The columns match the 67to68 definition except
		/// ChangeId, which is now IDENTITY(1,1), so the database assigns it. The drops name exactly
		/// the two indexes 67to68 created, and existing rows are discarded again.
		/// </summary>
		private async Task<bool> ConvertDatabase68to69Async()
		{
			int RoutineIdx = 0;
			try
			{
				RoutineIdx = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

				using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
					EntitiesContext.Database.CommandTimeout = 600;

					await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_AlterDate] ON [dbo].[ChangeLogs] ");
					await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_TableName_AlterDate] ON [dbo].[ChangeLogs] ");
					await ExecuteSqlCommandAsync(EntitiesContext, "DROP TABLE [dbo].[ChangeLogs] ");
					await ExecuteSqlCommandAsync(EntitiesContext, "CREATE TABLE [dbo].[ChangeLogs]( [ChangeId] [bigint] IDENTITY(1,1) NOT NULL, [ActionType] [smallint] NOT NULL, [TableName] [nvarchar](255) NOT NULL, [ColumnName] [nvarchar](255) NOT NULL, [ColumnType] [nvarchar](255) NOT NULL, [KeyType] [nvarchar](255) NOT NULL, [ObjectKey] [nvarchar](255) NOT NULL, [OldValue] [nvarchar](max) NOT NULL, [NewValue] [nvarchar](max) NOT NULL, [Flags] [int] NOT NULL, [AlterDate] [date] NOT NULL, [AlterUser] [nvarchar](255) NOT NULL, CONSTRAINT [PK_ChangeLog] PRIMARY KEY CLUSTERED ([ChangeId] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ) ON [PRIMARY] ");
					await ExecuteSqlCommandAsync(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_AlterDate] ON [dbo].[ChangeLogs] ([AlterDate] ASC)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
					await ExecuteSqlCommandAsync(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_TableName_AlterDate] ON [dbo].[ChangeLogs] ([TableName] ASC,[AlterDate] ASC)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
				}
				await ControlValueSetAsync("MftDBVersion", 69);
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				return false;
			}
			finally
			{
				cSPI.SPIExit(RoutineIdx);
			}

			return true;
		}

		/// <summary>
		/// Cleans up FileStates and then recomputes FileIdDefinitions.IsFolder. All steps run in
		/// one sequence without an inner catch, so any failure leaves the version at 69.
		/// </summary>
		private async Task<bool> ConvertDatabase69to70Async()
		{
			int RoutineIdx = 0;
			try
			{
				RoutineIdx = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

				using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
					EntitiesContext.Database.CommandTimeout = 600;

					// States with bit 16 set in Flags are deleted before the later steps, so they
					// take no part in the IsFolder recomputation.
					await ExecuteSqlCommandAsync(EntitiesContext, "delete fs from FileStates as fs where (fs.Flags & 16) <> 0 ");
					// Every FileStates row whose RootPathId is not the empty GUID is reset to it.
					await ExecuteSqlCommandAsync(EntitiesContext, "update fs set RootPathId = '00000000-0000-0000-0000-000000000000' from FileStates as fs where fs.RootPathId <> '00000000-0000-0000-0000-000000000000' ");
					// Copies ParentFolderId from FileIdDefinitions only where that value is
					// non-null and differs, so matching rows are left untouched.
					await ExecuteSqlCommandAsync(EntitiesContext, "update fs Set ParentFolderId = fd.ParentFolderId from FileStates as fs inner join FileIdDefinitions as fd on fs.FileId = fd.FileId where fd.ParentFolderId is not null and fs.ParentFolderId <> fd.ParentFolderId ");

					// Sets IsFolder to 1 when any qualifying state marks the file as a folder: bit
					// 16 in Attributes for current states, or bit 1024 in Flags for archived ones.
					// States whose ModificationDate is 1900-01-01 are ignored.
					await ExecuteSqlCommandAsync(EntitiesContext, "update fd Set IsFolder=1 from FileIdDefinitions as fd inner join ( select distinct fs2.FileId from FileStates as fs2 where fs2.ModificationDate <> '1900-01-01' and (((fs2.Attributes & 16) <> 0 and fs2.ArchiveNumber = 0) or ((fs2.Flags & 1024) <> 0 and fs2.ArchiveNumber <> 0)) ) as fs on fs.FileId = fd.FileId where fd.IsFolder = 0 ");
					// This runs second and wins on mixed files. Take a file with a current state
					// carrying bit 16 and an archived state lacking bit 1024. The update above
					// sets IsFolder to 1, then this one finds the archived state and resets it to
					// 0. Swapping the two statements would change that result.
					await ExecuteSqlCommandAsync(EntitiesContext, "update fd Set IsFolder=0 from FileIdDefinitions as fd inner join ( select distinct fs2.FileId from FileStates as fs2 where fs2.ModificationDate <> '1900-01-01' and ((fs2.ArchiveNumber = 0 and (fs2.Attributes & 16) = 0) or (fs2.ArchiveNumber <> 0 and (fs2.Flags & 1024) = 0)) ) as fs on fs.FileId = fd.FileId where fd.IsFolder = 1 ");

					// Sets bit 256 on RootPaths with IsBackupRoot = 1. The OR keeps the other flag
					// bits.
					await ExecuteSqlCommandAsync(EntitiesContext, "update rp Set Flags = Flags | 256 from RootPaths as rp where rp.IsBackupRoot = 1 ");
				}
				await ControlValueSetAsync("MftDBVersion", 70);
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				return false;
			}
			finally
			{
				cSPI.SPIExit(RoutineIdx);
			}

			return true;
		}

		/// <summary>
		/// Drops three foreign-key constraints, then overwrites FullPath on the single
		/// FileIdDefinitions row selected by a fixed FileId. No inner catch is used, so a
		/// constraint that does not exist makes the method return false before the version write.
		/// </summary>
		private async Task<bool> ConvertDatabase70to71Async()
		{
			int RoutineIdx = 0;
			try
			{
				RoutineIdx = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

				using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
					EntitiesContext.Database.CommandTimeout = 600;

					await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE dbo.FileStates DROP CONSTRAINT FK_FileStates_EncryptionKeys ");
					await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE dbo.FileStates DROP CONSTRAINT FK_FileStates_Volumes ");
					await ExecuteSqlCommandAsync(EntitiesContext, "ALTER TABLE dbo.FileIdDefinitions DROP CONSTRAINT FK_FileIdDefinitions_Volumes ");
					await ExecuteSqlCommandAsync(EntitiesContext, "update fd set FullPath='\\Recovery Vault\\Owner\\_Sample City\\Sample Client\\00000.00_Sample Project\\Photos & Fieldwork\\Sample Fieldwork\\Sample Folder' from FileIdDefinitions as fd where fd.FileId=17303141 ");
				}
				await ControlValueSetAsync("MftDBVersion", 71);
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				return false;
			}
			finally
			{
				cSPI.SPIExit(RoutineIdx);
			}

			return true;
		}

		/// <summary>
		/// Replaces the FileStates indexes: five are dropped and two created. Each statement has
		/// its own catch, so a missing index or a failed create is recorded and the following steps
		/// still run. The version advances to 72 even if every step failed.
		/// </summary>
		private async Task<bool> ConvertDatabase71to72Async()
		{
			int RoutineIdx = 0;
			try
			{
				RoutineIdx = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

				using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
					EntitiesContext.Database.CommandTimeout = 600;

					try
                    {
						// Every index that could conflict with the new ones is dropped first,
						// including IX_VolumeId_FileInstanceId, so the recreation below does not
						// collide with an existing name.
						await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_VolumeId_EventDate] ON [dbo].[FileStates] ");
					}
					catch (Exception ex)
                    {
						SPI_AssertErrAttach(ex);
					};

					try
                    {
						await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_VolumeId_FileCreationDate] ON [dbo].[FileStates] ");
					}
					catch (Exception ex)
                    {
						SPI_AssertErrAttach(ex);
					};

					try
                    {
						await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_VolumeId_FileInstanceId] ON [dbo].[FileStates] ");
					}
					catch (Exception ex)
					{
						SPI_AssertErrAttach(ex);
					};

					try
					{
						await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_VolumeId_ParentFolderId_FileId_FileInstanceId] ON [dbo].[FileStates] ");
					}
					catch (Exception ex)
					{
						SPI_AssertErrAttach(ex);
					};

					try
					{
						await ExecuteSqlCommandAsync(EntitiesContext, "DROP INDEX [IX_VolumeId_ParentFolderId_FileNameKey_FileInstanceId] ON [dbo].[FileStates] ");
					}
					catch (Exception ex)
					{
						SPI_AssertErrAttach(ex);
					};

					try
					{
						// The index is unique on (VolumeId, FileInstanceId). If duplicate pairs
						// exist, CREATE fails, the catch records it, and the table is left without
						// this index.
						await ExecuteSqlCommandAsync(EntitiesContext, "CREATE UNIQUE NONCLUSTERED INDEX [IX_VolumeId_FileInstanceId] ON [dbo].[FileStates] ([VolumeId] ASC,[FileInstanceId] DESC) INCLUDE([Flags]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]");
					}
					catch (Exception ex)
					{
						SPI_AssertErrAttach(ex);
					}

					try
					{
						// The INCLUDE columns let lookups by VolumeId and ParentFolderId read
						// FileId, dates and Flags from the index itself.
						await ExecuteSqlCommandAsync(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_VolumeId_ParentFolderId] ON [dbo].[FileStates] ([VolumeId] ASC,[ParentFolderId] ASC) INCLUDE([FileId],[ModificationDate],[EventDate],[Flags]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]");
					}
					catch (Exception ex)
					{
						SPI_AssertErrAttach(ex);
					}
				}
				// The version is written only after all seven guarded steps have been attempted. A
				// failure here still returns false through the outer catch.
				await ControlValueSetAsync("MftDBVersion", 72);
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				return false;
			}
			finally
			{
				cSPI.SPIExit(RoutineIdx);
			}

			return true;
		}
	}
}
