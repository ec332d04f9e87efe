/*
 * Writes a folder record as three lines. The first holds identity and name, the second the
 * description alone, and the third the parent key, change stamps and flags.
 */
using System;
using System.Text;

using LandaRia;

namespace MFTDbHubLib {

  /// <summary>
  /// ServerFolder database record.
  /// </summary>
  public partial class ServerFolder : IIdentifier<Guid> {

    public override string ToString() {
      StringBuilder outVal = new StringBuilder(2048);
      outVal.AppendFormat("ServerFolder ServerFolderId={0}", this.ServerFolderId);
      // FolderType and Flags print as plain numbers, not enum names.
      outVal.AppendFormat(", FolderType={0}", this.FolderType);
      outVal.AppendFormat(", FolderName={0}", this.FolderName);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      // The description sits alone on its line, and a null description prints as nothing after the
      // equals sign.
      outVal.AppendFormat("FolderDescription={0}", this.FolderDescription);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("ParentServerFolderId={0}", this.ParentServerFolderId);
      outVal.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
      outVal.AppendFormat(", AlterUser={0}", this.AlterUser);
      outVal.AppendFormat(", AlterHubId={0}", this.AlterHubId);
      outVal.AppendFormat(", Flags={0}", this.Flags);

      return outVal.ToString();
    } //ToString

  } //class ServerFolder

} //MFTDbHubLib
