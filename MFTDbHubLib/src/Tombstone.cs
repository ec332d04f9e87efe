/*
 * Writes a tombstone as two lines. The first holds its key slots, and the second the delete type,
 * quoted description, local delete time and flags.
 */
using System;
using System.Text;

using SPIStdEnumLib;

namespace MFTDbHubLib {

  /// <summary>
  /// Tombstone database record.
  /// </summary>
  public partial class Tombstone {

    public override string ToString() {
      StringBuilder outVal = new StringBuilder(2048);
      outVal.AppendFormat("Tombstone TombstoneId={0}", this.TombstoneId);
      outVal.AppendFormat(", GuidKey={0}", this.GuidKey);
      outVal.AppendFormat(", GuidKey2={0}", this.GuidKey2);
      outVal.AppendFormat(", BigIntKey={0:n0}", this.BigIntKey);
      outVal.AppendFormat(", BigIntKey2={0:n0}", this.BigIntKey2);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("DeleteType={0}", (MFTEnums.Tombstone_DeleteTypes)this.DeleteType);
      // The single quotes make an empty or null description visible as ''.
      outVal.AppendFormat(", Description='{0}'", this.Description);
      // ToLocalTime converts a UTC or Unspecified-kind DeleteDate to local time and leaves a
      // Local-kind value as it is.
      outVal.AppendFormat(", DeleteDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.DeleteDate.ToLocalTime());
      outVal.AppendFormat(", Flags={0}", (MFTEnums.Tombstone_Flags)this.Flags);
      return outVal.ToString();
    } //ToString

  } //class Tombstone

} //MFTDbHubLib
