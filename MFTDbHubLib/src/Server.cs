/*
 * Adds a storage display name, a shallow copy and a multi-line text dump to the server record.
 * ServerStorageName picks a provider label from StorageType and appends StorageAccessName where
 * one is given. ToString prints the stored fields over nine lines. It turns numeric codes into
 * enum names, replaces the four registration strings with present or omitted markers, and formats
 * numbers with current-culture separators.
 */
using System;
using System.Text;

using LandaRia;
using SPIStdEnumLib;

namespace MFTDbHubLib {

  /// <summary>
  /// Server database record.
  /// </summary>
  public partial class Server : IIdentifier<int> {

    #region Properties (StorageDevice equivalents)

    /// <summary>
    /// Display name of the storage, according to the storage type.
    /// </summary>
    public string ServerStorageName {
      // StorageType is cast to MFTEnums.StorageTypes, and any value not listed below, including
      // numbers with no enum member, falls to the default label. Every branch assigns retVal, so
      // the result is never null.
      get {
        string retVal = null;
        switch ((SPIStdEnumLib.MFTEnums.StorageTypes)StorageType) {
          case SPIStdEnumLib.MFTEnums.StorageTypes.AwsServices:
            // A null or empty access name drops the parenthesis: ServerName "hub1" gives "Amazon:
            // hub1" with no access name and "Amazon: hub1 (bucketA)" with "bucketA".
            if ((StorageAccessName ?? string.Empty).Length > 0) {
              retVal = string.Format("Amazon: {0} ({1})", ServerName, StorageAccessName);
            }
            else {
              retVal = string.Format("Amazon: {0}", ServerName);
            }
            break;

          // All three Azure storage types share one label and the same parenthesis rule.
          case SPIStdEnumLib.MFTEnums.StorageTypes.AzureBlob:
          case SPIStdEnumLib.MFTEnums.StorageTypes.AzureContainer:
          case SPIStdEnumLib.MFTEnums.StorageTypes.AzureFiles:
            if ((StorageAccessName ?? string.Empty).Length > 0) {
              retVal = string.Format("Azure: {0} ({1})", ServerName, StorageAccessName);
            }
            else {
              retVal = string.Format("Azure: {0}", ServerName);
            }
            break;

          case SPIStdEnumLib.MFTEnums.StorageTypes.FileCatalyst:
            // FileCatalyst and FTP always add the parenthesis, and a null access name formats as
            // empty, giving for example "FTP: hub1 ()".
            retVal = string.Format("FileCatalyst: {0} ({1})", ServerName, StorageAccessName);
            break;

          case SPIStdEnumLib.MFTEnums.StorageTypes.Ftp:
            retVal = string.Format("FTP: {0} ({1})", ServerName, StorageAccessName);
            break;

          case SPIStdEnumLib.MFTEnums.StorageTypes.GoogleServices:
            if ((StorageAccessName ?? string.Empty).Length > 0) {
              retVal = string.Format("Google: {0} ({1})", ServerName, StorageAccessName);
            }
            else {
              retVal = string.Format("Google: {0}", ServerName);
            }
            break;

          default:
            // This label covers every other StorageType value and uses neither ServerName nor
            // StorageAccessName.
            retVal = "Windows File System";
            break;
        }
        return retVal;
      }
    } //ServerStorageName

    #endregion Properties (StorageDevice equivalents)

    #region Operations

    public Server Clone() {
      // MemberwiseClone copies fields one level deep. The copy shares the same collection objects
      // and ServerFolder reference, so adding to copy.Volumes also changes the original's Volumes.
      return (Server)this.MemberwiseClone();
    } //Clone

