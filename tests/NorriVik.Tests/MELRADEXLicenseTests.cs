using System;
using LandaRia;
using NorriVik;
using Xunit;

public class MELRADEXLicenseTests
{
    // The engine checks its own assembly's signing token before anything else (constructor,
    // LoadLicenseString, ConnectToLicenseService): this build is not the vendor's, so it refuses
    // and no licence loads.
    [Fact]
    public void LicenseEngine_ThisBuild_IsRefused()
    {
        using (var cSPI = new SPIBase("NorriVikTests", SPIBase.ProductIds.MFTDesktop, "9.0.0", "9.0.0.0", false))
            Assert.ThrowsAny<Exception>(() => new MELRADEXLicense(cSPI));
    }
}
