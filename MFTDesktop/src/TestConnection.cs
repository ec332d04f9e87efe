/*
 * Runs a connection test from a source server to a destination server and reports every result in
 * one alert. It first connects to the source's File I/O service and usually pushes a configuration
 * snapshot to it. A remote source is asked to run the outbound test itself. For a source on this
 * machine, each of the destination's connection configs is tried in turn against the Status, Hub
 * (for hub destinations), Journal and File I/O services, and any server details learned are
 * written back to the database. A license check follows, and the finally block shows the collected
 * messages on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using JalmeDor;
using SPIComConfigLib;
using SPIComServiceSetLib;
using VelvaTec;
using MFTObjSecurityLib;
using MFTDbHubLib;
using MFTCommonLib;
using MFTConnectorLib;
using MFTEnums = SPIStdEnumLib.MFTEnums;

namespace MFTDesktop
{
    public class TestConnection
    {
        /// <summary>
        /// Prefix for the trace entry name passed to SPIEnter, giving
        /// "TestConnection.TestEachConnection".
        /// </summary>
        static string ModuleName =  "TestConnection";
        /// <summary>
        /// Tests connectivity from SourceServer to DestServer. A ConfigIdToTest of Guid.Empty tests
        /// every connection config; any other value limits the test to the config with that
        /// AgentConfigId. DestTreeItem receives progress text. A non-null WizardForm sends the
        /// result alert to the wizard's dispatcher instead of the main window's.
        /// </summary>
        internal static void TestEachConnection(Guid ConfigIdToTest, Server SourceServer, Server DestServer, MFTObject DestTreeItem, WizardWindow WizardForm)
        {
            // Initialized so the finally block has a value to pass to SPIExit even if SPIEnter
            // throws.
            int TraceIt = 0;
            // Collects every line shown to the user. Sections are separated by a blank line
            // ("\r\n\r\n") only when text already exists, so the first message starts at the top.
            // It is read only in the finally block, so early returns still report what was
            // gathered.
            System.Text.StringBuilder ExitMessage = new System.Text.StringBuilder(4096);
            // Set when the license status or the broken-connection flag changes; the main-window
            // path then rebuilds the tree.
            bool ReloadTree = false;
            try
            {
                TraceIt = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".TestEachConnection",
                                                      LandaRia.SPIBase.EnterExitTraceLevels.All);
                // Service items for both ends are found or created by DNS name. The source item
                // carries the File I/O connection and the outbound test; the destination item
                // carries the per-config Status, Journal and File I/O connections.
                ComServiceItem SourceServerSvcItem = Globals.ServiceSet.FindOrCreateServiceItem(SourceServer.ServerName, "",
                                                                                                MFTEnums.AgentConfig_Flags.ByDnsName);
                ComServiceItem DestServerSvcItem = Globals.ServiceSet.FindOrCreateServiceItem(DestServer.ServerName, "",
                                                                                              MFTEnums.AgentConfig_Flags.ByDnsName);
                SPIException cSPIE = null;
                // The source must be reachable first. On failure the reason is recorded and the
                // method returns, skipping the config push and all tests, though the finally block
                // still displays the message.
                if (false == SourceServerSvcItem.FileIOConnectToService(ref cSPIE))
                {
                    ExitMessage.AppendFormat("Failed to connect to {0} to send your test connection request. ", SourceServerSvcItem.DisplayName(false));
                    ExitMessage.Append("\r\n" + SPIException.SPI_ExceptionMessage(cSPIE));
                    return;
                }
                // Both conditions are needed to skip the push. A hub source on another machine, or
                // a non-hub source on this machine, still gets the snapshot.
                if (SourceServer.HubId != 0 && SourceServerSvcItem.OnLocalMachine)
                {
                    // Hub sync's will take care of updating local Destination itself
                }
                else
                {
                    // Send latest configuration against which to compare the
                    //  other end's configuration.
                    HashSet<string> cSkipMachines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // This case-insensitive set, passed to CloneDBtoXML, holds the destination,
                    // this computer and the source, each upper-cased. Duplicates collapse: if the
                    // source and this computer share a name, the set holds two entries.
                    cSkipMachines.Add(DestServer.ServerName.ToUpperInvariant());
                    // Each service operating on "local machine" will recognize latest version in SQL
                    //  as local; to avoid moving data back and forth.
                    if (cSkipMachines.Contains(SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper) == false)
                        cSkipMachines.Add(SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                    if (cSkipMachines.Contains(SourceServer.ServerName.ToUpperInvariant()) == false)
                        cSkipMachines.Add(SourceServer.ServerName.ToUpperInvariant());
                    // The snapshot is built from the database using the destination item's
                    // processed AgentReg1 and AgentReg2 values together with the skip set.
                    string sConfig = Globals.ServiceSet.clsSPIComConfig.CloneDBtoXML(DestServerSvcItem.ProcessValue(DestServer.AgentReg1), DestServerSvcItem.ProcessValue(DestServer.AgentReg2), cSkipMachines);
                    try
                    {
                        // An exception from the merge is wrapped into cSPIE instead of
                        // propagating, so the checks below can tell a hub refusal apart from other
                        // errors.
                        SourceServerSvcItem.StatusMergeConfig(sConfig, "", 0);
                    }
                    catch (Exception ee)
                    {
                        cSPIE = new SPIException(SPIBaseSource.cSPI, ee, 0);
                    }
                    if (ExitMessage.Length > 0) ExitMessage.Append("\r\n\r\n");
                    if (cSPIE != null)
                    {
                        // A message starting with "Ignoring publish" is reported as a hub refusal
                        // and testing continues. Any other error ends the method after its reason
                        // is recorded.
                        if (cSPIE.Message.StartsWith("Ignoring publish"))
                        {
                            ExitMessage.AppendFormat("Configuration data was not sent to '{0}' because it is a Hub service. ",
                                                    SourceServer.ServerName);
                        }
                        else
                        {
                            ExitMessage.AppendFormat("Failed while sending configuration to {0}. ",
                                                     SourceServer.ServerName);
                            ExitMessage.Append("\r\n" + SPIException.SPI_ExceptionMessage(cSPIE));
                            return;
                        }
                    }
                    else
                    {
                        ExitMessage.AppendFormat("Configuration was successfully transmitted to {0}. ",
                                                 SourceServer.ServerName);
                    }
                }
                // A remote source is asked to run the outbound test itself, and the method returns
                // afterwards. The per-config loop below runs only when the source is on this
                // machine.
                if (SourceServerSvcItem.OnLocalMachine == false)
                {
                    MFTEnums.TestConnection_Options Options = MFTEnums.TestConnection_Options.None;
                    if (ConfigIdToTest == System.Guid.Empty)
                        // Try every connection available since we have no ConfigID
                        Options |= MFTEnums.TestConnection_Options.EveryConnection;
                    // Whatever comes back in cSPIE is shown as the result text; a null result is
                    // reported as no response from the source.
                    cSPIE = SourceServerSvcItem.FileIOTestOutboundConnection(DestServer.ServerName, ConfigIdToTest, Options);
                    if (ExitMessage.Length > 0) ExitMessage.Append("\r\n\r\n");
                    if (cSPIE != null)
                    {
                        ExitMessage.Append(SPIException.SPI_ExceptionMessage(cSPIE));
                    }
                    else
                    {
                        ExitMessage.AppendFormat("No test response was received from {0}. ",
                                                 SourceServer.ServerName);
                    }
                    // Returns whether or not the remote test produced a result, so the license
                    // check further down runs only for a local source.
                    return;
                }

                // The destination's service config is found or created by DNS name; its connection
                // configs drive the loop.
                ServiceConfig cDestSvcConfig = Globals.ServiceSet.clsSPIComConfig.FindOrCreateServiceConfig(DestServer.ServerName, "", MFTEnums.AgentConfig_Flags.ByDnsName);
                // Copied into a new list so that adding the exchange config does not alter
                // DestinationConfigs.
                List<ConnectionConfig> cEntries = new List<ConnectionConfig>(cDestSvcConfig.DestinationConfigs);
                // The exchange config is tested too, but it is added only if the list does not
                // already contain it, so it is not tried twice.
                if (cDestSvcConfig.DestExchangeConfig != null)
                {
                    if (cEntries.Contains(cDestSvcConfig.DestExchangeConfig) == false)
                        cEntries.Add(cDestSvcConfig.DestExchangeConfig);
                }
                foreach (ConnectionConfig cConfig in cEntries)
                {
                    // With a specific ConfigIdToTest, every entry with a different AgentConfigId
                    // is skipped; with Guid.Empty nothing is filtered here.
                    if ((Guid.Empty != ConfigIdToTest) && (cConfig.AgentConfigId != ConfigIdToTest)) continue;
                    string DnsName = cConfig.AccessName;
                    MFTEnums.EncryptionTypes encType = cConfig.EncryptionType;
                    // An unspecified encryption type is resolved to a default: entries with the
                    // CrossGroup flag use DefaultConfigEncryptionType, others use
                    // DefaultEncryptionType. The resolved type feeds both the local-machine skip
                    // check and the short name used in messages.
                    if (encType == MFTEnums.EncryptionTypes.NotSpecified)
                    {
                        if ((cConfig.Flags & ConnectionConfig.ExFlags.CrossGroup) > 0)
                            encType = ConnectionConfig.DefaultConfigEncryptionType;
                        else
                            encType = ConnectionConfig.DefaultEncryptionType;
                    }
                    // If testing to local machine, we will prefer Named Pipes Secure...to the local machine.
                    if (DestServer.ServerName.ToUpperInvariant() == SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper && encType == MFTEnums.EncryptionTypes.NamedPipesSecure)
                        continue;
                    // Short name of the resolved encryption, appended to every non-pipe message
                    // for this entry.
                    string Encryption = ConnectionConfig.EncryptionShortName(encType);
                    // Named Pipes entries show no port or encryption in their progress and result
                    // text. Other bindings show the binding short name, the resolved port and the
                    // encryption.
                    if (cConfig.BindingType == MFTEnums.BindingTypes.NamedPipes)
                    {
                        DestTreeItem.BusyProgressMessage = string.Format("Connecting to {0} via local Named Pipes...",
                                                                DnsName);
                    }
                    else
                    {
                        DestTreeItem.BusyProgressMessage = string.Format("Connecting to {0}, {1} Port {2}, {3}",
                                                                DnsName, cConfig.BindingTypeShortName, cConfig.PortResolved, Encryption);
                    }
                    // Unless both parameters are the same Server object (a reference comparison),
                    // the destination item's connections are dropped before it connects with this
                    // entry's AgentConfigId.
                    if ((DestServer != SourceServer)) DestServerSvcItem.DropConnections(false, false, false, SPIBaseSource.cSPI.LogTaskId);
                    // A Status Service failure records the reason and moves to the next entry, so
                    // the Hub, Journal and File I/O steps are not tried for this config.
                    DestServerSvcItem.StatusConnectToService(cConfig.AgentConfigId, ref cSPIE, false);
                    if (cSPIE != null)
                    {
                        if (ExitMessage.Length > 0) ExitMessage.Append("\r\n\r\n");
                        if (cConfig.BindingType == MFTEnums.BindingTypes.NamedPipes)
                        {
                            ExitMessage.AppendFormat("Failed to connect from {0} to the Status Service on {1} via local Named Pipes. ",
                                                     SourceServer.ServerName, DestServer.ServerName);
                        }
                        else
                        {
                            ExitMessage.AppendFormat("Failed to connect from {0} to the Status Service on {1} via {2} Port {3}, {4}. ",
                                                     SourceServer.ServerName, DestServer.ServerName, cConfig.BindingTypeShortName, cConfig.PortResolved,
                                                      Encryption);
                        }
                        ExitMessage.Append("The Communications Service may not be running, communications may be blocked, or you may have specified the DNS name or IP address incorrectly. ");
                        ExitMessage.Append("\r\n" + SPIException.SPI_ExceptionMessage(cSPIE));
                        continue;
                    }
                    if (ExitMessage.Length > 0) ExitMessage.Append("\r\n\r\n");
                    if (cConfig.BindingType == MFTEnums.BindingTypes.NamedPipes)
                    {
                        ExitMessage.AppendFormat("Successfully connected from {0} to the Status Service on {1} via local Named Pipes. ",
                                                 SourceServer.ServerName, DestServer.ServerName);
                    }
                    else
                    {
                        ExitMessage.AppendFormat("Successfully connected from {0} to the Status Service on {1} via {2} Port {3}, {4}. ",
                                                 SourceServer.ServerName, DestServer.ServerName, cConfig.BindingTypeShortName, cConfig.PortResolved,
                                                  Encryption);
                    }
                    // Only for a destination with a non-zero HubId: a single Hub_LogTestConnection
                    // update keyed by the destination's ServerId is sent to its hub service as a
                    // further connectivity check.
                    if (DestServer.HubId != 0)
                    {
                        MFTDBUpdate cUpd = new MFTDBUpdate()
                        {
                            ChangeId = Guid.NewGuid(),
                            ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Hub_LogTestConnection,
                            Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                            KeyLong = DestServer.ServerId
                        };
                        List<MFTDBUpdate> UpdateList = new List<MFTDBUpdate>();
                        UpdateList.Add(cUpd);
                        MFTDBUpdates cUpdates = new MFTDBUpdates();
                        cUpdates.DBUpdates = UpdateList;
                        cUpdates.Flags = MFTDBUpdates.MFTDBUpdates_Flags.None;
                        cUpdates.RequestId = Guid.NewGuid();
                        MFTConnector cConnector = Globals.ConnectorSet.FindOrCreateMFTConnector(DestServer.ServerName, "", MFTEnums.AgentConfig_Flags.ByDnsName);
                        cConnector.DropConnections();
                        // A non-null result means the hub call failed. It is turned into an
                        // exception for the message, and the loop continues with the next entry,
                        // skipping the Journal and File I/O steps.
                        MELRADEXExceptionData spiED = cConnector.HubUIUpdates(cUpdates);
                        if (spiED != null)
                        {
                            cSPIE = spiED.CreateMELRADEXException(SPIBaseSource.cSPI);
                            if (ExitMessage.Length > 0) ExitMessage.Append("\r\n\r\n");
                            if (cConfig.BindingType == MFTEnums.BindingTypes.NamedPipes)
                            {
                                ExitMessage.AppendFormat("Failed to connect from {0} to the Hub Service on {1} via local Named Pipes. ",
                                                         SourceServer.ServerName, DestServer.ServerName);
                            }
                            else
                            {
                                ExitMessage.AppendFormat("Failed to connect from {0} to the Hub Service on {1} via {2} Port {3}, {4}. ",
                                                         SourceServer.ServerName, DestServer.ServerName, cConfig.BindingTypeShortName, cConfig.PortResolved,
                                                          Encryption);
                            }
                            ExitMessage.Append("The Communications Service may not be running, communications may be blocked, or you may have specified the DNS name or IP address incorrectly. ");
                            ExitMessage.Append("\r\n" + SPIException.SPI_ExceptionMessage(cSPIE));
                            continue;
                        }
                        else
                        {
                            if (ExitMessage.Length > 0) ExitMessage.Append("\r\n\r\n");
                            if (cConfig.BindingType == MFTEnums.BindingTypes.NamedPipes)
                            {
                                ExitMessage.AppendFormat("Successfully connected from {0} to the Hub Service on {1} via local Named Pipes. ",
                                                         SourceServer.ServerName, DestServer.ServerName);
                            }
                            else
                            {
                                ExitMessage.AppendFormat("Successfully connected from {0} to the Hub Service on {1} via {2} Port {3}, {4}. ",
                                                         SourceServer.ServerName, DestServer.ServerName, cConfig.BindingTypeShortName, cConfig.PortResolved,
                                                          Encryption);
                            }
                        }
                    }
                    // A Journal Service failure records the reason and continues to the next
                    // entry, so File I/O is not tried.
                    DestServerSvcItem.JrnlConnectToService(cConfig.AgentConfigId, ref cSPIE);
                    if (cSPIE != null)
                    {
                        if (ExitMessage.Length > 0) ExitMessage.Append("\r\n\r\n");
                        if (cConfig.BindingType == MFTEnums.BindingTypes.NamedPipes)
                        {
                            ExitMessage.AppendFormat("Failed to connect from {0} to the Journal Service on {1} via local Named Pipes. ",
                                                     SourceServer.ServerName, DestServer.ServerName);
                        }
                        else
                        {
                            ExitMessage.AppendFormat("Failed to connect from {0} to the Journal Service on {1} via {2} Port {3}, {4}. ",
                                                     SourceServer.ServerName, DestServer.ServerName, cConfig.BindingTypeShortName, cConfig.PortResolved,
                                                      Encryption);
                        }
                        ExitMessage.Append("The Communications Service may not be running, communications may be blocked, or you may have specified the DNS name or IP address incorrectly. ");
                        ExitMessage.Append("\r\n" + SPIException.SPI_ExceptionMessage(cSPIE));
                        continue;
                    }
                    else
                    {
                        if (ExitMessage.Length > 0) ExitMessage.Append("\r\n\r\n");
                        if (cConfig.BindingType == MFTEnums.BindingTypes.NamedPipes)
                        {
                            ExitMessage.AppendFormat("Successfully connected from {0} to the Journal Service on {1} via local Named Pipes. ",
                                                     SourceServer.ServerName, DestServer.ServerName);
                        }
                        else
                        {
                            ExitMessage.AppendFormat("Successfully connected from {0} to the Journal Service on {1} via {2} Port {3}, {4}. ",
                                                     SourceServer.ServerName, DestServer.ServerName, cConfig.BindingTypeShortName, cConfig.PortResolved,
                                                      Encryption);
                        }

                    }
                    // The File I/O check is the last step for this entry. A failure only records
                    // the reason; success also refreshes the stored facts about the destination.
                    DestServerSvcItem.FileIOConnectToService(cConfig.AgentConfigId, ref cSPIE);
                    if (cSPIE != null)
                    {
                        if (ExitMessage.Length > 0) ExitMessage.Append("\r\n\r\n");
                        if (cConfig.BindingType == MFTEnums.BindingTypes.NamedPipes)
                        {
                            ExitMessage.AppendFormat("Failed to connect from {0} to the File I/O Service on {1} via local Named Pipes. ",
                                                     SourceServer.ServerName, DestServer.ServerName);
                        }
                        else
                        {
                            ExitMessage.AppendFormat("Failed to connect from {0} to the File I/O Service on {1} via {2} Port {3}, {4}. ",
                                                     SourceServer.ServerName, DestServer.ServerName, cConfig.BindingTypeShortName, cConfig.PortResolved,
                                                      Encryption);
                        }
                        ExitMessage.Append("The Communications Service may not be running, communications may be blocked, or you may have specified the DNS name or IP address incorrectly. ");
                        ExitMessage.Append("\r\n" + SPIException.SPI_ExceptionMessage(cSPIE));
                    }
                    else
                    {
                        if (ExitMessage.Length > 0) ExitMessage.Append("\r\n\r\n");
                        if (cConfig.BindingType == MFTEnums.BindingTypes.NamedPipes)
                        {
                            ExitMessage.AppendFormat("Successfully connected from {0} to the File I/O Service on {1} via local Named Pipes. ",
                                                     SourceServer.ServerName, DestServer.ServerName);
                        }
                        else
                        {
                            ExitMessage.AppendFormat("Successfully connected from {0} to the File I/O Service on {1} via {2} Port {3}, {4}. ",
                                                     SourceServer.ServerName, DestServer.ServerName, cConfig.BindingTypeShortName, cConfig.PortResolved,
                                                      Encryption);
                            // Latency lines are added only on the non-pipe success path. Entries
                            // whose key is the source's upper-cased name are skipped, and none are
                            // listed when this config has EnableUseForConfiguration off. The n3
                            // format gives three decimals with group separators; for example,
                            // 1234.5 shows as "1,234.500" under an English culture.
                            foreach (KeyValuePair<string, float> cLatentConn in SourceServerSvcItem.ConnectionsLatency)
                            {
                                if ((cLatentConn.Key == SourceServer.ServerName.ToUpperInvariant()) || (!cConfig.EnableUseForConfiguration)) continue;
                                ExitMessage.Append("\r\n\r\n");
                                ExitMessage.AppendFormat("{0} to {1} Latency={2:n3}ms", SourceServer.ServerName, cLatentConn.Key, cLatentConn.Value);
                            }
                        }
                        // Any exception in this block, including the rethrown GetServerInfo error,
                        // is caught below and reported as an "Unable to login" line for this
                        // entry; the loop keeps going.
                        try
                        {
                            // Set whenever a stored destination value differs from what was just
                            // read; the database is written only then.
                            bool SaveChanges = false;
                            // Double-check that a File I/O Service is up on DEST
                            int Flags = DestServer.Flags;
                            // The IsAgentSoftwareInstalled bit follows the MFTService feature bit
                            // that the destination reports: it is cleared when the feature is
                            // absent and set when it is present. For example, stored Flags with
                            // the bit set and no MFTService feature reported yield Flags without
                            // the bit, which differ and trigger a save.
                            if (((int)DestServerSvcItem.GetIOServiceStatus().SystemFeatureFlags & (int)IOServiceStatus.SystemFeatures.MFTService) == 0)
                                Flags &= ~((int)SPIStdEnumLib.MFTEnums.Server_Flags.IsAgentSoftwareInstalled);
                            else
                                Flags |= (int)SPIStdEnumLib.MFTEnums.Server_Flags.IsAgentSoftwareInstalled;
                            if (Flags != DestServer.Flags)
                            {
                                DestServer.Flags = Flags;
                                SaveChanges = true;
                            }
                            // A null or empty reported DLL version leaves ServiceVersion
                            // unchanged; otherwise a differing value replaces it, with nulls
                            // compared as empty.
                            if ((DestServerSvcItem.FileSvcDLLVersion ?? string.Empty).Length > 0)
                            {
                                if ((DestServerSvcItem.FileSvcDLLVersion ?? "") != (DestServer.ServiceVersion ?? ""))
                                {
                                    DestServer.ServiceVersion = DestServerSvcItem.FileSvcDLLVersion;
                                    SaveChanges = true;
                                }
                            }
                            // Get OS version info from System Type
                            SPIException cSPIE1 = null;
                            ServerInfo cServerInfo =
                                DestServerSvcItem.GetServerInfo(DestServer.ServerName, DestServer.AgentReg1, DestServer.AgentReg2,
                                                                SPIStdEnumLib.SPIEnums.TokenPrivileges.None, ref cSPIE1);
                            if (cSPIE1 != null)
                            {
                                // Thrown so that the catch below reports the failure as a login
                                // problem for this entry.
                                throw cSPIE1;
                            }

                            // Server info is applied only when it reports a type other than
                            // SV_TYPE_NONE and a major version above zero. A reply without these
                            // keeps the stored values. A difference in any one of the seven fields
                            // copies all of them.
                            if (cServerInfo.SV_Type != SPIStdEnumLib.WinAPIs.SV_101_TYPES.SV_TYPE_NONE &&
                                (int) cServerInfo.VersionMajor > 0)
                            {
                                if ((int) cServerInfo.SV_Type != DestServer.SV_Type ||
                                    DestServer.SV_Flags != (int) cServerInfo.Flags ||
                                    DestServer.NetType != (short) cServerInfo.NetType ||
                                    DestServer.DomainName != cServerInfo.DomainName ||
                                    DestServer.Provider != cServerInfo.Provider ||
                                    cServerInfo.VersionMajor != DestServer.VersionMajor ||
                                    cServerInfo.VersionMinor != DestServer.VersionMinor)
                                {
                                    DestServer.SV_Type = (int) cServerInfo.SV_Type;
                                    DestServer.SV_Flags = (int) cServerInfo.Flags;
                                    DestServer.NetType = (short) cServerInfo.NetType;
                                    DestServer.VersionMajor = cServerInfo.VersionMajor;
                                    DestServer.VersionMinor = cServerInfo.VersionMinor;
                                    DestServer.DomainName = cServerInfo.DomainName;
                                    DestServer.Provider = cServerInfo.Provider;
                                    SaveChanges = true;
                                }
                            }

                            if (SaveChanges)
                            {
                                // The positional arguments must match the @P indices. ServerId is
                                // the third argument because the WHERE clause uses @P2, while the
                                // SET list skips from @P1 to @P3.
                                using (MFTEntitiesWrapper cEW = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                                {
                                    MftEntities cMFT = cEW.MFTEntities;
                                    // Save in the database directly rather than by entity because not all credentials are available, and I don't want
                                    //  it to overwrite stored credentials with nulls.
                                    Globals.g_cMFTDb.ExecuteSqlCommand(cMFT,
                                                                       "Update Servers " +
                                                                       "Set ServiceVersion=@P0, Flags=@P1, SV_Type=@P3, NetType=@P4, VersionMajor=@P5, VersionMinor=@P6, DomainName=@P7, Provider=@P8, SV_Flags=@P9 " +
                                                                       "Where ServerId=@P2 ",
                                                                       DestServer.ServiceVersion,
                                                                       DestServer.Flags,
                                                                       DestServer.ServerId,
                                                                       DestServer.SV_Type,
                                                                       DestServer.NetType, 
                                                                       DestServer.VersionMajor,
                                                                       DestServer.VersionMinor,
                                                                       DestServer.DomainName,
                                                                       DestServer.Provider,
                                                                       DestServer.SV_Flags);
                                }
                                // Update info
                                if (DestTreeItem is ServerObject)
                                {
                                    // Let the object update itself, on the GUI thread
                                    ((ServerObject) DestTreeItem).RefreshServerEntity();
                                }
                            }
                        }
                        catch (Exception ee)
                        {
                            // The error is attached for diagnostics, and a line naming the DNS
                            // name, binding, port and encryption is added. Unlike the other
                            // sections, it is separated by a single line break.
                            SPIBaseSource.SPI_AssertErrAttach(ee);
                            ExitMessage.Append("\r\n");
                            if (cConfig.BindingType == MFTEnums.BindingTypes.NamedPipes)
                            {
                                ExitMessage.AppendFormat("Unable to login to {0} via local Named Pipes. ",
                                                         DnsName);
                            }
                            else
                            {
                                ExitMessage.AppendFormat("Unable to login to {0} via {1} Port {2}, {3}. ",
                                                         DnsName, cConfig.BindingTypeShortName, cConfig.PortResolved,
                                                          Encryption);
                            }
                            ExitMessage.Append("\r\n" + SPIException.SPI_ExceptionMessage(ee));
                        }
                    }
                }
                // License check
                bool LicenseNeedsCheck = ((DestServer.Flags & (int)SPIStdEnumLib.MFTEnums.Server_Flags.ConnectionBroken) == 0);
                // LicenseNeedsCheck, captured just above, records whether the ConnectionBroken
                // flag was clear before the license call; after UseServer it is compared with the
                // flag to detect a change.
                using (MFTEntitiesWrapper cEW = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities cMFT = cEW.MFTEntities;
                    DestServer.SV_Type = (int)SPIStdEnumLib.WinAPIs.SV_101_TYPES.SV_TYPE_NONE;
                    // Attaching puts DestServer under this context's change tracking, so changes
                    // made to it afterwards can be written by SaveChanges.
                    cMFT.Servers.Attach(DestServer);
                    bool StatusChanged = false;
                    // UseServer returns an error or null and can set StatusChanged by reference.
                    // Changes are saved before either result is examined.
                    SPIException cSPIE2 = Globals.g_cSyncLicense.UseServer(DestServerSvcItem, DestServer.AgentReg1, DestServer.AgentReg2, DestServer, ref StatusChanged, Guid.Empty, "");
                    Globals.g_cMFTDb.SaveChanges(cMFT);
                    if (null != cSPIE2)
                    {
                        ExitMessage.Append("\r\n" + SPIException.SPI_ExceptionMessage(cSPIE2));
                    }
                    else if (StatusChanged)
                    {
                        List<Int32> lstServerIds = new List<Int32>();
                        lstServerIds.Add(DestServer.ServerId);
                        // On a status change without an error, licenses are verified for this
                        // server alone and the tree is marked for reload.
                        Globals.g_cSyncLicense.VerifyLicense(true, lstServerIds, cMFT);
                        ReloadTree = true;
                    }
                    bool ServerNowBroken = ((DestServer.Flags & (int)SPIStdEnumLib.MFTEnums.Server_Flags.ConnectionBroken) != 0);
                    // True exactly when the ConnectionBroken flag flipped, from clear to set or
                    // from set to clear. An unchanged flag leaves ReloadTree as it was.
                    if ((LicenseNeedsCheck && ServerNowBroken) || (!LicenseNeedsCheck && !ServerNowBroken))
                    {
                        // Update the tree info
                        ReloadTree = true;
                    }
                }
            }
            catch (Exception ee)
            {
                // Unexpected exceptions go to DebugNotify and are not rethrown; the finally block
                // still shows whatever ExitMessage holds.
                Globals.g_WPFThemes.DebugNotify(ee);
            }
            finally
            {
                // Clear busy message
                DestTreeItem.BusyTaskMessage = "";
                // The alert is queued with BeginInvoke on the owning window's dispatcher, so it
                // runs later on that UI thread; ExitMessage is read when the delegate runs.
                if (WizardForm != null)
                {
                    WizardForm.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        Globals.g_WPFThemes.DisplayAlert(ExitMessage.ToString(), null, null, System.Windows.WindowStartupLocation.CenterOwner);
                    }));
                }
                else
                {
                    // On the main-window path, the tree item is marked changed, the tree is
                    // rebuilt when ReloadTree is set, the window's busy text is cleared and the
                    // alert is shown.
                    Globals.g_MainWindow.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        if (DestTreeItem is ServerObject)
                        {
                            ((ServerObject)DestTreeItem).RaiseHasChanges();
                        }
                        // Refresh Management UI tree
                        if (ReloadTree)
                        {
                            // The selected path is saved before BuildRootCollection replaces the
                            // tree and is looked up again afterwards; if it no longer resolves,
                            // the first root is selected. With no previous selection, nothing is
                            // reselected.
                            string SelectedTreePath = "";
                            if (Globals.g_MFTDesktopRoots.SelectedTreeItem != null) SelectedTreePath = Globals.g_MFTDesktopRoots.SelectedTreeItem.Path;
                            Globals.g_MFTDesktopRoots.BuildRootCollection();
                            if ((SelectedTreePath ?? string.Empty).Length > 0)
                            {
                                MFTTreeNode SelectThis = Globals.g_MFTDesktopRoots.GetTreeObjectByPath(SelectedTreePath);
                                if (null != SelectThis) SelectThis.IsSelected = true;
                                else Globals.g_MFTDesktopRoots.Roots[0].IsSelected = true;
                            }
                        }
                        Globals.g_MainWindow.BusyTaskMessage = "";
                        Globals.g_WPFThemes.DisplayAlert(ExitMessage.ToString(), null, null, System.Windows.WindowStartupLocation.CenterOwner);
                    }));
                }
                // Pairs with the SPIEnter call at the start. It sits in finally so that it runs
                // after every return and every exception.
                SPIBaseSource.cSPI.SPIExit(TraceIt);
            }
        }
    }
}