    public override string ToString() {
      // Each continuation line starts with four spaces. Numeric formats follow the current
      // culture.
      System.Text.StringBuilder outVal = new System.Text.StringBuilder(2048);
      outVal.AppendFormat("Server ServerName={0}", this.ServerName);
      outVal.AppendFormat(", ServerId={0:n0}", this.ServerId);
      outVal.AppendFormat(", HubId={0}", this.HubId);
      // Casting to the enum prints a member name instead of the raw short. A value with no defined
      // member prints as its number.
      outVal.AppendFormat(", StorageType={0}",
        (SPIStdEnumLib.MFTEnums.StorageTypes)this.StorageType);
      outVal.AppendFormat(", ServerFolderId={0}", this.ServerFolderId);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("IsEnabled={0}", this.IsEnabled);
      outVal.AppendFormat(", ServiceVersion={0}", this.ServiceVersion);
      outVal.AppendFormat(", VersionMajor={0}", this.VersionMajor);
      outVal.AppendFormat(", VersionMinor={0}", this.VersionMinor);
      outVal.AppendFormat(", DomainName={0}", this.DomainName);
      outVal.AppendFormat(", SendIPAddress={0}", this.SendIPAddress);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      // LicensedUse and ProductUse both go through MFTEnums.ProductFlags, so the two print in the
      // same named form.
      outVal.AppendFormat("LicensedUse={0}", (MFTEnums.ProductFlags)this.LicensedUse);
      outVal.AppendFormat(", ProductUse={0}", (MFTEnums.ProductFlags)this.ProductUse);
      // DateChecked uses the default DateTime format of the current culture, unlike the fixed
      // pattern used for AlterDate.
      outVal.AppendFormat(", DateChecked={0}", this.DateChecked);
      outVal.AppendFormat(", FtpProfileId={0}", this.FtpProfileId);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      // n2 keeps two decimals, so a MaxDiskBusy of 0.5 prints as 0.50. The n0 used on
      // SystemLimitBytesPerMS below rounds that float to a whole number.
      outVal.AppendFormat("MaxDiskBusy={0:n2}", this.MaxDiskBusy);
      outVal.AppendFormat(", MaxFileCopies={0:n0}", this.MaxFileCopies);
      outVal.AppendFormat(", MaxBlockSizeK={0:n0}", this.MaxBlockSizeK);
      outVal.AppendFormat(", TimeoutSeconds={0:n0}", this.TimeoutSeconds);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("SystemLimitBytesPerMS={0:n0}", this.SystemLimitBytesPerMS);
      outVal.AppendFormat(", SystemLimitPercentOfNet={0:n2}", this.SystemLimitPercentOfNet);
      outVal.AppendFormat(", HistoryRetention={0:n0}", this.HistoryRetention);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("ClientId={0}", this.ClientId);
      outVal.AppendFormat(", NetSubType={0}", this.NetSubType);
      outVal.AppendFormat(", NetType={0}",
        (SPIStdEnumLib.WinAPIs.NetworkTypes)this.NetType);
      outVal.AppendFormat(", Provider={0}", this.Provider);
      // The x format prints lowercase hex after the literal 0x prefix, so an SV_Flags of 4096
      // prints as 0x1000.
      outVal.AppendFormat(", SV_Flags=0x{0:x}", this.SV_Flags);
      outVal.AppendFormat(", SV_Type={0}",
        (SPIStdEnumLib.WinAPIs.SV_101_TYPES)this.SV_Type);
      outVal.AppendFormat(", AgentTracePath={0}", this.AgentTracePath);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("CertFindType={0}",
        (System.Security.Cryptography.X509Certificates.X509FindType)this.CertFindType);
      outVal.AppendFormat(", CertMatchValue={0}", this.CertMatchValue);
      // Only whether each registration string is non-empty is written. Its text never reaches the
      // output.
      outVal.AppendFormat(", AgentReg1={0}", (((this.AgentReg1 ?? string.Empty).Length > 0)
                                              ? "(present)" : "(omitted)"));
      outVal.AppendFormat(", AgentReg2={0}", (((this.AgentReg2 ?? string.Empty).Length > 0)
                                              ? "(present)" : "(omitted)"));
      outVal.AppendFormat(", DBReg1={0}", (((this.DBReg1 ?? string.Empty).Length > 0)
                                           ? "(present)" : "(omitted)"));
      outVal.AppendFormat(", DBReg2={0}", (((this.DBReg2 ?? string.Empty).Length > 0)
                                           ? "(present)" : "(omitted)"));
      outVal.AppendFormat(", StorageAccessName={0}", this.StorageAccessName);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("AgentOptions={0}", this.AgentOptions);
      outVal.AppendFormat(", PriorityAdjust={0:n0}", this.PriorityAdjust);
      outVal.AppendFormat(", Flags={0}", (MFTEnums.Server_Flags)this.Flags);
      outVal.AppendFormat(", ServiceConfigFlags={0}", (MFTEnums.Server_ServiceConfigsFlags)this.ServiceConfigFlags);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("AlterHubId={0}", this.AlterHubId);
      // AlterDate is printed as stored, with no local-time conversion.
      outVal.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
      outVal.AppendFormat(", AlterUser={0}", this.AlterUser);

      return outVal.ToString();
    } //ToString

    #endregion Operations

  } //class Server

} //MFTDbHubLib
