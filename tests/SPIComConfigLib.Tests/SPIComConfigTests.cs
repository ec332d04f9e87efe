/*
 * Tests of SPIComConfig. They load a configuration from a path where no file exists, write one
 * connection and reload it from XML, then delete it. They also check how unset encryption and port
 * values resolve and how the WCF binding follows the encryption type. Each config gets ConfigPath
 * before InitServiceConfig2, which is the order these tests rely on.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using LandaRia;
using SPIComConfigLib;
using SPIStdEnumLib;
using Xunit;

public class SPIComConfigTests
{
    private static readonly SPIBase m_cSPI = new SPIBase("SPIComConfigTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);

    private static SPIComConfig NewConfig(string Path)
    {
        return new SPIComConfig(m_cSPI) { ConfigPath = Path };
    }

    [Fact]
    public void StatusProgramsProductId_LoadsTheConfiguration()
    {
        using (var cSPI = new SPIBase("SPIComConfigTests", SPIBase.ProductIds.MFT, "9.0.0", "9.0.0.0", false))
        {
            // The file does not exist yet, yet loading still has to produce service entries.
            var Config = new SPIComConfig(cSPI) { ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".xml") };   // as MFTEntStatus starts
            Config.InitServiceConfig2(false, false);
            Assert.NotEmpty(Config.ServiceConfigList());
        }
    }

    [Fact]
    public void WrittenConfigurationReloadsWithItsConnections()
    {
        // The GUID folder is not created here; the later write must still place the file there.
        string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ComConfig.xml");
        var Config = NewConfig(Path);
        Config.InitServiceConfig2(false, false);
        Config.AddConnection("AGENT7", "agent7.example", MFTEnums.AgentConfig_Flags.None, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.None, 9100);
        // Adding a connection marks the configuration changed, and writing it to XML clears that
        // mark.
        Assert.True(Config.DBHasChanges);
        Config.WriteXMLDatabase();
        Assert.False(Config.DBHasChanges);

        var Reloaded = NewConfig(Path);
        Reloaded.InitServiceConfig2(false, false);
        // The lower-case name finds the saved upper-case computer along with its port-9100
        // connection, so the lookup ignores case.
        ComputerConfig Agent = Reloaded.FindOrCreateComputerConfig("agent7");
        OutboundConnection Conn = Agent.AvailableConnectionConfigs.Single(c => c.Port == 9100);
        Assert.Equal("agent7.example", Conn.AccessName);
        Assert.False(Conn.NeedRoutingService);

        // Deleting removes the file and empties the in-memory service list.
        Reloaded.DeleteXMLDatabase(m_cSPI);
        Assert.False(File.Exists(Path));
        Assert.Empty(Reloaded.ServiceConfigList());
    }

    [Fact]
    public void UnspecifiedEncryptionTakesTheDefaultExceptOnPipesAndUdp()
    {
        var Tcp = new ConnectionConfig { BindingType = MFTEnums.BindingTypes.TCP };
        // With no encryption set, TCP resolves to the class default, and the port resolves to the
        // configuration's default port.
        Assert.Equal(ConnectionConfig.DefaultEncryptionType, Tcp.EncryptionTypeResolved);
        Assert.Equal(SPIComConfig.DefaultPort, Tcp.PortResolved);
        var Udp = new ConnectionConfig { BindingType = MFTEnums.BindingTypes.UDP, EncryptionType = MFTEnums.EncryptionTypes.AES256 };
        // UDP resolves to None even when AES256 is set explicitly.
        Assert.Equal(MFTEnums.EncryptionTypes.None, Udp.EncryptionTypeResolved);
    }

    [Fact]
    public void BindingSecurityFollowsTheEncryptionType()
    {
        var Config = NewConfig(System.IO.Path.GetTempFileName());
        // Windows transport encryption gives Transport security, and the last argument, 30,
        // becomes a 30-second send timeout.
        var Windows = (NetTcpBinding)Config.CreateBinding(MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.TransportWindows, 65536, true, 30);
        Assert.Equal(SecurityMode.Transport, Windows.Security.Mode);
        Assert.Equal(TimeSpan.FromSeconds(30), Windows.SendTimeout);
        // AES256 leaves binding security at None, and the size argument becomes
        // MaxReceivedMessageSize.
        var Plain = (NetTcpBinding)Config.CreateBinding(MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.AES256, 65536, true, 0);
        Assert.Equal(SecurityMode.None, Plain.Security.Mode);
        Assert.Equal(65536, Plain.MaxReceivedMessageSize);
        // An Http binding request is refused with ApplicationException.
        Assert.Throws<ApplicationException>(() => Config.CreateBinding(MFTEnums.BindingTypes.Http, MFTEnums.EncryptionTypes.None, 65536, true, 0));
    }
}
