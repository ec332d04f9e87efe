/*
 * Writes a trigger action as five fixed lines, followed by up to three optional lines for action
 * text, source and destination. Each optional line appears only when its string is non-null and
 * non-empty. An action with only a destination path therefore ends with exactly one extra line.
 */
using System;
using System.Text;

using LandaRia;
using SPIStdEnumLib;

namespace MFTDbHubLib {

  /// <summary>
  /// TriggerAction database record.
  /// </summary>
  public partial class TriggerAction : IIdentifier<Guid> {

    public override string ToString() {
      StringBuilder outVal = new StringBuilder(2048);
      outVal.AppendFormat("TriggerAction ActionName={0}", this.ActionName);
      outVal.AppendFormat(", TriggerActionId={0}, TriggerId={1}", this.TriggerActionId, this.TriggerId);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      // ActionType prints as a raw short, while Flags and Flags2 below are cast to their MFTEnums
      // types for named output.
      outVal.AppendFormat("IsBusy={0}", this.IsBusy);
      outVal.AppendFormat(", ActionType={0}", this.ActionType);
      outVal.AppendFormat(", ActionSeq={0:n0}", this.ActionSeq);
      outVal.AppendFormat(", ActionDescription={0}", this.ActionDescription);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("GuidId1={0}", this.GuidId1);
      outVal.AppendFormat(", GuidId2={0}", this.GuidId2);
      outVal.AppendFormat(", BigIntId1={0:n0}", this.BigIntId1);
      outVal.AppendFormat(", BigIntId2={0:n0}", this.BigIntId2);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      // n0 formats the short delay and priority adjustment with group separators, and negative
      // values keep their sign.
      outVal.AppendFormat("ActionDelay={0:n0}", this.ActionDelay);
      outVal.AppendFormat(", PriorityAdjust={0:n0}", this.PriorityAdjust);
      outVal.AppendFormat(", Flags={0}", (MFTEnums.TriggerAction_Flags)this.Flags);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("Flags2={0}", (MFTEnums.TriggerAction_Flags2)this.Flags2);
      outVal.AppendFormat(", AlterHubId={0:n0}", this.AlterHubId);
      outVal.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
      outVal.AppendFormat(", AlterUser={0}", this.AlterUser);
      // Action text gets its own line only when present, and null and empty are treated alike.
      if ((this.ActionText ?? string.Empty).Length > 0) {
        outVal.Append(Environment.NewLine);
        outVal.Append("    ");
        outVal.AppendFormat("ActionText={0}", this.ActionText);
      }
      // SourceAgentId is written only together with a non-empty SourcePath, so an agent id set
      // without a path is not shown. DestAgentId at the next check behaves the same way.
      if ((this.SourcePath ?? string.Empty).Length > 0) {
        outVal.Append(Environment.NewLine);
        outVal.Append("    ");
        outVal.AppendFormat("SourceAgentId={0:n0}", this.SourceAgentId);
        outVal.AppendFormat(", SourcePath={0}", this.SourcePath);
      }
      if ((this.DestPath ?? string.Empty).Length > 0) {
        outVal.Append(Environment.NewLine);
        outVal.Append("    ");
        outVal.AppendFormat("DestAgentId={0:n0}", this.DestAgentId);
        outVal.AppendFormat(", DestPath={0}", this.DestPath);
      }
      return outVal.ToString();
    } //ToString

  } //class TriggerAction

} //MFTDbHubLib
