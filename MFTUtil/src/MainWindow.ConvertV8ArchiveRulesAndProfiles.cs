/*
 * Migrates archive rules, archive rule intervals, SMTP profiles, alert definitions and FTP
 * profiles out of a source database reached through Globals.cAdoNet, over either SQL Server or OLE
 * DB, into new entity objects held in the window's migration collections. Each method reads a
 * whole table with one data reader, picks column ordinals from m_SourceDBVersion, and copies each
 * row into a new object stamped with the current UTC time and the user "Upgrade". The collections
 * link the steps: intervals find their new rule through m_MigratedV8ArchiveRules, and pre-80 alert
 * definitions find their SMTP profile through m_MigratedSmtpProfiles. ConvertV8ArchiveRules must
 * therefore run before ConvertV8ArchiveRuleIntervals, and ConvertV8SmtpProfiles before
 * ConvertV8AlertDefns. The only writes to the target database are the deletes in
 * ConvertV8ArchiveRules.
 */
using Microsoft.VisualBasic;
using Microsoft.Win32;
using MFTCommonLib;
using MFTDbHubLib;
using MFTObjSecurityLib;
using SPICryptoLib;
using IxlaLia;
using WelreRix;
using VelvaTec;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SPIWPFLib;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace MFTUtil
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region V8 Migrated Items Supporting Methods

        /// <summary>
        /// Builds one ArchiveRule per distinct source ArchiveRuleId into m_MigratedV8ArchiveRules,
        /// keyed by the old integer id, and for sources below version 70 also builds one interval
        /// per row into m_MigratedArchiveRuleIntervals. The first new rule found also triggers a
        /// one-time delete of the target's existing rules and intervals.
        /// </summary>
        private void ConvertV8ArchiveRules()
        {
            int traceIndex = 0;
            // Declared outside the try so the finally block can close the reader whatever path
            // ends the method.
            DbDataReader dataReader = null;

            int archivesMigrated = 0;

            // Exceptions are logged through SPI_AssertErrAttach and rethrown, and the finally
            // block closes the reader and always pairs SPIExit with this SPIEnter.
            try
            {
                // trace if configured to do so
                traceIndex = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV8ArchiveRules",
                    SPIBase.EnterExitTraceLevels.Detailed);

                BusyTaskMessage = "Converting ArchiveRules...";
                Copy_ResetCounter();

                bool bAlreadyOpen = false;
                // Readies the source connection that the command below takes from SQLDBConnection
                // or OleDBConnection.
                Globals.cAdoNet.OpenDatabase("", ref bAlreadyOpen);

                // The ORDER BY is required: the loop spots a new rule only when the id changes
                // from the previous row, so unsorted rows would split one rule into several.
                string selectCmd = "SELECT * from ArchiveRules Order by ArchiveRuleId";


                // Either provider's reader is a DbDataReader, so everything after this branch is
                // provider-neutral.
                if (Globals.cAdoNet.IsSqlServer)
                {
                    SqlCommand cmd = new SqlCommand(selectCmd, Globals.cAdoNet.SQLDBConnection);
                    dataReader = cmd.ExecuteReader();
                }
                else
                {
                    OleDbCommand cmd = new OleDbCommand(selectCmd, Globals.cAdoNet.OleDBConnection);
                    dataReader = cmd.ExecuteReader();
                }

                // GetOrdinal throws when a column name is missing, so a source schema that lacks
                // any expected column fails here, before any row is read.
                int fieldOrdinalArchiveRuleId = dataReader.GetOrdinal("ArchiveRuleId");
                int fieldOrdinalArchiveRuleName = dataReader.GetOrdinal("ArchiveRuleName");
                // Filled in below from a column whose name depends on the source version; the
                // value ends up in each new rule's RecentVersions.
                int fieldOrdinalRecentVersions = 0;
                int fieldOrdinalFlags = dataReader.GetOrdinal("Flags");

                // Interval Fields - DB70 we added an intervals table that combines the
                // rule and interval tables. So use these tables for pre-70
                // and migrate intervals.
                int fieldOrdinalIntervalEnd = 0;
                // These stay 0 when the source version does not have the column, and every later
                // read of them is guarded by the same version test.
                int fieldOrdinalArchiveRetention = 0;
                int fieldOrdinalMaxVersions = 0;
                int fieldOrdinalLastAlter = 0;

                // Below version 70 the interval columns live on the ArchiveRules rows themselves,
                // so their ordinals are needed here; from 70 on they come from a separate table
                // handled by ConvertV8ArchiveRuleIntervals.
                if (m_SourceDBVersion < 70)
                {
                    fieldOrdinalIntervalEnd = dataReader.GetOrdinal("IntervalEnd");
                    fieldOrdinalMaxVersions = dataReader.GetOrdinal("MaxVersions");
                    // Pre-70 sources keep the recent-version count in MaxDailyVersions.
                    fieldOrdinalRecentVersions = dataReader.GetOrdinal("MaxDailyVersions"); ;
                }
                else
                {
                    fieldOrdinalRecentVersions = dataReader.GetOrdinal("RecentVersions");
                }

                // The alter-date and alter-user ordinals looked up in these branches are never
                // read from, but the lookups still fail early if the columns are absent.
                if (m_SourceDBVersion >= 50)
                {
                    fieldOrdinalArchiveRetention = dataReader.GetOrdinal("ArchiveRetention");
                    if (m_SourceDBVersion >= 80)
                    {
                        int fieldOrdinalLastAlterDate = dataReader.GetOrdinal("AlterDate");
                        int fieldOrdinalLastAlterUser = dataReader.GetOrdinal("AlterUser");
                    }
                    else
                    {
                        int fieldOrdinalLastAlterDate = dataReader.GetOrdinal("LastAlterDate");
                        int fieldOrdinalLastAlterUser = dataReader.GetOrdinal("LastAlterUser");
                    }
                }
                else
                {
                    // Sources below 41 have no LastAlter column, so fieldOrdinalLastAlter stays 0;
                    // the retention test below checks the version first and short-circuits before
                    // touching it.
                    int fieldOrdinalLastAlterUser = dataReader.GetOrdinal("LastAlterUser");
                    if (m_SourceDBVersion >= 41)
                    {
                        fieldOrdinalLastAlter = dataReader.GetOrdinal("LastAlter");
                    }
                }

                // Id of the rule most recently created, compared against each row to detect the
                // start of the next rule.
                int lastV8RuleId = 0;
                ArchiveRule curArchiveRule = null;
				archivesMigrated = 0;
                // Set once the target tables have been cleared, so the delete runs at most once
                // per call.
                bool clearInsert = false;


                // Copy_TestCancel runs at the top of every row, before any conversion work for
                // that row.
                while (dataReader.Read())
                {
                    Copy_TestCancel(100);

                    // new archive rule?
                    int v8ArchiveRuleId = 0;
                    v8ArchiveRuleId = dataReader.GetInt32(fieldOrdinalArchiveRuleId);
                    // Rows that share an id are merged into one rule whose rule-level values come
                    // from its first row. For example, sorted ids 3, 3, 5 give two rules and, for
                    // a source below 70, three intervals.
                    if (v8ArchiveRuleId != lastV8RuleId)
                    {
                        lastV8RuleId = v8ArchiveRuleId;
                        curArchiveRule = new ArchiveRule();
                        curArchiveRule.ArchiveRuleName = dataReader.GetString(fieldOrdinalArchiveRuleName);
                        // The rule gets a fresh Guid; the old integer id survives only as the key
                        // of m_MigratedV8ArchiveRules.
                        curArchiveRule.ArchiveRuleId = Guid.NewGuid();
                        curArchiveRule.AlterHubId = Globals.g_Hubserver.HubId;
                        // Rule Flags are reset to 0; for sources below 70 the source Flags column
                        // goes onto each interval instead.
                        curArchiveRule.Flags = 0;
                        curArchiveRule.RecentVersions = dataReader.GetInt32(fieldOrdinalRecentVersions);
                        curArchiveRule.AlterDate = DateTime.UtcNow;
                        curArchiveRule.AlterUser = "Upgrade";

                        // Set the archive retention interval.
                        if (m_SourceDBVersion >= 50)
                        {
                            // Version 50 and later keep retention as a double number of seconds,
                            // narrowed here to float.
                            curArchiveRule.ArchiveRetention = Convert.ToSingle(dataReader.GetDouble(fieldOrdinalArchiveRetention));
                        }
                        else if (m_SourceDBVersion >= 41 && !dataReader.IsDBNull(fieldOrdinalLastAlter)
                            && dataReader.GetDateTime(fieldOrdinalLastAlter) > SPIBase.DBDateZero
                            && dataReader.GetDateTime(fieldOrdinalLastAlter) < new DateTime(2003, 1, 1))
                        {
                            // Versions 41 to 49 encode retention as a date offset from DBDateZero,
                            // converted here to seconds. For example, a LastAlter 30 days after
                            // DBDateZero gives 30 × 86,400 = 2,592,000 seconds. Only values after
                            // DBDateZero and before 1 Jan 2003 are read this way; null or other
                            // values fall through to the default.
                            curArchiveRule.ArchiveRetention =
                                        Convert.ToSingle(dataReader.GetDateTime(fieldOrdinalLastAlter)
                                            .Subtract(SPIBase.DBDateZero).TotalSeconds);
                        }
                        else curArchiveRule.ArchiveRetention = 7776000f; // 90 days here

                        // Keyed by the source integer id so that ConvertV8ArchiveRuleIntervals can
                        // map each source interval row to its rule's new Guid.
                        m_MigratedV8ArchiveRules.Add(v8ArchiveRuleId, curArchiveRule);
                        archivesMigrated++;

                        // The clear happens only after a first source rule has been read, so an
                        // empty source table leaves the target's archive rules untouched.
                        if (!clearInsert)
                        {
                            // Deletes against the target go through a separate Entity wrapper at
                            // ReadCommitted, not through the source reader's connection.
                            using (MFTEntitiesWrapper mftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(
                                IsolationLevel.ReadCommitted, false))
                            {
                                MftEntities mftEntities = mftEntitiesWrapper.MFTEntities;


                                // Clear existing rules and intervals
                                Globals.g_cMFTDb.ExecuteSqlCommand(mftEntities,
                                    "DELETE FROM ArchiveRuleIntervals");

                                // Intervals, which point at rules through ArchiveRuleId, are
                                // deleted first; the rule whose id is Guid.Empty is kept and every
                                // other rule is removed.
                                Globals.g_cMFTDb.ExecuteSqlCommand(mftEntities,
                                    "DELETE FROM ArchiveRules WHERE ArchiveRuleId != '" +
                                    Guid.Empty.ToString() + "'");

                                clearInsert = true;
                            }
                        }

                    }

                    // interval?
                    if (m_SourceDBVersion < 70)
                    {
                        // Below version 70 every source row, including the one that started a new
                        // rule, yields one interval attached to the current rule's new Guid.
                        ArchiveRuleInterval curInterval = new ArchiveRuleInterval();
                        curInterval.ArchiveRuleId = curArchiveRule.ArchiveRuleId;
                        curInterval.ArchiveRuleIntervalId = Guid.NewGuid();
                        curInterval.AlterHubId = Globals.g_Hubserver.HubId;
                        curInterval.Flags = dataReader.GetInt32(fieldOrdinalFlags);
                        curInterval.IntervalEnd = 0;
                        curInterval.AlterDate = DateTime.UtcNow;
                        curInterval.AlterUser = SPIBaseW.UserAndMachineNames;
                        curInterval.MaxVersions = dataReader.GetInt32(fieldOrdinalMaxVersions);

                        // Version 50 and later store IntervalEnd as a double; older versions store
                        // a date that is converted to a duration.
                        if (m_SourceDBVersion >= 50)
                        {
                            curInterval.IntervalEnd = Convert.ToSingle(dataReader.GetDouble(fieldOrdinalIntervalEnd));
                        }
                        else
                        {
                            curInterval.IntervalEnd = Convert.ToSingle(SPIBaseSource.cSPI.SPI_DBDuration(dataReader.GetDateTime(fieldOrdinalIntervalEnd)));
                            // The converted duration is capped at the number of seconds between
                            // DBDateZero and DBDateSafeMax, so an out-of-range old date cannot
                            // give a larger interval end.
                            if (curInterval.IntervalEnd > (float)SPIBase.DBDateSafeMax.Subtract(SPIBase.DBDateZero).TotalSeconds)
                                curInterval.IntervalEnd = (float)SPIBase.DBDateSafeMax.Subtract(SPIBase.DBDateZero).TotalSeconds;
                        }

                        curInterval.AlterDate = DateTime.UtcNow;
                        curInterval.AlterUser = "Upgrade";

                        // From version 70 on this list stays untouched here and is filled by
                        // ConvertV8ArchiveRuleIntervals instead.
                        m_MigratedArchiveRuleIntervals.Add(curInterval);
                        archivesMigrated++;
                    }

                }

                // Closed as soon as the rows are consumed, and nulled so that the finally block
                // does not close it a second time.
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }

                // The count shown is m_RecCount, not archivesMigrated.
                SetStatusMessage(string.Format("Converted {0:n0} Archive Rules.", m_RecCount));
            }
            catch (Exception excp)
            {
                // Attaches the error to the SPI error reporting, and the bare throw rethrows the
                // same exception with its stack trace intact.
                SPIBaseSource.SPI_AssertErrAttach(excp, "", "");
                throw;
            }
            finally
            {
                // Covers the exception path, where the reader is still open when the try block is
                // left.
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }

                // trace if configured to do so
                SPIBaseSource.cSPI.SPIExit(traceIndex);
            }
        }

        /// <summary>
        /// Reads the separate ArchiveRuleIntervals table of version 70 and later sources and
        /// rebuilds m_MigratedArchiveRuleIntervals, attaching each interval to the new Guid of its
        /// rule. It depends on m_MigratedV8ArchiveRules already being filled by
        /// ConvertV8ArchiveRules.
        /// </summary>
        private void ConvertV8ArchiveRuleIntervals()
        {
            // most work done in ConvertV8ArchiveRules which has the interval fields. This function
            // is only for 70 to 71 migration.

            int traceIndex = 0;
            DbDataReader dataReader = null;
            try
            {
                // trace if configured to do so
                traceIndex = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV8ArchiveRuleIntervals",
                    SPIBase.EnterExitTraceLevels.Detailed);

                // Returning here still runs the finally block, so SPIExit stays paired with
                // SPIEnter.
                if (m_SourceDBVersion < 70)
                {
                    return;
                }

                // Resets the list so that it holds only the intervals read by this call.
                m_MigratedArchiveRuleIntervals.Clear();


                BusyTaskMessage = "Converting ArchiveRuleIntervals...";
                Copy_ResetCounter();

                bool bAlreadyOpen = false;
                Globals.cAdoNet.OpenDatabase("", ref bAlreadyOpen);

                // Ordering by rule id only groups rows by rule; each row is handled on its own, so
                // the order has no effect on the result.
                string selectCmd = "SELECT * from ArchiveRuleIntervals Order by ArchiveRuleId";


                if (Globals.cAdoNet.IsSqlServer)
                {
                    SqlCommand cmd = new SqlCommand(selectCmd, Globals.cAdoNet.SQLDBConnection);
                    dataReader = cmd.ExecuteReader();
                }
                else
                {
                    OleDbCommand cmd = new OleDbCommand(selectCmd, Globals.cAdoNet.OleDBConnection);
                    dataReader = cmd.ExecuteReader();
                }

                int fieldOrdinalArchiveRuleIntervalId = dataReader.GetOrdinal("ArchiveRuleIntervalId");
                int fieldOrdinalArchiveRuleId = dataReader.GetOrdinal("ArchiveRuleId");

                int fieldOrdinalIntervalEnd = dataReader.GetOrdinal("IntervalEnd");

                int fieldOrdinalMaxVersions = dataReader.GetOrdinal("MaxVersions");
                int fieldOrdinalFlags = dataReader.GetOrdinal("Flags");
                int fieldOrdinalAlterDate = 0;
                int fieldOrdinalAlterUser = 0;

                // Version 80 renamed LastAlterDate and LastAlterUser to AlterDate and AlterUser.
                if (m_SourceDBVersion >= 80)
                {
                    fieldOrdinalAlterDate = dataReader.GetOrdinal("AlterDate");
                    fieldOrdinalAlterUser = dataReader.GetOrdinal("AlterUser");
                }
                else
                {
                    fieldOrdinalAlterDate = dataReader.GetOrdinal("LastAlterDate");
                    fieldOrdinalAlterUser = dataReader.GetOrdinal("LastAlterUser");
                }

                while (dataReader.Read())
                {
                    Copy_TestCancel(100);

                    string strArchiveRuleIntervalId = dataReader.GetString(fieldOrdinalArchiveRuleIntervalId); //not migrating old guid that was not properly set
                    int v8ArchiveRuleId = dataReader.GetInt32(fieldOrdinalArchiveRuleId);


                    // get Archive Rule from V8
                    ArchiveRule p_ArchiveRule = null;
                    // An interval whose rule id is not among the migrated rules is dropped,
                    // written to the SPI log when that log is active, and shown in the status bar;
                    // processing continues with the next row.
                    if (!m_MigratedV8ArchiveRules.TryGetValue(v8ArchiveRuleId, out p_ArchiveRule))
                    {
                        string strMsg = string.Format(
                            "Could not find Archive Rule for ArchiveRuleId={0}. Archive Rule Interval skipped. ",
                            v8ArchiveRuleId);

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(strMsg, true, true);
                        }

                        SetStatusMessage(strMsg);
                        continue;
                    }

                    // Create a new interval

                    ArchiveRuleInterval curInterval = new ArchiveRuleInterval();

                    // The interval gets a fresh Guid rather than the source id read above.
                    curInterval.ArchiveRuleIntervalId = Guid.NewGuid();
                    curInterval.ArchiveRuleId = p_ArchiveRule.ArchiveRuleId;
                    // The source stores IntervalEnd as a double of seconds, narrowed here to
                    // float.
                    curInterval.IntervalEnd = Convert.ToSingle(dataReader.GetDouble(fieldOrdinalIntervalEnd));
                    curInterval.MaxVersions = dataReader.GetInt32(fieldOrdinalMaxVersions);
                    curInterval.Flags = dataReader.GetInt32(fieldOrdinalFlags);
                    curInterval.AlterDate = dataReader.GetDateTime(fieldOrdinalAlterDate);
                    curInterval.AlterUser = dataReader.GetString(fieldOrdinalAlterUser);
                    // Replaces the source audit values just read, so every migrated interval
                    // carries the upgrade time and the user "Upgrade".
                    curInterval.AlterDate = DateTime.UtcNow;
                    curInterval.AlterUser = "Upgrade";

                    m_MigratedArchiveRuleIntervals.Add(curInterval);
                }

                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }

                // Reports m_RecCount, not a count of intervals added, so skipped rows are not
                // subtracted.
                SetStatusMessage(string.Format("Converted {0:n0} Archive Rule Intervals.", m_RecCount));
            }
            catch (Exception excp)
            {
                SPIBaseSource.SPI_AssertErrAttach(excp, "", "");
                throw;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }

                // trace if configured to do so
                SPIBaseSource.cSPI.SPIExit(traceIndex);
            }
        }

        /// <summary>
        /// Copies every SmtpProfiles row into an SmtpProfile. Version 80 and later sources keep
        /// their profile Guid and go into m_MigratedV8V9SmtpProfiles; older sources get new Guids
        /// and go into m_MigratedSmtpProfiles keyed by the old ProfileID string, which
        /// ConvertV8AlertDefns later uses to resolve AlertProfile names.
        /// </summary>
        private void ConvertV8SmtpProfiles()
        {
            int traceIndex = 0;

            DbDataReader dataReader = null;

            try
            {
                // trace if configured to do so
                traceIndex = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV8SmtpProfiles",
                    SPIBase.EnterExitTraceLevels.Detailed);

                BusyTaskMessage = "Converting SmtpProfiles...";
                Copy_ResetCounter();

                bool bAlreadyOpen = false;
                Globals.cAdoNet.OpenDatabase("", ref bAlreadyOpen);

                // No ORDER BY is needed because each row becomes one profile on its own.
                string selectCmd = "SELECT * from SmtpProfiles";

                if (Globals.cAdoNet.IsSqlServer)
                {
                    SqlCommand cmd = new SqlCommand(selectCmd, Globals.cAdoNet.SQLDBConnection);
                    dataReader = cmd.ExecuteReader();
                }
                else
                {
                    OleDbCommand cmd = new OleDbCommand(selectCmd, Globals.cAdoNet.OleDBConnection);
                    dataReader = cmd.ExecuteReader();
                }

                int fieldOrdinalSmtpAddress = dataReader.GetOrdinal("SmtpAddress");

                int fieldOrdinalSmtpRegister1 = dataReader.GetOrdinal("SmtpRegister1");
                int fieldOrdinalSmtpRegister2 = dataReader.GetOrdinal("SmtpRegister2");
                int fieldOrdinalSmtpPort = dataReader.GetOrdinal("SmtpPort");
                int fieldOrdinalSenderName = dataReader.GetOrdinal("SenderName");
                int fieldOrdinalSenderAddress = dataReader.GetOrdinal("SenderAddress");
                int fieldOrdinalReplyAddress = dataReader.GetOrdinal("ReplyAddress");
                int fieldOrdinalFlags = dataReader.GetOrdinal("Flags");
                int fieldOrdinalProfileId = 0;
                int fieldOrdinalProfileName = 0;
                int fieldOrdinalAlterDate = 0;
                int fieldOrdinalAlterUser = 0;

                // Only version 80 and later have separate id and name columns; before that
                // ProfileID holds the name and also serves as the key.
                if (m_SourceDBVersion >= 50)
                {
                    if (m_SourceDBVersion >= 80)
                    {
                        fieldOrdinalAlterDate = dataReader.GetOrdinal("AlterDate");
                        fieldOrdinalAlterUser = dataReader.GetOrdinal("AlterUser");
                        fieldOrdinalProfileId = dataReader.GetOrdinal("SMTPProfileID"); // V9 field name
                        fieldOrdinalProfileName = dataReader.GetOrdinal("ProfileName");  // V9 field name
                    }
                    else
                    {
                        fieldOrdinalAlterDate = dataReader.GetOrdinal("LastAlterDate");
                        fieldOrdinalAlterUser = dataReader.GetOrdinal("LastAlterUser");
                        fieldOrdinalProfileId = dataReader.GetOrdinal("ProfileID");  // v8 field name
                        // Both ordinals point at ProfileID, so for these versions the migrated
                        // ProfileName equals the dictionary key used below.
                        fieldOrdinalProfileName = dataReader.GetOrdinal("ProfileID");  // v8 field name
                    }
                }
                else
                {
                    // Below version 50 the ProfileID column also supplies both the name and the
                    // lookup key.
                    fieldOrdinalProfileId = dataReader.GetOrdinal("ProfileID");  // v8 field name
                    fieldOrdinalProfileName = dataReader.GetOrdinal("ProfileID");  // v8 field name
                }

                while (dataReader.Read())
                {
                    Copy_TestCancel(100);

                    SmtpProfile curProfile = new SmtpProfile();

                    // Read before the branches because sources below 80 need this raw string as
                    // their dictionary key.
                    string v8strSMTPProfileId = dataReader.GetString(fieldOrdinalProfileId);

                    // set the smtp profile ID and get key that is either v8 guid or profile name
                    curProfile.SMTPProfileId = Guid.NewGuid();

                    // Version 80 and later keep the source Guid so that alert definitions, which
                    // store SMTPProfileId directly, still point at the right profile; older rows
                    // get a new Guid.
                    if (m_SourceDBVersion >= 80)
                    {
                        // new Guid(string) throws FormatException if the stored text is not a
                        // Guid, which ends the whole conversion through the catch below.
                        curProfile.SMTPProfileId = new Guid(dataReader.GetString(fieldOrdinalProfileId));
                    }
                    else
                    {
                        curProfile.SMTPProfileId = Guid.NewGuid();
                    }

                    curProfile.ProfileName = dataReader.GetString(fieldOrdinalProfileName);
                    curProfile.SmtpAddress = dataReader.GetString(fieldOrdinalSmtpAddress);
                    // Both register strings pass through UpgradeTranslations with 1 or 2 as the
                    // second argument before they are stored.
                    curProfile.SmtpRegister1 = UpgradeTranslations(dataReader.GetString(fieldOrdinalSmtpRegister1), 1);
                    curProfile.SmtpRegister2 = UpgradeTranslations(dataReader.GetString(fieldOrdinalSmtpRegister2), 2);
                    curProfile.SmtpPort = dataReader.GetInt32(fieldOrdinalSmtpPort);
                    curProfile.SenderName = dataReader.GetString(fieldOrdinalSenderName);
                    curProfile.SenderAddress = dataReader.GetString(fieldOrdinalSenderAddress);
                    curProfile.ReplyAddress = dataReader.GetString(fieldOrdinalReplyAddress);
                    curProfile.Flags = dataReader.GetInt32(fieldOrdinalFlags);
                    curProfile.AlterDate = DateTime.UtcNow;
                    curProfile.AlterUser = "Upgrade";

                    // use either v8 guid or profile name as dictionary key since alert defns reference them in V9
                    if (m_SourceDBVersion >= 80)
                    {
                        // Keyed by the preserved Guid, matching the SMTPProfileId that version 80
                        // alert definitions carry.
                        m_MigratedV8V9SmtpProfiles.Add(curProfile.SMTPProfileId, curProfile);
                    }
                    else
                    {
                        // Keyed by the profile name string, because pre-80 alert definitions name
                        // their profile instead of holding its Guid.
                        m_MigratedSmtpProfiles.Add(v8strSMTPProfileId, curProfile);
                    }

                }

                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }

                SetStatusMessage(string.Format("Converted {0:n0} SMTP Profiles.", m_RecCount));
            }
            catch (Exception excp)
            {
                SPIBaseSource.SPI_AssertErrAttach(excp, "", "");
                throw;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }

                // trace if configured to do so
                SPIBaseSource.cSPI.SPIExit(traceIndex);
            }
        }

        /// <summary>
        /// Copies alert definitions into AlertDefn objects. Version 80 and later rows keep their
        /// own Guid and SMTP profile Guid; older rows get a new Guid and have their profile name
        /// resolved through m_MigratedSmtpProfiles, so ConvertV8SmtpProfiles must run first.
        /// </summary>
        private void ConvertV8AlertDefns()
        {
            int traceIndex = 0;
            DbDataReader dataReader = null;

            try
            {
                // trace if configured to do so
                traceIndex = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV8AlertDefns",
                    SPIBase.EnterExitTraceLevels.Detailed);

                BusyTaskMessage = "Converting AlertDefns...";
                Copy_ResetCounter();

                bool bAlreadyOpen = false;
                Globals.cAdoNet.OpenDatabase("", ref bAlreadyOpen);

                // Sources below version 80 keep alert definitions in a table named AlertData.
                string tableName = "AlertDefns";
                if (m_SourceDBVersion < 80)
                    tableName = "AlertData";  //old databases

                string selectCmd = "SELECT * from " + tableName;

                if (Globals.cAdoNet.IsSqlServer)
                {
                    SqlCommand cmd = new SqlCommand(selectCmd, Globals.cAdoNet.SQLDBConnection);
                    dataReader = cmd.ExecuteReader();
                }
                else
                {
                    OleDbCommand cmd = new OleDbCommand(selectCmd, Globals.cAdoNet.OleDBConnection);
                    dataReader = cmd.ExecuteReader();
                }

                int fieldOrdinalAlertName = dataReader.GetOrdinal("AlertName");
                int fieldOrdinalAlertAddress = dataReader.GetOrdinal("AlertAddress");
                int fieldOrdinalFlags = dataReader.GetOrdinal("Flags");
                int fieldOrdinalSMTPProfileId = 0;
                int fieldOrdinalAlertDefnId = 0;
                int fieldOrdinalAlertProfile = 0;

                // Only version 80 and later have an AlertDefnId column; for older sources this
                // ordinal stays 0 and is never read.
                if (m_SourceDBVersion >= 80)
                {
                    fieldOrdinalAlertDefnId = dataReader.GetOrdinal("AlertDefnId");
                }

                // special case for v8. Used Alert profiles by name instead of GUIDs.

                if (m_SourceDBVersion >= 50)
                {
                    // The alter ordinals here are only looked up, which makes a missing column
                    // fail early; their values are never copied.
                    if (m_SourceDBVersion >= 80)
                    {
                        int fieldOrdinalLastAlterDate = dataReader.GetOrdinal("AlterDate");
                        int fieldOrdinalLastAlterUser = dataReader.GetOrdinal("AlterUser");
                        fieldOrdinalSMTPProfileId = dataReader.GetOrdinal("SMTPProfileId");
                    }
                    else
                    {
                        fieldOrdinalAlertProfile = dataReader.GetOrdinal("AlertProfile");
                        int fieldOrdinalLastAlterDate = dataReader.GetOrdinal("LastAlterDate");
                        int fieldOrdinalLastAlterUser = dataReader.GetOrdinal("LastAlterUser");
                    }
                }
                else
                {
                    // Below version 50 only the profile name column is required besides the common
                    // ones.
                    fieldOrdinalAlertProfile = dataReader.GetOrdinal("AlertProfile");
                }


                while (dataReader.Read())
                {
                    Copy_TestCancel(100);

                    AlertDefn curDefn = new AlertDefn();

                    if (this.m_SourceDBVersion >= 80)
                    {
                        // Both ids are parsed from strings, and a value that is not a Guid throws
                        // FormatException and aborts the conversion.
                        curDefn.AlertDefnId = new Guid(dataReader.GetString(fieldOrdinalAlertDefnId));
                        // No lookup is made here; the Guid lines up with a migrated profile
                        // because ConvertV8SmtpProfiles keeps version 80 profile Guids unchanged.
                        curDefn.SMTPProfileId = new Guid(dataReader.GetString(fieldOrdinalSMTPProfileId));
                    }
                    else
                    {
                        curDefn.AlertDefnId = Guid.NewGuid();

                        // For the profile, we need to go see if we already have this profile
                        // defined.
                        string alertProfile = dataReader.GetString(fieldOrdinalAlertProfile);

                        SmtpProfile profile = null;

                        // A definition whose profile name has no migrated profile is dropped,
                        // logged when the SPI log is active, and shown in the status bar.
                        if (!m_MigratedSmtpProfiles.TryGetValue(alertProfile, out profile))
                        {
                            string strMessage = string.Format("Failed to find SMTP profile={0}", alertProfile);

                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(strMessage, true, true);
                            }

                            SetStatusMessage(strMessage);

                            continue;
                        }

                        // The definition takes the new Guid that ConvertV8SmtpProfiles generated
                        // for that profile.
                        curDefn.SMTPProfileId = profile.SMTPProfileId;
                    }

                    curDefn.AlertName = dataReader.GetString(fieldOrdinalAlertName);
                    curDefn.AlertAddress = dataReader.GetString(fieldOrdinalAlertAddress);
                    curDefn.Flags = dataReader.GetInt32(fieldOrdinalFlags);
                    curDefn.AlterDate = DateTime.UtcNow;
                    curDefn.AlterUser = "Upgrade";

                    // Use defn Id or defn name since v8 used profile name and v9 used the actual SMTP profile here.
                    if (m_SourceDBVersion >= 80)
                    {
                        // Keyed by the preserved definition Guid for version 80 sources.
                        m_MigratedV8V9AlertDefns.Add(curDefn.AlertDefnId, curDefn);
                    }
                    else
                    {
                        // Keyed by AlertName for older sources, which had no definition Guid.
                        m_MigratedAlertDefns.Add(curDefn.AlertName, curDefn);
                    }
                }

                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }

                SetStatusMessage(string.Format("Converted {0:n0} Alert definitions.", m_RecCount));
            }
            catch (Exception excp)
            {
                SPIBaseSource.SPI_AssertErrAttach(excp, "", "");
                throw;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }

                // trace if configured to do so
                SPIBaseSource.cSPI.SPIExit(traceIndex);
            }
        }

        /// <summary>
        /// Copies FtpProfiles rows into FtpProfile objects stored in m_MigratedFtpProfiles under
        /// the old integer id. Sources below 60 only have access-method and port columns, which are
        /// mapped to connection type, proxy type and ports with the newer fields blanked; version
        /// 60 and later copy those fields directly, and version 80 and later add five fields that
        /// may be null.
        /// </summary>
        private void ConvertV8FtpProfiles()
        {
            int traceIndex = 0;
            DbDataReader dataReader = null;

            try
            {
                // trace if configured to do so
                traceIndex = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV8FtpProfiles",
                    SPIBase.EnterExitTraceLevels.Detailed);

                BusyTaskMessage = "Converting FtpProfiles...";
                Copy_ResetCounter();

                bool bAlreadyOpen = false;
                Globals.cAdoNet.OpenDatabase("", ref bAlreadyOpen);

                string selectCmd = "SELECT * from FtpProfiles";

                if (Globals.cAdoNet.IsSqlServer)
                {
                    SqlCommand cmd = new SqlCommand(selectCmd, Globals.cAdoNet.SQLDBConnection);
                    dataReader = cmd.ExecuteReader();
                }
                else
                {
                    OleDbCommand cmd = new OleDbCommand(selectCmd, Globals.cAdoNet.OleDBConnection);
                    dataReader = cmd.ExecuteReader();
                }

                // These six columns are required in every source version.
                int fieldOrdinalFtpProfileId = dataReader.GetOrdinal("FtpProfileId");
                int fieldOrdinalProfileName = dataReader.GetOrdinal("ProfileName");
                int fieldOrdinalProxyName = dataReader.GetOrdinal("ProxyName");
                int fieldOrdinalPassive = dataReader.GetOrdinal("Passive");
                int fieldOrdinalProxyBypass = dataReader.GetOrdinal("ProxyBypass");
                int fieldOrdinalFlags = dataReader.GetOrdinal("Flags");
                int fieldOrdinalCertificateHash = 0;
                int fieldOrdinalCertificatePassword = 0;
                int fieldOrdinalCertificatePath = 0;
                int fieldOrdinalCertificateStoreLocation = 0;
                int fieldOrdinalCertificateStoreName = 0;
                int fieldOrdinalConnectionType = 0;
                int fieldOrdinalFtpSecurity = 0;
                int fieldOrdinalHostName = 0;
                int fieldOrdinalPort = 0;
                int fieldOrdinalProxyPassword = 0;
                int fieldOrdinalProxyPort = 0;
                int fieldOrdinalProxyType = 0;
                int fieldOrdinalProxyUserName = 0;
                int fieldOrdinalSSHFingerPrint = 0;
                int fieldOrdinalTlsCipherSuites = 0;
                int fieldOrdinalTlsProtocols = 0;
                int fieldOrdinalUseClearCommandChannel = 0;
                int fieldOrdinalAccessMethod = 0;
                int fieldOrdinalLocalPort = 0;
                int fieldOrdinalRemotePort = 0;
                int fieldOrdinalFlags2 = 0;
                int fieldOrdinalCongestionControlAggression = 0;
                int fieldOrdinalCongestionControlStrategy = 0;
                int fieldOrdinalClientIdentifier = 0;
                int fieldOrdinalLocalWorkingDirectory = 0;

                // The alter ordinals are scoped to this block and never read; looking them up only
                // makes a missing column fail early.
                if (m_SourceDBVersion >= 50)
                {
                    int fieldOrdinalLastAlterDate = 0;
                    int fieldOrdinalLastAlterUser = 0;

                    if (m_SourceDBVersion >= 80)
                    {
                        fieldOrdinalLastAlterDate = dataReader.GetOrdinal("AlterDate");
                        fieldOrdinalLastAlterUser = dataReader.GetOrdinal("AlterUser");
                    }
                    else
                    {
                        fieldOrdinalLastAlterDate = dataReader.GetOrdinal("LastAlterDate");
                        fieldOrdinalLastAlterUser = dataReader.GetOrdinal("LastAlterUser");
                    }
                }

                // Version 60 added the host, certificate, security and proxy detail columns; older
                // sources supply access method and local and remote ports instead.
                if (m_SourceDBVersion >= 60)
                {
                    fieldOrdinalCertificateHash = dataReader.GetOrdinal("CertificateHash");
                    fieldOrdinalCertificatePassword = dataReader.GetOrdinal("CertificatePassword");
                    fieldOrdinalCertificatePath = dataReader.GetOrdinal("CertificatePath");
                    fieldOrdinalCertificateStoreLocation = dataReader.GetOrdinal("CertificateStoreLocation");
                    fieldOrdinalCertificateStoreName = dataReader.GetOrdinal("CertificateStoreName");
                    fieldOrdinalConnectionType = dataReader.GetOrdinal("ConnectionType");
                    fieldOrdinalFtpSecurity = dataReader.GetOrdinal("FtpSecurity");
                    fieldOrdinalHostName = dataReader.GetOrdinal("HostName");
                    fieldOrdinalPort = dataReader.GetOrdinal("Port");
                    fieldOrdinalProxyPassword = dataReader.GetOrdinal("ProxyPassword");
                    fieldOrdinalProxyPort = dataReader.GetOrdinal("ProxyPort");
                    fieldOrdinalProxyType = dataReader.GetOrdinal("ProxyType");
                    fieldOrdinalProxyUserName = dataReader.GetOrdinal("ProxyUserName");
                    fieldOrdinalSSHFingerPrint = dataReader.GetOrdinal("SSHFingerPrint");
                    fieldOrdinalTlsCipherSuites = dataReader.GetOrdinal("TlsCipherSuites");
                    fieldOrdinalTlsProtocols = dataReader.GetOrdinal("TlsProtocols");
                    fieldOrdinalUseClearCommandChannel = dataReader.GetOrdinal("UseClearCommandChannel");

                    // Columns added in version 80; the row loop checks each for null before
                    // reading.
                    if (m_SourceDBVersion >= 80)
                    {
                        fieldOrdinalFlags2 = dataReader.GetOrdinal("Flags2");
                        fieldOrdinalCongestionControlAggression = dataReader.GetOrdinal("CongestionControlAggression");
                        fieldOrdinalCongestionControlStrategy = dataReader.GetOrdinal("CongestionControlStrategy");
                        fieldOrdinalClientIdentifier = dataReader.GetOrdinal("ClientIdentifier");
                        fieldOrdinalLocalWorkingDirectory = dataReader.GetOrdinal("LocalWorkingDirectory");
                    }
                }
                else
                {
                    fieldOrdinalAccessMethod = dataReader.GetOrdinal("AccessMethod");
                    fieldOrdinalLocalPort = dataReader.GetOrdinal("LocalPort");
                    fieldOrdinalRemotePort = dataReader.GetOrdinal("RemotePort");
                }

                while (dataReader.Read())
                {
                    Copy_TestCancel(100);

                    FtpProfile curProfile = new FtpProfile();

                    // The old integer id is kept only as the dictionary key; the profile itself
                    // gets a new Guid below.
                    int v8FtpProfileId = dataReader.GetInt32(fieldOrdinalFtpProfileId);

                    curProfile.FtpProfileId = Guid.NewGuid();
                    curProfile.ProfileName = dataReader.GetString(fieldOrdinalProfileName);
                    curProfile.ProxyName = dataReader.GetString(fieldOrdinalProxyName);
                    curProfile.Passive = dataReader.GetBoolean(fieldOrdinalPassive);
                    curProfile.ProxyBypass = dataReader.GetString(fieldOrdinalProxyBypass);
                    curProfile.Flags = dataReader.GetInt32(fieldOrdinalFlags);
                    curProfile.AlterDate = DateTime.UtcNow;
                    curProfile.AlterUser = "Upgrade";

                    // Pre-60 conversion: a fixed ConnectionType of 1, no FTP security, and ports
                    // derived from the access method.
                    if (m_SourceDBVersion < 60)
                    {
                        curProfile.ConnectionType = 1;
                        curProfile.FtpSecurity = 0;
                        curProfile.ProxyType = 0;
                        // Starts with Port and ProxyPort both set to LocalPort, which is what a
                        // direct connection keeps.
                        curProfile.Port = dataReader.GetInt32(fieldOrdinalLocalPort);
                        curProfile.ProxyPort = curProfile.Port;

                        // v8 used to save normal port in AccessMethod. 0 means real port is in
                        // local (proxy) port. So use proxy port.
                        SureSyncEnums.FtpAccessMethods accessMethod = (SureSyncEnums.FtpAccessMethods)dataReader.GetInt32(fieldOrdinalAccessMethod);

                        // For example, LocalPort 8021 and RemotePort 21 give Port 8021, ProxyPort
                        // 8021 and ProxyType 0 for direct access, but ProxyType 4, ProxyPort 8021
                        // and Port 21 for proxy or open-host access.
                        switch (accessMethod)
                        {
                            case SureSyncEnums.FtpAccessMethods.FTP_ACCESS_PRECONFIG:
                            case SureSyncEnums.FtpAccessMethods.FTP_ACCESS_DIRECT:
                            // Any access-method value not listed also ends up as ProxyType 0.
                            default:
                                curProfile.ProxyType = 0;
                                break;
                            case SureSyncEnums.FtpAccessMethods.FTP_ACCESS_PROXY:
                            case SureSyncEnums.FtpAccessMethods.FTP_ACCESS_OPEN_HOST:
                                {
                                    // With a proxy, the local port becomes the proxy port and the
                                    // remote port becomes the server port.
                                    curProfile.ProxyType = 4;
                                    curProfile.ProxyPort = curProfile.Port;
                                    curProfile.Port = dataReader.GetInt32(fieldOrdinalRemotePort);
                                }
                                break;
                        }

                        // Pre-60 sources give no host name or certificate details, so these fields
                        // are set to empty strings or 0 rather than left unset.
                        curProfile.HostName = "";

                        curProfile.CertificateHash = "";
                        curProfile.CertificatePassword = "";
                        curProfile.CertificatePath = "";
                        curProfile.CertificateStoreLocation = 0;
                        curProfile.CertificateStoreName = 0;
                        curProfile.ProxyPassword = "";
                        curProfile.ProxyUserName = "";
                        curProfile.SSHFingerPrint = "";
                        curProfile.TlsCipherSuites = 0;
                        curProfile.TlsProtocols = 0;
                        curProfile.UseClearCommandChannel = false;

                    }
                    else
                    {
                        // Read without null checks, so a null in any of these columns makes
                        // GetString, GetInt32 or GetBoolean throw and ends the conversion.
                        curProfile.CertificateHash = dataReader.GetString(fieldOrdinalCertificateHash);
                        curProfile.CertificatePassword = dataReader.GetString(fieldOrdinalCertificatePassword);
                        curProfile.CertificatePath = dataReader.GetString(fieldOrdinalCertificatePath);
                        curProfile.CertificateStoreLocation = dataReader.GetInt32(fieldOrdinalCertificateStoreLocation);
                        curProfile.CertificateStoreName = dataReader.GetInt32(fieldOrdinalCertificateStoreName);
                        curProfile.ConnectionType = dataReader.GetInt32(fieldOrdinalConnectionType);
                        curProfile.FtpSecurity = dataReader.GetInt32(fieldOrdinalFtpSecurity);
                        curProfile.HostName = dataReader.GetString(fieldOrdinalHostName);
                        curProfile.Port = dataReader.GetInt32(fieldOrdinalPort);
                        curProfile.ProxyPassword = dataReader.GetString(fieldOrdinalProxyPassword);
                        curProfile.ProxyPort = dataReader.GetInt32(fieldOrdinalProxyPort);
                        curProfile.ProxyType = dataReader.GetInt32(fieldOrdinalProxyType);
                        curProfile.ProxyUserName = dataReader.GetString(fieldOrdinalProxyUserName);
                        curProfile.SSHFingerPrint = dataReader.GetString(fieldOrdinalSSHFingerPrint);
                        curProfile.TlsCipherSuites = dataReader.GetInt32(fieldOrdinalTlsCipherSuites);
                        curProfile.TlsProtocols = dataReader.GetInt32(fieldOrdinalTlsProtocols);
                        curProfile.UseClearCommandChannel = dataReader.GetBoolean(fieldOrdinalUseClearCommandChannel);
                    }

                    if (m_SourceDBVersion >= 80)
                    {
                        // A null in any version 80 field becomes 0 or an empty string rather than
                        // throwing.
                        if (dataReader.IsDBNull(fieldOrdinalFlags2))
                            curProfile.Flags2 = 0;
                        else
                            curProfile.Flags2 = dataReader.GetInt32(fieldOrdinalFlags2);

                        if (dataReader.IsDBNull(fieldOrdinalCongestionControlAggression))
                            curProfile.CongestionControlAggression = 0;
                        else curProfile.CongestionControlAggression = dataReader.GetInt32(fieldOrdinalCongestionControlAggression);

                        if (dataReader.IsDBNull(fieldOrdinalCongestionControlStrategy))
                            curProfile.CongestionControlStrategy = 0;
                        else curProfile.CongestionControlStrategy = dataReader.GetInt32(fieldOrdinalCongestionControlStrategy);

                        if (dataReader.IsDBNull(fieldOrdinalClientIdentifier))
                            curProfile.ClientIdentifier = "";
                        else curProfile.ClientIdentifier = dataReader.GetString(fieldOrdinalClientIdentifier);

                        if (dataReader.IsDBNull(fieldOrdinalLocalWorkingDirectory))
                            curProfile.LocalWorkingDirectory = "";
                        else curProfile.LocalWorkingDirectory = dataReader.GetString(fieldOrdinalLocalWorkingDirectory);
                    }
                    else
                    {
                        // Sources below version 80 lack these columns, so the new fields get the
                        // same defaults that a null value would give.
                        curProfile.Flags2 = 0;
                        curProfile.CongestionControlAggression = 0;
                        curProfile.CongestionControlStrategy = 0;
                        curProfile.ClientIdentifier = "";
                        curProfile.LocalWorkingDirectory = "";
                    }


                    // Keyed by the source integer id, so a migrated profile can be found again by
                    // its old id.
                    m_MigratedFtpProfiles.Add(v8FtpProfileId, curProfile);
                }

                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }

                // Reports m_RecCount as the number of profiles converted.
                SetStatusMessage(string.Format("Converted {0:n0} FTP Profiles.", m_RecCount));
            }
            catch (Exception excp)
            {
                SPIBaseSource.SPI_AssertErrAttach(excp, "", "");
                throw;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }

                // trace if configured to do so
                SPIBaseSource.cSPI.SPIExit(traceIndex);
            }
        }

        #endregion V8 Migrated Items Supporting Methods
    }
}
