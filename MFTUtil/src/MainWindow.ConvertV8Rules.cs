/*
 * Converts every RelationRules row of the old database into a new Rule and its RulePath links. For
 * each row it finds the migrated RuleSet in m_MigratedRelationRoots and maps the old method and
 * flag bits onto the new enums. It also reads filters, dates, retry settings and folder attributes
 * according to m_SourceDBVersion, then stores the rule in m_MigratedRelationRules under an
 * "oldRelationId|ruleNumber" key. Next it reads that rule's RelationRulePaths rows on a second
 * connection. It resolves them through m_MigratedV8RootPaths, marks root paths as source or
 * destination, and adds RulePath entries to m_MigratedRulePaths. The relation, root path and
 * archive lookups must already be filled, because a missing entry is logged and the item is
 * skipped or left empty.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;

using MFTDbHubLib;
using Rule = MFTDbHubLib.Rule;
using MFTCommonLib;
using MFTObjSecurityLib;
using SPIWindowsSource = SPIStdBaseWLib.SPIWindows;
using SPIEntityHelperSource = WelreRix.EntityHelper;

using DateTime = System.DateTime;
using TimeSpan = System.TimeSpan;
using SureSyncEnums = SPIStdEnumLib.SureSyncEnums;
using MFTEnums = SPIStdEnumLib.MFTEnums;
using FileAttributes = SPIStdEnumLib.WinAPIs.FileAttributes;
using LandaRia;
using SPIStdEnumLib;

#region INCLUDES

#endregion



namespace MFTUtil
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        #region DATA MEMBERS
        #endregion

        #region METHODS

        /// <summary>
        /// A row produces no Rule if its relation is in m_SkippedRelations, has no migrated
        /// RuleSet, or has an unsupported method. Any exception is attached and rethrown, and the
        /// finally block first closes both readers and the secondary connection.
        /// </summary>
        private void ConvertV8Rules()
        {
            int EnterExitDepth = 0;

            // Both readers and both secondary connections are declared outside the try block so
            // the finally block can close whichever is still open when an exception escapes.
            DbDataReader cReader = null;
            DbDataReader cReaderSubs = null;
            // Only one of these two connections is ever opened, chosen by the provider, and only
            // when the first rule reaches its RelationRulePaths query.
            OleDbConnection cOLEDBConnSubs = null;
            SqlConnection cSQLDBConnSubs = null;
            int nMigCount = 0;

            // Scratch values used when turning a stored date into a count of minutes past midnight
            // for relative date filters.
            DateTime dtDate;
            TimeSpan tsTime;

            try
            {
                EnterExitDepth = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV8Rules", (LandaRia.SPIBase.EnterExitTraceLevels.PublicClass));

                BusyTaskMessage = "Converting RelationRules...";
                Copy_ResetCounter();

                if (m_SourceDBVersion < 70)
                {
                    int nRecs = 0;

                    // NOTE: The first version of SureSYnc DB had a problem where Relation lines would get deleted, as well as RelationRoots and RelationRules.
                    // When we find a Rule Attributes line that has a missing Relation, then we need to delete it. 
                    if (Globals.cAdoNet.IsSqlServer)
                    {
                        // The two providers get differently spelled deletes with the same
                        // condition. This removes rows from the source database itself, before the
                        // read below, so orphaned rules never reach the conversion.
                        // ExecuteNonQuery returns the number of rows removed.
                        System.Data.SqlClient.SqlCommand cCmd00 = new System.Data.SqlClient.SqlCommand("Delete RelationRules where RelationId not in (Select RelationId from RelationRoots)", Globals.cAdoNet.SQLDBConnection);
                        nRecs = cCmd00.ExecuteNonQuery();
                    }
                    else
                    {
                        System.Data.OleDb.OleDbCommand cCmd00 = new System.Data.OleDb.OleDbCommand("Delete * from RelationRules where RelationId not in (Select RelationId from RelationRoots)", Globals.cAdoNet.OleDBConnection);
                        nRecs = cCmd00.ExecuteNonQuery();
                    }
                    // A message is logged only when rows were removed. For example, 1234 rows
                    // gives "Deleted 1,234 orphaned ..." with n0 digit grouping from the current
                    // culture.
                    if (nRecs > 0)
                    {
                        string strMsg = string.Format("Deleted {0:n0} orphaned RelationRules records due to RelationId.", nRecs);
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(strMsg, true, true);
                    }

                }

                bool blIsConnected = false;
                Globals.cAdoNet.OpenDatabase("", ref blIsConnected);
                // The whole table is read in one pass; skipping by relation happens inside the
                // loop.
                string strSQL = "SELECT * from RelationRules";

                if (Globals.cAdoNet.IsSqlServer)
                {
                    // Same provider split as above, with a 300-second command timeout.
                    SqlCommand cCmd = new SqlCommand(strSQL, Globals.cAdoNet.SQLDBConnection)
                    {
                        CommandTimeout = 300
                    };
                    cReader = cCmd.ExecuteReader();
                }
                else
                {
                    OleDbCommand cCmd = new OleDbCommand(strSQL, Globals.cAdoNet.OleDBConnection)
                    {
                        CommandTimeout = 300
                    };
                    cReader = cCmd.ExecuteReader();
                }

                // Ordinals are looked up once and reused for every row. Every GetOrdinal,
                // including the discarded ones, throws if its column is missing, so a mismatch
                // between the schema and m_SourceDBVersion fails before any rule is built.
                int nRelationIdIdx = cReader.GetOrdinal("RelationId");
                int nRuleNumberIdx = cReader.GetOrdinal("RuleNumber");
                int nMethodIdx = cReader.GetOrdinal("Method");
                _ = cReader.GetOrdinal("SaveHistory");
                int nDoSubsIdx = cReader.GetOrdinal("DoSubs");
                int nIncludeAttrIdx = cReader.GetOrdinal("IncludeAttr");
                int nExcludeAttrIdx = cReader.GetOrdinal("ExcludeAttr");
                int nForceAttrOn = cReader.GetOrdinal("ForceAttrOn");
                int nForceOnOnOff = cReader.GetOrdinal("ForceAttrOff");
                int nDateRelative = cReader.GetOrdinal("DateRelative");
                int nRetryBusyCount = cReader.GetOrdinal("RetryBusyCount");
                int nFilterFileSize = cReader.GetOrdinal("FilterFileSize");
                int nDeleteFileSize = cReader.GetOrdinal("DeleteFileSize");
                int nFlags = cReader.GetOrdinal("Flags");
                int nSubDir = cReader.GetOrdinal("SubDir");
                int nFileMask = cReader.GetOrdinal("FileMask");
                int nDateLow = cReader.GetOrdinal("DateLow");
                int nDateHigh = cReader.GetOrdinal("DateHigh");
                int nRetryBusyWait = cReader.GetOrdinal("RetryBusyWait");
                // Columns that exist only in later schemas start at index 0. Each is assigned, and
                // later read, only under the same version check, so index 0 is never read for them
                // on older schemas.
                int nArchiveRuleId = 0;
                int nRestoreDate = 0;
                int nFlags2 = 0;
                int nFolderFilterIncludeAttrIdx = 0;
                int nFolderFilterExcludeAttrIdx = 0;
                int nFolderForceOnAttrIdx = 0;
                int nFolderForceOffAttrIdx = 0;
                int nPriorityAdjust = 0;

                if (m_SourceDBVersion >= 41)
                {
                    nArchiveRuleId = cReader.GetOrdinal("ArchiveRuleId");
                    nRestoreDate = cReader.GetOrdinal("RestoreDate");
                }

                // Audit columns are AlterDate/AlterUser from version 80,
                // LastAlterDate/LastAlterUser from 50 to 79, and LastAlter/LastAlterUser below 50.
                // Only their presence is checked; the new rule is stamped with the upgrade time
                // and user instead.
                if (m_SourceDBVersion >= 50)
                {
                    if (m_SourceDBVersion >= 80)
                    {
                        _ = cReader.GetOrdinal("AlterDate");
                        _ = cReader.GetOrdinal("AlterUser");
                        // PriorityAdjust exists only from version 80; earlier schemas get 0
                        // further down.
                        nPriorityAdjust = cReader.GetOrdinal("PriorityAdjust");
                    }
                    else
                    {
                        _ = cReader.GetOrdinal("LastAlterDate");
                        _ = cReader.GetOrdinal("LastAlterUser");
                    }
                }
                else
                {
                    _ = cReader.GetOrdinal("LastAlter");
                    _ = cReader.GetOrdinal("LastAlterUser");
                }

                if (m_SourceDBVersion >= 55)
                {
                    // From version 55 only Flags2 is copied; the share, user, password and group
                    // columns are checked for presence and otherwise ignored.
                    nFlags2 = cReader.GetOrdinal("Flags2");
                    _ = cReader.GetOrdinal("NewShareName");
                    _ = cReader.GetOrdinal("NewUserName");
                    _ = cReader.GetOrdinal("MigratedUserPassword");
                    _ = cReader.GetOrdinal("NewGroupName");
                }

                if (m_SourceDBVersion >= 70)
                {
                    // The folder attribute columns exist from version 70. Below that, the folder
                    // filters are derived from the file filters later in the loop.
                    nFolderFilterIncludeAttrIdx = cReader.GetOrdinal("FolderIncludeAttr");
                    nFolderFilterExcludeAttrIdx = cReader.GetOrdinal("FolderExcludeAttr");
                    nFolderForceOnAttrIdx = cReader.GetOrdinal("FolderForceAttrOn");
                    nFolderForceOffAttrIdx = cReader.GetOrdinal("FolderForceAttrOff");
                }

                while (cReader.Read())
                {
                    Copy_TestCancel(100);

                    int nOldRelationId = cReader.GetInt32(nRelationIdIdx);
                    Int16 nRuleNumber = cReader.GetInt16(nRuleNumberIdx);
                    // Any Int16 casts to the enum, even one with no named member. Such a value
                    // reaches the switch default and the rule is skipped.
                    SPIStdEnumLib.SureSyncEnums.RuleMethods enMethod = (SPIStdEnumLib.SureSyncEnums.RuleMethods)(cReader.GetInt16(nMethodIdx));

                    // Rules of relations in m_SkippedRelations are dropped silently, without the
                    // log and status message that a missing RuleSet gets below.
                    if (m_SkippedRelations.Contains(nOldRelationId))
                    {
                        continue;
                    }

                    // Now use the Migrated (new GUID) Relation Parent (which is the new RuleSet)
                    if (m_MigratedRelationRoots.TryGetValue(nOldRelationId, out RuleSet InRuleSet) == false)
                    {
                        // The rule is not converted. The message is written to the log only when
                        // the log is active, but it is always shown as status.
                        string strMsg = string.Format("Could not find MFT Job for SureSync RelationId={0}. Rule skipped. ", nOldRelationId);

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(strMsg, true, true);
                        }

                        SetStatusMessage(strMsg);
                        continue;
                    }

                    // Each converted rule gets a fresh RuleId, is attached to the migrated
                    // RuleSet's id, and keeps its old RuleNumber.
                    Rule NewRule = new Rule
                    {
                        RuleId = Guid.NewGuid(),
                        RuleSetId = InRuleSet.RuleSetId,
                        RuleNumber = nRuleNumber
                    };

                    // Six old methods collapse into Transfer, and the bits set after the switch
                    // carry their differences. For example, Backup becomes Transfer with SetWin32
                    // and NoSlashItems in Flags2, and SkipFileTimes and SkipFileAttributes in
                    // Flags.
                    switch (enMethod)
                    {
                        case SureSyncEnums.RuleMethods.Mirror:
                        case SureSyncEnums.RuleMethods.Backup:
                        case SureSyncEnums.RuleMethods.Move:
                        case SureSyncEnums.RuleMethods.LookFor:
                        case SureSyncEnums.RuleMethods.Synchronize:
                        case SureSyncEnums.RuleMethods.MirrorDelete:
                            NewRule.Method = (short)MFTEnums.RuleMethods.Transfer;
                            break;
                        case SureSyncEnums.RuleMethods.DeleteFiles:
                            NewRule.Method = (short)MFTEnums.RuleMethods.Delete;
                            break;
                        case SureSyncEnums.RuleMethods.Compare:
                            NewRule.Method = (short)MFTEnums.RuleMethods.Compare;
                            break;
                        case SureSyncEnums.RuleMethods.SynchronizeDate:
                            NewRule.Method = (short)MFTEnums.RuleMethods.SynchronizeDate;
                            break;
                        default:
                            string strMsg = string.Format("Unsupported rule method {0}. Rule skipped. ", enMethod);

                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(strMsg, true, true);
                            }

                            SetStatusMessage(strMsg);
                            // This continue belongs to the enclosing while loop, so an unsupported
                            // rule gets no key and its RelationRulePaths are never read.
                            continue;
                    }

                    NewRule.AlterUser = "Upgrade";
                    NewRule.AlterDate = DateTime.UtcNow;
                    NewRule.AlterHubId = 0;
                    // SecurityRootPathId starts empty. The rule path loop sets it only for
                    // Synchronize and LookFor rules with a destination path whose action is
                    // DestCreated.
                    NewRule.SecurityRootPathId = Guid.Empty;

                    NewRule.DoSubs = cReader.GetBoolean(nDoSubsIdx);
                    NewRule.IncludeAttr = cReader.GetInt32(nIncludeAttrIdx);
                    NewRule.ExcludeAttr = cReader.GetInt32(nExcludeAttrIdx);
                    NewRule.ForceAttrOn = cReader.GetInt32(nForceAttrOn);
                    NewRule.ForceAttrOff = cReader.GetInt32(nForceOnOnOff);

                    NewRule.RetryBusyCount = cReader.GetInt16(nRetryBusyCount);
                    // The old sizes are read as decimal and narrowed to float, which keeps about
                    // seven significant digits. For example, 123456789 becomes 123456792.
                    NewRule.FilterFileSize = (float)((float)cReader.GetDecimal(nFilterFileSize));
                    NewRule.DeleteFileSize = (float)((float)cReader.GetDecimal(nDeleteFileSize));

                    int nOldFlags = cReader.GetInt32(nFlags);
                    // Schemas below 55 have no Flags2 column, so the old Flags2 counts as 0 and
                    // none of its bits carry over.
                    int nOldFlags2 = (m_SourceDBVersion >= 55) ? cReader.GetInt32(nFlags2) : 0;

                    // Both flag words start at zero. They receive only the method defaults below
                    // and the named old bits tested after them, so old bits not tested there are
                    // dropped.
                    NewRule.Flags = 0;
                    NewRule.Flags2 = 0;

                    // These two switches collect the bits that several methods share; they are
                    // applied after the per-method chain.
                    bool blSkipDeletions = false;
                    bool blSkipOverwrite = false;

                    if (enMethod == SureSyncEnums.RuleMethods.MirrorDelete)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.CopySkipModified;
                        blSkipDeletions = true;
                    }
                    else if (enMethod == SureSyncEnums.RuleMethods.Synchronize)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.MoveSkipNewer;
                        blSkipOverwrite = true;
                    }
                    else if (enMethod == SureSyncEnums.RuleMethods.Backup)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.SetWin32;
                        blSkipDeletions = true;
                    }
                    else if (enMethod == SureSyncEnums.RuleMethods.Mirror)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.SetWin32;
                        blSkipDeletions = true;
                    }
                    else if (enMethod == SureSyncEnums.RuleMethods.LookFor)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.NoSlashItems;
                        blSkipOverwrite = true;
                    }
                    else if (enMethod == SureSyncEnums.RuleMethods.Move)
                    {
                        // Flags is still 0 at this point, so Flags2 ends up as MoveSkipMissing
                        // alone before the shared deletion bits are added.
                        NewRule.Flags2 = NewRule.Flags | (int)MFTEnums.Flags2Values.MoveSkipMissing;
                        blSkipDeletions = true;
                    }

                    // Synchronize and LookFor get SetWin32. For example, LookFor ends with
                    // NoSlashItems and SetWin32 in Flags2.
                    if (blSkipOverwrite)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.SetWin32;
                    }

                    // MirrorDelete, Backup, Mirror and Move get NoSlashItems in Flags2, and
                    // SkipFileTimes and SkipFileAttributes in Flags. For example, MirrorDelete
                    // ends with CopySkipModified and NoSlashItems in Flags2.
                    if (blSkipDeletions)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.NoSlashItems;
                        NewRule.Flags |= (int)(MFTEnums.FlagsValues.SkipFileTimes | MFTEnums.FlagsValues.SkipFileAttributes);
                    }

                    // Flags2
                    if ((nOldFlags2 & (int)SPIStdEnumLib.Flags2Values.ExpandEnvVars) != 0)
                    {
                        // Each old bit is tested with the old enum and set with the matching new
                        // enum, one at a time. The code never copies the raw value, so it does not
                        // rely on the two enums sharing bit positions.
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.ExpandEnvVars;
                    }

                    if ((nOldFlags2 & (int)SPIStdEnumLib.Flags2Values.TreatAs8x3) != 0)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.TreatAs8x3;
                    }

                    if ((nOldFlags2 & (int)SPIStdEnumLib.Flags2Values.SingleLine) != 0)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.SingleLine;
                    }

                    if ((nOldFlags2 & (int)SPIStdEnumLib.Flags2Values.UseDefaults) != 0)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.UseDefaults;
                    }

                    if ((nOldFlags2 & (int)SPIStdEnumLib.Flags2Values.Win32LongNames) != 0)
                    {
                        // Win32LongNames maps to UseWin32Names, the only pair in either list whose
                        // name changes.
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.UseWin32Names;
                    }

                    if ((nOldFlags2 & (int)SPIStdEnumLib.Flags2Values.PrefixLongNames) != 0)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.PrefixLongNames;
                    }

                    if ((nOldFlags2 & (int)SPIStdEnumLib.Flags2Values.AttributesBackupStyle) != 0)
                    {
                        NewRule.Flags2 |= (int)MFTEnums.Flags2Values.AttributesBackupStyle;
                    }

                    // Flags
                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.ExactDateKeepMods) != 0)
                    {
                        // The Flags bits are translated the same way, one test per old bit. These
                        // ORs add to any bits the method defaults already set.
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.ExactDateKeepMods;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.ExactDate) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.ExactDate;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.RemoveReadOnly) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.RemoveReadOnly;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.AttributesOnlyModified) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.AttributesOnlyModified;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.Signatures) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.Signatures;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.FindFileFoldersOnly) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.FindFileFoldersOnly;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.AttributesKeepMods) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.AttributesKeepMods;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.VerifyFiles) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.VerifyFiles;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.SkipExternalPermissionChk) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.SkipExternalPermissionChk;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.MirrorDeleteProtect) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.MirrorDeleteProtect;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.FindOnlyFamilyMatches) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.FindOnlyFamilyMatches;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.SkipAlternateDataStreams) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.SkipAlternateDataStreams;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.DeletionOptions) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.DeletionOptions;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.NoSupportForDestFileTimestampPreservation) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.NoSupportForDestFileTimestampPreservation;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.DeletionRemovesNumberedDateFoldersUp) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.DeletionRemovesNumberedDateFoldersUp;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.DeleteKeepFolder) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.DeleteKeepFolder;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.UseSourceDateIfMissing) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.UseSourceDateIfMissing;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.CaseSensitiveCompares) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.CaseSensitiveCompares;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.CommentCell) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.CommentCell;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.IgnoreFileTimestampZeroSeconds) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.IgnoreFileTimestampZeroSeconds;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.OnlyCopyNewerDate) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.OnlyCopyNewerDate;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.DeleteToRecycleBin) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.DeleteToRecycleBin;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.DeleteFileIfNotFound) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.DeleteFileIfNotFound;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.ForceOnIfMissing) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.ForceOnIfMissing;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.FindFilesOnly) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.FindFilesOnly;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.DeleteCurrentFileIntoBackup) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.DeleteCurrentFileIntoBackup;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.DeleteOldBackupFiles) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.DeleteOldBackupFiles;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.SkipFileTimes) != 0)
                    {
                        // SkipFileTimes and SkipFileAttributes may already be set by the deletion
                        // defaults; setting them again changes nothing.
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.SkipFileTimes;
                    }

                    if ((nOldFlags & (int)SPIStdEnumLib.FlagsValues.SkipFileAttributes) != 0)
                    {
                        NewRule.Flags |= (int)MFTEnums.FlagsValues.SkipFileAttributes;
                    }

                    if (m_SourceDBVersion < 51)
                    {
                        // Before version 51, SubDir and FileMask lists were separated by ";". Each
                        // ";" becomes " |", and a count of -1 replaces every occurrence. For
                        // example, "*.txt;*.doc" becomes "*.txt |*.doc".
                        NewRule.SubDir = Microsoft.VisualBasic.Strings.Replace(cReader.GetString(nSubDir), ";", " |", 1, -1);
                        NewRule.FileMask = Microsoft.VisualBasic.Strings.Replace(cReader.GetString(nFileMask), ";", " |", 1, -1);
                    }
                    else
                    {
                        NewRule.SubDir = cReader.GetString(nSubDir);
                        NewRule.FileMask = cReader.GetString(nFileMask);
                    }

                    if (m_SourceDBVersion < 41)
                    {
                        // Schemas below 41 have no archive or restore columns, so the rule gets an
                        // empty archive id and DBDateZero.
                        NewRule.ArchiveRuleId = Guid.Empty;
                        NewRule.RestoreDate = SPIBaseSource.DBDateZero;
                    }
                    else
                    {
                        int nOldArchiveRuleId = cReader.GetInt32(nArchiveRuleId);

                        NewRule.ArchiveRuleId = Guid.Empty;

                        // An old ArchiveRuleId of 0 leaves the archive id empty without a lookup.
                        // Any other id is mapped through m_MigratedV8ArchiveRules.
                        if (nOldArchiveRuleId != 0)
                        {
                            if (m_MigratedV8ArchiveRules.TryGetValue(nOldArchiveRuleId, out MFTDbHubLib.ArchiveRule InArchiveRule) == false)
                            {
                                string strMsg = string.Format("Archive Rule not found for SureSync ArchiveRuleId={0}. You must set your Archive Rule manually. ", nOldArchiveRuleId);

                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(strMsg, true, true);
                                }

                                SetStatusMessage(strMsg);

                                // When the archive rule is not found, the rule is still converted,
                                // but without an archive rule, and the message tells the user to
                                // set it manually.
                                NewRule.ArchiveRuleId = Guid.Empty;
                            }
                            else
                            {
                                NewRule.ArchiveRuleId = InArchiveRule.ArchiveRuleId;
                            }
                        }

                        // RestoreDate is read as a raw value and passed through SPI_UseDBDateZero,
                        // not read with GetDateTime.
                        NewRule.RestoreDate = SPI_UseDBDateZero(cReader.GetValue(nRestoreDate), false);
                    }

                    // DateRelative decides whether DateLow and DateHigh hold absolute dates or
                    // hold minute offsets encoded in their time of day.
                    bool blUseRelDate = cReader.GetBoolean(nDateRelative);

                    if (m_SourceDBVersion >= 50)
                    {
                        if (blUseRelDate == false)
                        {
                            // From version 50, absolute dates are read directly and raised to
                            // DBDateZero when earlier than it.
                            NewRule.DateLow = cReader.GetDateTime(nDateLow);

                            if (NewRule.DateLow < SPIBaseSource.DBDateZero)
                            {
                                NewRule.DateLow = SPIBaseSource.DBDateZero;
                            }

                            NewRule.DateHigh = cReader.GetDateTime(nDateHigh);

                            if (NewRule.DateHigh < SPIBaseSource.DBDateZero)
                            {
                                NewRule.DateHigh = SPIBaseSource.DBDateZero;
                            }

                            NewRule.RelativeMinutesHigh = 0;
                            NewRule.RelativeMinutesHigh = 0;
                        }
                        else
                        {
                            // In relative mode the absolute dates are zeroed and only the time of
                            // day of each stored value is kept, as minutes. For example, 01:30
                            // gives 90 and midnight gives 0. Convert.ToInt32 rounds half to even,
                            // so 90.5 minutes gives 90.
                            NewRule.DateHigh = SPIBaseSource.DBDateZero;
                            NewRule.DateLow = SPIBaseSource.DBDateZero;

                            dtDate = cReader.GetDateTime(nDateLow);
                            tsTime = dtDate.TimeOfDay;
                            NewRule.RelativeMinutesLow = Convert.ToInt32(tsTime.TotalMinutes);

                            dtDate = cReader.GetDateTime(nDateHigh);
                            tsTime = dtDate.TimeOfDay;
                            NewRule.RelativeMinutesHigh = Convert.ToInt32(tsTime.TotalMinutes);
                        }

                        // From version 50, RetryBusyWait is stored as a double and narrowed to
                        // float.
                        NewRule.RetryBusyWait = Convert.ToSingle(cReader.GetDouble(nRetryBusyWait));
                    }
                    else
                    {
                        if (cReader.IsDBNull(nDateLow) == true)
                        {
                            // Before version 50 the date columns may be null. A null becomes
                            // DBDateZero whatever DateRelative says, and no relative minutes are
                            // set for it.
                            NewRule.DateLow = SPIBaseSource.DBDateZero;
                        }
                        else if (blUseRelDate == false)
                        {
                            NewRule.DateLow = SPI_UseDBDateZero(cReader.GetValue(nDateLow), false);

                            // Absolute dates from these older schemas are capped at a fixed upper
                            // date, not raised to DBDateZero as in the newer branch.
                            if (NewRule.DateLow > new DateTime(2099, 12, 31))
                            {
                                NewRule.DateLow = new DateTime(2099, 12, 31);
                            }
                        }
                        else
                        {
                            dtDate = SPI_UseDBDateZero(cReader.GetValue(nDateLow), false);
                            tsTime = dtDate.TimeOfDay;
                            NewRule.RelativeMinutesLow = Convert.ToInt32(tsTime.TotalMinutes);
                        }

                        if (cReader.IsDBNull(nDateHigh) == true)
                        {
                            NewRule.DateHigh = SPIBaseSource.DBDateZero;
                        }
                        else if (blUseRelDate == false)
                        {
                            NewRule.DateHigh = SPI_UseDBDateZero(cReader.GetValue(nDateHigh), false);

                            if (NewRule.DateHigh > new DateTime(2099, 12, 31))
                            {
                                NewRule.DateHigh = new DateTime(2099, 12, 31);
                            }
                        }
                        else
                        {
                            dtDate = SPI_UseDBDateZero(cReader.GetValue(nDateHigh), false);
                            tsTime = dtDate.TimeOfDay;
                            NewRule.RelativeMinutesHigh = Convert.ToInt32(tsTime.TotalMinutes);

                        }

                        // Before version 50, RetryBusyWait is stored as a date/time value.
                        // SPI_DBDuration turns it into a number, which is then narrowed to float.
                        NewRule.RetryBusyWait = Convert.ToSingle(SPIBaseSource.cSPI.SPI_DBDuration(cReader.GetDateTime(nRetryBusyWait)));
                    }

                    if (m_SourceDBVersion >= 70)
                    {
                        // From version 70 the folder attribute filters are copied as stored.
                        NewRule.FolderIncludeAttr = cReader.GetInt32(nFolderFilterIncludeAttrIdx);
                        NewRule.FolderExcludeAttr = cReader.GetInt32(nFolderFilterExcludeAttrIdx);

                        NewRule.FolderForceAttrOn = cReader.GetInt32(nFolderForceOnAttrIdx);
                        NewRule.FolderForceAttrOff = cReader.GetInt32(nFolderForceOffAttrIdx);
                    }
                    else
                    {
                        // Older schemas have no folder force attributes, so both are 0.
                        NewRule.FolderForceAttrOn = 0;
                        NewRule.FolderForceAttrOff = 0;

                        // Below version 55 the old Flags2 is 0, so those schemas always take this
                        // branch: folders include Hidden, System and Normal, and nothing is
                        // excluded.
                        if ((nOldFlags2 & (int)SPIStdEnumLib.Flags2Values.IncludeFolders) == 0)
                        {
                            NewRule.FolderIncludeAttr = ((int)FileAttributes.Hidden | (int)FileAttributes.System | (int)FileAttributes.Normal);
                            NewRule.FolderExcludeAttr = 0;
                        }
                        else
                        {
                            int nNonPFilesAttrs = ((int)FileAttributes.Hidden | (int)FileAttributes.System | (int)FileAttributes.Normal | (int)FileAttributes.ReparsePoint | (int)FileAttributes.Offline | (int)FileAttributes.NotContentIndexed);

                            // With IncludeFolders set, the folder filters reuse the file filters,
                            // masked to Hidden, System, Normal, ReparsePoint, Offline and
                            // NotContentIndexed, and Directory is added to the include set. For
                            // example, IncludeAttr of Hidden and Archive gives Hidden and
                            // Directory.
                            NewRule.FolderIncludeAttr = (NewRule.IncludeAttr & nNonPFilesAttrs) | (int)FileAttributes.Directory;
                            NewRule.FolderExcludeAttr = (NewRule.ExcludeAttr & nNonPFilesAttrs);
                        }
                    }

                    if (m_SourceDBVersion >= 80)
                    {
                        // PriorityAdjust is read only from version 80; older schemas get 0.
                        NewRule.PriorityAdjust = cReader.GetInt16(nPriorityAdjust);
                    }
                    else
                    {
                        NewRule.PriorityAdjust = 0;
                    }

                    // The key joins the old relation id and rule number; for example, relation 12
                    // and rule 3 give "12|3". The rule is stored before its paths are read, so it
                    // stays stored even if none of its paths resolve.
                    string strKeyRule = string.Format("{0}|{1}", nOldRelationId, nRuleNumber);
                    m_MigratedRelationRules.Add(strKeyRule, NewRule);
                    nMigCount += 1;

                    //Copy RelationRulePaths
                    strSQL = "Select * From RelationRulePaths Where RelationId=" + nOldRelationId + " And RuleNumber=" + nRuleNumber;

                    if (Globals.cAdoNet.IsSqlServer)
                    {
                        // cReader still holds the main connection open, and SqlClient does not run
                        // a second command on a connection with an open reader unless multiple
                        // active result sets are enabled. The path query therefore uses a separate
                        // connection built from the same connection string, opened on the first
                        // rule and reused for every later one.
                        if (cSQLDBConnSubs == null)
                        {
                            cSQLDBConnSubs = new SqlConnection(Globals.cAdoNet.SQLDBConnection.ConnectionString);
                            cSQLDBConnSubs.Open();
                        }

                        SqlCommand cCmdSubs = new SqlCommand(strSQL, cSQLDBConnSubs) { CommandTimeout = 300 };
                        // A new path reader is opened for each rule. It is closed at the end of
                        // that rule's iteration, before the next rule opens another on the same
                        // secondary connection.
                        cReaderSubs = cCmdSubs.ExecuteReader();
                    }
                    else
                    {
                        if (cOLEDBConnSubs == null)
                        {
                            cOLEDBConnSubs = new OleDbConnection(Globals.cAdoNet.OleDBConnection.ConnectionString);
                            cOLEDBConnSubs.Open();
                        }

                        OleDbCommand cCmdSubs = new OleDbCommand(strSQL, cOLEDBConnSubs) { CommandTimeout = 300 };
                        cReaderSubs = cCmdSubs.ExecuteReader();
                    }

                    // The ordinals are looked up again for every rule because each rule gets a
                    // fresh reader.
                    int nRootNumberIdx = cReaderSubs.GetOrdinal("RootNumber");
                    int nActionIdx = cReaderSubs.GetOrdinal("Action");
                    int nFlagsIdx = cReaderSubs.GetOrdinal("Flags");

                    // The path audit columns are only checked for presence; schemas below 50 are
                    // not checked for them at all.
                    if (m_SourceDBVersion >= 50)
                    {
                        if (m_SourceDBVersion >= 80)
                        {
                            _ = cReaderSubs.GetOrdinal("AlterUser");
                            _ = cReaderSubs.GetOrdinal("AlterDate");
                        }
                        else
                        {
                            _ = cReaderSubs.GetOrdinal("LastAlterUser");
                            _ = cReaderSubs.GetOrdinal("LastAlterDate");
                        }
                    }

                    while (cReaderSubs.Read())
                    {
                        Copy_TestCancel(100);

                        int nRootNumber = cReaderSubs.GetInt16(nRootNumberIdx);
                        int nFlagsRulePath = cReaderSubs.GetInt32(nFlagsIdx);
                        byte nAction = cReaderSubs.GetByte(nActionIdx);

                        // Migrated the Root paths first, so now use the Relation and RootNumber to find the old RootPath for the migrated Relation Rule.
                        string strKeyRootPath = string.Format("{0}|{1}", nOldRelationId, nRootNumber);
                        // The key uses the same "oldRelationId|rootNumber" form as the root path
                        // migration; for example, relation 12 and root 2 give "12|2".
                        RootPath InRootPath = null;

                        if (m_MigratedV8RootPaths.TryGetValue(strKeyRootPath, out InRootPath) == false)
                        {
                            string strMsg = string.Format("Root path for RelationId={0}, RuleNumber={1}, RootNumber={2} was not found. RulePath was Not migrated.", nOldRelationId, nRuleNumber, nRootNumber);

                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(strMsg, true, true);
                            }

                            SetStatusMessage(strMsg);

                            // A missing root path skips only this path row. The rule itself stays
                            // in m_MigratedRelationRules.
                            continue;
                        }

                        // Bit 1 of the path flags marks the path as a destination.
                        const int cnIsDestFlag = 1;

                        if ((nFlagsRulePath & cnIsDestFlag) != 0)
                        {
                            // Destination paths never get a RulePath. They are only marked on the
                            // RootPath object, and these marks are only ever set to true here,
                            // never cleared.
                            InRootPath.IsDestination = true;

                            // For Synchronize and LookFor, a destination path is also marked as a
                            // source. If several such paths have the action DestCreated, the last
                            // one read becomes the rule's SecurityRootPathId.
                            if ((enMethod == SureSyncEnums.RuleMethods.Synchronize) || (enMethod == SureSyncEnums.RuleMethods.LookFor))
                            {
                                if (nAction == (byte)SureSyncEnums.RootActions.DestCreated)
                                {
                                    NewRule.SecurityRootPathId = InRootPath.RootPathId;
                                }

                                InRootPath.IsSource = true;
                            }
                        }
                        else
                        {
                            // A non-destination path with the action DestCreated is marked as a
                            // source without a RulePath. Any other action gets a RulePath linking
                            // this rule and root path.
                            if (nAction == (byte)SureSyncEnums.RootActions.DestCreated)
                            {
                                InRootPath.IsSource = true;
                            }
                            else
                            {
                                RulePath NewRulePath = new RulePath
                                {
                                    RootPathId = InRootPath.RootPathId,
                                    RuleId = NewRule.RuleId,
                                    Flags = 0,
                                    AlterDate = DateTime.UtcNow,
                                    AlterUser = "Upgrade",
                                    AlterHubId = 0
                                };
                                m_MigratedRulePaths.Add(NewRulePath);
                                nMigCount += 1;
                            }
                        }
                    }

                    // Closing the path reader here frees the secondary connection for the next
                    // rule's query and leaves nothing open for the finally block.
                    if (cReaderSubs != null)
                    {
                        cReaderSubs.Close();
                        cReaderSubs = null;
                    }
                }

                if (cReader != null)
                {
                    cReader.Close();
                    cReader = null;
                }

                // The final status reports m_RecCount, formatted with n0 grouping.
                string strMsgFinal = string.Format("Converted {0:n0} Rules.", m_RecCount);
                SetStatusMessage(strMsgFinal);
            }
            catch (Exception InnerException)
            {
                _ = SPIBaseSource.SPI_AssertErrAttach(InnerException, "", "");
                throw;
            }
            finally
            {
                // On any exit the readers are closed and whichever secondary connection was opened
                // is closed and disposed. The main Globals.cAdoNet connection is left open.
                if (cReader != null)
                {
                    cReader.Close();
                    cReader = null;
                }

                if (cReaderSubs != null)
                {
                    cReaderSubs.Close();
                    cReaderSubs = null;
                }

                if (cOLEDBConnSubs != null)
                {
                    cOLEDBConnSubs.Close();
                    cOLEDBConnSubs.Dispose();
                    cOLEDBConnSubs = null;
                }

                if (cSQLDBConnSubs != null)
                {
                    cSQLDBConnSubs.Close();
                    cSQLDBConnSubs.Dispose();
                    cSQLDBConnSubs = null;
                }

                SPIBaseSource.cSPI.SPIExit(EnterExitDepth);
            }
        }

        #endregion
    }
}
