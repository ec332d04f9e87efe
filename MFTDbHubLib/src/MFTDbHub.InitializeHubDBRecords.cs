// MFTDbHubLib.MFTDbHub.InitializeHubDBRecords.cs

using System;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using SPIComConfigLib;
using WelreRix;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using static LandaRia.SPIBase;
using static SPIStdBaseWLib.SPIBaseW;

namespace MFTDbHubLib;

public partial class MFTDbHub
    { // MFTDbHub Public Class
//==========================
/// <summary>
/// Asynchronously initializes the database with records for the new instance of the hub.
/// </summary>
/// <param name="EntitiesContext">The entity context whose database is to be initialized</param>
/// <param name="AgentReg1">The unique agent registry key for the current server agent.</param>
/// <param name="AgentReg2">The unique agent registry key for the current server agent.</param>
/// <param name="AgentCertFindType">Type of the X.509 certificate find.</param>
/// <param name="AgentCertMatchValue">The X.509 certificate match value.</param>
/// <returns>Void task.</returns>
public async Task SetHubIdForNewDatabaseAsync(MftEntities EntitiesContext,
    string AgentReg1, string AgentReg2, X509FindType AgentCertFindType,
    string AgentCertMatchValue)
    {
    // Holds each of the two AgentConfig rows staged for a newly created Server row in turn.
    AgentConfig mAgentConfig;
    // The local computer name is the key used to find or create this machine's Server row.
    string      mMachineName = MachineName.LocalMachine.ComputerName;

    // Opens the trace scope that SpiExecMethodStop closes at the end of the method.
    SpiExecMethodStart($"{ModuleName}.SetHubIdForNewDatabaseAsync");

    // We will temporarily select a HubId that is 1 more than the highest HubId in the Server table.
    _HubId = (short)(1 + Convert.ToInt16(EntitiesContext.Servers.Select(s => s).Max(s => s.HubId)));
    // The HubId chosen just above is one more than the highest HubId in Servers, so a highest
    // value of 3 gives 4.
    SpiLogMsg(Level.LogT, $"HubId set to {HubId:n0}", Level.Trce);

    // Does a Server record exist for this machine name?
    Server? mServerObj = await EntitiesContext.Servers
        .Where(s => s.ServerName == mMachineName)
        .FirstOrDefaultAsync();

    // With no Server row for this machine, a row with placeholder values and two AgentConfig rows
    // are staged. Otherwise the existing row is updated in place below.
    if ( mServerObj == null )
        {
        // ServerId is the highest existing ServerId plus one, so 5 gives 6. The empty registry
        // keys and certificate fields are overwritten after this block.
        mServerObj = new Server
            {
            AgentOptions = 0,
            AgentReg1 = "",
            AgentReg2 = "",
                        AgentTracePath = "",
            AlterDate = DateTime.UtcNow,
            AlterHubId = 0,
            AlterUser = UserAndMachineNames,
            CertFindType = (int)X509FindType.FindByTimeNotYetValid,
            CertMatchValue = "",
            ClientId = "",
            DateChecked = DBDateZero,
            DBReg1 = "",
            DBReg2 = "",
            DomainName = "",
            Flags = (int)MFTEnums.Server_Flags.MultipleHubTestConfigListedA,
            HistoryRetention = 0,
            HubId = HubId,
            IsEnabled = true,
            LicensedUse = 0,
            MaxBlockSizeK = 0,
            MaxDiskBusy = 0.0F,
            MaxFileCopies = 0,
            NetSubType = 0,
            NetType = 0,
            ProductUse = (int)MFTEnums.ProductUse.StandardEditionRegular,
            Provider = "",
            Security = "",
            Security2 = 0,
            SendIPAddress = "",
            ServerId = Convert.ToInt32(EntitiesContext.Servers.Select(s => s.ServerId).Max()) + 1,
            ServerName = mMachineName,
            ServiceConfigFlags = 0,
            ServiceVersion = "",
            StorageAccessName = "",
            StorageType = 0,
            SV_Flags = 0,
            SV_Type = 0,
            SystemLimitBytesPerMS = 0.0F,
            SystemLimitPercentOfNet = 0.0F,
            VersionMajor = 0,
            VersionMinor = 0
            };

        // Add only stages the row. Nothing reaches the database until the SaveChangesAsync call
        // after the update block.
        EntitiesContext.Servers.Add(mServerObj);
        // The first listener config on port 7033 has encryption turned off.
        mAgentConfig = new()
            {
            AgentConfigId = Guid.NewGuid(),
            AgentId = mServerObj.ServerId,
            BindingType = (int)MFTEnums.BindingTypes.Tcp,
            EncryptionType = (int)MFTEnums.AgentConfig_EncryptionType.No,
            Flags = 0,
            PortNumber = 7033,
            ListenAccessName = "",
            AlterDate = DateTime.UtcNow,
            AlterUser = UserAndMachineNames,
            AlterHubId = 0
            };
        EntitiesContext.AgentConfigs.Add(mAgentConfig);

        // The second config uses the same port with the default encryption type and the
        // IsEncryptionDefault flag. It gets its own new Guid.
        mAgentConfig = new()
            {
            AgentConfigId = Guid.NewGuid(),
            AgentId = mServerObj.ServerId,
            BindingType = (int)MFTEnums.BindingTypes.Tcp,
            EncryptionType = (int)ConnectionConfig.DefaultConfigEncryptionType,
            Flags = (int)MFTEnums.AgentConfig_Flags.IsEncryptionDefault,
            PortNumber = 7033,
            ListenAccessName = "",
            AlterDate = DateTime.UtcNow,
            AlterUser = UserAndMachineNames,
            AlterHubId = 0
            };
        EntitiesContext.AgentConfigs.Add(mAgentConfig);
        }

    // These assignments run for both new and existing rows, so the caller's registry keys and
    // certificate search criteria always replace whatever was stored.
    mServerObj.ProductUse   = (int)MFTEnums.ProductUse.StandardEditionRegular;
    mServerObj.AgentReg1    = AgentReg1;
    mServerObj.AgentReg2    = AgentReg2;
    mServerObj.CertFindType = (int)AgentCertFindType;
    mServerObj.CertMatchValue = AgentCertMatchValue;

    mServerObj.HubId        = HubId;
    // A nonzero HubId sets the MultipleHubTestConfig bit. The OR keeps any service config bits
    // already set.
    if ( HubId != 0 )
        {
        mServerObj.ServiceConfigFlags |=
            (short)MFTEnums.Server_ServiceConfigFlags.MultipleHubTestConfig;
        }

    // A single save commits the Server row and any AgentConfig rows staged above.
    await SaveChangesAsync(EntitiesContext);    // Added Server, and maybe AgentConfig.

    // A null result means the HubControls table has no rows yet, so the MasterRange record still
    // has to be created.
    object? mTestForNull = await EntityHelper.ExecuteLinqQueryAsync(
        () => EntitiesContext.HubControls.Select(c => c).FirstOrDefaultAsync(), "MasterRanageRecord");
    if ( mTestForNull == null )
        {
        // Grouping every row under the constant key 1 puts them all in one group, so all six
        // maxima come from a single query. FirstOrDefault returns null when there are no rows to
        // group.
        var masterRecordForHubLastInUse = EntitiesContext.HubControls
            .GroupBy(c => 1)
            .Select(Group => new
                {
                MaxServerId = Group.Max(x => x.ServerIdLast),
                MaxVolumeId = Group.Max(x => x.VolumeIdLast),
                MaxFileId = Group.Max(x => x.FileIdLast),
                MaxEncryptionId = Group.Max(x => x.EncryptionIdLast),
                MaxExecId = Group.Max(x => x.ExecIdLast),
                MaxCompletionId = Group.Max(x => x.CompletionIdLast),
                })
            .FirstOrDefault();

        // The MasterRange row has HubId 0 and ServerId 0, and it carries the Next counters. The
        // hub's own row below leaves its counters at 0.
        HubControl mHubControl = new HubControl
            {
            AlterDate = DateTime.UtcNow,
            HubId = 0,
            HubDBGuid = HubDBGuid,
            Flags = 0,
            IsActive = false,
            IsGroupMaster = false,
            IsHubMaster = false,
            IsHub = false,
            ServerId = 0,
            ServerName = "MasterRange",
            RuleSetInstanceIdNext = 1,
            };

        // With no earlier values, every counter starts at 1. ServerIdNext starts at 2.
        if ( masterRecordForHubLastInUse == null )
            {
            mHubControl.CompletionIdNext = 1;
            mHubControl.EncryptionIdNext = 1;
            mHubControl.ExecIdNext = 1;
            mHubControl.FileIdNext = 1;
            mHubControl.ServerIdNext = 2;
            mHubControl.VolumeIdNext = 1;
            }
        else
            {
            // Each Next counter is the matching Last maximum plus one, so a FileIdLast maximum of
            // 40 gives FileIdNext 41.
            mHubControl.CompletionIdNext = masterRecordForHubLastInUse.MaxCompletionId + 1;
            mHubControl.EncryptionIdNext = masterRecordForHubLastInUse.MaxEncryptionId + 1;
            mHubControl.ExecIdNext = masterRecordForHubLastInUse.MaxExecId + 1;
            mHubControl.FileIdNext = masterRecordForHubLastInUse.MaxFileId + 1;
            mHubControl.ServerIdNext = masterRecordForHubLastInUse.MaxServerId + 1;
            mHubControl.VolumeIdNext = masterRecordForHubLastInUse.MaxVolumeId + 1;
            }

        EntitiesContext.HubControls.Add(mHubControl);
        // The MasterRange row is saved on its own, before this hub's row is added.
        await SaveChangesAsync(EntitiesContext);
        }

    // This hub's row is flagged as hub, hub master and group master but is created inactive. It is
    // tied to the Server row found or created above.
    HubControl hubControl = new HubControl
        {
        AlterDate = DateTime.UtcNow,
        HubId = HubId,
        HubDBGuid = HubDBGuid,
        Flags = 0,
        IsActive = false,
        IsGroupMaster = true,
        IsHubMaster = true,
        IsHub = true,
        ServerId = mServerObj.ServerId,
        ServerName = mServerObj.ServerName,
        RuleSetInstanceIdNext = 1,
        // Leave the 'Next' values as 0 because they are unused for 'this' record.
        };
    EntitiesContext.HubControls.Add(hubControl);
    // A third save writes this hub's own HubControl row.
    await SaveChangesAsync(EntitiesContext);

    // Closes the trace scope opened at the start of the method.
    SpiExecMethodStop();
    }   // End MFTDbHub.SetHubIdForNewDatabaseAsync (5 parameters)

//-----------------------------
}   // End Public Class MFTDbHub
