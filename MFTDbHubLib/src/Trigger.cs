/*
 * Writes a trigger as three lines. The first holds name and keys, the second signaled state, type
 * and description, and the third flags and change stamps.
 */
using System;
using System.Text;

using LandaRia;
using SPIStdEnumLib;

namespace MFTDbHubLib {

  /// <summary>
  /// Trigger database record.
  /// </summary>
  public partial class Trigger : IIdentifier<Guid> {

    public override string ToString() {
      StringBuilder outVal = new StringBuilder(2048);
      outVal.AppendFormat("Trigger TriggerName={0}", this.TriggerName);
      outVal.AppendFormat(", TriggerId={0}", this.TriggerId);
      outVal.AppendFormat(", TriggerEventGroupId={0}", this.TriggerEventGroupId);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("IsSignaled={0}", this.IsSignaled);
      // TriggerType prints as its raw short, while Flags below is cast to MFTEnums.Trigger_Flags
      // to get a named form.
      outVal.AppendFormat(", TriggerType={0}", this.TriggerType);
      outVal.AppendFormat(", TriggerDescription={0}", this.TriggerDescription);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("Flags={0}", (MFTEnums.Trigger_Flags)this.Flags);
      // n0 on the short AlterHubId adds group separators, so 1200 prints as 1,200 under en-US
      // culture.
      outVal.AppendFormat(", AlterHubId={0:n0}", this.AlterHubId);
      outVal.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
      outVal.AppendFormat(", AlterUser={0}", this.AlterUser);
      return outVal.ToString();
    } //ToString

  } //class Trigger

} //MFTDbHubLib
