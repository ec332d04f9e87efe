/*
 * Reads the legacy Servers, AgentConfigs, AgentAdapters and AgentConnections tables from the
 * source database and turns each row into a new in-memory entity, held in the form's migration
 * collections. Run in the order shown, since each later method resolves old ids through what an
 * earlier one stored. ConvertV8Servers gives each server a new ServerId, keys it by its old id in
 * m_MigratedServers, and records the old id of the local machine's row in
 * Globals.g_OldServerIdOfNewHubServer instead of migrating it. Agent configs, adapters and
 * connections then map their old agent and config ids through those dictionaries and skip, with a
 * log line, any row whose reference cannot be resolved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Windows;
using Microsoft.VisualBasic.FileIO;
using MFTDbHubLib;
using VelvaTec;
using LandaRia;
using SPIStdBaseWLib;
using static SPIBaseSource;
using SPIComConfigLib;

namespace MFTUtil
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds a Server for every source row except the local machine's, normalizing Flags and
        /// filling LicensedUse, ProductUse and the newer properties from whichever columns
        /// m_SourceDBVersion provides, or from fixed defaults. On any exception the Servers table's
        /// pending changes are rejected and the exception is rethrown.
        /// </summary>
        private void ConvertV8Servers()
        {
            // Stays 0 if SPIEnter throws, and it is still passed to SPIExit in the finally block.
            var n32CookieEnter = 0;
            var sqlReader = null as DbDataReader;
            // Declared outside the try so the old id of the row being read survives from row to
            // row; for sources of version 32 and below no ServerId is read and it keeps its
            // previous value, starting at 0.
            var cgOldServerId = 0;

            try
            {
                n32CookieEnter = cSPI.SPIEnter("MainWindow.ConvertV8Servers", SPIBase.EnterExitTraceLevels.Medium);
                BusyTaskMessage = "Converting Servers...";
                Copy_ResetCounter();

                new Dictionary<string, int>();
                Copy_ResetCounter();

                var blnEnsuring = false;
                // Opens the source connection before the provider check below picks either the
                // SqlClient or the OleDb connection from the same Globals.cAdoNet object.
                Globals.cAdoNet.OpenDatabase("", ref blnEnsuring);

                var sql = "SELECT * from Servers";
                // Both command types return a DbDataReader, so the rest of the method is
                // provider-neutral; the 300-second timeout applies to each query.
                if (Globals.cAdoNet.IsSqlServer)
                {
                    var aCmd = new SqlCommand(sql, Globals.cAdoNet.SQLDBConnection) { CommandTimeout = 300 };
                    sqlReader = aCmd.ExecuteReader();
                }
                else
                {
                    var aCmd = new OleDbCommand(sql, Globals.cAdoNet.OleDBConnection) { CommandTimeout = 300 };
                    sqlReader = aCmd.ExecuteReader();
                }

                // Ordinals are resolved once before the loop. GetOrdinal throws
                // IndexOutOfRangeException for a missing column, so each version check below
                // doubles as a schema check for that version range.
                var cgServerName = sqlReader.GetOrdinal("ServerName");
                var cgFlags = sqlReader.GetOrdinal("Flags");

                // Ordinals for columns a source version lacks stay 0, which is column 0. They are
                // only read under the same version tests that set them.
                var cgServerId = 0;
                var cgProvider = 0;
                var cgNetType = 0;
                var cgNetSubType = 0;
                var cgSV_Type = 0;
                var cgVersionMajor = 0;
                var cgVersionMinor = 0;
                var cgDateChecked = 0;
                var cgAgentReg1 = 0;
                var cgAgentReg2 = 0;
                var cgDomainName = 0;
                var cgSV_Flags = 0;
                var cgAgentTracePath = 0;
                var cgAgentAccessName = 0;
                var cgClientId = 0;
                var cgProductUse = 0;
                var cgStorageType = 0;
                var cgStorageAccessName = 0;
                var cgSendIPAddress = 0;
                var cgAgentOptions = 0;
                var cgIsEnabled = 0;
                var cgPriorityAdjust = 0;
                var cgDBReg1 = 0;
                var cgDBReg2 = 0;
                var cgCertFindType = 0;
                var cgCertMatchValue = 0;
                var cgMaxFileCopies = 0;
                var cgMaxDiskBusy = 0;
                var cgServiceConfigFlags = 0;
                var cgServiceVersion = 0;
                var cgSystemLimitBytesPerMS = 0;
                var cgSystemLimitPercentOfNet = 0;
                var cgTimeoutSeconds = 0;

                // Only sources of version 84 and above have TimeoutSeconds; for 50 to 69 the same
                // local is reassigned further down.
                if (m_SourceDBVersion >= 84)
                {
                    cgTimeoutSeconds = sqlReader.GetOrdinal("TimeoutSeconds");
                }

                if (m_SourceDBVersion >= 80)
                {
                    cgStorageType = sqlReader.GetOrdinal("StorageType");
                    cgStorageAccessName = sqlReader.GetOrdinal("StorageAccessName");
                    cgSendIPAddress = sqlReader.GetOrdinal("SendIPAddress");
                    cgAgentOptions = sqlReader.GetOrdinal("AgentOptions");
                    // Looked up only so that a missing column fails early; the values themselves
                    // are replaced later with the current UTC time and "Upgrade".
                    sqlReader.GetOrdinal("AlterDate");
                    sqlReader.GetOrdinal("AlterUser");

                    cgIsEnabled = sqlReader.GetOrdinal("IsEnabled");
                    cgPriorityAdjust = sqlReader.GetOrdinal("PriorityAdjust");
                    cgDBReg1 = sqlReader.GetOrdinal("DBReg1");
                    cgDBReg2 = sqlReader.GetOrdinal("DBReg2");
                    cgCertFindType = sqlReader.GetOrdinal("CertFindType");
                    cgCertMatchValue = sqlReader.GetOrdinal("CertMatchValue");
                    cgMaxFileCopies = sqlReader.GetOrdinal("MaxFileCopies");
                    cgMaxDiskBusy = sqlReader.GetOrdinal("MaxDiskBusy");
                }

                // Sources from 73 to 79 store these limits as doubles and 80 and above as floats,
                // which the row loop reads with the matching accessor.
                if (m_SourceDBVersion >= 73)
                {
                    cgSystemLimitBytesPerMS = sqlReader.GetOrdinal("SystemLimitBytesPerMS");
                    cgSystemLimitPercentOfNet = sqlReader.GetOrdinal("SystemLimitPercentOfNet");
                }

                // Version 32 and below have none of the per-server detail columns, so all of these
                // ordinals stay 0 for them.
                if (m_SourceDBVersion > 32)
                {
                    cgServerId = sqlReader.GetOrdinal("ServerId");
                    cgProvider = sqlReader.GetOrdinal("Provider");
                    cgNetType = sqlReader.GetOrdinal("NetType");
                    cgNetSubType = sqlReader.GetOrdinal("NetSubType");
                    cgSV_Type = sqlReader.GetOrdinal("SV_Type");
                    cgVersionMajor = sqlReader.GetOrdinal("VersionMajor");
                    cgVersionMinor = sqlReader.GetOrdinal("VersionMinor");
                    sqlReader.GetOrdinal("Security2");
                    cgDateChecked = sqlReader.GetOrdinal("DateChecked");
                    cgAgentReg1 = sqlReader.GetOrdinal("AgentReg1");
                    cgAgentReg2 = sqlReader.GetOrdinal("AgentReg2");
                    sqlReader.GetOrdinal("SID");
                    cgDomainName = sqlReader.GetOrdinal("DomainName");
                    cgSV_Flags = sqlReader.GetOrdinal("SV_Flags");
                    //  sync v3 was used from 4.0 - 7.0
                    if (m_SourceDBVersion >= 50)
                    {
                        // For sources 50 to 69 the PortNumber ordinal is kept in cgTimeoutSeconds;
                        // it is read in the row loop only in that same range and its value is
                        // discarded.
                        if (m_SourceDBVersion < 70)
                        {
                            cgTimeoutSeconds = sqlReader.GetOrdinal("PortNumber");
                        }
                    }
                    else
                    {
                        // Sources below 50 are only checked for these columns, whose values are
                        // not copied.
                        sqlReader.GetOrdinal("Usage");
                        sqlReader.GetOrdinal("NAUsage");
                    }

                    // From 70 the trace path column is named TracePath until 79 and AgentTracePath
                    // from 80 on.
                    if (m_SourceDBVersion >= 70)
                    {
                        sqlReader.GetOrdinal("HasScheduler");
                        sqlReader.GetOrdinal("SchedBusyProcessId");
                        cgServiceConfigFlags = sqlReader.GetOrdinal("ServiceConfigFlags");
                        cgServiceVersion = sqlReader.GetOrdinal("ServiceVersion");
                        if (m_SourceDBVersion >= 80)
                        {
                            cgAgentTracePath = sqlReader.GetOrdinal("AgentTracePath");
                        }
                        else
                        {
                            cgAgentTracePath = sqlReader.GetOrdinal("TracePath");
                        }
                    }
                    else
                    {
                        // The enclosing else already restricts this to versions below 70, the only
                        // range in which AgentAccessName is read.
                        if (m_SourceDBVersion < 70)
                        {
                            cgAgentAccessName = sqlReader.GetOrdinal("AgentAccessName");
                        }
                    }

                    // ClientId and ProductUse are copied from 71 on; MonitorId and LicensedUse are
                    // only checked to exist, and LicensedUse is later set to 0 for these sources.
                    if (m_SourceDBVersion >= 71)
                    {
                        sqlReader.GetOrdinal("MonitorId");
                        cgClientId = sqlReader.GetOrdinal("ClientId");
                        sqlReader.GetOrdinal("LicensedUse");
                        cgProductUse = sqlReader.GetOrdinal("ProductUse");
                    }
                }

                Server newServer = null;

                while (sqlReader.Read())
                {
                    Copy_TestCancel(100);

                    if (m_SourceDBVersion > 32)
                    {
                        cgOldServerId = sqlReader.GetInt32(cgServerId);
                    }

                    // The name is compared after upper-casing with the invariant culture, so a row
                    // whose name differs from the local computer name only in case still matches.
                    var name = sqlReader.GetString(cgServerName);
                    if (MachineName.LocalMachine.ComputerNameUpper == name.ToUpperInvariant())
                    {
                        // The local machine's row is not migrated. Its old id lets the later
                        // methods redirect references to Globals.g_Hubserver.
                        Globals.g_OldServerIdOfNewHubServer = cgOldServerId;
                    }
                    else
                    {
                        // The new ServerId comes from HubManager.GetNewServerId; the old id
                        // survives only as the key under which the server is stored in
                        // m_MigratedServers.
                        newServer = new Server
                        {
                            HubId = 0,
                            ServerId = HubManager.GetNewServerId(),
                            ServerName = name,
                            Flags = sqlReader.GetInt32(cgFlags),
                        };

                        // Sources below 70 get an extra mask on the raw Flags before the license
                        // bits are read from them.
                        if (m_SourceDBVersion < 70)
                        {
                            newServer.Flags &= 16272895;
                        }

                        //  4.0 has hardcoded net type of ""
                        if (m_SourceDBVersion != 32)
                        {
                            if (m_SourceDBVersion < 70)    //  old rel agent types
                            {
                                // For sources below 70 the AgentAccessName value is read and
                                // discarded.
                                sqlReader.GetString(cgAgentAccessName);
                            }
                            newServer.Provider = sqlReader.GetString(cgProvider);
                            newServer.NetType = sqlReader.GetInt16(cgNetType);
                            newServer.NetSubType = sqlReader.GetInt32(cgNetSubType);
                            newServer.SV_Type = sqlReader.GetInt32(cgSV_Type);
                            newServer.VersionMajor = sqlReader.GetInt32(cgVersionMajor);
                            newServer.VersionMinor = sqlReader.GetInt32(cgVersionMinor);
                            // The raw value is passed as an object, so a DBNull or missing date is
                            // left for SPI_UseDBDateZero to handle rather than GetDateTime.
                            newServer.DateChecked = SPI_UseDBDateZero(sqlReader.GetValue(cgDateChecked), false);

                            // IsDBNull is tested first because GetString throws
                            // InvalidCastException on a null column; the || short-circuits before
                            // that call. Null or empty values become "", and anything else goes
                            // through UpgradeTranslations with selector 1.
                            if (sqlReader.IsDBNull(cgAgentReg1) || (sqlReader.GetString(cgAgentReg1) ?? string.Empty).Length == 0)
                            {
                                newServer.AgentReg1 = "";
                            }
                            else
                            {
                                newServer.AgentReg1 = UpgradeTranslations(sqlReader.GetString(cgAgentReg1), 1);
                            }

                            if (sqlReader.IsDBNull(cgAgentReg2) || (sqlReader.GetString(cgAgentReg2) ?? string.Empty).Length == 0)
                            {
                                newServer.AgentReg2 = "";
                            }
                            else
                            {
                                // Same rule as AgentReg1 above, using selector 2.
                                newServer.AgentReg2 = UpgradeTranslations(sqlReader.GetString(cgAgentReg2), 2);
                            }

                            newServer.DomainName = sqlReader.GetString(cgDomainName);
                            newServer.SV_Flags = sqlReader.GetInt32(cgSV_Flags);

                            //  sync v3 was used from 4.0 - 7.0
                            if (m_SourceDBVersion >= 50)
                            {
                                if (m_SourceDBVersion < 70)
                                {
                                    // The value at the PortNumber ordinal is read for sources 50
                                    // to 69 and not stored.
                                    sqlReader.GetInt32(cgTimeoutSeconds);
                                }
                            }
                        }

                        // Sources below 60 whose Flags lack bit 2 have SV_Type reset to 0, even if
                        // the row held another value.
                        if (m_SourceDBVersion < 60 && (newServer.Flags & 2) == 0)
                        {
                            newServer.SV_Type = 0;
                        }

                        // Sources below 70 have no service columns, so the service fields get ""
                        // and 0.
                        if (m_SourceDBVersion >= 70)
                        {
                            newServer.AgentTracePath = sqlReader.GetString(cgAgentTracePath);
                            newServer.ServiceConfigFlags = sqlReader.GetInt32(cgServiceConfigFlags);
                            newServer.ServiceVersion = sqlReader.GetString(cgServiceVersion);
                        }
                        else
                        {
                            newServer.AgentTracePath = "";
                            newServer.ServiceConfigFlags = 0;
                            newServer.ServiceVersion = "";
                        }

                        // From 71 on ProductUse is copied as stored. Older sources derive it and
                        // LicensedUse from bits of Flags, which must already hold the pre-70 mask
                        // applied above.
                        if (m_SourceDBVersion >= 71)
                        {
                            newServer.ClientId = sqlReader.GetString(cgClientId);
                            newServer.LicensedUse = 0;
                            newServer.ProductUse = sqlReader.GetInt32(cgProductUse);
                        }
                        else
                        {
                            newServer.ClientId = "";
                            newServer.LicensedUse = 0;
                            newServer.ProductUse = 0;
                            // Example: a source Flags of 129 has bits 1 and 128 set, so
                            // LicensedUse becomes 4|1 = 5 and ProductUse 4|1 = 5. Both 8 and
                            // 4194304 set ProductUse 4, so either bit alone gives the same result.
                            var sLicense = newServer.Flags;

                            if ((sLicense & 8) != 0)
                            {
                                newServer.ProductUse |= 4;
                            }
                            if ((sLicense & 4194304) != 0)
                            {
                                newServer.ProductUse |= 4;
                            }

                            if ((sLicense & 16384) != 0)
                            {
                                newServer.ProductUse |= 8;
                            }
                            if ((sLicense & 2097152) != 0)
                            {
                                newServer.ProductUse |= 16;
                            }

                            if ((sLicense & 16777216) != 0)
                            {
                                newServer.ProductUse |= 32;
                            }

                            if ((sLicense & 128) != 0)
                            {
                                newServer.LicensedUse |= 4;
                                newServer.ProductUse |= 4;
                            }
                            if ((sLicense & 256) != 0)
                            {
                                newServer.LicensedUse |= 8;
                            }
                            if ((sLicense & 524288) != 0)
                            {
                                newServer.LicensedUse |= 16;
                            }

                            if ((sLicense & 16) != 0)
                            {
                                newServer.LicensedUse |= 2;
                            }

                            if ((sLicense & 1024) != 0)
                            {
                                newServer.LicensedUse |= 32;
                            }

                            if ((sLicense & 1) != 0)
                            {
                                newServer.LicensedUse |= 1;
                                newServer.ProductUse |= 1;
                            }

                            // After the license bits are read they are cleared from Flags by this
                            // narrower mask. For 129 the result is 0, and the next two statements
                            // leave 257.
                            newServer.Flags &= 8389218;
                        }

                        //  must be after Flags are corrected
                        newServer.Flags &= 8404578;
                        newServer.Flags |= 257;

                        // ServiceConfigFlags is set either from the row or to 0 above, so this OR
                        // is added to that value.
                        if ((newServer.Flags & 1024) != 0)
                        {
                            newServer.ServiceConfigFlags |= 16777216;
                        }

                        // GetFloat does not convert a double column, so 73 to 79 sources are read
                        // as double and narrowed to float. Below 73 the defaults 0 and 1 are the
                        // same values ConvertV8AgentConfigs treats as having no limit set.
                        if (m_SourceDBVersion >= 73)
                        {
                            if (m_SourceDBVersion >= 80)
                            {
                                newServer.SystemLimitBytesPerMS = sqlReader.GetFloat(cgSystemLimitBytesPerMS);
                                newServer.SystemLimitPercentOfNet = sqlReader.GetFloat(cgSystemLimitPercentOfNet);
                            }
                            else
                            {
                                newServer.SystemLimitBytesPerMS = Convert.ToSingle(sqlReader.GetDouble(cgSystemLimitBytesPerMS));
                                newServer.SystemLimitPercentOfNet = Convert.ToSingle(sqlReader.GetDouble(cgSystemLimitPercentOfNet));
                            }
                        }
                        else
                        {
                            newServer.SystemLimitBytesPerMS = 0;
                            newServer.SystemLimitPercentOfNet = 1;
                        }

                        // Below 84 TimeoutSeconds is not assigned here and keeps whatever the
                        // Server object starts with.
                        if (m_SourceDBVersion >= 84)
                        {
                            newServer.TimeoutSeconds = sqlReader.GetInt16(cgTimeoutSeconds);
                        }

                        if (m_SourceDBVersion >= 80)
                        {
                            newServer.StorageType = sqlReader.GetInt16(cgStorageType);
                            newServer.StorageAccessName = sqlReader.GetString(cgStorageAccessName);
                            newServer.SendIPAddress = sqlReader.GetString(cgSendIPAddress);
                            newServer.AgentOptions = sqlReader.GetInt32(cgAgentOptions);
                            newServer.AlterDate = DateTime.UtcNow;
                            newServer.AlterUser = "Upgrade";
                            newServer.IsEnabled = sqlReader.GetBoolean(cgIsEnabled);
                            newServer.PriorityAdjust = sqlReader.GetInt16(cgPriorityAdjust);
                            newServer.DBReg1 = sqlReader.GetString(cgDBReg1);
                            newServer.DBReg2 = sqlReader.GetString(cgDBReg2);
                            newServer.CertFindType = sqlReader.GetInt32(cgCertFindType);
                            // For 80 to 89 a stored CertFindType of 0 becomes 7, the same value
                            // sources below 80 get by default.
                            if (m_SourceDBVersion < 90)
                            {
                                if (newServer.CertFindType == 0)
                                {
                                    newServer.CertFindType = 7;
                                }
                            }
                            newServer.CertMatchValue = sqlReader.GetString(cgCertMatchValue);
                            newServer.MaxFileCopies = sqlReader.GetInt16(cgMaxFileCopies);
                            newServer.MaxDiskBusy = sqlReader.GetFloat(cgMaxDiskBusy);
                        }
                        else
                        {
                            newServer.StorageType = 0;
                            newServer.StorageAccessName = "";
                            newServer.SendIPAddress = "";
                            newServer.AgentOptions = 0;
                            newServer.AlterDate = DateTime.UtcNow;
                            newServer.AlterUser = "Upgrade";
                            newServer.IsEnabled = true;
                            newServer.PriorityAdjust = 0;
                            newServer.DBReg1 = "";
                            newServer.DBReg2 = "";
                            newServer.CertFindType = 7;
                            newServer.CertMatchValue = "";
                            newServer.MaxFileCopies = 0;
                            newServer.MaxDiskBusy = 1;
                        }

                        // Servers with Flags bit 64 get StorageType 1. If no access name was
                        // migrated, the server name is used and the substitution is logged when
                        // the log is active.
                        if ((newServer.Flags & 64) != 0)
                        {
                            newServer.StorageType = 1;
                            if (string.IsNullOrEmpty(newServer.StorageAccessName))
                            {
                                newServer.StorageAccessName = newServer.ServerName;
                                var sMsg = $"Access Name for FTP Server '{newServer.ServerName}' defaulted to '{newServer.ServerName}'.";
                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg(sMsg, true, true);
                                }
                            }
                        }

                        // When the disable option is set, each migrated server is disabled unless
                        // its new ServerId equals the target database's HubId, overriding the
                        // IsEnabled read or defaulted above.
                        if (m_CheckedDisabledServersIsChecked)
                        {
                            if (newServer.ServerId != Globals.g_cMFTDb.HubId)
                            {
                                newServer.IsEnabled = false;
                            }
                        }

                        // Bit 4 is set on every migrated server after all mask and bit checks, so
                        // it never affects them.
                        newServer.Flags |= 4;
                        newServer.AlterDate = DateTime.UtcNow;

                        newServer.Security = "";
                        newServer.Security2 = 0;

                        // Dictionary.Add throws ArgumentException on a repeated old id. That
                        // aborts the conversion through the catch block, which rejects changes and
                        // rethrows.
                        m_MigratedServers.Add(cgOldServerId, newServer);
                    }
                }

                // Closed here so the reader is released before the status message; setting it to
                // null keeps the finally block from closing it twice.
                sqlReader?.Close();
                sqlReader = null;

                SetStatusMessage($"Converted {m_RecCount:n0} Machine definitions.");
            }
            catch (Exception exc)
            {
                SPI_AssertErrAttach(exc);
                // Undoes pending rows in the Servers table of Globals.cSyncDBAccess before the
                // exception propagates to the caller.
                Globals.cSyncDBAccess.Tables.Servers.RejectChanges();
                throw;
            }
            finally
            {
                sqlReader?.Close();
                sqlReader = null;
                cSPI.SPIExit(n32CookieEnter);
            }
        }

        /// <summary>
        /// Converts AgentConfigs for sources 70 and above into m_MigratedV8AgentConfigs, keyed by
        /// the old config id string, with a fresh Guid for each new config. Agent ids are mapped
        /// through g_OldServerIdOfNewHubServer and m_MigratedServers, so ConvertV8Servers must run
        /// first. For sources below 80 it may also add an AgentConnection holding the config's
        /// overrides, and a second config with flag 64 set.
        /// </summary>
        private void ConvertV8AgentConfigs()
        {
            var n32CookieEnter = 0;
            var sqlReader = null as DbDataReader;

            try
            {
                n32CookieEnter = cSPI.SPIEnter("MainWindow.ConvertV8AgentConfigs", SPIBase.EnterExitTraceLevels.Medium);

                // Sources below 70 have no AgentConfigs table; the finally block still calls
                // SPIExit.
                if (m_SourceDBVersion < 70)
                {
                    return;
                }

                BusyTaskMessage = "Converting AgentConfigs...";
                Copy_ResetCounter();

                var blnEnsuring = false;
                Globals.cAdoNet.OpenDatabase("", ref blnEnsuring);

                var createdServers = new List<AgentConnection>();
                var sql = "SELECT * from AgentConfigs";
                if (Globals.cAdoNet.IsSqlServer)
                {
                    var cCmd = new SqlCommand(sql, Globals.cAdoNet.SQLDBConnection) { CommandTimeout = 300 };
                    sqlReader = cCmd.ExecuteReader();
                }
                else
                {
                    var aCmd = new OleDbCommand(sql, Globals.cAdoNet.OleDBConnection) { CommandTimeout = 300 };
                    sqlReader = aCmd.ExecuteReader();
                }

                var cgIndexAgentConfigId = sqlReader.GetOrdinal("AgentConfigId");
                var cgIndexAgentId = sqlReader.GetOrdinal("AgentId");
                var cgIndexPortNumber = sqlReader.GetOrdinal("PortNumber");
                var cgIndexBindingType = sqlReader.GetOrdinal("BindingType");
                var cgIndexEncryptionType = sqlReader.GetOrdinal("EncryptionType");
                var cgIndexFlags = sqlReader.GetOrdinal("Flags");
                var cgIndexAlterDate = sqlReader.GetOrdinal("AlterDate");
                var cgIndexAlterUser = sqlReader.GetOrdinal("AlterUser");

                var cgIndexListenAccessName = 0;
                var cgIndexLimitBytesPerMS = 0;
                var cgIndexLimitPercentOfNet = 0;
                var cgIndexTimeoutSeconds = 0;

                // From 80 the listen name column is ListenAccessName. Older sources call it
                // AccessName and may carry timeout (74+) and bandwidth limit (73+) columns, used
                // below to build a connection.
                if (m_SourceDBVersion >= 80)
                {
                    cgIndexListenAccessName = sqlReader.GetOrdinal("ListenAccessName");
                }
                else
                {
                    if (m_SourceDBVersion >= 74)
                    {
                        cgIndexTimeoutSeconds = sqlReader.GetOrdinal("TimeoutSeconds");
                    }

                    if (m_SourceDBVersion >= 73)
                    {
                        cgIndexLimitBytesPerMS = sqlReader.GetOrdinal("LimitBytesPerMS");
                        cgIndexLimitPercentOfNet = sqlReader.GetOrdinal("LimitPercentOfNet");
                    }

                    cgIndexListenAccessName = sqlReader.GetOrdinal("AccessName");
                }

                AgentConfig newAgentConfig = null;

                while (sqlReader.Read())
                {
                    Copy_TestCancel(100);

                    newAgentConfig = new AgentConfig();
                    // The old id is read as a string and used only as the dictionary key;
                    // ConvertV8AgentConnections looks configs up by that same string.
                    var cgursOldConfigId = sqlReader.GetString(cgIndexAgentConfigId);
                    newAgentConfig.AgentConfigId = Guid.NewGuid();

                    var cgursAgentId = sqlReader.GetInt32(cgIndexAgentId);
                    var cgursFlags = sqlReader.GetInt32(cgIndexFlags);

                    Server serverToSet = null;

                    // Rows for the old hub machine map to Globals.g_Hubserver, except those with
                    // Flags bit 32, which are logged and dropped.
                    if (cgursAgentId == Globals.g_OldServerIdOfNewHubServer)
                    {
                        if ((cgursFlags & 32) != 0)
                        {
                            string sMsg = "Skipping default AgentConfigs defined for hub server.";
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg(sMsg, true, true);
                            }
                            continue;
                        }

                        serverToSet = Globals.g_Hubserver;
                    }

                    // When the hub branch above did not set serverToSet, the old id must be in
                    // m_MigratedServers; otherwise the row is logged and skipped without being
                    // stored.
                    if (serverToSet == null && !m_MigratedServers.TryGetValue(cgursAgentId, out serverToSet))
                    {
                        var sMsg = $"Could not find MFT agent for EvriNor AgentId={cgursAgentId}.  Agent skipped.";
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(sMsg, true, true);
                        }

                        continue;
                    }

                    newAgentConfig.AgentId = serverToSet.ServerId;
                    newAgentConfig.PortNumber = sqlReader.GetInt32(cgIndexPortNumber);
                    // For sources below 80 a stored port of 9033 is replaced by 0; any other port
                    // is copied unchanged.
                    if (m_SourceDBVersion < 80 && newAgentConfig.PortNumber == 9033)
                    {
                        newAgentConfig.PortNumber = 0;
                    }
                    newAgentConfig.BindingType = sqlReader.GetInt32(cgIndexBindingType);
                    newAgentConfig.EncryptionType = sqlReader.GetInt32(cgIndexEncryptionType);
                    newAgentConfig.Flags = sqlReader.GetInt32(cgIndexFlags);

                    // Before 80, a config whose EncryptionType equals
                    // ConnectionConfig.DefaultConfigEncryptionType gets Flags bit 64. That bit
                    // decides below whether a second config is generated.
                    if (m_SourceDBVersion < 80 && newAgentConfig.EncryptionType == (int)ConnectionConfig.DefaultConfigEncryptionType)
                    {
                        newAgentConfig.Flags |= 64;
                    }

                    newAgentConfig.ListenAccessName = sqlReader.GetString(cgIndexListenAccessName);

                    newAgentConfig.AlterDate = DateTime.UtcNow;
                    newAgentConfig.AlterUser = "Upgrade";
                    // Stored before the below-80 extras, so a config is registered even when no
                    // connection or second config is made. A repeated old id makes Add throw and
                    // the method rethrow.
                    m_MigratedV8AgentConfigs.Add(cgursOldConfigId, newAgentConfig);

                    if (m_SourceDBVersion < 80)
                    {
                        //  in rel v4-7 outbound connection defs were not created, but implied that they were just "worked".
                        //  Pull the override settings from the config.

                        var iTimeout = 0;
                        if (m_SourceDBVersion >= 74)
                        {
                            iTimeout = sqlReader.GetInt32(cgIndexTimeoutSeconds);
                        }

                        // Defaults match the "no override" test below: 0 timeout, 0 bytes per ms,
                        // 1 percent of net.
                        double catbvi_LimitBytesPerMS = 0;
                        double catbvi_LimitPercentOfNet = 1;
                        if (m_SourceDBVersion >= 73)
                        {
                            catbvi_LimitBytesPerMS = sqlReader.GetDouble(cgIndexLimitBytesPerMS);
                            catbvi_LimitPercentOfNet = sqlReader.GetDouble(cgIndexLimitPercentOfNet);

                            // A stored percent of 0 is treated as 1, so it does not by itself
                            // cause a connection to be created.
                            if (catbvi_LimitPercentOfNet == 0)
                            {
                                catbvi_LimitPercentOfNet = 1;
                            }
                        }

                        // Example: timeout 0, bytes 0 and percent 0 become 0, 0, 1, so no
                        // connection is made; a timeout of 30 alone creates one with
                        // TimeoutSeconds 30.
                        if (iTimeout != 0 || catbvi_LimitBytesPerMS != 0 || catbvi_LimitPercentOfNet != 1)
                        {
                            // The connection has source agent 0, and its routing and destination
                            // are both the config's agent, with priority 100. The checked cast
                            // throws OverflowException for a timeout above 32767, which the catch
                            // block rethrows.
                            var newAgentConnection = new AgentConnection
                            {
                                AccessName = newAgentConfig.ListenAccessName,
                                AgentConfigId = newAgentConfig.AgentConfigId,
                                AlterDate = newAgentConfig.AlterDate,
                                AlterUser = newAgentConfig.AlterUser,
                                BestBytesPerMS = 0,
                                Compression = 0,
                                ConnectionId = Guid.NewGuid(),
                                DestAgentId = newAgentConfig.AgentId,
                                Flags = 0,
                                Latency = 0,
                                LimitBytesPerMS = (float)catbvi_LimitBytesPerMS,
                                LimitPercentOfNet = (float)catbvi_LimitPercentOfNet,
                                PerformanceTestDate = SPIBase.DBDateZero,
                                Priority = 100,
                                RoutingAgentId = newAgentConfig.AgentId,
                                SendIPAddress = "",
                                SourceAgentId = 0,
                                TimeoutSeconds = checked((short)iTimeout)
                            };

                            // These connections are migrated with the others, keyed by their new id.
                            createdServers.Add(newAgentConnection);
                            // Keys here are new Guid strings. This path only runs below 80 and
                            // ConvertV8AgentConnections only from 80 on, so for a given
                            // m_SourceDBVersion only one kind of key is added.
                            m_MigratedV8AgentConnections.Add(newAgentConnection.ConnectionId.ToString(), newAgentConnection);
                        }

                        // A config without bit 64 gets a companion with binding type 2, the
                        // default encryption type and bit 64 set, on the same agent, port and
                        // listen name. It goes into m_GeneratedV8Configs, not
                        // m_MigratedV8AgentConfigs, so connections cannot find it by an old id.
                        if ((newAgentConfig.Flags & 64) == 0)
                        {
                            AgentConfig newSecAgentConfig = new AgentConfig();
                            newSecAgentConfig.AgentConfigId = Guid.NewGuid();
                            newSecAgentConfig.AgentId = newAgentConfig.AgentId;
                            newSecAgentConfig.AlterDate = DateTime.UtcNow;
                            newSecAgentConfig.AlterUser = "Upgrade";
                            newSecAgentConfig.BindingType = 2;
                            newSecAgentConfig.EncryptionType = (int)ConnectionConfig.DefaultConfigEncryptionType;
                            newSecAgentConfig.Flags = newAgentConfig.Flags | 64;
                            newSecAgentConfig.ListenAccessName = newAgentConfig.ListenAccessName;
                            newSecAgentConfig.PortNumber = newAgentConfig.PortNumber;

                            m_GeneratedV8Configs.Add(newSecAgentConfig);
                        }
                    }
                }

                sqlReader?.Close();
                sqlReader = null;

                SetStatusMessage($"Converted {m_RecCount:n0} Agent Configurations.");
            }
            catch (Exception exc)
            {
                SPI_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                sqlReader?.Close();
                sqlReader = null;
                cSPI.SPIExit(n32CookieEnter);
            }
        }

        /// <summary>
        /// For sources 80 and above, copies each AgentAdapters row into m_ConvertedAgentAdapters
        /// with a fresh AgentAdapterId, its agent id remapped to the new server id, and the upgrade
        /// audit stamp. Rows whose agent cannot be resolved are logged and left out, so the method
        /// depends on ConvertV8Servers having filled m_MigratedServers and
        /// g_OldServerIdOfNewHubServer.
        /// </summary>
        private void ConvertV8AgentAdapters()
        {
            var n32CookieEnter = 0;
            var sqlReader = null as DbDataReader;

            try
            {
                n32CookieEnter = cSPI.SPIEnter("MainWindow.ConvertV8AgentAdapters", SPIBase.EnterExitTraceLevels.Medium);

                // Older sources have no AgentAdapters table; return still passes through the
                // finally block.
                if (m_SourceDBVersion < 80)
                {
                    return;
                }

                BusyTaskMessage = "Converting AgentAdapters...";
                Copy_ResetCounter();

                var blnEnsuring = false;
                Globals.cAdoNet.OpenDatabase("", ref blnEnsuring);

                var sql = "SELECT * from AgentAdapters";
                if (Globals.cAdoNet.IsSqlServer)
                {
                    var cCmd = new SqlCommand(sql, Globals.cAdoNet.SQLDBConnection) { CommandTimeout = 300 };
                    sqlReader = cCmd.ExecuteReader();
                }
                else
                {
                    var aCmd = new OleDbCommand(sql, Globals.cAdoNet.OleDBConnection) { CommandTimeout = 300 };
                    sqlReader = aCmd.ExecuteReader();
                }

                // AgentAdapterId, AlterDate and AlterUser are only checked for existence; their
                // values are replaced with a new Guid, the current UTC time and "Upgrade".
                var cgIndexAgentAdapterId = sqlReader.GetOrdinal("AgentAdapterId");
                var cgIndexAgentId = sqlReader.GetOrdinal("AgentId");
                var cgIndexAdapterName = sqlReader.GetOrdinal("AdapterName");
                var cgIndexAdapterId = sqlReader.GetOrdinal("AdapterId");
                var cgIndexNetworkInterfaceType = sqlReader.GetOrdinal("NetworkInterfaceType");
                var cgIndexFlags = sqlReader.GetOrdinal("Flags");
                var cgIndexAlterDate = sqlReader.GetOrdinal("AlterDate");
                var cgIndexAlterUser = sqlReader.GetOrdinal("AlterUser");

                while (sqlReader.Read())
                {
                    Copy_TestCancel(100);

                    var newAgentAdapter = new AgentAdapter();
                    newAgentAdapter.AgentAdapterId = Guid.NewGuid();
                    // The old AgentId is looked up in the migrated servers, or maps to the hub. An
                    // adapter for a server that was not migrated is logged and skipped.
                    var cgursAgentId = sqlReader.GetInt32(cgIndexAgentId);
                    Server serverToSet = null;
                    if (cgursAgentId == Globals.g_OldServerIdOfNewHubServer)
                    {
                        serverToSet = Globals.g_Hubserver;
                    }

                    if (serverToSet == null && !m_MigratedServers.TryGetValue(cgursAgentId, out serverToSet))
                    {
                        var sMsg = $"Could not find MFT agent for AgentId={cgursAgentId}. Adapter skipped.";
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(sMsg, true, true);
                        }

                        continue;
                    }

                    // The adapter is attached to the new ServerId, not the old agent id from the
                    // row.
                    newAgentAdapter.AgentId = serverToSet.ServerId;
                    newAgentAdapter.AdapterName = sqlReader.GetString(cgIndexAdapterName);
                    // AdapterId is kept as the stored string, unlike the row id, which is
                    // regenerated.
                    newAgentAdapter.AdapterId = sqlReader.GetString(cgIndexAdapterId);
                    newAgentAdapter.NetworkInterfaceType = sqlReader.GetInt32(cgIndexNetworkInterfaceType);
                    newAgentAdapter.Flags = sqlReader.GetInt32(cgIndexFlags);
                    newAgentAdapter.AlterDate = DateTime.UtcNow;
                    newAgentAdapter.AlterUser = "Upgrade";

                    m_ConvertedAgentAdapters.Add(newAgentAdapter);
                }

                sqlReader?.Close();
                sqlReader = null;

                SetStatusMessage($"Converted {m_RecCount:n0} Agent Adapters.");
            }
            catch (Exception exc)
            {
                SPI_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                sqlReader?.Close();
                sqlReader = null;
                cSPI.SPIExit(n32CookieEnter);
            }
        }

        /// <summary>
        /// For sources 80 and above, rebuilds each AgentConnections row with new server ids and the
        /// new config Guid, storing it in m_MigratedV8AgentConnections under the old connection id
        /// string. Source, destination and a non-zero routing agent are looked up only in
        /// m_MigratedServers, and the config in m_MigratedV8AgentConfigs. The first failed lookup
        /// logs and skips the row, so ConvertV8Servers and ConvertV8AgentConfigs must run first.
        /// </summary>
        private void ConvertV8AgentConnections()
        {
            var n32CookieEnter = 0;
            var sqlReader = null as DbDataReader;

            try
            {
                n32CookieEnter = cSPI.SPIEnter("MainWindow.ConvertV8AgentConnections", SPIBase.EnterExitTraceLevels.Medium);

                // Below 80 connections are not stored as rows; ConvertV8AgentConfigs synthesizes
                // them from config overrides instead.
                if (m_SourceDBVersion < 80)
                {
                    return;
                }

                BusyTaskMessage = "Converting AgentConnections...";
                Copy_ResetCounter();

                var blnEnsuring = false;
                Globals.cAdoNet.OpenDatabase("", ref blnEnsuring);

                var sql = "SELECT * from AgentConnections";
                if (Globals.cAdoNet.IsSqlServer)
                {
                    var cCmd = new SqlCommand(sql, Globals.cAdoNet.SQLDBConnection) { CommandTimeout = 300 };
                    sqlReader = cCmd.ExecuteReader();
                }
                else
                {
                    var aCmd = new OleDbCommand(sql, Globals.cAdoNet.OleDBConnection) { CommandTimeout = 300 };
                    sqlReader = aCmd.ExecuteReader();
                }

                // Every column here is required. Missing any one of them makes GetOrdinal throw
                // before any row is read.
                var cgIndexConnectionId = sqlReader.GetOrdinal("ConnectionId");
                var cgIndexSourceAgentId = sqlReader.GetOrdinal("SourceAgentId");
                var cgIndexDestAgentId = sqlReader.GetOrdinal("DestAgentId");
                var cgIndexRoutingAgentId = sqlReader.GetOrdinal("RoutingAgentId");
                var cgIndexAgentConfigId = sqlReader.GetOrdinal("AgentConfigId");
                var cgIndexAccessName = sqlReader.GetOrdinal("AccessName");
                var cgIndexPriority = sqlReader.GetOrdinal("Priority");
                var cgIndexCompression = sqlReader.GetOrdinal("Compression");
                var cgIndexPerformanceTestDate = sqlReader.GetOrdinal("PerformanceTestDate");
                var cgIndexLatency = sqlReader.GetOrdinal("Latency");
                var cgIndexBestBytesPerMS = sqlReader.GetOrdinal("BestBytesPerMS");
                var cgIndexLimitPercentOfNet = sqlReader.GetOrdinal("LimitPercentOfNet");
                var cgIndexLimitBytesPerMS = sqlReader.GetOrdinal("LimitBytesPerMS");
                var cgIndexTimeoutSeconds = sqlReader.GetOrdinal("TimeoutSeconds");
                var cgIndexSendIPAddress = sqlReader.GetOrdinal("SendIPAddress");
                var cgIndexFlags = sqlReader.GetOrdinal("Flags");
                var cgIndexAlterDate = sqlReader.GetOrdinal("AlterDate");
                var cgIndexAlterUser = sqlReader.GetOrdinal("AlterUser");

                while (sqlReader.Read())
                {
                    Copy_TestCancel(100);

                    var cgursOldSourceId = sqlReader.GetInt32(cgIndexSourceAgentId);
                    Server newSourceServer = null;
                    // Unlike configs and adapters, there is no redirect to Globals.g_Hubserver
                    // here. Because the local machine's row was not added to m_MigratedServers, a
                    // connection whose source is that old id is skipped.
                    if (!m_MigratedServers.TryGetValue(cgursOldSourceId, out newSourceServer))
                    {
                        var sMsg = $"Could not find Source Agent for AgentId={cgursOldSourceId}. Connection skipped.";
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(sMsg, true, true);
                        }

                        continue;
                    }

                    var cgOldDestId = sqlReader.GetInt32(cgIndexDestAgentId);
                    Server newDestServer = null;
                    // The same lookup rule as for the source applies to the destination; both must
                    // resolve before the routing agent is checked.
                    if (!m_MigratedServers.TryGetValue(cgOldDestId, out newDestServer))
                    {
                        var sMsg = $"Could not find Destination Agent for AgentId={cgOldDestId}. Connection skipped.";
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(sMsg, true, true);
                        }

                        continue;
                    }

                    var newRoutingId = 0;
                    var cgOldRoutingId = sqlReader.GetInt32(cgIndexRoutingAgentId);
                    // A routing id of 0 means no routing agent and is kept as 0. Any other value
                    // must resolve, or the whole connection is skipped.
                    if (cgOldRoutingId != 0)
                    {
                        Server newRoutingServer = null;
                        if (!m_MigratedServers.TryGetValue(cgOldRoutingId, out newRoutingServer))
                        {
                            var sMsg = $"Could not find Routing Agent for AgentId={cgOldRoutingId}. Connection skipped.";
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg(sMsg, true, true);
                            }
                            continue;
                        }

                        newRoutingId = newRoutingServer.ServerId;
                    }

                    var cgursOldConfigId = sqlReader.GetString(cgIndexAgentConfigId);
                    AgentConfig newConfig = null;
                    // The old config id string must match a key stored by ConvertV8AgentConfigs;
                    // rows for hub configs dropped there also fail here.
                    if (!m_MigratedV8AgentConfigs.TryGetValue(cgursOldConfigId, out newConfig))
                    {
                        var sMsg = $"Could not find AgentConfig for AgentConfigId={cgursOldConfigId}. Connection skipped.";
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(sMsg, true, true);
                        }

                        continue;
                    }

                    var newAgentConnection = new AgentConnection();

                    // The old id becomes the dictionary key while the entity gets a fresh Guid; a
                    // repeated old id makes Add throw.
                    var cgursConnectionId = sqlReader.GetString(cgIndexConnectionId);
                    newAgentConnection.ConnectionId = Guid.NewGuid();
                    newAgentConnection.SourceAgentId = newSourceServer.ServerId;
                    newAgentConnection.DestAgentId = newDestServer.ServerId;
                    newAgentConnection.RoutingAgentId = newRoutingId;
                    newAgentConnection.AgentConfigId = newConfig.AgentConfigId;

                    newAgentConnection.AccessName = sqlReader.GetString(cgIndexAccessName);
                    // Priority and Compression are read with GetByte, which requires the columns
                    // to be stored as single bytes.
                    newAgentConnection.Priority = sqlReader.GetByte(cgIndexPriority);
                    newAgentConnection.Compression = sqlReader.GetByte(cgIndexCompression);
                    // Read directly with GetDateTime, which throws on a null column, unlike
                    // DateChecked in ConvertV8Servers.
                    newAgentConnection.PerformanceTestDate = sqlReader.GetDateTime(cgIndexPerformanceTestDate);
                    newAgentConnection.Latency = sqlReader.GetFloat(cgIndexLatency);
                    newAgentConnection.BestBytesPerMS = sqlReader.GetFloat(cgIndexBestBytesPerMS);
                    newAgentConnection.LimitPercentOfNet = sqlReader.GetFloat(cgIndexLimitPercentOfNet);
                    newAgentConnection.LimitBytesPerMS = sqlReader.GetFloat(cgIndexLimitBytesPerMS);
                    // GetInt16 requires TimeoutSeconds to be a 16-bit column in these source
                    // versions, matching the short the synthesized connections use.
                    newAgentConnection.TimeoutSeconds = sqlReader.GetInt16(cgIndexTimeoutSeconds);
                    newAgentConnection.SendIPAddress = sqlReader.GetString(cgIndexSendIPAddress);
                    newAgentConnection.Flags = sqlReader.GetInt32(cgIndexFlags);
                    newAgentConnection.AlterDate = DateTime.UtcNow;
                    newAgentConnection.AlterUser = "Upgrade";

                    m_MigratedV8AgentConnections.Add(cgursConnectionId, newAgentConnection);
                }

                sqlReader?.Close();
                sqlReader = null;

                // Reported after the reader is closed; the finally block closes it again only if
                // an exception left it open.
                SetStatusMessage($"Converted {m_RecCount:n0} Agent Outbound Connections.");
            }
            catch (Exception exc)
            {
                SPI_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                sqlReader?.Close();
                sqlReader = null;
                cSPI.SPIExit(n32CookieEnter);
            }
        }
    }
}
