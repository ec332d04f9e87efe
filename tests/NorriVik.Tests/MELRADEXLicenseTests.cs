using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using LandaRia;
using LicenseService;
using NorriVik;
using SPICryptoLib;
using Xunit;

/// <summary>
/// The licence service stand-in on a free local port, with the licence client's address setting
/// (NorriVik.Properties.Settings, internal) pointed at it.
/// </summary>
public class LicenseServiceFixture : IDisposable
{
    private readonly LicenseServiceStandIn m_Service;

    public LicenseServiceFixture()
    {
        var Probe = new TcpListener(IPAddress.Loopback, 0);
        Probe.Start();
        int Port = ((IPEndPoint)Probe.LocalEndpoint).Port;
        Probe.Stop();
        m_Service = new LicenseServiceStandIn(Port);
        var Settings = (SettingsBase)typeof(MELRADEXLicense).Assembly.GetType("NorriVik.Properties.Settings").GetProperty("Default").GetValue(null);
        Settings["NorriVik4_SPILicServ_SPILicenseService"] = "http://127.0.0.1:" + Port + "/MELRADEXLicenseService.asmx";
    }
    public void Dispose() { m_Service.Dispose(); }
}

public class MELRADEXLicenseTests : IClassFixture<LicenseServiceFixture>, IDisposable
{
    private const SPIBase.ProductIds Product = SPIBase.ProductIds.MFTDesktop;
    private static readonly SPIBase m_cSPI = new SPIBase("NorriVikTests", Product, "9.0.0", "9.0.0.0", false);
    private readonly MELRADEXLicense m_Lic = new MELRADEXLicense(m_cSPI);

    public void Dispose() { m_Lic.Dispose(); }

    // Unsigned licence XML of org 42: one licence per (id, trial, expiration, temporary days).
    private static string LicenseXml(params (Guid Id, bool Trial, DateTime Expiration, short TempDays)[] Licenses)
    {
        var DB = new DBLicense();
        DB.LicensePackages.Rows.Add("42", "Org", 1, DateTime.UtcNow, "", SPIBase.DBDateZero);
        DB.LicenseGroups.Rows.Add("Group", Guid.Empty, (int)Product);
        foreach (var L in Licenses)
            DB.Licenses.Rows.Add(L.Id, "42", Guid.Empty, (int)Product, 2, 0, null, null, L.Expiration, L.Trial, true, null, 0, L.TempDays, (short)0, false,
                0m, 0m, 0m, 0m, 0m, 0m, DateTime.UtcNow, DateTime.UtcNow, "test");
        return DB.GetXml();
    }

    [Fact]
    public void LicenseNotSignedByVendorKey_IsRefused()
    {
        string Xml = LicenseXml((Guid.NewGuid(), false, SPIBase.DBDateZero, (short)0));
        string Signed = new SPICrypto.Signing().SignXmlDocument(Xml, new RSACryptoServiceProvider().ToXmlString(true));
        Assert.Throws<SPIException>(() => m_Lic.LoadLicenseString(Signed));
        Assert.Empty(m_Lic.LicenseSummaries);
    }

    [Fact]
    public void OnlineActivation_AgainstStandIn_ReturnsFalseWithItsMessage()
    {
        string Messages = null;
        Assert.False(m_Lic.ActivateLicenses(LicenseXml((Guid.NewGuid(), false, SPIBase.DBDateZero, (short)0)), ref Messages));
        Assert.Contains(LicenseServiceStandIn.RefusalMessage, Messages);
    }

    [Fact]
    public void LatestVersionReport_EmptyAnswer_IsNotForDisplay()
    {
        bool MustDisplay = true;
        m_Lic.ReportOnLatestVersion(ref MustDisplay, "9.0.0");
        Assert.False(MustDisplay);
    }

    [Fact]
    public void TemporaryLicense_DropsExpired_CapsTemporaryDays_AndTypesTrial()
    {
        Guid Trial = Guid.NewGuid(), Capped = Guid.NewGuid(), Expired = Guid.NewGuid();
        string Primary = LicenseXml((Trial, true, DateTime.Today.AddDays(20), (short)0), (Capped, false, SPIBase.DBDateZero, (short)3),
            (Expired, false, DateTime.Today.AddDays(-1), (short)0));
        // Refused, as it is not the vendor's; the code still makes its temporary licence from it.
        Assert.Throws<SPIException>(() => m_Lic.LoadLicenseString(Primary));
        m_Lic.CreateTempLicenseDB("");
        string Temp = m_Lic.TempLicenseXML();

        using (var Lic = new MELRADEXLicense(m_cSPI))
        {
            Assert.Throws<SPIException>(() => Lic.LoadLicenseString(Primary));
            // Changed after the code signed it: refused.
            Assert.Throws<SPIException>(() => Lic.LoadLicenseString(Temp.Replace(">Org<", ">Other<"), true));
            Assert.True(Lic.LoadLicenseString(Temp, true));
            Assert.Equal(DateTime.Today.AddDays(3), Lic.LicenseSummary(Product).Expiration);
            var DB = new DBLicense();
            DB.ReadXml(new StringReader(Lic.TempLicenseXML()));
            Assert.Null(DB.Licenses.FindByLicenseId(Expired));
            Assert.Equal((int)MELRADEXLicense.LicenseType.Trial, DB.Licenses.FindByLicenseId(Trial).LicenseType);
            Assert.Equal((int)MELRADEXLicense.LicenseType.Temporary, DB.Licenses.FindByLicenseId(Capped).LicenseType);
        }
    }

    [Fact]
    public void LegacySerialCheck_WithoutItsExclusionFile_IsRefused()
    {
        string Serial = "123456-12345-123456-12345-12345", Reason = "";
        int ProductId = 0, Sequence = 0, LicOptions = 0, Servers = 0, Clients = 0;
        DateTime Expire = DateTime.MinValue;
        Assert.False(m_Lic.MELRADEX_InitV(ref Serial, ref ProductId, ref Sequence, ref Expire, ref LicOptions, ref Servers, ref Clients, "", ref Reason));
        Assert.Equal("MELRADEXInit5A.bin was not found. ", Reason);
    }
}
