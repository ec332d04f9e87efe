/*
 * Tests of how MFTObjSecurity computes effective rights from the hub's Security rows, with no
 * server present. Cached writes rows and an empty desktop-folder dictionary into the object's
 * private properties by reflection. EffectiveRights is then asked about the Jobs node under
 * RuleSetId for a comma-separated group string, which may be plain or encrypted. Further tests
 * cover reloading, the current Windows user's groups, and SID encryption bound to a row's
 * contents.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using LandaRia;
using MFTDbHubLib;
using MFTObjSecurityLib;
using SPICryptoLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using Xunit;
using P = SPIStdEnumLib.SPIEnums.PermissionGrantedFlags;

public class MFTObjSecurityTests
{
    static readonly SPIBase cSPI = new SPIBase("MFTObjSecurityTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
    static readonly Guid RuleSetId = Guid.NewGuid();

    /// <summary>
    /// The node defaults to 0 and the rule set to Guid.Empty, so a row only belongs to RuleSetId
    /// when it is passed in.
    /// </summary>
    static Security Row(string group, string sid, P permissions, MFTEnums.DesktopRootNodeTypes node = 0, Guid ruleSetId = default) =>
        new Security { SecurityId = Guid.NewGuid(), GroupName = group, SID = sid, Permissions = (int)permissions, DesktopRootNodeType = (int)node, RuleSetId = ruleSetId, AlterDate = new DateTime(2026, 3, 4) };

    /// <summary>The object with the hub's Security rows as LoadSecurityAndDesktopFolderRecords would have cached them (no server here).</summary>
    static MFTObjSecurity WithRows(params Security[] rows) => Cached(new MFTObjSecurity(cSPI, new SPIBaseW(cSPI), null), rows);

    /// <summary>
    /// Both private caches are replaced, which lets a test install reloaded rows after
    /// NeedReloadOfTables.
    /// </summary>
    static MFTObjSecurity Cached(MFTObjSecurity sec, params Security[] rows)
    {
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(MFTObjSecurity).GetProperty("SecuritiesList", flags).SetValue(sec, new List<Security>(rows));
        typeof(MFTObjSecurity).GetProperty("DesktopFolderDictionary", flags).SetValue(sec, new Dictionary<Guid, DesktopFolder>());
        return sec;
    }

    /// <summary>
    /// Operators is a Desktop row with no rule set, while the other three rows belong to RuleSetId.
    /// The first case below still expects WriteOwner from Operators when asking about Jobs under
    /// RuleSetId.
    /// </summary>
    static MFTObjSecurity Hub() => WithRows(
        Row("HOST/Operators", "S-1-5-32-544|x", P.WriteOwner, MFTEnums.DesktopRootNodeTypes.Desktop),
        Row("HOST/Users", "S-1-5-32-545", P.Write | P.ViewStatus, ruleSetId: RuleSetId),
        Row("HOST/Guests", "S-1-5-32-546", P.MaskSendReceive, ruleSetId: RuleSetId),
        Row("HOST/Admins", "S-1-5-32-547", P.FullControl, ruleSetId: RuleSetId));

    /// <summary>
    /// Group names match regardless of case, and a group with no row (OTHER) adds nothing. An empty
    /// group string gives no rights.
    /// </summary>
    [Theory]
    [InlineData("host/operators,HOST/USERS,OTHER", P.Write | P.Edit | P.Move | P.WriteOwner | P.ViewStatus)]  // union; Write gives Edit, WriteOwner gives Move
    [InlineData("HOST/USERS,HOST/GUESTS", P.ViewStatus | P.MaskSendReceive)]                                 // one group's mask takes another's rights
    [InlineData("HOST/{S-1-5-32-544}", P.WriteOwner | P.Move)]                                              // the group's SID form
    [InlineData("HOST/ADMINS", P.MFTFullAccess)]                                                            // full control is full MFT access
    [InlineData("", P.None)]
    public void EffectiveRightsCombineTheUsersGroups(string groups, P expected)
    {
        Assert.Equal(expected, Hub().EffectiveRights(Guid.Empty, RuleSetId, MFTEnums.DesktopRootNodeTypes.Jobs, 0, Guid.Empty, Guid.Empty, groups));
    }

    [Fact]
    public void ReloadOfTablesDropsTheLastAnswer()
    {
        var sec = Hub();
        // Users alone grant Write and ViewStatus, and Write brings Edit with it.
        Assert.Equal(P.Write | P.Edit | P.ViewStatus, sec.EffectiveRights(Guid.Empty, RuleSetId, MFTEnums.DesktopRootNodeTypes.Jobs, 0, Guid.Empty, Guid.Empty, "HOST/USERS"));
        sec.NeedReloadOfTables(true, true);
        // The cache now holds Users with ViewStatus only. The next answer must reflect that, so
        // nothing computed before the reload is reused.
        Cached(sec, Row("HOST/Users", "S-1-5-32-545", P.ViewStatus, ruleSetId: RuleSetId));   // the rows as reloaded
        Assert.Equal(P.ViewStatus, sec.EffectiveRights(Guid.Empty, RuleSetId, MFTEnums.DesktopRootNodeTypes.Jobs, 0, Guid.Empty, Guid.Empty, "HOST/USERS"));
    }

    // Under Mono WindowsIdentity.Groups can't be listed: the user's own name still stands.
    [Fact]
    public void CurrentUserKeptWhenTheRuntimeCannotListGroups()
    {
        WindowsIdentity Me = WindowsIdentity.GetCurrent();
        // The user's name has its backslash turned into a slash and is upper-cased, and the group
        // string must begin with it.
        Assert.StartsWith(Me.Name.Replace('\\', '/').ToUpperInvariant(), WithRows().GetUserGroupsForWindowsId(Me));
    }

    [Fact]
    public void EncryptedGroupStringGivesTheSameRights()
    {
        // The group string is translated with key type 0, and EffectiveRights must accept that
        // form just like plain text.
        string encrypted = SPICrypto.Symmetric.TranslateTo("HOST/USERS", 0);
        Assert.Equal(P.Write | P.Edit | P.ViewStatus, Hub().EffectiveRights(Guid.Empty, RuleSetId, MFTEnums.DesktopRootNodeTypes.Jobs, 0, Guid.Empty, Guid.Empty, encrypted));
    }

    [Fact]
    public void EncryptedSIDDecryptsOnlyWhileTheRowIsUnchanged()
    {
        var sec = WithRows();
        var row = Row("HOST/Users", "", P.Write, ruleSetId: RuleSetId);
        row.SID = sec.EncryptSID("S-1-5-32-545|old", row);
        // The SID before the bar is kept, and what follows it becomes a value starting with an
        // asterisk.
        Assert.StartsWith("S-1-5-32-545|*", row.SID);

        var decrypt = typeof(MFTObjSecurity).GetMethod("DecryptSID", BindingFlags.NonPublic | BindingFlags.Instance);
        // DecryptSID writes its result through its first parameter, which reflection hands back in
        // args[0].
        var args = new object[] { "", row };
        Assert.True((bool)decrypt.Invoke(sec, args));
        // The decrypted SID comes back without the bar and the old suffix.
        Assert.Equal("S-1-5-32-545", args[0]);

        // Changing the row's permissions after encryption makes decryption fail, so the encrypted
        // part is tied to the row's contents.
        row.Permissions = (int)P.FullControl;
        Assert.False((bool)decrypt.Invoke(sec, new object[] { "", row }));
    }
}
