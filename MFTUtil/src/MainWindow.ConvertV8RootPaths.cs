/*
 * Converts every row of the legacy RootPaths table into a new RootPath object and files it in
 * m_MigratedV8BackupRootPaths or m_MigratedV8RootPaths under a "relationId|rootNumber" key. Rows
 * are streamed through one DbDataReader from SQL Server or OLE DB. The columns read are gated on
 * m_SourceDBVersion. The job, server and FTP profile maps it looks up must be filled before it
 * runs. After all rows are read, a second pass links each root to its backup root. Errors are
 * attached and rethrown, and the reader is closed on every path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using LandaRia;
using SPIWPFLib;
using IxlaLia;
using SPICryptoLib;
using MFTDbHubLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System.Security.AccessControl;
using System.Windows;
using SPIComConfigLib;
using VelvaTec;
using System.Windows.Controls;
using System.Data.Entity;

namespace MFTUtil
{
    /// <summary>Interaction logic for MainWindow.xaml</summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Main Window

		#region Validate Methods

		/// <summary>
		/// Each RootPaths row whose job, agent, server and volume resolve produces one RootPath.
		/// Rows that fail any lookup are logged and skipped, so one bad row never stops the run.
		/// FTP rows may also add new cloned storage accounts to m_MigratedServers.
		/// </summary>
		private void ConvertV8RootPaths()
        {
            // Holds the token returned by SPIEnter so the finally block can pass it to SPIExit.
            int SPIProcCurrentStage = 0;
            // Declared outside the try so both the normal close and the finally block can reach
            // the same reader.
            DbDataReader drdr = null;
            const int cMaxStatusMsgSize = 100;

	        // Maps "relationId|backupRootNumber" to "relationId|rootNumber" for each root that
	        // names a backup root. It is resolved only after every row has been read, because a
	        // root may come before its backup in reader order.
	        Dictionary<string, string> RevRootKeyRelations = new Dictionary<string, string>();

            try
            {
                #region Get RootPaths

                SPIProcCurrentStage = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV8RootPaths", SPIBase.EnterExitTraceLevels.ForceTracing);
                BusyTaskMessage = "Converting RootPaths...";
                Copy_ResetCounter();

	            // These will not have a key mapping function
	            // in the RelationRoots table and will not be converted.

	            if (m_SourceDBVersion < 70)
	            {
		            int delCntOrphans = 0;

					// SQL Server and OLE DB connections get separate command types and slightly
					// different DELETE syntax, with the same orphan condition.
					if (Globals.cAdoNet.IsSqlServer)
					{
						SqlCommand delCmdOrphans = new SqlCommand("Delete RootPaths where RelationId Not in (Select RelationId from RelationRoots)", Globals.cAdoNet.SQLDBConnection);
						delCntOrphans = delCmdOrphans.ExecuteNonQuery();
					}
					else
					{
						OleDbCommand delCmdOrphans = new OleDbCommand("Delete * from RootPaths where RelationId Not in (Select RelationId from RelationRoots)", Globals.cAdoNet.OleDBConnection);
						delCntOrphans = delCmdOrphans.ExecuteNonQuery();
					}

					// The count is logged only when rows were actually removed, so a clean source
					// writes no message.
					if (delCntOrphans > 0)
					{
						string msg = string.Format("Deleted {0:n0} orphaned RootPaths records.", delCntOrphans);
						SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
					}
	            }

	            // The table is cleared before the fill so it holds only rows from this read.
	            Globals.cSyncDBAccess.Tables.JobDefinitions.Clear();
				Globals.cSyncDBAccess.DataAdapterInit(Globals.cSyncDBAccess.Tables.JobDefinitions, true, false, "");
				int recCntInSyncJobs = 0;
				Globals.cSyncDBAccess.DataAdapterFill(Globals.cSyncDBAccess.Tables.JobDefinitions, false, ref recCntInSyncJobs);



                bool recsetReturned = false;

                // The database is opened before the SELECT so the SQL or OLE DB connection used
                // below is available.
                Globals.cAdoNet.OpenDatabase("", ref recsetReturned);
                string select = "SELECT * from RootPaths";

                if (Globals.cAdoNet.IsSqlServer)
                {
                    SqlCommand sqlCmd = new SqlCommand(select, Globals.cAdoNet.SQLDBConnection);
                    // The long timeout covers large RootPaths tables read in one pass.
                    sqlCmd.CommandTimeout = 300;    // 5 minutes
                    drdr = sqlCmd.ExecuteReader();
                }
                else
                {
                    OleDbCommand oleCmd = new OleDbCommand(select, Globals.cAdoNet.OleDBConnection);
                    oleCmd.CommandTimeout = 300;    // 5 minutes
                    drdr = oleCmd.ExecuteReader();
                }

                // Ordinals are looked up once, outside the loop. GetOrdinal throws when a column
                // is absent, so these lookups also check the schema for this source version before
                // any row is converted.
                int RelationId = drdr.GetOrdinal("RelationId");
                int RootNumber = drdr.GetOrdinal("RootNumber");
                int RootPathOrdinal = drdr.GetOrdinal("RootPath");
                int ConnectionName = drdr.GetOrdinal("ConnectionName");
                int ConnectionName2 = drdr.GetOrdinal("ConnectionName2");
                int FtpRegister1 = drdr.GetOrdinal("FtpRegister1");
                int FtpRegister2 = drdr.GetOrdinal("FtpRegister2");
                int FtpProfileId = drdr.GetOrdinal("FtpProfileId");
                int LastVolumeSerial = drdr.GetOrdinal("LastVolumeSerial");
                int LastVolumeName = drdr.GetOrdinal("LastVolumeName");
                int EnableMonitoring = drdr.GetOrdinal("EnableMonitoring");
                int Flags = drdr.GetOrdinal("Flags");

	            // Columns that may be missing keep ordinal 0. Each one is read only under the same
	            // version test that looked it up, so 0 is never actually read through them.
	            int AgentId = 0;
	            int ServerId = 0;
	            int IsSource = 0;
	            int IsBackup = 0;
	            int PriorityAdjust = 0;
	            int BackupOfPathId = 0;
	            int AlertDefnId = 0;
	            int BackupRetention = 0;
	            int LastBackupPurgeDate = 0;
	            int AltRootPath = 0;

                // AltRootPath exists from version 81 on.
                if (m_SourceDBVersion >= 81)
	                AltRootPath = drdr.GetOrdinal("AltRootPath");

                // AgentId and ServerId exist only above version 32. Older sources leave both ids
                // at 0 below, which routes them to the hub server.
                if (m_SourceDBVersion > 32)
                {
					AgentId = drdr.GetOrdinal("AgentId");
	                int DateChecked = drdr.GetOrdinal("DateChecked");
					ServerId = drdr.GetOrdinal("ServerId");
                }

                if (m_SourceDBVersion >= 50)
                {
					int ZoneAdj = drdr.GetOrdinal("ZoneAdj");

                    // Version 80 renamed the alter columns and added the backup, priority and
                    // alert columns. Earlier versions of 50 and above only have LastAlterDate and
                    // LastAlterUser.
                    if (m_SourceDBVersion >= 80)
                    {
						int AlterDate = drdr.GetOrdinal("AlterDate");
						int AlterUser = drdr.GetOrdinal("AlterUser");
						IsBackup = drdr.GetOrdinal("IsBackupRoot");
						PriorityAdjust = drdr.GetOrdinal("PriorityAdjust");
						BackupOfPathId = drdr.GetOrdinal("BackupRootPathId");
						AlertDefnId = drdr.GetOrdinal("AlertDefnId");
						int AlertFilter = drdr.GetOrdinal("AlertFilter");
						BackupRetention = drdr.GetOrdinal("BackupRetention");
						LastBackupPurgeDate = drdr.GetOrdinal("LastBackupPurgeDate");
						int StorageType = drdr.GetOrdinal("StorageType");
                    }
                    else
                    {
                        int LastAlterDate = drdr.GetOrdinal("LastAlterDate");
                        int LastAlterUser = drdr.GetOrdinal("LastAlterUser");
                    }
                }

	            if (m_SourceDBVersion >= 71)
	            {
					// Existing in 7.1
					IsSource = drdr.GetOrdinal("IsSource");
				}

                #endregion

                #region Main cycle

                while (drdr.Read())
                {
                    Copy_TestCancel(cMaxStatusMsgSize);

					// Flags, RelationId and RootNumber are read first so the skip checks below can
					// run before any new object is built.
					int rootPathFlags = drdr.GetInt32(Flags);
					int relId = drdr.GetInt32(RelationId);
					Int16 rootNum = drdr.GetInt16(RootNumber);

					if (m_SkippedRelations.Contains(relId))
						continue;

					// Roots flagged as SQL Server jobs are left out of the conversion entirely.
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.IsSqlServerJob) != 0)
					{
						string msg = string.Format("Skipping root path for SQL Protection. RelationId={0}, RootNumber={1}, Flags={2}", relId, rootNum, rootPathFlags);
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) 
							SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
						continue;
					}
                    
                    // This value decides which of the two result maps the converted root goes into
                    // at the end of the loop.
                    bool IsBackupRoot = false;
                    if (m_SourceDBVersion >= 80)
                        IsBackupRoot = drdr.GetBoolean(IsBackup);

                    #region Get base RootPath data

					RootPath newRootPath = new RootPath();

					RuleSet newRelation = null;
					// The job must already be converted. Without its RuleSetId the root has
					// nothing to attach to, so the row is skipped.
					if (!m_MigratedRelationRoots.TryGetValue(relId, out newRelation))
					{
						string msg = string.Format("Could not find the converted Job for RelationId={0}.  Root path skipped.", relId);
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) 
							SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
						SetStatusMessage(msg);
						continue;
					}

					// Each converted root gets a fresh Guid, so running the conversion twice
					// produces different ids for the same legacy row.
					newRootPath.RootPathId = Guid.NewGuid();
					newRootPath.RuleSetId = newRelation.RuleSetId;
					newRootPath.FileId = -1;
					newRootPath.IsEnabled = true;
					newRootPath.AlterDate = DateTime.UtcNow;
					newRootPath.AlterUser = "Upgrade";
					newRootPath.AlterHubId = 0;
					newRootPath.LastBackupPurgeDate = SPIBase.DBDateZero;

					if (m_SourceDBVersion >= 71)
					{
						// Existing in 7.1
						newRootPath.IsSource = drdr.GetBoolean(IsSource);
					}
					else
					{
						newRootPath.IsSource = false;
					}

					// Convert Path
					newRootPath.Path = MaxTextValue(drdr.GetString(RootPathOrdinal), "Root Path=" + drdr.GetString(RootPathOrdinal), true);
					string UncDrive = "";
					// Path info is parsed now, but only the non-FTP branch below uses it.
					VelvaTec.MELRADEXPathInfo pinfo = new MELRADEXPathInfo(newRootPath.Path);
					// A case-insensitive "ftp" prefix is the only test that marks a root as FTP
					// storage; everything else is stored as Local.
					bool DoesRootUseFtp = newRootPath.Path.StartsWith("ftp", StringComparison.InvariantCultureIgnoreCase);
					newRootPath.StorageType = (short)MFTEnums.StorageTypes.Local;
					if (DoesRootUseFtp)
						newRootPath.StorageType = (short)MFTEnums.StorageTypes.VendorFTP;
                    
					// Both ids are 0 for sources at version 32 or below.
					int AgentServerId = m_SourceDBVersion > 32 ? drdr.GetInt32(AgentId) : 0;
					int EnclosureServerId = m_SourceDBVersion > 32 ? drdr.GetInt32(ServerId) : 0;

					// The agent and server are resolved separately. A row is skipped only when a
					// non-zero id that is not the old hub id is missing from m_MigratedServers.
					Server NewAgentSrvr = null;
	                Server NewServsvr = null;

					// Get server registration and migrated server info
					if (AgentServerId == Globals.g_OldServerIdOfNewHubServer)
					{
						// The Hub Server was actually the agent.   This can happen if the Hub Server was switched to a ASP Hub.
						NewAgentSrvr = Globals.g_Hubserver;
					}
					else if (AgentServerId == 0)
					{
						// This is a bug that occurred if you used Hub discovery to install Agents.
						NewAgentSrvr = Globals.g_Hubserver;

						string msg = string.Format("Local agent reference for root path {0} was changed to reference {1}", newRootPath.Path, NewAgentSrvr.ServerName);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive) 
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
                        SetStatusMessage(msg);
					}
					else if (!m_MigratedServers.TryGetValue(AgentServerId, out NewAgentSrvr))
					{
						string msg = string.Format("Could not find the Agent for root path {0}, AgentId={1}.  Root path skipped.", newRootPath.Path, AgentServerId);
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) 
							SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
						SetStatusMessage(msg);
						continue;
					}

					// The server is resolved after the agent, so a zero or equal server id can
					// reuse the agent already found. Only then is the old hub id checked, followed
					// by the migrated server map.
					if (AgentServerId == EnclosureServerId)
					{
						NewServsvr = NewAgentSrvr;
					}
					else if (EnclosureServerId == 0)
					{
						// This is a bug that occurred if you used Hub discovery to install Agents.
						NewServsvr = NewAgentSrvr;

						string msg = string.Format("Local machine reference for root path {0} was changed to reference {1}", newRootPath.Path, NewServsvr.ServerName);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive) 
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
                        SetStatusMessage(msg);
					}
					else if (EnclosureServerId == Globals.g_OldServerIdOfNewHubServer)
					{
						// The Hub Server was actually the machine.   This can happen if the Hub Server was switched to a ASP Hub.
						NewServsvr = Globals.g_Hubserver;
					}
					else if (!m_MigratedServers.TryGetValue(EnclosureServerId, out NewServsvr))
					{
						string msg = string.Format("Could not find the Server for root path {0}, AgentId={1}.  Root path skipped.", newRootPath.Path, EnclosureServerId);
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) 
							SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
						SetStatusMessage(msg);
						continue;
					}

					// Convert root path and get UncDrive for file systems.
					if (!DoesRootUseFtp)
					{
						// Local and UNC paths are rebuilt from directory plus file name with a
						// trailing backslash. The drive or share is kept separately for the volume
						// lookup.
						newRootPath.Path = SPIBaseSource.cSPI.SPI_BackslashAtEnd(pinfo.Directory + pinfo.FileNameAndExt, "\\");
						UncDrive = pinfo.DriveOrShare(Suffixed: false);
					}
					else
					{
						// Remove protocol and server name
						int i = newRootPath.Path.IndexOf("/", 6);
						if (i == -1)
						{
							string protoc = newRootPath.Path.Substring(6);
							newRootPath.Path = @"\";
						}
						else
						{
							string protoc = newRootPath.Path.Substring(6, i - 6);
							newRootPath.Path = newRootPath.Path.Substring(i);
							newRootPath.Path = newRootPath.Path.Replace("/", @"\");
						}
						// FTP roots have no drive or share, so the volume lookup gets an empty
						// string.
						UncDrive = "";
						// The result always begins with a backslash and is passed through
						// SPI_BackslashAtEnd.
						if (newRootPath.Path.StartsWith(@"\"))
						{
							newRootPath.Path = SPIBaseSource.cSPI.SPI_BackslashAtEnd(newRootPath.Path, "\\");
						}
						else
						{
							newRootPath.Path = @"\" + SPIBaseSource.cSPI.SPI_BackslashAtEnd(newRootPath.Path, "\\");
						}
					}

					// Check the FTP Profile
					int OldFtpProfileId = drdr.GetInt32(FtpProfileId);
					FtpProfile NewFtpProfile = null;
					// Register fields on the root are always blanked. Any FTP register values move
					// to the storage account instead.
					newRootPath.FtpRegister1 = "";
					newRootPath.FtpRegister2 = "";
					if (OldFtpProfileId != 0)
					{
						// A missing profile is only logged. The root is still converted, just
						// without profile data on its account.
						if (!m_MigratedFtpProfiles.TryGetValue(OldFtpProfileId, out NewFtpProfile))
						{
							string msg = string.Format("Could not find FTP profile for root path {0}, ProfileId={1}.  Value not set in storage account.", newRootPath.Path, OldFtpProfileId);
							if (SPIBaseSource.cSPI.cSPILog.LogIsActive) 
								SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
							SetStatusMessage(msg);
						}

						// Move the FTP information to the storage agent for this path.
						Server StorageAccount = null;
						// FTP data is moved only when the resolved server is itself a VendorFTP
						// storage account.
						if (NewServsvr.StorageType == (int)MFTEnums.StorageTypes.VendorFTP)
							StorageAccount = NewServsvr;
						if (StorageAccount != null && NewFtpProfile != null)
						{
							// An account with no profile yet takes this row's profile. Its
							// register values are filled from the row only when either one is
							// empty, so values already present are kept.
							if (StorageAccount.FtpProfileId == Guid.Empty)
							{
								StorageAccount.FtpProfileId = NewFtpProfile.FtpProfileId;
								if (string.IsNullOrEmpty(StorageAccount.AgentReg1) || string.IsNullOrEmpty(StorageAccount.AgentReg2))
								{
									// Register encrypted may have changed.
									StorageAccount.AgentReg1 = UpgradeTranslations(drdr.GetString(FtpRegister1), 1);
									StorageAccount.AgentReg2 = UpgradeTranslations(drdr.GetString(FtpRegister2), 2);
								}
							}
							else if (StorageAccount.FtpProfileId != NewFtpProfile.FtpProfileId)
							{
								// Locate a different account with the same name that has the right profile assigned.
								Server MatchingCreds = m_MigratedServers.Values.Where((fn) => fn.StorageAccessName.ToUpper() == StorageAccount.StorageAccessName.ToUpper()
										&& fn.FtpProfileId == NewFtpProfile.FtpProfileId
									).FirstOrDefault();
								if (MatchingCreds == null)
								{
									// Create a new account
									Server newAcc = StorageAccount.Clone();
									using (MFTEntitiesWrapper MftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
									{
										MftEntities dbMDb = MftEntitiesWrapper.MFTEntities;
										var dbHub = Globals.g_cMFTDb.HubId;
										newAcc.ServerId = HubManager.GetNewServerId();
									}
									newAcc.FtpProfileId = NewFtpProfile.FtpProfileId;
									newAcc.ServerName = newAcc.ServerName + " " + NewFtpProfile.ProfileName;
									NewServsvr = newAcc;
									newAcc.AgentReg1 = UpgradeTranslations(drdr.GetString(FtpRegister1), 1);
									newAcc.AgentReg2 = UpgradeTranslations(drdr.GetString(FtpRegister2), 2);
									// New Server entry. Negative mapping
									m_MigratedServers.Add(ConvertV8RootPaths_NextStorageAcctId, newAcc);
									ConvertV8RootPaths_NextStorageAcctId--;
								}
								else
								{
									NewServsvr = MatchingCreds;
								}
							}
						}
					}

					int newVolumeId = 0;
					// The volume is resolved from the drive or share, both server ids and the
					// root's storage type. On failure the row is dropped.
					if (!FindOrCreateVolume(UncDrive, NewAgentSrvr.ServerId, NewServsvr.ServerId, (MFTEnums.StorageTypes)newRootPath.StorageType, ref newVolumeId))
					{
						string msg = string.Format("Could not find Volume for root path {0}, ServerId={1}\\{2}.  Root path skipped", newRootPath.Path, NewServsvr.ServerId, NewServsvr.ServerName);
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive) 
							SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
						SetStatusMessage(msg);
						continue;
					}

					newRootPath.VolumeId = newVolumeId;

					// RootPath flags
					newRootPath.Flags = (int)(
						  MFTEnums.RootPathFlags.ManageVolume              // ManageVolume
						| MFTEnums.RootPathFlags.VerifyCopyforCreatedFiles // VerifyCopyforCreatedFiles
						);
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.WarnOnDelete) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.WarnOnDelete;
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.WarnOnDelLargeFile) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.WarnOnDelLargeFile;
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.WarnOnDelOver) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.WarnOnDelOver;
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.WarnOnRenamed) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.WarnOnRenamed;
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.WarnOnChanged) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.WarnOnChanged;
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.WarnOnNewer) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.WarnOnNewer;
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.WarnOnOlder) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.WarnOnOlder;
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.BackupDeleted) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.BackupDeleted;
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.BackupChanged) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.BackupChanged;
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.WarnOnPermChg) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.WarnOnPermChg;
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.RestrictAccess) != 0)
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.RestrictAccess;

					// DestOnly is carried over as a property rather than a flag bit.
					if ((rootPathFlags & (int)MFTEnums.RulesAttribFlags.DestOnly) != 0)
						newRootPath.IsDestination = true;

					// A root is marked Virtualized when its agent and storage server differ, when
					// the server has a non-zero storage type, or when the path is UNC.
					if (NewAgentSrvr.ServerId != NewServsvr.ServerId || NewServsvr.StorageType != 0 || newRootPath.Path.StartsWith(@"\\"))
						newRootPath.Flags |= (int)MFTEnums.RootPathFlags.Virtualized;

					if (m_SourceDBVersion >= 80)
					{
						newRootPath.IsBackupRoot = drdr.GetBoolean(IsBackup);
						newRootPath.PriorityAdjust = drdr.GetInt16(PriorityAdjust);
						int bupRootKey = drdr.GetInt32(BackupOfPathId);
						// A zero backup id means no backup. Otherwise the pair is recorded for the
						// second pass. Dictionary.Add throws on a repeated key, which happens if
						// two roots of one relation name the same backup root. For relation 5,
						// root 2 backed up by root 3, the entry is "5|3" to "5|2".
						if (bupRootKey != 0)
						{
							string NewKey = string.Format("{0}|{1}", relId, bupRootKey);
							string OldKey = string.Format("{0}|{1}", relId, rootNum);
							RevRootKeyRelations.Add(NewKey, OldKey);
						}

						// The backup link is left empty here and filled by the second pass once
						// the backup root's new id exists.
						newRootPath.BackupRootPathId = Guid.Empty;
						string AlertDefnKey = drdr.GetString(AlertDefnId);
						// Doesn't transfer

						newRootPath.BackupRetention = drdr.GetInt32(BackupRetention);
                        newRootPath.LastBackupPurgeDate = drdr.GetDateTime(LastBackupPurgeDate);
                    }
                    else
                    {
						// Sources before version 80 get neutral backup settings and the zero date.
						newRootPath.IsBackupRoot = false;
						newRootPath.PriorityAdjust = 0;
						newRootPath.BackupRootPathId = Guid.Empty;
						newRootPath.BackupRetention = 0;
						newRootPath.LastBackupPurgeDate = SPIBase.DBDateZero;
					}

					if (m_SourceDBVersion >= 81)
					{
						newRootPath.AltRootPath = drdr.GetString(AltRootPath);
					}
					else
					{
						newRootPath.AltRootPath = "";
					}


					// Schedule, interval and scan history are not carried over, so they start
					// empty or at the zero date.
					newRootPath.ScheduleId = Guid.Empty;
					newRootPath.IntervalSetId = Guid.Empty;

					newRootPath.LastStopped = SPIBase.DBDateZero;
					newRootPath.LastRootScanDate = SPIBase.DBDateZero;

					// The key uses the same "relId|rootNum" format as RevRootKeyRelations so the
					// second pass can match entries.
					string MapKey = string.Format("{0}|{1}", relId, rootNum);
					if (IsBackupRoot)
						m_MigratedV8BackupRootPaths.Add(MapKey, newRootPath);
					else
						m_MigratedV8RootPaths.Add(MapKey, newRootPath);
				}

                #endregion
                #endregion

                #region Fix old Backup RootKeys

				// Loop through, fix the old backup references
				if (RevRootKeyRelations.Count > 0)
				{
					// The backup target is looked up only among backup roots. The root being
					// linked is searched among normal roots first, then backup roots, so a backup
					// root can itself have a backup.
					foreach (var Rel in RevRootKeyRelations)
					{
						string newKey = Rel.Key;
						string OldKey = Rel.Value;

						RootPath OldBackup = null;
						if (!m_MigratedV8BackupRootPaths.TryGetValue(newKey, out OldBackup))
						{
							string msg = string.Format("Could not find Backup Root Path for Backup Key={0}, Root path Key={1}. Backup path skipped. ", newKey, OldKey);
							if (SPIBaseSource.cSPI.cSPILog.LogIsActive) 
								SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
							SetStatusMessage(msg);
							continue;
						}

						RootPath newRoot = null;
						if (m_MigratedV8RootPaths.TryGetValue(OldKey, out newRoot) || m_MigratedV8BackupRootPaths.TryGetValue(OldKey, out newRoot))
						{
							// The root's BackupRootPathId is set to the new Guid of its backup
							// root.
							newRoot.BackupRootPathId = OldBackup.RootPathId;
						}
						else 
						{
							string msg = string.Format("Could not find Root Path for Backup Key={0}, Root path Key={1}. Backup path skipped. ", newKey, OldKey);
							if (SPIBaseSource.cSPI.cSPILog.LogIsActive) 
								SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
							SetStatusMessage(msg);
							continue;
						}
					}
				}

				#endregion

                // The reader is closed here on success. Setting it to null keeps the finally block
                // from closing it again.
                if (drdr != null)
                {
                    drdr.Close();
                    drdr = null;
                }

				SetStatusMessage(string.Format("Converted {0:n0} Root Paths.", m_RecCount));
            }
            catch (Exception e)
            {
                // The error is attached for logging, then rethrown with its original stack trace.
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;

            }
            finally
            {
                if (drdr != null)
                {
                    drdr.Close();
                    drdr = null;
                }
                // Paired with the SPIEnter call at the start and placed in finally, so it runs on
                // success, on skip-free runs and on exceptions alike.
                SPIBaseSource.cSPI.SPIExit(SPIProcCurrentStage);
            }
        }

		#endregion

		#endregion Main Window
	}
}
