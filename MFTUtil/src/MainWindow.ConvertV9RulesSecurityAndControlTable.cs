/*
 * Converts rules, default security and control settings from a v9 source database into in-memory
 * collections on the main window, and wires the window's button events. ConvertV9Rules streams the
 * RelationRules table over a SqlConnection, maps each rule's method, flags, dates and archive link
 * onto a new Rule, and turns its RelationRulePath rows into RulePath objects while marking shared
 * RootPath objects as source or destination. It reads maps that must already be filled (skipped
 * relations, migrated relation roots, archive rules and root paths), so those conversions have to
 * run first. ConvertV9RootSecurity gathers default security per desktop root node type and then
 * converts node security for servers, jobs, interval sets and schedules. ConvertV9ControlTable
 * keeps only two log settings from the control table.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel;
using System.Windows;

using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data.Entity;
using System.Text;
using System.Xml.XPath;
using System.Linq;
using Microsoft.VisualBasic;

using MFTDbHubLib;
using Rule = MFTDbHubLib.Rule;
using RuleMethods = SPIStdEnumLib.SPIEnums.RuleMethods;
using SyncDBLib;
using SyncSQLDBLib;

using LandaRia;
using SPIStdEnumLib;
using WelreRix;
using SPIWPFLib;
using MFTObjSecurityLib;

using MFTCommonLib;


namespace MFTUtil
{

    /// <summary>
    /// Main window for the create or open a database and show supported tables.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region "Convert V9 Support structures and Methods"

        /// <summary>
        /// Each source row yields at most one Rule, added to m_MigratedRelationRules, and zero or
        /// more RulePath objects, added to m_MigratedRulePaths. A row produces nothing when its
        /// relation is in m_SkippedRelations, has no RuleSet in m_MigratedRelationRoots, or uses a
        /// method outside the supported set. Any exception is attached to the trace and rethrown,
        /// and the finally block releases the reader, command and connection in every case.
        /// </summary>
        private void ConvertV9Rules()
        {
            // Trace tag returned by SPIEnter and handed back to SPIExit in the finally block.
            int hMELRADEXTag = 0;
            DbDataReader rdos = null;
            int cntRows = 0;
            // The connection is created before the try block, so the finally block can dispose it
            // whether or not Open succeeds.
            SqlConnection cnuSource = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cmdSource = null;

            try
            {

                hMELRADEXTag = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9Rules", SPIBase.EnterExitTraceLevels.LEVEL_1);
                BusyTaskMessage = "Converting RelationRules...";

                Copy_ResetCounter();

                // Get the existing list of RulePath records from the DB.
                List<RelationRulePath> rulePathList;
                // All rule paths are loaded once and materialized with ToList before the context
                // is disposed; each rule later filters this in-memory list instead of querying the
                // database again.
                using (SureSyncEntities entities = Globals.g_Sync9DBAccess.CreateDBContext())
                {
                    rulePathList = (from p in entities.RelationRulePaths select p).ToList();
                }

                cnuSource.Open();
                // Every column of RelationRules is selected; CommandTimeout is in seconds, so 300
                // allows the query five minutes.
                cmdSource = new SqlCommand("SELECT * from RelationRules", cnuSource);
                cmdSource.CommandTimeout = 300;
                rdos = cmdSource.ExecuteReader();

                // Ordinals are resolved once before the loop, so a missing column fails here with
                // an exception from GetOrdinal before any row is converted.
                int RelationIdCol = rdos.GetOrdinal("RelationId");
                int RuleNumberCol = rdos.GetOrdinal("RuleNumber");
                int SubDirCol = rdos.GetOrdinal("SubDir");
                int FileMaskCol = rdos.GetOrdinal("FileMask");
                int MethodCol = rdos.GetOrdinal("Method");
                int SaveHistoryCol = rdos.GetOrdinal("SaveHistory");
                int DoSubsCol = rdos.GetOrdinal("DoSubs");

                int IncludeAttrCol = rdos.GetOrdinal("IncludeAttr");
                int ExcludeAttrCol = rdos.GetOrdinal("ExcludeAttr");
                int ForceAttrOnCol = rdos.GetOrdinal("ForceAttrOn");
                int ForceAttrOffCol = rdos.GetOrdinal("ForceAttrOff");
                int DateLowCol = rdos.GetOrdinal("DateLow");
                int DateHighCol = rdos.GetOrdinal("DateHigh");
                int DateRelativeCol = rdos.GetOrdinal("DateRelative");

                int RetryBusyCountCol = rdos.GetOrdinal("RetryBusyCount");
                int RetryBusyWaitCol = rdos.GetOrdinal("RetryBusyWait");

                int FilterFileSizeCol = rdos.GetOrdinal("FilterFileSize");
                int DeleteFileSizeCol = rdos.GetOrdinal("DeleteFileSize");
                int ArchiveRuleIdCol = rdos.GetOrdinal("ArchiveRuleId");
                int RestoreDateCol = rdos.GetOrdinal("RestoreDate");

                int MigratedUserPasswordCol = rdos.GetOrdinal("MigratedUserPassword");
                int NewUserNameCol = rdos.GetOrdinal("NewUserName");
                int NewGroupNameCol = rdos.GetOrdinal("NewGroupName");
                int NewShareNameCol = rdos.GetOrdinal("NewShareName");

                // New in DB v5.
                int FolderIncludeAttrCol = rdos.GetOrdinal("FolderIncludeAttr");
                int FolderExcludeAttrCol = rdos.GetOrdinal("FolderExcludeAttr");
                int FolderForceAttrOnCol = rdos.GetOrdinal("FolderForceAttrOn");
                int FolderForceAttrOffCol = rdos.GetOrdinal("FolderForceAttrOff");
                int PriorityAdjustCol = rdos.GetOrdinal("PriorityAdjust");

                // New in DB v9.
                int FlagsCol = rdos.GetOrdinal("Flags");
                int Flags2Col = rdos.GetOrdinal("Flags2");
                int AlterDateCol = rdos.GetOrdinal("AlterDate");
                int AlterUserCol = rdos.GetOrdinal("AlterUser");


                // One pass per source rule; Copy_TestCancel is called on every row here and again
                // for every path in the inner loop.
                while (rdos.Read() == true)
                {
                    Copy_TestCancel(100);

                    // trp and trn are anonymous wrappers around the old relation id and rule
                    // number, used for the skip checks, the rule key and the path filter.
                    var trp = new
                    {
                        OldRelationId = rdos.GetInt32(RelationIdCol)
                    };
                    var trn = new
                    {
                        OldRuleNumber = rdos.GetInt16(RuleNumberCol)
                    };

                    // The method is read before the skip checks so both the switch below and the
                    // method-specific security flags can use it.
                    SureSyncEnums.RuleMethods hMethod = (SureSyncEnums.RuleMethods)rdos.GetInt16(MethodCol);
                    // Relations in m_SkippedRelations are dropped silently, without the log entry
                    // and status message that the missing-RuleSet case below produces.
                    if (m_SkippedRelations.Contains(trp.OldRelationId) == true)
                    {
                        continue;
                    }

                    RuleSet rs = null;
                    // The RuleSet for the relation must already be in m_MigratedRelationRoots; its
                    // RuleSetId becomes the parent of the new Rule.
                    if (m_MigratedRelationRoots.TryGetValue(trp.OldRelationId, out rs) == false)
                    {
                        string tmpStr1 = String.Format("Could not find MFT Job for SureSync RelationId={0}. Rule skipped. ", trp.OldRelationId);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(tmpStr1, true, true);
                        }
                        SetStatusMessage(tmpStr1);
                        continue;
                    }

                    // Each converted rule gets a fresh RuleId, so the paths built for it below
                    // link through this new Guid rather than through the old relation id and rule
                    // number.
                    Rule tr = new Rule();
                    tr.RuleId = Guid.NewGuid();
                    tr.RuleSetId = rs.RuleSetId;
                    tr.RuleNumber = trn.OldRuleNumber;
                    // Method mapping: the Put and Get variants and MirrorStorageOnce all become COPY,
                    // Move, Backup and OpenPGP_ONLY map one to one, and anything else is logged and
                    // the rule dropped before any fields are read.
                    switch(hMethod)
                    {
                        case SureSyncEnums.RuleMethods.PutStorage:
                        case SureSyncEnums.RuleMethods.PutUpdate:
                        case SureSyncEnums.RuleMethods.MirrorStorageOnce:
                        case SureSyncEnums.RuleMethods.GetBackup:
                        case SureSyncEnums.RuleMethods.GetUpdate:
                        case SureSyncEnums.RuleMethods.GetRefreshOnly:
                            tr.Method = (short)RuleMethods.METHOD_COPY;
                            break;
                        case SureSyncEnums.RuleMethods.Move:
                            tr.Method = (short)RuleMethods.METHOD_MOVE;
                            break;
                        case SureSyncEnums.RuleMethods.Backup:
                            tr.Method = (short)RuleMethods.METHOD_BACKUP;
                            break;
                        case SureSyncEnums.RuleMethods.OpenPGP_ONLY:
                            tr.Method = (short)RuleMethods.METHOD_ENCRYPT_PGP;
                            break;
                        default:
                            string tmpStr1 = String.Format("Unsupported rule method {0}. Rule skipped. ", hMethod);
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(tmpStr1, true, true);
                            }
                            SetStatusMessage(tmpStr1);
                            // This continue applies to the enclosing while loop, so the reader
                            // moves on to the next rule and nothing of this one is kept.
                            continue;
                    }
                    // Audit fields are stamped with the conversion user and the current UTC time
                    // rather than copied from the source AlterUser and AlterDate.
                    tr.AlterUser = "Upgrade";
                    tr.AlterDate = System.DateTime.UtcNow;
                    tr.AlterHubId = (short) MFTEnums.MFTHubId.MFT_HUBID_UNASSIGNED;
                    // Starts empty; it is set below only when a destination path with the EndUser
                    // action belongs to a MirrorStorageOnce or PutUpdate rule.
                    tr.SecurityRootPathId = Guid.Empty;

                    tr.DoSubs = rdos.GetBoolean(DoSubsCol);
                    tr.IncludeAttr = rdos.GetInt32(IncludeAttrCol);
                    tr.ExcludeAttr = rdos.GetInt32(ExcludeAttrCol);
                    tr.ForceAttrOn = rdos.GetInt32(ForceAttrOnCol);
                    tr.ForceAttrOff = rdos.GetInt32(ForceAttrOffCol);
                    tr.RetryBusyCount = rdos.GetInt16(RetryBusyCountCol);
                    // The 64-bit sizes are stored as float, which holds whole numbers exactly only
                    // up to 16,777,216; a size of 16,777,217 is stored as 16,777,216.
                    tr.FilterFileSize = (float) rdos.GetInt64(FilterFileSizeCol);
                    tr.DeleteFileSize = (float)rdos.GetInt64(DeleteFileSizeCol);

                    // The old flag words are kept aside and the new words start at zero, so only
                    // bits explicitly mapped below reach the new rule.
                    int oldFlags = rdos.GetInt32(FlagsCol);
                    int oldFlags2 = rdos.GetInt32(Flags2Col);

                    tr.Flags = 0;
                    tr.Flags2 = 0;

                    // These two locals collect extra security bits chosen by method and are
                    // applied after the method-specific bit, so each method ends with a fixed
                    // combination.
                    bool newUseRightsFile = false;
                    bool newPreserveLocalAccess = false;

                    // Traced results: GetUpdate gets USE_METADATA and COPY_ONWRITE_SECURITY in
                    // Flags2 plus COPY_NEWER_SECURITY and ALLOW_SHARE_DELETES in Flags; PutUpdate
                    // gets COPY_ONWRITE_SECURITY and COPY_SECURITY_ACCESS in Flags2 and nothing in
                    // Flags; MirrorStorageOnce gets COPY_SECURITY_ONCE and COPY_SECURITY_ACCESS.
                    // Move, Backup and OpenPGP_ONLY match no branch and receive no security bits
                    // here.
                    if(hMethod == SureSyncEnums.RuleMethods.GetUpdate)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.USE_METADATA;
                        newUseRightsFile = true;
                    }
                    else if (hMethod == SureSyncEnums.RuleMethods.MirrorStorageOnce)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.COPY_SECURITY_ONCE;
                        newPreserveLocalAccess = true;
                    }
                    else if (hMethod == SureSyncEnums.RuleMethods.GetRefreshOnly)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.COPY_SECURITY_ACCESS;
                        newUseRightsFile = true;
                    }
                    else if (hMethod == SureSyncEnums.RuleMethods.PutStorage)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.COPY_SECURITY_ACCESS;
                        newUseRightsFile = true;
                    }
                    else if (hMethod == SureSyncEnums.RuleMethods.PutUpdate)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.COPY_ONWRITE_SECURITY;
                        newPreserveLocalAccess = true;
                    }
                    else if (hMethod == SureSyncEnums.RuleMethods.GetBackup)
                    {
                        // tr.Flags is still 0 at this point, so this sets Flags2 to exactly
                        // USE_METADATA_ANY_TIME before the rights-file bits are added below.
                        tr.Flags2 = tr.Flags | (int)Rule.OptionFlags2.USE_METADATA_ANY_TIME;
                        newUseRightsFile = true;
                    }
                    if (newPreserveLocalAccess == true)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.COPY_SECURITY_ACCESS;
                    }
                    if (newUseRightsFile == true)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.COPY_ONWRITE_SECURITY;
                        tr.Flags |= (int)Rule.OptionFlags.COPY_NEWER_SECURITY | (int)Rule.OptionFlags.ALLOW_SHARE_DELETES;
                    }

                    // These option bits are tested against the old word using the new
                    // Rule.OptionFlags2 values, so they carry over only at the same bit position;
                    // USE_LFN_CASING below is the one bit in this group read through OldRule, and
                    // it is written as FOLDER_LFN_PATH.
                    if ((oldFlags2 & (int)Rule.OptionFlags2.COPY_CHANGED_HEADER) > 0)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.COPY_CHANGED_HEADER;
                    }
                    if ((oldFlags2 & (int)Rule.OptionFlags2.CRYPT_HEADER) > 0)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.CRYPT_HEADER;
                    }
                    if ((oldFlags2 & (int)Rule.OptionFlags2.CRYPT_CHECK_SIZE) > 0)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.CRYPT_CHECK_SIZE;
                    }
                    if ((oldFlags2 & (int)Rule.OptionFlags2.CRYPT_SIGN) > 0)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.CRYPT_SIGN;
                    }
                    if ((oldFlags2 & (int)Rule.OptionFlags2.CRYPT_COMPRESS) > 0)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.CRYPT_COMPRESS;
                    }
                    if ((oldFlags2 & (int)OldRule.OptionFlags2.USE_LFN_CASING) > 0)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.FOLDER_LFN_PATH;
                    }
                    if ((oldFlags2 & (int)Rule.OptionFlags2.CRYPT_ASCII_ARMOR) > 0)
                    {
                        tr.Flags2 |= (int)Rule.OptionFlags2.CRYPT_ASCII_ARMOR;
                    }

                    // Each old Flags bit is read through OldRule.OptionFlags and written under the
                    // matching Rule.OptionFlags name, so the new word always uses the new enum's
                    // bit values; ARCHIVE_DATED_DEST becomes ARCHIVE_DATED and USE_INTERVALS
                    // becomes INTERVALS_IGNORE_ALL_PACKAGES.
                    if ((oldFlags & (int)OldRule.OptionFlags.ARCHIVE_DATED_DEST) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.ARCHIVE_DATED;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.ARCHIVE_DATED_SUB_KILL) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.ARCHIVE_DATED_SUB_KILL;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.USE_INTERVALS ) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.INTERVALS_IGNORE_ALL_PACKAGES;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.SCRIPT_IS_SHELL_EXEC) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.SCRIPT_IS_SHELL_EXEC;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.SCRIPT_HIDDEN) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.SCRIPT_HIDDEN;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.SCRIPT_SKIP_IF_NO_CHANGE) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.SCRIPT_SKIP_IF_NO_CHANGE;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.SCRIPT_SKIP_IF_CHANGE) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.SCRIPT_SKIP_IF_CHANGE;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.SHADOW_COPY_ENABLE) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.SHADOW_COPY_ENABLE;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.RESTORE_DATE) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.RESTORE_DATE;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.SKIP_FILES_IF_BACKUP_NEWER) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.SKIP_FILES_IF_BACKUP_NEWER;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.DROP_FIRST_BACKUP_LEVEL) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.DROP_FIRST_BACKUP_LEVEL;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.DO_SELECTIVE_BACKUP) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.DO_SELECTIVE_BACKUP;
                    }

                    if ((oldFlags & (int)OldRule.OptionFlags.RUN_JOB_ON_START) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.RUN_JOB_ON_START;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.RUN_JOB_ON_STOP) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.RUN_JOB_ON_STOP;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.RUN_JOB_ON_INSERT) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.RUN_JOB_ON_INSERT;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.RUN_JOB_ON_DELETE) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.RUN_JOB_ON_DELETE;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.RUN_JOB_ON_CHANGE) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.RUN_JOB_ON_CHANGE;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.RUN_JOB_ON_CHANGE_ONLY) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.RUN_JOB_ON_CHANGE_ONLY;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.RUN_JOB_ON_FILE_TYPE) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.RUN_JOB_ON_FILE_TYPE;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.RUN_JOB_ON_ALL_CHANGES) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.RUN_JOB_ON_ALL_CHANGES;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.ARCHIVE_OVERWRITE_OLDEST) != 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.ARCHIVE_OVERWRITE_OLDEST;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.SKIP_SYSTEM_FILES) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.SKIP_SYSTEM_FILES;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.DELETE_EMPTY_FOLDERS) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.DELETE_EMPTY_FOLDERS;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.CREATE_EMPTY_FOLDERS) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.CREATE_EMPTY_FOLDERS;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.SKIP_HIDDEN_FILES) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.SKIP_HIDDEN_FILES;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.VERIFY_COPY) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.VERIFY_COPY;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.PRESERVE_TIMESTAMPS) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.PRESERVE_TIMESTAMPS;
                    }
                    // COPY_NEWER_SECURITY and ALLOW_SHARE_DELETES may already be set by the
                    // rights-file step above; OR-ing them again leaves the word unchanged.
                    if ((oldFlags & (int)OldRule.OptionFlags.COPY_NEWER_SECURITY) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.COPY_NEWER_SECURITY;
                    }
                    if ((oldFlags & (int)OldRule.OptionFlags.ALLOW_SHARE_DELETES) > 0)
                    {
                        tr.Flags |= (int)Rule.OptionFlags.ALLOW_SHARE_DELETES;
                    }

                    // GetString throws on a database NULL, so SubDir and FileMask must hold values
                    // in every converted source row.
                    tr.SubDir = rdos.GetString(SubDirCol);
                    tr.FileMask = rdos.GetString(FileMaskCol);

                    // An empty ArchiveRuleId means no archive rule; only a non-empty id is looked
                    // up in m_MigratedV9ArchiveRules, and a miss leaves the new rule with
                    // Guid.Empty and reports the id.
                    Guid crArchiveRuleId = rdos.GetGuid(ArchiveRuleIdCol);

                    tr.ArchiveRuleId = Guid.Empty;
                    if (crArchiveRuleId != Guid.Empty)
                    {
                        MFTDbHubLib.ArchiveRule arTmp = null;
                        if (m_MigratedV9ArchiveRules.TryGetValue(crArchiveRuleId, out arTmp) == false)
                        {
                            //
                            // This is normal if the ArchiveRule was for a skipped job like an Options Job.
                            //
                            string tmpStr1 = String.Format("Archive Rule not found for SureSync ArchiveRuleId={0}. You must set your Archive Rule manually. ", crArchiveRuleId);
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(tmpStr1, true, true);
                            }
                            SetStatusMessage(tmpStr1);
                            tr.ArchiveRuleId = Guid.Empty;
                        }
                        else
                        {
                            tr.ArchiveRuleId = arTmp.ArchiveRuleId;
                        }
                    }

                    // A null or zero restore date in the source is normalized through
                    // MELRADEX_UseDBDateZero.
                    tr.RestoreDate = SPI_UseDBDateZero(rdos.GetValue(RestoreDateCol),false);  // date restore at

                    bool isRelativeDate = rdos.GetBoolean(DateRelativeCol);
                    // Absolute dates are copied as stored and raised to DBDateZero when earlier
                    // than it, so the new rule never holds a date below that floor.
                    if (isRelativeDate == false)
                    {
                        // Absolute Dates.
                        tr.DateLow = rdos.GetDateTime(DateLowCol);
                        if (tr.DateLow < LandaRia.SPIBase.DBDateZero)
                        {
                            tr.DateLow = LandaRia.SPIBase.DBDateZero;
                        }
                        tr.DateHigh = rdos.GetDateTime(DateHighCol);
                        if (tr.DateHigh < LandaRia.SPIBase.DBDateZero)
                        {
                            tr.DateHigh = LandaRia.SPIBase.DBDateZero;
                        }
                        tr.RelativeMinutesHigh = 0;
                        tr.RelativeMinutesHigh = 0;
                    }
                    else
                    {
                        // Relative dates keep only the time of day: both stored dates become
                        // DBDateZero and each time becomes a minute count, so a DateLow of 01:30
                        // gives RelativeMinutesLow 90 and a DateHigh of 23:00 gives
                        // RelativeMinutesHigh 1380.
                        tr.DateHigh = SPIBase.DBDateZero;
                        tr.DateLow = SPIBase.DBDateZero;
                        DateTime dtEarly = rdos.GetDateTime(DateLowCol);
                        // Convert.ToInt32 rounds a fractional minute to the nearest whole number
                        // with ties to even, so 01:30:30 (90.5 minutes) gives 90 and 01:31:30
                        // (91.5 minutes) gives 92.
                        tr.RelativeMinutesLow = System.Convert.ToInt32(dtEarly.TimeOfDay.TotalMinutes);
                        DateTime dtLate = rdos.GetDateTime(DateHighCol);
                        tr.RelativeMinutesHigh = System.Convert.ToInt32(dtLate.TimeOfDay.TotalMinutes);
                    }
                    // The source stores the wait as a double; it is narrowed to float for the new
                    // rule.
                    tr.RetryBusyWait = System.Convert.ToSingle(rdos.GetDouble(RetryBusyWaitCol));

                    tr.FolderIncludeAttr = rdos.GetInt32(FolderIncludeAttrCol);
                    tr.FolderExcludeAttr = rdos.GetInt32(FolderExcludeAttrCol);
                    tr.FolderForceAttrOn = rdos.GetInt32(FolderForceAttrOnCol);
                    tr.FolderForceAttrOff = rdos.GetInt32(FolderForceAttrOffCol);
                    tr.PriorityAdjust = rdos.GetInt16(PriorityAdjustCol);

                    // The key joins the old relation id and rule number with a bar, so relation 12
                    // rule 3 gives "12|3" and later steps can find the new Rule from old
                    // identifiers. The rule is registered before its paths are processed, so it
                    // stays registered even when every one of its paths is skipped.
                    string tmpStr2 = String.Format("{0}|{1}", trp.OldRelationId, trn.OldRuleNumber);
                    m_MigratedRelationRules.Add(tmpStr2, tr);
                    cntRows++;

                    // Build the rules list.
                    var rps = from rp in rulePathList
                              where rp.RelationId == trp.OldRelationId &&
                              rp.RuleNumber == trn.OldRuleNumber
                              select rp;
                    // ToList snapshots the filtered paths; a rule with no matching path keeps its
                    // Rule but gets no RulePath.
                    foreach (RelationRulePath rp in rps.ToList())
                    {
                        Copy_TestCancel(100);

                        // Root paths for Source and End users and all other paths where Action > 0.
                        MFTDbHubLib.RootPath rtp = null;
                        // The RootPath must already be in m_MigratedV9RootPaths under the old
                        // RootPathId; only this one path is affected when it is absent.
                        if (m_MigratedV9RootPaths.TryGetValue(rp.RootPathId, out rtp) == false)
                        {
                            //
                            // This is owing to the RootPaths table not being 100% correct in the v9 DB, which
                            // we correct in the v8 to v9 conversion.  Just find the missing record in RootPaths
                            // and copy it to v9 and don't bother making it a customer option.
                            //
                            string tmpStr1 = String.Format("Root path for RelationId={0}, RuleNumber={1}, RootPathId={2} was not found. RulePath was Not migrated.", rp.RelationId, rp.RuleNumber, rp.RootPathId);
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(tmpStr1, true, true);
                            }
                            SetStatusMessage(tmpStr1);
                            // Only this RelationRulePath is skipped; the remaining ones for this
                            // rule are still processed. The rule itself stays in
                            // m_MigratedRelationRules.
                            continue;
                        }


                        // A destination path only marks its RootPath and then moves to the next
                        // path, so it never gets a RulePath row. The RootPath object comes from the shared
                        // m_MigratedV9RootPaths map, so IsDestination and IsSource persist for
                        // every rule that uses that root.
                        if ((rp.Flags & (int)RelationRulePath.RelationRulePathFlags.DestinationOption) > 0)
                        {
                            rtp.IsDestination = true;

                            // When one rule has several destination paths with the EndUser action,
                            // the last one visited sets SecurityRootPathId.
                            if (hMethod == SureSyncEnums.RuleMethods.MirrorStorageOnce || hMethod == SureSyncEnums.RuleMethods.PutUpdate)
                            {
                                // On these modes destination is 'Source'. It must also have the authority path to migrate ACLs at Update time.
                                if (rp.Action == (short) SureSyncEnums.SourceDestAction.EndUser)
                                {
                                    tr.SecurityRootPathId = rtp.RootPathId;
                                }
                                rtp.IsSource = true;
                            }
                            // This continue skips only this path. Any paths listed after the
                            // destination are still visited.
                            continue;
                        }

                        // End-user paths are marked as source and then skipped in the same
                        // way. Only paths with neither the destination flag nor the EndUser action
                        // reach the RulePath creation below.
                        if (rp.Action == (short)SureSyncEnums.SourceDestAction.EndUser)
                        {
                            rtp.IsSource = true;
                            continue;
                        }



                        // Each remaining path becomes a RulePath tied to the new rule's RuleId and
                        // the migrated RootPathId, with cleared flags and conversion audit fields.
                        RulePath drp = new RulePath();
                        drp.RootPathId = rtp.RootPathId;
                        drp.RuleId = tr.RuleId;
                        drp.Flags = 0;
                        drp.AlterDate = System.DateTime.UtcNow;
                        drp.AlterUser = "Upgrade";
                        drp.AlterHubId = (short) MFTEnums.MFTHubId.MFT_HUBID_UNASSIGNED;
                        m_MigratedRulePaths.Add(drp);
                        cntRows++;

                    }

                }
                // The reader is closed and nulled here on success, so the finally block does not
                // close it a second time.
                if (rdos != null)
                {
                    rdos.Close();
                    rdos = null;
                }

                SetStatusMessage("Converted " + m_RecCount.ToString("n0") + " Rules.");
                return;
            }
            catch (Exception ex)
            {
                // The exception is attached to the trace and rethrown with a bare throw, so the
                // caller sees the original stack.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // Cleanup runs in reverse order of creation, reader then command then connection,
                // and each is nulled after release; after an exception this is the only place they
                // are released.
                if (rdos != null)
                {
                    rdos.Close();
                    rdos = null;
                }

                if (cmdSource != null)
                {
                    cmdSource.Dispose();
                    cmdSource = null;
                }

                if (cnuSource != null)
                {
                    cnuSource.Dispose();
                    cnuSource = null;
                }

                // Runs whether the conversion returns or throws, pairing the trace entry with the
                // tag SPIEnter returned, or 0 if it never returned.
                SPIBaseSource.cSPI.SPIExit(hMELRADEXTag);
            }
        }



        /// <summary>
        /// Runs in two phases. First it asks MFTObjSecurity for default security of each desktop
        /// root node type except NONE and SERVICES and appends any non-empty result to
        /// m_MigratedSecurity. Then it calls ConvertV9SecurityForANode four times, for SERVERS,
        /// JOBS, INTERVAL_SETS and SCHEDULES, each with empty ids and zero session and row; the
        /// server call passes a node index of -9 and the others pass 0.
        /// </summary>
        private void ConvertV9RootSecurity()
        {
            int hMELRADEXTag = 0;

            try
            {

                // The trace name is built by reflection, so it follows the method's actual name.
                hMELRADEXTag = SPIBaseSource.cSPI.SPIEnter("MainWindow." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.LEVEL_1);
                BusyTaskMessage = "Creating default security...";

                Copy_ResetCounter();

                // One security helper is built from the shared trace, window and database objects
                // and reused for every node type.
                MFTObjSecurity objSecurity = new MFTObjSecurity(SPIBaseSource.cSPI, Globals.g_cSPIW, Globals.g_cMFTDb);

                using (MFTEntitiesWrapper wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities entities = wrapper.MFTEntities;

                    // Enum.GetValues returns every defined value, so any node type in
                    // DesktopRootNodeTypes is covered here unless it is one of the two excluded
                    // below.
                    foreach (MFTEnums.DesktopRootNodeTypes n in ((MFTEnums.DesktopRootNodeTypes[])Enum.GetValues(typeof(MFTEnums.DesktopRootNodeTypes))).Cast<MFTEnums.DesktopRootNodeTypes>())
                    {
                        if (n == MFTEnums.DesktopRootNodeTypes.NONE || n == MFTEnums.DesktopRootNodeTypes.SERVICES)
                        {
                            continue;
                        }

                        // All five id arguments are Guid.Empty and the last is 0; an empty list
                        // adds nothing to m_MigratedSecurity.
                        List<MFTDbHubLib.Security> securities = objSecurity.CreateDefaultSecurity(n, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, 0);
                        if (securities.Count > 0)
                        {
                            m_MigratedSecurity.AddRange(securities);
                        }
                    }
                }

                BusyTaskMessage = "Converting Server Security...";

                // Server
                int historicalNodeIndex = -9;
                int SessionId = 0;
                int RowId = 0;
                MFTEnums.DesktopRootNodeTypes AuthorDesktopAuthorityRootNode = MFTEnums.DesktopRootNodeTypes.SERVERS;
                Guid AuthorDesktopAuthorityRootNodeId = Guid.Empty;
                Guid AuthorRootPathId = Guid.Empty;

                // The server pass is the only one that passes -9 as the node index.
                ConvertV9SecurityForANode(historicalNodeIndex, SessionId, RowId, AuthorDesktopAuthorityRootNode, AuthorDesktopAuthorityRootNodeId, Guid.Empty, 0, AuthorRootPathId, Guid.Empty);

                BusyTaskMessage = "Setting Job Security...";
                // The same locals are reset before each later call, so every pass starts from 0
                // and empty ids and only the root node type differs.
                historicalNodeIndex = 0;
                SessionId = 0;
                RowId = 0;
                AuthorDesktopAuthorityRootNodeId = Guid.Empty;

                // Jobs, no server.
                AuthorDesktopAuthorityRootNode = MFTEnums.DesktopRootNodeTypes.JOBS;
                AuthorRootPathId = Guid.Empty; // none for now.
                ConvertV9SecurityForANode(historicalNodeIndex, SessionId, RowId, AuthorDesktopAuthorityRootNode, AuthorDesktopAuthorityRootNodeId, Guid.Empty, 0, AuthorRootPathId, Guid.Empty);

                BusyTaskMessage = "Setting IntervalSets Security...";

                // Interval sets, no server.
                historicalNodeIndex = 0;
                SessionId = 0;
                RowId = 0;
                AuthorDesktopAuthorityRootNode = MFTEnums.DesktopRootNodeTypes.INTERVAL_SETS;
                AuthorDesktopAuthorityRootNodeId = Guid.Empty;
                AuthorRootPathId = Guid.Empty; // none for now.

                ConvertV9SecurityForANode(historicalNodeIndex, SessionId, RowId, AuthorDesktopAuthorityRootNode, AuthorDesktopAuthorityRootNodeId, Guid.Empty, 0, AuthorRootPathId, Guid.Empty);

                BusyTaskMessage = "Setting Schedules Security...";

                // Schedules.
                historicalNodeIndex = 0;
                SessionId = 0;
                RowId = 0;
                AuthorDesktopAuthorityRootNode = MFTEnums.DesktopRootNodeTypes.SCHEDULES;
                AuthorDesktopAuthorityRootNodeId = Guid.Empty;
                AuthorRootPathId = Guid.Empty; // none
                ConvertV9SecurityForANode(historicalNodeIndex, SessionId, RowId, AuthorDesktopAuthorityRootNode, AuthorDesktopAuthorityRootNodeId, Guid.Empty, 0, AuthorRootPathId, Guid.Empty);

                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hMELRADEXTag);
            }
        }

        /// <summary>
        /// Reads the source control table ordered by ItemName and keeps only PurgeLogInterval and
        /// WinLogLevel, renaming PurgeLogInterval to LogRetention; each kept row becomes an
        /// SPI_Control stored in m_MigratedControlRows under its new name. NULL description, string
        /// value and alter user become empty strings, NULL currency and float values become 0, and
        /// a NULL date becomes DBDateZero.
        /// </summary>
        private void ConvertV9ControlTable()
        {
            int hMELRADEXTag = 0;
            string tName = null;
            DbDataReader rdos = null;
            SqlConnection cnSource = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cmdSource = null;

            try
            {
                hMELRADEXTag = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9ControlTable", SPIBase.EnterExitTraceLevels.LEVEL_1);
                BusyTaskMessage = "Converting Control Table.";

                Copy_ResetCounter();

                cnSource.Open();
                // No CommandTimeout is set here, so the SqlCommand default of 30 seconds applies.
                cmdSource = new SqlCommand("SELECT * from MELRADEX_Controls Order by ItemName", cnSource);
                rdos = cmdSource.ExecuteReader();

                // ItemValueCol holds the ordinal of ItemName, the value used for filtering and
                // naming below.
                int ItemValueCol = rdos.GetOrdinal("ItemName");
                int CurrencyValueCol = rdos.GetOrdinal("CurrencyValue");
                int DateValueCol = rdos.GetOrdinal("DateValue");
                int FloatValueCol = rdos.GetOrdinal("FloatValue");
                int BigIntValueCol = rdos.GetOrdinal("BigIntValue");
                int DescriptionCol = rdos.GetOrdinal("ItemDescription");
                int StringValueCol = rdos.GetOrdinal("StringValue");
                int AlterDateCol = rdos.GetOrdinal("AlterDate");
                int AlterUserCol = rdos.GetOrdinal("AlterUser");

                while (rdos.Read() == true)
                {
                    Copy_TestCancel(100);

                    // Names are compared exactly and case-sensitively, so a row named winloglevel
                    // would be skipped.
                    tName = rdos.GetString(ItemValueCol);

                    // Skip all the v9 stuff, we only want LogLevel and LogRetention.
                    if(tName != "PurgeLogInterval" && tName != "WinLogLevel")
                    {
                        continue;
                    }

                    MFTDbHubLib.SPI_Control sc = new MFTDbHubLib.SPI_Control();
                    // A PurgeLogInterval row with BigIntValue 30 is stored as LogRetention with
                    // BigIntValue 30; WinLogLevel keeps its name.
                    if(tName == "PurgeLogInterval")
                    {
                        sc.ItemName = "LogRetention";
                    }
                    else
                    {
                        sc.ItemName = tName;
                    }
                    sc.ItemDescription = "";
                    if(rdos.IsDBNull(DescriptionCol) == false)
                    {
                        sc.ItemDescription = rdos.GetString(DescriptionCol);
                    }
                    // BigIntValue and AlterDate are read without a NULL check, so the two kept
                    // rows must hold values in those columns or the typed getter throws.
                    sc.BigIntValue = rdos.GetInt64(BigIntValueCol);
                    if (rdos.IsDBNull(CurrencyValueCol) == true)
                    {
                        sc.CurrencyValue = 0;
                    }
                    else
                    {
                        sc.CurrencyValue = rdos.GetDecimal(CurrencyValueCol);
                    }
                    if (rdos.IsDBNull(DateValueCol) == true)
                    {
                        sc.DateValue = SPIBase.DBDateZero;
                    }
                    else
                    {
                        // Non-NULL dates still pass through SPI_UseDBDateZero, the same normalizer
                        // used for the rule restore date.
                        sc.DateValue = SPI_UseDBDateZero(rdos.GetValue(DateValueCol), false);
                    }
                    if (rdos.IsDBNull(FloatValueCol) == true)
                    {
                        sc.FloatValue = 0;
                    }
                    else
                    {
                        sc.FloatValue = rdos.GetDouble(FloatValueCol);
                    }

                    sc.StringValue = "";
                    if(rdos.IsDBNull(StringValueCol) == false)
                    {
                        sc.StringValue = rdos.GetString(StringValueCol);
                    }
                    string pName = "";
                    if (rdos.IsDBNull(AlterUserCol) == false)
                    {
                        pName = rdos.GetString(AlterUserCol);
                    }
                    sc.AlterUser = pName;
                    sc.AlterDate = rdos.GetDateTime(AlterDateCol);
                    sc.AlterHubId = (short) MFTEnums.MFTHubId.MFT_HUBID_UNASSIGNED;

                    // Keyed by the new name, so the two kept rows land under LogRetention and
                    // WinLogLevel.
                    m_MigratedControlRows.Add(sc.ItemName, sc);
                }
                // The reader is closed and nulled here on success, so the finally block does not
                // close it a second time.
                if (rdos != null)
                {
                    rdos.Close();
                    rdos = null;
                }



                SetStatusMessage("Converted " + m_RecCount.ToString("n0") + " Control records.");
                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (rdos != null)
                {
                    rdos.Close();
                    rdos = null;
                }

                if (cmdSource != null)
                {
                    cmdSource.Dispose();
                    cmdSource = null;
                }

                if (cnSource != null)
                {
                    cnSource.Dispose();
                    cnSource = null;
                }

                // Runs whether the conversion returns or throws, pairing the trace entry with the
                // tag SPIEnter returned.
                SPIBaseSource.cSPI.SPIExit(hMELRADEXTag);
            }
        }
        #endregion

        /// <summary>
        /// Attaches the window's load handler and its button click handlers; EventsSubscribed makes
        /// every later call return early, so no handler is attached twice.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }
            EventsSubscribed = true;

            this.Loaded += MainWindow_Loaded;
            cmdOpenSureSyncDB.Click += cmdOpenSureSyncDB_Click;
            cmdCreateMFTDB.Click += cmdCreateMFTDB_Click;
            cmdCancel.Click += cmdCancel_Click;
            cmdConvert.Click += cmdConvert_Click;
            cmdClose.Click += cmdClose_Click;
            cmdOpenSureSync9DB.Click += cmdOpenSureSync9DB_Click;
        }

    }
}
