/*
 * Checks that StatusWebConfiguration survives a save and reload in a private temp folder. Edits
 * set HasChanges, and a save or a fresh load clears it. xUnit makes a new instance per test, so
 * each test gets its own folder, created in the constructor and deleted in Dispose.
 */
using System;
using System.IO;
using StatusWebConfigurationLib;
using Xunit;

public class StatusWebConfigurationTests : IDisposable
{
    private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "swc" + Guid.NewGuid().ToString("N"));

    public StatusWebConfigurationTests() { Directory.CreateDirectory(m_Folder); }
    public void Dispose() { Directory.Delete(m_Folder, true); }

    [Fact]
    public void SaveAndReload_KeepsValuesAndClearsHasChanges()
    {
        var lConfig = StatusWebConfiguration.LoadOrCreateConfiguration(m_Folder);
        lConfig.AllowEntraIdLogin = true;
        lConfig.AllowWindowsLogin = false;
        lConfig.EntraClientId = "0f8fad5b-d9cb-469f-a165-70867728950e";
        lConfig.EncryptData = true;
        Assert.True(lConfig.HasChanges);
        lConfig.SaveConfiguration(m_Folder);
        Assert.False(lConfig.HasChanges);
        // HasChanges is not written to the JSON file.
        Assert.DoesNotContain("HasChanges", File.ReadAllText(Path.Combine(m_Folder, "StatusWebConfiguration.json")));

        var lReloaded = StatusWebConfiguration.LoadOrCreateConfiguration(m_Folder);
        Assert.True(lReloaded.AllowEntraIdLogin);
        Assert.False(lReloaded.AllowWindowsLogin);
        Assert.True(lReloaded.EncryptData);
        Assert.Equal(lConfig.EntraClientId, lReloaded.EntraClientId);
        Assert.False(lReloaded.HasChanges);
    }

    [Fact]
    public void Secret_IsSavedAsHeldAndNeverPrinted()
    {
        // StatusWebConfig encrypts the secret ("*8" form) before saving; the library keeps it as it is.
        var lConfig = StatusWebConfiguration.LoadOrCreateConfiguration(m_Folder);
        // The value goes in as given; the round trip must return it unchanged.
        lConfig.GraphClientSecret = "*8ABCDEF0123";
        lConfig.SaveConfiguration(m_Folder);
        var lReloaded = StatusWebConfiguration.LoadOrCreateConfiguration(m_Folder);
        Assert.Equal("*8ABCDEF0123", lReloaded.GraphClientSecret);
        // ToString only reports whether a secret is set, as GraphClientSecret=True, and never its
        // value.
        Assert.DoesNotContain("*8ABCDEF0123", lReloaded.ToString());
        Assert.Contains("GraphClientSecret=True", lReloaded.ToString());
    }
}
