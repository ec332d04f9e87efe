/*
 * Reads legacy rows from the v9 sync database (agent connections, archive rules and their
 * intervals, SMTP and FTP profiles, alert definitions, monitor intervals) and turns each row into
 * an in-memory object in one of the window's m_Migrated* collections. Each method opens its own
 * SqlConnection from SyncSQLDB.DBProviderConnectionString and streams a SELECT * through a
 * DbDataReader. It resolves column ordinals once, then maps row by row, stamping AlterDate with
 * UtcNow and AlterUser with "Upgrade". Some methods look rows up in collections that other steps
 * fill (servers, agent configs, archive rules), so those steps must run first. All methods share
 * the SPIEnter/SPIExit tracing, Copy_ResetCounter and Copy_TestCancel per row, and
 * attach-and-rethrow error handling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
using MFTDbHubLib;
using WelreRix;
using LandaRia;
using SPIWPFLib;
using SyncSQLDB = SyncSQLDBLib.SyncSQLDB;
using SureSyncEntities = SyncSQLDBLib.SureSyncEntities;
using Schedule = SyncSQLDBLib.Schedule;
using static LandaRia.SPIException.ExceptionFlags;
using Telerik.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using SearchOption = System.IO.SearchOption;
using System.Text;
using System.Threading;
using ColorConverter = System.Windows.Media.ColorConverter;
using IxlaLia;
using System.Windows.Media.Media3D;
using SPICryptoLib;
using IntervalSizeFilter_Flags = SPIStdEnumLib.MFTEnums.IntervalSizeFilter_Flags;

namespace MFTUtil
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Builds AgentConnection objects from the v9 AgentConnections table into
        /// m_MigratedV9AgentConnections. It maps the v9 source, destination and routing agent ids
        /// to new ServerIds through m_MigratedServers, and the AgentConfigId through
        /// m_MigratedV9AgentConfigs, so both must already be filled. A row whose reference cannot
        /// be resolved is logged and skipped, not treated as an error.
        /// </summary>
        void ConvertV9AgentConnections()
        {
            int iRC = 0;
            DbDataReader rdr = null;

            // The connection is created outside the try so the finally block can dispose it even
            // when Open or the query throws.
            SqlConnection v9SyncDBCnn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cmd = null;

            try
            {
                // The return code from SPIEnter is kept in iRC and passed to SPIExit in the
                // finally, so enter and exit trace records pair up on both success and failure.
                iRC = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9AgentConnections", SPIBase.EnterExitTraceLevels.Enter);

                BusyTaskMessage = "Converting AgentConnections...";
                // Resets the shared record counter before the loop; the status message at the end
                // reports m_RecCount.
                Copy_ResetCounter();

                v9SyncDBCnn.Open();
                cmd = new SqlCommand("SELECT * from AgentConnections", v9SyncDBCnn);
                // The timeout is raised to 300 seconds because the whole table is read in a single
                // reader with no paging.
                cmd.CommandTimeout = 300;
                rdr = cmd.ExecuteReader();
                // Ordinals are looked up once, before the first Read, so each row is read by
                // index. GetOrdinal throws if a column is missing from the v9 schema, which aborts
                // the whole conversion. Some ordinals (LimitBytesPerMS's neighbours such as
                // AlterDate, AlterUser) are resolved but their values are not copied.
                int OrdConnectionId     = rdr.GetOrdinal("ConnectionId");
                int OrdSourceAgentId = rdr.GetOrdinal("SourceAgentId");
                int OrdDestAgentId = rdr.GetOrdinal("DestAgentId");
                int OrdRoutingAgentId = rdr.GetOrdinal("RoutingAgentId");
                int OrdAgentConfigId = rdr.GetOrdinal("AgentConfigId");
                int OrdAccessName = rdr.GetOrdinal("AccessName");
                int OrdBestBytesPerMS = rdr.GetOrdinal("BestBytesPerMS");
                int OrdCompression = rdr.GetOrdinal("Compression");
                int OrdLatency = rdr.GetOrdinal("Latency");
                int OrdLimitPercentOfNet = rdr.GetOrdinal("LimitPercentOfNet");
                int OrdLimitBytesPerMS = rdr.GetOrdinal("LimitBytesPerMS");
                int OrdPerformanceTestDate = rdr.GetOrdinal("PerformanceTestDate");
                int OrdPriority = rdr.GetOrdinal("Priority");
                int OrdSendIPAddress = rdr.GetOrdinal("SendIPAddress");
                int OrdTimeoutSeconds = rdr.GetOrdinal("TimeoutSeconds");
                int OrdFlags = rdr.GetOrdinal("Flags");
                int OrdAlterDate = rdr.GetOrdinal("AlterDate");
                int OrdAlterUser = rdr.GetOrdinal("AlterUser");
                while (rdr.Read())
                {
                    // Called once per row, before any field of the row is read.
                    Copy_TestCancel();
                    int sourceAgentId = rdr.GetInt32(OrdSourceAgentId);

                    //
                    //  Source agent needs to exist for us to continue.
                    //
                    Server activeServer = new Server();

                    // m_MigratedServers is keyed by the v9 agent id; the value gives the new
                    // ServerId written into the connection below.
                    if (!m_MigratedServers.TryGetValue(sourceAgentId, out activeServer))
                    {
                        string err = string.Format("Could not find Source Agent for AgentId={0}. Connection skipped.", sourceAgentId);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(err, true);
                        }
                        continue;
                    }

                    //
                    //  Destination Agent needs to exist for us to continue.
                    //
                    int destinationAgentId = rdr.GetInt32(OrdDestAgentId);

                    // Same lookup as for the source; a connection is kept only if both of its end
                    // agents were migrated.
                    Server destActiveServer = new Server();

                    if (!m_MigratedServers.TryGetValue(destinationAgentId, out destActiveServer))
                    {
                        string err = string.Format("Could not find Destination Agent for AgentId={0}. Connection skipped.", destinationAgentId);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(err, true);
                        }
                        continue;
                    }

                    //
                    //  RoutineAgent is optional. Zero is not NULL. So AgentId of zero is a routing agent that does not exist in the v9
                    //  agetns table.
                    //
                    int routingId = 0;
                    // GetInt32 throws on a NULL column, so this code relies on the v9 column
                    // holding 0 rather than NULL when there is no routing agent.
                    int routingAgentId = rdr.GetInt32(OrdRoutingAgentId);
                    // Only a non-zero id is looked up. Example: RoutingAgentId 0 keeps routingId
                    // at 0; RoutingAgentId 17 that maps to ServerId 4 sets routingId to 4; 17 with
                    // no mapping skips the whole connection.
                    if (routingAgentId != 0)
                    {
                        Server routeActiveServer = new Server();

                        if (!m_MigratedServers.TryGetValue(routingAgentId, out routeActiveServer))
                        {
                            string err = string.Format("Could not find Routing Agent for AgentId={0}. Connection skipped.", routingAgentId);
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(err, true);
                            }
                            continue;
                        }
                        else
                        {
                            routingId = routeActiveServer.ServerId;
                        }
                    }

                    // The agent config key is a Guid, unlike the integer agent ids, and is looked
                    // up in m_MigratedV9AgentConfigs, which must be filled beforehand.
                    Guid agentConfigId = rdr.GetGuid(OrdAgentConfigId);

                    AgentConfig agentConfig = new AgentConfig();
                    if (! m_MigratedV9AgentConfigs.TryGetValue(agentConfigId, out agentConfig))
                    {
                        string err = string.Format("Could not find AgentConfig for AgentConfigId={0}. Connection skipped.", agentConfigId);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(err, true);
                        }
                        continue;
                    }

                    AgentConnection conn = new AgentConnection();

                    // The v9 ConnectionId Guid is kept, while all agent ids are replaced by the
                    // new ServerIds resolved above.
                    conn.ConnectionId           = rdr.GetGuid(OrdConnectionId);;
                    conn.SourceAgentId          = activeServer.ServerId;
                    conn.DestAgentId            = destActiveServer.ServerId;
                    conn.RoutingAgentId         = routingId;
                    conn.AgentConfigId          = agentConfig.AgentConfigId;
                    conn.AccessName             = rdr.GetString(OrdAccessName);
                    // Each typed getter must match the SQL column type (tinyint for GetByte, real
                    // for GetFloat, smallint for GetInt16) and throws on NULL, so a NULL in any of
                    // these columns ends the conversion with an exception.
                    conn.Priority               = rdr.GetByte(OrdPriority);
                    conn.Compression            = rdr.GetByte(OrdCompression);
                    conn.PerformanceTestDate    = rdr.GetDateTime(OrdPerformanceTestDate);
                    conn.Latency                = rdr.GetFloat(OrdLatency);
                    conn.BestBytesPerMS         = rdr.GetFloat(OrdBestBytesPerMS);
                    conn.LimitPercentOfNet      = rdr.GetFloat(OrdLimitPercentOfNet);
                    conn.LimitBytesPerMS        = rdr.GetFloat(OrdLimitBytesPerMS);
                    conn.TimeoutSeconds         = rdr.GetInt16(OrdTimeoutSeconds);
                    conn.SendIPAddress          = rdr.GetString(OrdSendIPAddress);
                    conn.Flags                  = rdr.GetInt32(OrdFlags);
                    // The v9 AlterDate and AlterUser are not copied; every migrated row is stamped
                    // with the upgrade time and user.
                    conn.AlterDate              = DateTime.UtcNow;
                    conn.AlterUser              = "Upgrade";

                    // Added to a list, so nothing here prevents two rows with the same
                    // ConnectionId from both being kept.
                    m_MigratedV9AgentConnections.Add(conn);
                }

                // Closing and nulling the reader here means the finally block sees null and does
                // not close it a second time.
                if (rdr != null) { rdr.Close(); rdr = null; }

                // {0:n0} formats the count with group separators, for example 12345 becomes
                // "12,345" in an en-US culture.
                SetStatusMessage(string.Format("Converted {0:n0} Agent Outbound Connections.", m_RecCount));
            }
            catch (Exception exc)
            {
                // The exception is attached to the SPI error log and then rethrown with throw;,
                // which keeps the original stack trace for the caller.
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                // Cleanup runs in reverse order of creation: reader, then command, then
                // connection.
                if (rdr != null) { rdr.Close(); rdr = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
                if (v9SyncDBCnn != null) { v9SyncDBCnn.Dispose(); v9SyncDBCnn=null; }
                
                // SPIExit runs last so the exit trace is written after all resources are released.
                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }
        /// <summary>
        /// Reads v9 ArchiveRules into m_MigratedV9ArchiveRules keyed by ArchiveRuleId, then, if at
        /// least one rule was read, clears the existing target rules so the migrated set can
        /// replace them. ConvertV9ArchiveRuleIntervals depends on the dictionary this method fills.
        /// </summary>
        void ConvertV9ArchiveRules()
        {
            int iRC = 0;
            DbDataReader rdr = null;

            // Counts rows read by this method alone; it decides whether the delete below runs.
            int Copied = 0;
            SqlConnection v9SyncDBCnn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cmd = null;


            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9ArchiveRules", SPIBase.EnterExitTraceLevels.Enter);

                BusyTaskMessage = "Converting ArchiveRules...";
                Copy_ResetCounter();

                v9SyncDBCnn.Open();
                // Rows are ordered by ArchiveRuleId, so the dictionary is filled in key order.
                cmd = new SqlCommand("SELECT * from ArchiveRules Order by ArchiveRuleId" , v9SyncDBCnn);
                rdr = cmd.ExecuteReader();
                int OrdArchiveRuleId = rdr.GetOrdinal("ArchiveRuleId");
                int OrdArchiveRuleName = rdr.GetOrdinal("ArchiveRuleName");
                int OrdArchiveRetention = rdr.GetOrdinal("ArchiveRetention");
                int OrdRecentVersions = rdr.GetOrdinal("RecentVersions");
                int OrdFlags = rdr.GetOrdinal("Flags");
                int OrdAlterDate = rdr.GetOrdinal("AlterDate");
                int OrdAlterUser = rdr.GetOrdinal("AlterUser");

                // Reset again right before the loop, so the delete decision depends only on rows
                // read in this loop.
                Copied = 0;
                while (rdr.Read())
                {
                    Copy_TestCancel();

                    Guid ArchiveRuleId = rdr.GetGuid(OrdArchiveRuleId);

                    ArchiveRule newRule  = new ArchiveRule();

                    newRule.ArchiveRuleId = ArchiveRuleId;
                    newRule.ArchiveRuleName = rdr.GetString(OrdArchiveRuleName);
                    // The v9 column is read as a double and narrowed to float, so values beyond
                    // float precision are rounded.
                    newRule.ArchiveRetention = Convert.ToSingle(rdr.GetDouble(OrdArchiveRetention));
                    newRule.RecentVersions = rdr.GetInt32(OrdRecentVersions);
                    newRule.AlterHubId = Globals.g_Hubserver.HubId;
                    // The v9 flag bits are not carried over; every migrated rule starts with Flags
                    // 0.
                    newRule.Flags = 0;          // Reset flags.
                    newRule.AlterDate = DateTime.UtcNow;
                    newRule.AlterUser = "Upgrade";

                    // Dictionary.Add throws ArgumentException on a duplicate key, so a repeated
                    // ArchiveRuleId stops the conversion instead of overwriting.
                    m_MigratedV9ArchiveRules.Add(newRule.ArchiveRuleId, newRule);
                    Copied++;
                }

                //
                //  We favor deleting what's there and importing our own. But we want to keep Custom rules, so delete all
                //  but our custom rules.
                //
                if (Copied > 0)
                {
                    // The delete runs against the target database through its own entities
                    // wrapper, separate from the v9 SqlConnection whose reader is still open; the
                    // using block disposes the wrapper afterwards.
                    using (MFTEntitiesWrapper entitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        var mftEntities = entitiesWrapper.MFTEntities;

                        // Every interval row is removed, including intervals of the rule kept by
                        // the next statement; intervals are repopulated from v9 by
                        // ConvertV9ArchiveRuleIntervals.
                        Globals.g_cMFTDb.ExecuteSqlCommand(mftEntities, "DELETE FROM ArchiveRuleIntervals");
                        // Removes all rule rows except the one whose id equals the literal Guid in
                        // the WHERE clause. If v9 had no rules, Copied is 0 and the target tables
                        // are left untouched.
                        Globals.g_cMFTDb.ExecuteSqlCommand(mftEntities, "DELETE FROM ArchiveRules WHERE ArchiveRuleId != '00000000-0000-0000-0000-000000000000'");
                    }
                }

                // Closed here as well as in the finally; setting it to null stops the second
                // close.
                if (rdr != null) { rdr.Close(); rdr = null; }

                // The count shown is m_RecCount, not the local Copied.
                SetStatusMessage(string.Format("Converted {0:n0} Archive Rules.", m_RecCount));
            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                if (rdr != null) { rdr.Close(); rdr = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
                if (v9SyncDBCnn != null) { v9SyncDBCnn.Dispose(); v9SyncDBCnn = null; }

                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }
        /// <summary>
        /// Reads v9 ArchiveRuleIntervals into m_MigratedArchiveRuleIntervals, keeping only
        /// intervals whose ArchiveRuleId was loaded into m_MigratedV9ArchiveRules, so
        /// ConvertV9ArchiveRules must run first.
        /// </summary>
        void ConvertV9ArchiveRuleIntervals()
        {
            int iRC = 0;
            DbDataReader rdr = null;

            SqlConnection v9SyncDBCnn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cmd = null;


            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9ArchiveRuleIntervals", SPIBase.EnterExitTraceLevels.Enter);

                // The list is cleared at the start, so calling this method twice does not
                // duplicate intervals.
                m_MigratedArchiveRuleIntervals.Clear();
                BusyTaskMessage = "Converting ArchiveRuleIntervals...";
                Copy_ResetCounter();

                v9SyncDBCnn.Open();
                // Ordering by rule id keeps each rule's intervals together in the resulting list.
                cmd = new SqlCommand("SELECT * from ArchiveRuleIntervals Order by ArchiveRuleId", v9SyncDBCnn);
                rdr = cmd.ExecuteReader();

                int OrdArchiveRuleIntervalId = rdr.GetOrdinal("ArchiveRuleIntervalId");
                int OrdArchiveRuleId        = rdr.GetOrdinal("ArchiveRuleId");
                int OrdIntervalEnd          = rdr.GetOrdinal("IntervalEnd");
                int OrdMaxVersions          = rdr.GetOrdinal("MaxVersions");
                int OrdFlags                = rdr.GetOrdinal("Flags");
                int OrdAlterDate            = rdr.GetOrdinal("AlterDate");
                int OrdAlterUser            = rdr.GetOrdinal("AlterUser");

                while (rdr.Read())
                {
                    Copy_TestCancel();

                    Guid     guidArchiveRuleIntervalId = rdr.GetGuid(OrdArchiveRuleIntervalId);
                    Guid     thisArchiveRuleId = rdr.GetGuid(OrdArchiveRuleId);

                    ArchiveRule activeArchiveRule = new ArchiveRule();
                    // The parent rule is looked up by its v9 Guid; the interval keeps its own v9
                    // ArchiveRuleIntervalId.
                    if (!m_MigratedV9ArchiveRules.TryGetValue(thisArchiveRuleId, out activeArchiveRule))
                    {
                        string err = string.Format("Could not find Archive Rule for ArchiveRuleId={0}. Archive Rule Interval skipped. ", thisArchiveRuleId);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(err, true);
                        }
                        // Unlike the other skip paths in this document, a missing parent is also
                        // shown in the status bar, one message per skipped row.
                        SetStatusMessage(err);
                        continue;
                    }

                    ArchiveRuleInterval activeArchiveRuleInterval = new ArchiveRuleInterval();

                    activeArchiveRuleInterval.ArchiveRuleIntervalId = guidArchiveRuleIntervalId;
                    // Taken from the found rule, which holds the same Guid as the v9 row, so the
                    // parent link is unchanged.
                    activeArchiveRuleInterval.ArchiveRuleId = activeArchiveRule.ArchiveRuleId;
                    activeArchiveRuleInterval.IntervalEnd = Convert.ToSingle(rdr.GetDouble(OrdIntervalEnd));
                    activeArchiveRuleInterval.MaxVersions = rdr.GetInt32(OrdMaxVersions);
                    activeArchiveRuleInterval.Flags = rdr.GetInt32(OrdFlags);
                    // These reads still run, so a NULL AlterDate or AlterUser in v9 throws even
                    // though the values are replaced by the upgrade stamp just below.
                    activeArchiveRuleInterval.AlterDate = rdr.GetDateTime(OrdAlterDate);
                    activeArchiveRuleInterval.AlterUser = rdr.GetString(OrdAlterUser);

                    activeArchiveRuleInterval.AlterDate = DateTime.UtcNow;
                    activeArchiveRuleInterval.AlterUser = "Upgrade";

                    // Kept in a list; several intervals per rule are expected and nothing is
                    // deduplicated.
                    m_MigratedArchiveRuleIntervals.Add(activeArchiveRuleInterval);
                }

                if (rdr != null) { rdr.Close(); rdr = null; }

                SetStatusMessage(string.Format("Converted {0:n0} Archive Rule Intervals.", m_RecCount));
            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                if (rdr != null) { rdr.Close(); rdr = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
                if (v9SyncDBCnn != null) { v9SyncDBCnn.Dispose(); v9SyncDBCnn = null; }

                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }
        /// <summary>
        /// Reads v9 SmtpProfiles into m_MigratedV8V9SmtpProfiles keyed by SMTPProfileId, keeping
        /// the original Guid. The two register fields are passed through UpgradeTranslations; the
        /// other columns are copied as read, and any NULL string column throws.
        /// </summary>
        void ConvertV9SmtpProfiles()
        {
            int iRC = 0;
            DbDataReader rdr = null;

            SqlConnection v9SyncDBCnn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cmd = null;


            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9SmtpProfiles", SPIBase.EnterExitTraceLevels.Enter);

                BusyTaskMessage = "Converting SmtpProfiles...";
                Copy_ResetCounter();

                v9SyncDBCnn.Open();
                // No ORDER BY, so profiles arrive in whatever order SQL Server returns them; the
                // dictionary key makes order irrelevant for later lookups.
                cmd = new SqlCommand("SELECT * from SmtpProfiles" ,v9SyncDBCnn);
                rdr = cmd.ExecuteReader();
                int OrdSMTPProfileId      = rdr.GetOrdinal("SMTPProfileId");
                int OrdProfileName        = rdr.GetOrdinal("ProfileName");
                int OrdSmtpAddress        = rdr.GetOrdinal("SmtpAddress");
                int OrdSmtpRegister1      = rdr.GetOrdinal("SmtpRegister1");
                int OrdSmtpRegister2      = rdr.GetOrdinal("SmtpRegister2");
                int OrdSmtpPort           = rdr.GetOrdinal("SmtpPort");
                int OrdSenderName         = rdr.GetOrdinal("SenderName");
                int OrdSenderAddress      = rdr.GetOrdinal("SenderAddress");
                int OrdReplyAddress       = rdr.GetOrdinal("ReplyAddress");
                int OrdFlags              = rdr.GetOrdinal("Flags");
                int OrdAlterDate          = rdr.GetOrdinal("AlterDate");
                int OrdAlterUser          = rdr.GetOrdinal("AlterUser");

                while (rdr.Read())
                {
                    Copy_TestCancel();
                    SmtpProfile profile = new SmtpProfile();
                    profile.SMTPProfileId = rdr.GetGuid(OrdSMTPProfileId);
                    profile.ProfileName = rdr.GetString(OrdProfileName);
                    profile.SmtpAddress = rdr.GetString(OrdSmtpAddress);
                    // Each register value is passed to UpgradeTranslations with its own index, 1
                    // for the first field and 2 for the second, and the returned string is stored.
                    profile.SmtpRegister1 = UpgradeTranslations(rdr.GetString(OrdSmtpRegister1), 1);
                    profile.SmtpRegister2 = UpgradeTranslations(rdr.GetString(OrdSmtpRegister2), 2);
                    profile.SmtpPort = rdr.GetInt32(OrdSmtpPort);
                    profile.SenderName = rdr.GetString(OrdSenderName);
                    profile.SenderAddress = rdr.GetString(OrdSenderAddress);
                    profile.ReplyAddress = rdr.GetString(OrdReplyAddress);
                    profile.Flags = rdr.GetInt32(OrdFlags);
                    profile.AlterDate = DateTime.UtcNow;
                    profile.AlterUser = "Upgrade";

                    // Keyed by the unchanged v9 Guid, so references to an SMTPProfileId in other
                    // v9 tables still match this profile; a duplicate id throws.
                    m_MigratedV8V9SmtpProfiles.Add(profile.SMTPProfileId, profile);
                }

                if (rdr != null) { rdr.Close(); rdr = null; }

                SetStatusMessage(string.Format("Converted {0:n0} SMTP Profiles.", m_RecCount));
            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                if (rdr != null) { rdr.Close(); rdr = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
                if (v9SyncDBCnn != null) { v9SyncDBCnn.Dispose(); v9SyncDBCnn = null; }
                
                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }

        /// <summary>
        /// Reads v9 AlertDefns into m_MigratedV8V9AlertDefns keyed by AlertDefnId, copying ids,
        /// name, addresses, SMTP profile link and flags as they are.
        /// </summary>
        void ConvertV9AlertDefns()
        {
            int iRC = 0;
            DbDataReader rdr = null;

            SqlConnection v9SyncDBCnn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cmd = null;

            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9AlertDefns", SPIBase.EnterExitTraceLevels.Enter);

                BusyTaskMessage = "Converting AlertDefns...";
                Copy_ResetCounter();

                v9SyncDBCnn.Open();
                cmd = new SqlCommand("SELECT * from AlertDefns", v9SyncDBCnn);
                rdr = cmd.ExecuteReader();
                int OrdAlertDefnId      = rdr.GetOrdinal("AlertDefnId");
                int OrdAlertName        = rdr.GetOrdinal("AlertName");
                int OrdAlertAddresses   = rdr.GetOrdinal("AlertAddresses");
                int OrdSMTPProfileId    = rdr.GetOrdinal("SMTPProfileId");
                int OrdFlags            = rdr.GetOrdinal("Flags");
                int OrdAlterDate        = rdr.GetOrdinal("AlterDate");
                int OrdAlterUser        = rdr.GetOrdinal("AlterUser");

                while (rdr.Read())
                {
                    Copy_TestCancel();

                    AlertDefn defn = new AlertDefn();
                    defn.AlertDefnId = rdr.GetGuid(OrdAlertDefnId);
                    defn.AlertName = rdr.GetString(OrdAlertName);
                    defn.AlertAddress = rdr.GetString(OrdAlertAddresses);
                    // The SMTP profile Guid is copied without checking m_MigratedV8V9SmtpProfiles;
                    // this works because ConvertV9SmtpProfiles keeps profile ids unchanged.
                    // GetGuid throws if the column is NULL.
                    defn.SMTPProfileId = rdr.GetGuid(OrdSMTPProfileId);
                    defn.Flags = rdr.GetInt32(OrdFlags);
                    defn.AlterDate = DateTime.UtcNow;
                    defn.AlterUser = "Upgrade";

                    // Dictionary.Add throws on a duplicate AlertDefnId.
                    m_MigratedV8V9AlertDefns.Add(defn.AlertDefnId, defn);
                }

                if (rdr != null) { rdr.Close(); rdr = null; }

                SetStatusMessage(string.Format("Converted {0:n0} Alert definitions.", m_RecCount));
            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                if (rdr != null) { rdr.Close(); rdr = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
                if (v9SyncDBCnn != null) { v9SyncDBCnn.Dispose(); v9SyncDBCnn = null; }

                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }
        /// <summary>
        /// Reads v9 FtpProfiles into m_MigratedFtpProfiles. Each profile gets a new Guid, while the
        /// dictionary stays keyed by the old integer id so later steps can map v9 integer
        /// references to the new Guid. Five newer columns are NULL-checked and defaulted; every
        /// other column must be non-NULL.
        /// </summary>
        void ConvertV9FtpProfiles()
        {
            int iRC = 0;
            DbDataReader rdr = null;

            SqlConnection v9SyncDBCnn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cmd = null;

            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9FtpProfiles", SPIBase.EnterExitTraceLevels.Enter);

                BusyTaskMessage = "Converting FtpProfiles...";
                Copy_ResetCounter();

                v9SyncDBCnn.Open();
                cmd = new SqlCommand("SELECT * from FtpProfiles", v9SyncDBCnn);
                rdr = cmd.ExecuteReader();

                int OrdFtpProfileId                 = rdr.GetOrdinal("FtpProfileId");
                int OrdProfileName                  = rdr.GetOrdinal("ProfileName");
                int OrdConnectionType               = rdr.GetOrdinal("ConnectionType");
                int OrdHostName                     = rdr.GetOrdinal("HostName");
                int OrdPort                         = rdr.GetOrdinal("Port");
                int OrdFtpSecurity                  = rdr.GetOrdinal("FtpSecurity");
                int OrdProxyType                    = rdr.GetOrdinal("ProxyType");
                int OrdProxyName                    = rdr.GetOrdinal("ProxyName");
                int OrdProxyPort                    = rdr.GetOrdinal("ProxyPort");
                int OrdProxyUserName                = rdr.GetOrdinal("ProxyUserName");
                int OrdProxyPassword                = rdr.GetOrdinal("ProxyPassword");
                int OrdProxyBypass                  = rdr.GetOrdinal("ProxyBypass");
                int OrdPassive                      = rdr.GetOrdinal("Passive");
                int OrdCertificatePath              = rdr.GetOrdinal("CertificatePath");
                int OrdCertificatePassword          = rdr.GetOrdinal("CertificatePassword");
                int OrdCertificateStoreLocation     = rdr.GetOrdinal("CertificateStoreLocation");
                int OrdCertificateStoreName         = rdr.GetOrdinal("CertificateStoreName");
                int OrdTlsProtocols                 = rdr.GetOrdinal("TlsProtocols");
                int OrdTlsCipherSuites              = rdr.GetOrdinal("TlsCipherSuites");
                int OrdUseClearCommandChannel       = rdr.GetOrdinal("UseClearCommandChannel");
                int OrdSSHFingerPrint               = rdr.GetOrdinal("SSHFingerPrint");
                int OrdCertificateHash              = rdr.GetOrdinal("CertificateHash");
                int OrdClientIdentifier             = rdr.GetOrdinal("ClientIdentifier");
                int OrdLocalWorkingDirectory        = rdr.GetOrdinal("LocalWorkingDirectory");
                int OrdCongestionControlStrategy    = rdr.GetOrdinal("CongestionControlStrategy");
                int OrdCongestionControlAggression  = rdr.GetOrdinal("CongestionControlAggression");
                int OrdFlags                        = rdr.GetOrdinal("Flags");
                int OrdFlags2                       = rdr.GetOrdinal("Flags2");
                int OrdAlterDate                    = rdr.GetOrdinal("AlterDate");
                int OrdAlterUser                    = rdr.GetOrdinal("AlterUser");

                while (rdr.Read())
                {
                    Copy_TestCancel();

                    FtpProfile fp = new FtpProfile();

                    // The v9 key is an integer; it is used only as the dictionary key below.
                    int FtpProfileId                = rdr.GetInt32(OrdFtpProfileId); ;
                    // A fresh Guid is generated on every run, so converting the same v9 data twice
                    // gives different profile ids.
                    fp.FtpProfileId                 = Guid.NewGuid();

                    fp.ProfileName                  = rdr.GetString(OrdProfileName);
                    fp.ProxyName                    = rdr.GetString(OrdProxyName);
                    // GetBoolean expects a bit column; the non-nullable reads in this block throw
                    // on NULL.
                    fp.Passive                      = rdr.GetBoolean(OrdPassive);
                    fp.ProxyBypass                  = rdr.GetString(OrdProxyBypass);
                    fp.Flags                        = rdr.GetInt32(OrdFlags);
                    fp.AlterDate                    = DateTime.UtcNow;
                    fp.AlterUser                    = "Upgrade";
                    // Certificate, proxy and password strings are copied as stored in v9, with no
                    // conversion.
                    fp.CertificateHash              = rdr.GetString(OrdCertificateHash);
                    fp.CertificatePassword          = rdr.GetString(OrdCertificatePassword);
                    fp.CertificatePath              = rdr.GetString(OrdCertificatePath);
                    fp.CertificateStoreLocation     = rdr.GetInt32(OrdCertificateStoreLocation);
                    fp.CertificateStoreName         = rdr.GetInt32(OrdCertificateStoreName);
                    fp.ConnectionType               = rdr.GetInt32(OrdConnectionType);
                    fp.FtpSecurity                  = rdr.GetInt32(OrdFtpSecurity);
                    fp.HostName                     = rdr.GetString(OrdHostName);
                    fp.Port                         = rdr.GetInt32(OrdPort);
                    fp.ProxyPassword                = rdr.GetString(OrdProxyPassword);
                    fp.ProxyPort                    = rdr.GetInt32(OrdProxyPort);
                    fp.ProxyType                    = rdr.GetInt32(OrdProxyType);
                    fp.ProxyUserName                = rdr.GetString(OrdProxyUserName);
                    // The SSH fingerprint may be NULL in v9 and becomes an empty string, not null.
                    if (rdr.IsDBNull(OrdSSHFingerPrint))
                    {
                        fp.SSHFingerPrint = "";
                    }
                    else
                    {
                        fp.SSHFingerPrint = rdr.GetString(OrdSSHFingerPrint);
                    }
                    fp.TlsCipherSuites              = rdr.GetInt32(OrdTlsCipherSuites);
                    fp.TlsProtocols                 = rdr.GetInt32(OrdTlsProtocols);
                    fp.UseClearCommandChannel       = rdr.GetBoolean(OrdUseClearCommandChannel);

                    // Flags2 and the two congestion-control columns default to 0 when NULL, and
                    // ClientIdentifier and LocalWorkingDirectory default to "".
                    if (rdr.IsDBNull(OrdFlags2))
                    {
                        fp.Flags2 = 0;
                    }
                    else
                    {
                        fp.Flags2                       = rdr.GetInt32(OrdFlags2);
                    }
                    if (rdr.IsDBNull(OrdCongestionControlAggression))
                    {
                        fp.CongestionControlAggression = 0;
                    }
                    else
                    {
                        fp.CongestionControlAggression  = rdr.GetInt32(OrdCongestionControlAggression);
                    }

                    if (rdr.IsDBNull(OrdCongestionControlStrategy))
                    {
                        fp.CongestionControlStrategy = 0;
                    }
                    else
                    {
                        fp.CongestionControlStrategy    = rdr.GetInt32(OrdCongestionControlStrategy);
                    }

                    if (rdr.IsDBNull(OrdClientIdentifier))
                    {
                        fp.ClientIdentifier = "";
                    }
                    else
                    {
                        fp.ClientIdentifier             = rdr.GetString(OrdClientIdentifier);
                    }

                    if (rdr.IsDBNull(OrdLocalWorkingDirectory))
                    {
                        fp.LocalWorkingDirectory = "";
                    }
                    else
                    {
                        fp.LocalWorkingDirectory        = rdr.GetString(OrdLocalWorkingDirectory);
                    }

                    // Keyed by the old integer id with the new profile as value; a duplicate v9 id
                    // throws ArgumentException.
                    m_MigratedFtpProfiles.Add(FtpProfileId, fp);
                }

                // Unlike the other methods, the reader is not closed in the try block; the finally
                // block closes it.
                SetStatusMessage(string.Format("Converted {0:n0} FTP Profiles.", m_RecCount));
            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                if (rdr != null) { rdr.Close(); rdr = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
                if (v9SyncDBCnn != null) { v9SyncDBCnn.Dispose(); v9SyncDBCnn = null; }

                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }
        /// <summary>
        /// Converts v9 MonitorIntervals into Interval objects in m_MigratedIntervals keyed by the
        /// old integer IntervalId. Each new interval gets a fresh Guid and is attached to an
        /// IntervalSet that is created once per v9 ScheduleId, named after the schedule. A non-zero
        /// FilterFileSize produces an extra IntervalSizeFilter in m_MigratedIntervalSizeFilters.
        /// </summary>
        void ConvertV9MonitorIntervals()
        {
            int iRC = 0;
            DbDataReader rdr = null;

            SqlConnection v9SyncDBCnn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand        cmd = null;

            try
            {
                iRC = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9MonitorIntervals", SPIBase.EnterExitTraceLevels.Enter);

                BusyTaskMessage = "Converting MonitorIntervals...";
                Copy_ResetCounter();

                v9SyncDBCnn.Open();

                // Schedules are loaded in full up front, so the per-row lookup below is an
                // in-memory search instead of a query per row.
                List<Schedule> allSchedules = null;

                // The Entity Framework context is disposed right after loading, before the
                // SqlDataReader is opened.
                using (SureSyncEntities ctx = Globals.g_Sync9DBAccess.CreateDBContext())
                {
                    allSchedules = ctx.Schedules.Select(s => s).ToList();
                }

                // The timeout is raised to 300 seconds because the whole table is streamed through
                // one reader.
                cmd = new SqlCommand("SELECT * from MonitorIntervals", v9SyncDBCnn);
                cmd.CommandTimeout = 300;
                rdr = cmd.ExecuteReader();

                int OrdIntervalId       = rdr.GetOrdinal("IntervalId");
                int OrdScheduleId       = rdr.GetOrdinal("ScheduleId");
                int OrdWeekdays         = rdr.GetOrdinal("Weekdays");
                int OrdStartTime        = rdr.GetOrdinal("StartTime");
                int OrdEndTime          = rdr.GetOrdinal("EndTime");
                int OrdPriorityId       = rdr.GetOrdinal("PriorityId");
                int OrdFilterFileSize   = rdr.GetOrdinal("FilterFileSize");
                int OrdFlags            = rdr.GetOrdinal("Flags");
                int OrdAlterDate        = rdr.GetOrdinal("AlterDate");
                int OrdAlterUser        = rdr.GetOrdinal("AlterUser");

                while (rdr.Read())
                {
                    Copy_TestCancel();

                    Interval mon = new Interval();
                    // The v9 integer id is kept only as the dictionary key; the interval itself
                    // gets a new Guid.
                    int intervalId = rdr.GetInt32(OrdIntervalId); ;
                    mon.IntervalId = Guid.NewGuid();
                    mon.PriorityAdjust = 0;

                    // Each character from index 0 (Sunday) to 6 (Saturday) is one day, and only
                    // '1' enables it. Example: "0111110" enables Monday to Friday. A string
                    // shorter than 7 characters throws IndexOutOfRangeException.
                    string weekDays = rdr.GetString(OrdWeekdays);
                    mon.UseOnSunday     = weekDays[0] == '1';
                    mon.UseOnMonday     = weekDays[1] == '1';
                    mon.UseOnTuesday    = weekDays[2] == '1';
                    mon.UseOnWednesday  = weekDays[3] == '1';
                    mon.UseOnThursday   = weekDays[4] == '1';
                    mon.UseOnFriday     = weekDays[5] == '1';
                    mon.UseOnSaturday   = weekDays[6] == '1';
                    mon.Flags           = 0;
                    mon.AlterDate       = DateTime.UtcNow;
                    mon.AlterUser       = "Upgrade";

                    // Start and end times are read as doubles and narrowed to float.
                    mon.StartTime       = Convert.ToSingle(rdr.GetDouble(OrdStartTime));
                    mon.EndTime         = Convert.ToSingle(rdr.GetDouble(OrdEndTime));

                    // The sign carries the filter type and the absolute value the size; 0 means no
                    // filter is created.
                    long filterSize = rdr.GetInt64(OrdFilterFileSize);
                    // Example: -1048576 gives a filter of size 1048576 with SizeLong, and 1048576
                    // gives the same size with SizeShort.
                    if (filterSize != 0)
                    {
                        //
                        //  v9 sign values On and Off, while current flags are on enum values 0x1 and 0x2
                        //
                        long filterFileSize = Convert.ToInt64(Math.Abs(filterSize));
                        // SizeShort is the default and is kept for positive values; only a
                        // negative value switches it.
                        IntervalSizeFilter_Flags filterFlags = IntervalSizeFilter_Flags.SizeShort;

                        // Math.Sign returns -1, 0 or 1; zero cannot reach this point because of
                        // the check above. Math.Abs on long.MinValue throws OverflowException one
                        // line earlier.
                        if (Math.Sign(filterSize) == -1)
                        {
                            filterFlags = IntervalSizeFilter_Flags.SizeLong;
                        }

                        IntervalSizeFilter sizeFilter = new IntervalSizeFilter();
                        sizeFilter.AlterDate = DateTime.UtcNow;
                        sizeFilter.AlterUser = "Upgrade";
                        // Stored as float, so very large sizes lose precision.
                        sizeFilter.FilterFileSize = (float)filterFileSize;
                        // The filter links to the interval by its new Guid, which is why
                        // mon.IntervalId is assigned before this block.
                        sizeFilter.IntervalId   = mon.IntervalId;
                        sizeFilter.IntervalSizeId = Guid.NewGuid();
                        sizeFilter.PriorityAdjust = 0;
                        sizeFilter.Flags        = (int)filterFlags;

                        m_MigratedIntervalSizeFilters.Add(sizeFilter);
                    }

                    int OldScheduleId = rdr.GetInt32(OrdScheduleId);

                    IntervalSet activeIntervalSet;

                    // m_MigratedIntervalSets is keyed by the old ScheduleId, so all intervals of
                    // one schedule share a single set, and later rows reuse it.
                    if (!m_MigratedIntervalSets.TryGetValue(OldScheduleId, out activeIntervalSet))
                    {
                        // Linear search over the preloaded schedule list; it runs only when a
                        // schedule is first seen.
                        Schedule foundSchedule  = allSchedules.Where(fn => fn.ScheduleId == OldScheduleId).FirstOrDefault();

                        string SetName = "";
                        if (foundSchedule != null)
                        {
                            // Example: a schedule named "Nightly" gives the set name "Nightly
                            // Intervals".
                            SetName = foundSchedule.ScheduleName + " Intervals";
                        }
                        else
                        {
                            // When no schedule with that id exists, the name is built from the id
                            // instead, for example "ForSchedule12".
                            SetName = string.Format("ForSchedule{0}", OldScheduleId);
                        }

                        activeIntervalSet = new IntervalSet();

                        activeIntervalSet.AlterDate         = DateTime.UtcNow;
                        // AlterHubId is set to 0 here, whereas ConvertV9ArchiveRules uses the hub
                        // server's HubId.
                        activeIntervalSet.AlterHubId        = 0;
                        activeIntervalSet.AlterUser         = "Upgrade";
                        activeIntervalSet.Flags             = 0;
                        activeIntervalSet.IntervalSetId     = Guid.NewGuid();
                        activeIntervalSet.IntervalSetName   = SetName;

                        // Added only on the first sighting of the schedule id, so this Add cannot
                        // hit a duplicate key.
                        m_MigratedIntervalSets.Add(OldScheduleId, activeIntervalSet);
                    }

                    // Every interval receives the set's Guid, whether the set was just created or
                    // found in the dictionary.
                    mon.IntervalSetId = activeIntervalSet.IntervalSetId;

                    // Keyed by the old IntervalId so later steps can map v9 interval references; a
                    // duplicate id throws.
                    m_MigratedIntervals.Add(intervalId, mon);
                }

                if (rdr != null) { rdr.Close(); rdr = null; }

                SetStatusMessage(string.Format("Converted {0:n0} Monitor Intervals.", m_RecCount));
            }
            catch (Exception exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                if (rdr != null) { rdr.Close(); rdr = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
                if (v9SyncDBCnn != null) { v9SyncDBCnn.Dispose(); v9SyncDBCnn = null; }

                SPIBaseSource.cSPI.SPIExit(iRC);
            }
        }

    }
}
