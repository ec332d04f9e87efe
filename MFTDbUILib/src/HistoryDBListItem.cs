/*
 * Builds a shared, bindable list of history databases. The hub's own database comes first with
 * DbId 0, followed by each row of the HistoryDatabases table, sorted by server and then by
 * database name. For each item it opens an MFTDBHistory, reads the data file size and the engine
 * edition to set a warning message, and then calls LoadJobsForHistoryAsync to fill JobsList. Job
 * metadata comes from the hub context, and the per-job row counts come from that history database.
 * Setters raise PropertyChanged so bound views update as the values arrive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using WelreRix;
using System.Linq;
using MFTDbHubLib;
using MFTDbHistoryLib;
using SPIWPFLib;
using System.Data.Entity;

namespace MFTDbUILib
{
	internal class HistoryDBListItem : INotifyPropertyChanged
	{
		private static string ModuleName = "HistoryDBListItem";
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Notifies bound views that one property changed; nothing is raised when no handler is
		/// attached.
		/// </summary>
		public void RaisePropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		public HistoryDBListItem()
		{}

		/// <summary>
		/// A single static list shared by the whole application. LoadHistoryDBListAsync clears and
		/// refills it on every call.
		/// </summary>
		public static ObservableCollection<HistoryDBListItem> HistoryDBList { get; } = new ObservableCollection<HistoryDBListItem>();
		public MFTDBHistory cHistDB { get; set; } // The MFTDBHistory that this HistoryDBListItem points at.
		public int DbId { get; set; }
		public string SQLInstance { get; set; }
		public string FailOverInstance { get; set; }
		public string DatabaseName { get; set; }
		private int _DBSizeInMB;
		public int DBSizeInMB
		{
			get { return _DBSizeInMB; }
			// DBSizeDisplay is computed from this value, so it is notified here as well.
			set { _DBSizeInMB = value; RaisePropertyChanged("DBSizeInMB");  RaisePropertyChanged("DBSizeDisplay");  }
		}
		public string DBSizeDisplay
		{
			// The cast to long comes before the multiplication so large sizes do not overflow int.
			// For example, 3000 MB * 1048576 is 3,145,728,000 bytes, which is above int.MaxValue.
			get { return SPIBaseSource.cSPI.SPI_FormatByteCount((long)DBSizeInMB * 1024 * 1024); } // Convert MB to bytes for display.
		}
		public string DisplayName
		{
			get { return string.Format("{0} {1}, {2}", SQLInstance, DatabaseName, DBSizeDisplay); }
		}
		public List<JobHistoryItem> SelectedJobs { get; set; }
		private string _Message;     // Can be 'SQL Express' and/or 'SQL Express allows a maximum database size of 10GB'; or 'Unable to open database'. 
		public string Message 
		{ 
			get { return _Message; }
			set { _Message = value; RaisePropertyChanged("Message"); }
		}
		/// <summary>
		/// Belongs to this item only. LoadJobsForHistoryAsync clears and repopulates it.
		/// </summary>
		public ObservableCollection<JobHistoryItem> JobsList { get; } =  new ObservableCollection< JobHistoryItem>();

		public static async Task<bool> LoadHistoryDBListAsync()
		{
			int RoutineIdx = 0;
			try
			{
				RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadHistoryDBListAsync");
				// Items are added to the list as soon as they are built, so a bound view sees the
				// list grow during the load.
				HistoryDBList.Clear();

				using (var EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
				{
					MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;


					// First add the current/default hub database to the history list.
					System.Data.SqlClient.SqlConnectionStringBuilder cSqlCSB = new System.Data.SqlClient.SqlConnectionStringBuilder(EntitiesContext.Database.Connection.ConnectionString);
					var NewDBItem = new HistoryDBListItem {DbId = 0, DatabaseName = cSqlCSB.InitialCatalog, SQLInstance = cSqlCSB.DataSource, FailOverInstance = cSqlCSB.FailoverPartner, DBSizeInMB = 0, Message = "" };
					// A local instance written as ".\SQLEXPRESS" is shown as "<machine
					// name>\SQLEXPRESS".
					NewDBItem.SQLInstance = NewDBItem.SQLInstance.Replace(".\\", System.Environment.MachineName + "\\");

					// sys.master_files reports size in 8 KB pages, so size*8/1024 gives MB; for
					// example, 1,280,000 pages gives 10,000 MB. Only the rows data file (type 0)
					// whose logical name equals the database name is matched, and only the first
					// row is used. If no row matches, the size stays 0.
					var DBSize = MFTDbUI.g_MFTDBHub.SqlQuery<int>(EntitiesContext,"SELECT MB=size*8/1024 FROM sys.master_files WHERE type=0 and name ={0}", EntitiesContext.Database.Connection.Database);
					if (DBSize.Count > 0)
						NewDBItem.DBSizeInMB = DBSize[0];

					var EngineEdition = MFTDbUI.g_MFTDBHub.SqlQuery<int>(EntitiesContext,"select serverproperty('EngineEdition')");
					if ((EngineEdition.Count > 0) && (EngineEdition[0] == (int)SQLEngineEdition.Express))
					{
						NewDBItem.Message = "SQL Express";
						if (NewDBItem.DBSizeInMB > 9000) // If database is getting close to 10GB...
							NewDBItem.Message = "SQL Express allows a maximum database size of 10GB. ";
					}

					HistoryDBList.Add(NewDBItem);

					// DbId 0 marks the hub database. Its history connection reuses the hub's
					// server, failover partner, catalog and credentials.
					NewDBItem.cHistDB = new MFTDBHistory(SPIBaseSource.cSPI, MFTDbUI.g_MFTDBHub.HubId, MFTDbUI.g_MFTDBHub.HubDBGuid, 0);
					await NewDBItem.cHistDB.InitializeHistoryDBAsync(MFTDBHistory.InitializeHistoryDBOptions.None, cSqlCSB.DataSource, cSqlCSB.FailoverPartner, cSqlCSB.InitialCatalog, cSqlCSB.UserID, cSqlCSB.Password);
					using (var HistWrapper = NewDBItem.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
					{
						var HistContext = HistWrapper.MFTHistoryEntities;
						// Applies to every command on this context, including the index creation
						// and the job counts below.
						HistContext.Database.CommandTimeout = 1200;

						// The index is created only if it does not already exist. Any failure is
						// ignored, so loading continues either way. Its leading RootGroupId column
						// matches the RootGroupId filters used in the FileStates count.
						try
						{
							await NewDBItem.cHistDB.ExecuteSqlCommandAsync(HistContext,"If not EXISTS (SELECT *  FROM sys.indexes  WHERE name='IX_RootGroupId_FileId_FileInstanceId' AND object_id = OBJECT_ID('[dbo].[FileStates]'))" + 
																		"begin CREATE NONCLUSTERED INDEX [IX_RootGroupId_FileId_FileInstanceId] ON [dbo].[FileStates] ([RootGroupId] ASC,[FileId] ASC,[FileInstanceId] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] end ");
						}
						catch { }
						try
						{
							await NewDBItem.cHistDB.ExecuteSqlCommandAsync(HistContext, "If not EXISTS (SELECT *  FROM sys.indexes  WHERE name='IX_RootGroupId_FileId' AND object_id = OBJECT_ID('[dbo].[FileIdDefinitions]'))" +
																		"begin CREATE NONCLUSTERED INDEX [IX_RootGroupId_FileId] ON [dbo].[FileIdDefinitions] ([RootGroupId] ASC,[FileId] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] end ");
						}
						catch { }
						// Hub-database jobs are the RuleSets rows whose DbId is 0.
						await LoadJobsForHistoryAsync(NewDBItem, HistContext, EntitiesContext, 0);
					}

					// Next add any additional rows that are defined in the DBHistoryDefinitions table.
					var HistoryDBLst = await EntityHelper.ExecuteLinqQueryAsync(() => EntitiesContext.HistoryDatabases.AsNoTracking().OrderBy(h => h.DBServer).ThenBy(h => h.DBDatabase).ToListAsync(), "DBHistoryDefinitions");
					foreach (var DBHist in HistoryDBLst)
					{
						NewDBItem = new HistoryDBListItem { DbId = DBHist.DbId, DatabaseName = DBHist.DBDatabase, SQLInstance = DBHist.DBServer, FailOverInstance = DBHist.DBFailoverServer, DBSizeInMB = 0, Message = "" };
						NewDBItem.SQLInstance = NewDBItem.SQLInstance.Replace(".\\", System.Environment.MachineName + "\\");
						HistoryDBList.Add(NewDBItem);

						// Each additional database has its own try block, so a failure only marks
						// that item and the loop moves on to the next row.
						try
						{
							NewDBItem.cHistDB = new MFTDBHistory(SPIBaseSource.cSPI, MFTDbUI.g_MFTDBHub.HubId, MFTDbUI.g_MFTDBHub.HubDBGuid, DBHist.DbId);
							var UsrName = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(DBHist.DBReg1, 1);
							// The stored DBReg1 and DBReg2 values are translated into the user
							// name and password passed to the history connection.
							var Pwd = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(DBHist.DBReg2, 2);
							await NewDBItem.cHistDB.InitializeHistoryDBAsync(MFTDBHistory.InitializeHistoryDBOptions.None, DBHist.DBServer, DBHist.DBFailoverServer, DBHist.DBDatabase, UsrName, Pwd);

							using (var HistWrapper = NewDBItem.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
							{
								var HistContext = HistWrapper.MFTHistoryEntities;
								var DBSze = await NewDBItem.cHistDB.SqlQueryAsync<int>(HistContext, "SELECT MB=size*8/1024 FROM sys.master_files WHERE type=0 and name ={0}", HistContext.Database.Connection.Database);
								if (DBSze.Count > 0)
									NewDBItem.DBSizeInMB = DBSze[0];

								var DBEngine = await NewDBItem.cHistDB.SqlQueryAsync<int>(HistContext,"select serverproperty('EngineEdition')");
								if ((DBEngine.Count > 0) && (DBEngine[0] == (int)SQLEngineEdition.Express))
								{
									NewDBItem.Message = "SQL Express";
									if (NewDBItem.DBSizeInMB > 9000) // If database is getting close to 10GB...
										NewDBItem.Message = "SQL Express allows a maximum database size of 10GB. ";
								}

								// Job definitions are always read from the hub context and
								// filtered by this DbId, while the counts come from this history
								// database.
								await LoadJobsForHistoryAsync(NewDBItem, HistContext, EntitiesContext, DBHist.DbId);
							}
						}
						catch (Exception e)
						{
							SPIBaseSource.SPI_AssertErrAttach(e);
							// Appended to the message, so a "SQL Express" message already set is
							// kept in front of it.
							NewDBItem.Message += "Unable to open database. ";
						}
					}
				}
				return true;
			}
			catch (Exception Exc)
			{
				// Any error outside the per-database blocks ends the load with false. Items added
				// up to that point stay in the list.
				MFTDbUI.g_WPFThemes.DebugNotify(Exc);
				return false;
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(RoutineIdx);
			}
		}

		/// <summary>
		/// Fills the item's JobsList with one JobHistoryItem per job stored in the given DbId. Each
		/// entry carries the row counts that job holds in the history tables. Errors are logged and
		/// rethrown, so the caller's catch decides what happens.
		/// </summary>
		private static async Task<bool> LoadJobsForHistoryAsync(HistoryDBListItem HistoryDBListItem, MFTHistoryEntities HistContext, MftEntities EntitiesContext, int DbId)
		{
			int RoutineIdx = 0;
			try
			{
				RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadJobsForHistoryAsync");
				// First, find all unique combinations of RuleSetId's and Desktop folder names.  A deleted/re-created job will create a new DesktopFolder entry,
				// and result in the same folder being listed multiple times in the tree view.
				var JobsForHistoryLst = await EntityHelper.ExecuteLinqQueryAsync(
						() => (from j in EntitiesContext.RuleSets
									 join d in EntitiesContext.DesktopFolders on j.DesktopFolderId equals d.DesktopFolderId
									 where j.DbId == DbId && j.RuleSetId != Guid.Empty // Only browse jobs stored in this database.
									 orderby d.FolderName, j.RuleSetName
									 select new { j.RuleSetId, d.FolderName, j.RuleSetName }).Distinct().ToListAsync(),
						"JobsForHistory");

				// Distinct does not guarantee the query's ordering is kept, so the list is sorted
				// again in memory by folder name and then job name.
				JobsForHistoryLst = JobsForHistoryLst.OrderBy(j => j.FolderName).ThenBy(j => j.RuleSetName).ToList();

				HistoryDBListItem.JobsList.Clear();
				foreach (var Job in JobsForHistoryLst)
				{
					// Only root paths with a real FileId and a positive RootGroupId are included.
					// This list is used only to decide and filter the folder scan count.
					var RootGroupIdsForJob = await EntityHelper.ExecuteLinqQueryAsync(
									() => EntitiesContext.RootPaths
									.Where(rp => rp.RuleSetId == Job.RuleSetId && rp.FileId != -1 && rp.RootGroupId > 0)
									.Select(rp => rp.RootGroupId)
									.ToListAsync(),
													"RootGroupIdsForJob");

					var NewJobItem = new JobHistoryItem
					{
						JobGroupName = Job.FolderName,
						JobName = Job.RuleSetName,
						RuleSetId = Job.RuleSetId
					};

					// The query yields true if any root path of the job has FileId -1 or
					// RootGroupId <= 0. FirstOrDefault gives false when there is none, and only
					// then is the job counted and listed.
					if (!await EntityHelper.ExecuteLinqQueryAsync(
									() => EntitiesContext.RootPaths.Where(j => (j.RuleSetId == Job.RuleSetId) && ((j.FileId == -1) || (j.RootGroupId <= 0))).Select(j => true).FirstOrDefaultAsync(),
													"MissingFileId"))
					{
						NewJobItem.RootPathIdList = await EntityHelper.ExecuteLinqQueryAsync(
									() => EntitiesContext.RootPaths
									.Where(j => j.RuleSetId == Job.RuleSetId)
									.Select(j => j.RootPathId)
									.ToListAsync(),
													"NewJobItem.RootPathIdList");

						// Joining to RootGroups drops root group ids that have no RootGroups row.
						// Distinct collapses paths that share a group.
						NewJobItem.RootGroupIdList = await EntityHelper.ExecuteLinqQueryAsync(
									() => EntitiesContext.RootGroups.Join(EntitiesContext.RootPaths, j => j.RootGroupId, rp => rp.RootGroupId, (j, rp) => new { j, rp })
									.Where(rp => rp.rp.RuleSetId == Job.RuleSetId)
									.Select(rp => rp.rp.RootGroupId)
									.Distinct()
									.ToListAsync(),
														"NewJobItem.RootGroupIdList");

						// Counts rows whose RootGroupId is in the list built above; an empty list
						// gives 0.
						NewJobItem.FileIdDefinitionRowCount = await EntityHelper.ExecuteLinqQueryAsync(
														() => HistContext.FileIdDefinitions
														.Where(j => NewJobItem.RootGroupIdList.Contains(j.RootGroupId))
														.LongCountAsync(),
														"NewJobItem.FileIdDefinitionRowCount");

						NewJobItem.FileStateRowCount = await EntityHelper.ExecuteLinqQueryAsync(
														() => HistContext.FileStates
														.Where(j => NewJobItem.RootGroupIdList.Contains(j.RootGroupId))
														.LongCountAsync(),
														"NewJobItem.FileStateRowCount");

						// Queued thins are matched by root path, not by root group or job.
						NewJobItem.QueuedArchiveThinRowCount = await EntityHelper.ExecuteLinqQueryAsync(
														() => HistContext.QueuedArchiveThins
														.Where(j => NewJobItem.RootPathIdList.Contains(j.RootPathId))
														.LongCountAsync(),
														"NewJobItem.QueuedArchiveThinRowCount");

						NewJobItem.QueuedStateScansRowCount = await EntityHelper.ExecuteLinqQueryAsync(
														() => HistContext.QueuedStateScans
														.Where(j => j.RuleSetId == Job.RuleSetId)
														.LongCountAsync(),
														"NewJobItem.QueuedStateScansRowCount");

						// When the job has no qualifying root groups, the query is skipped and
						// this count is left unset.
						if (RootGroupIdsForJob.Count > 0) // Only check if there are folder scans.
							NewJobItem.QueuedFolderScansRowCount = await EntityHelper.ExecuteLinqQueryAsync(
															() => HistContext.QueuedFolderScans
															.Where(j => RootGroupIdsForJob.Contains(j.RootGroupId))
															.LongCountAsync(),
															"NewJobItem.QueuedFolderScansRowCount");

						NewJobItem.CompletedActionsRowCount = await EntityHelper.ExecuteLinqQueryAsync(
														() => HistContext.CompletedActions
														.Where(j => j.RuleSetId == Job.RuleSetId)
														.LongCountAsync(),
														"NewJobItem.CompletedActionsRowCount");

						NewJobItem.JobStatisticsRowCount = await EntityHelper.ExecuteLinqQueryAsync(
														() => HistContext.JobStatistics
														.Where(j => j.RuleSetId == Job.RuleSetId)
														.LongCountAsync(),
														"NewJobItem.JobStatisticsRowCount");

						// Jobs that failed the check above are never added, so they do not appear
						// under this database.
						HistoryDBListItem.JobsList.Add(NewJobItem);
					}
				}
				return true;
			}
			catch (Exception e)
			{
				SPIBaseSource.SPI_AssertErrAttach(e);
				throw;
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(RoutineIdx);
			}
		}

	}
}
