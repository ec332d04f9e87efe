/*
 * Writes an SMTP profile as three lines. The first holds identity, server and register markers,
 * the second sender, reply and flags, and the third the change stamps.
 */
using System;
using System.Text;

using SPIStdEnumLib;

namespace MFTDbHubLib {

  /// <summary>
  /// SmtpProfile database record.
  /// </summary>
  public partial class SmtpProfile {

    public override string ToString() {
      StringBuilder outVal = new StringBuilder(2048);
      outVal.AppendFormat("SmtpProfile SMTPProfileId={0}, ProfileName={1}", this.SMTPProfileId, this.ProfileName);
      outVal.AppendFormat(", SmtpAddress={0}", this.SmtpAddress);
      // n0 adds group separators, so port 2525 prints as 2,525 under en-US culture.
      outVal.AppendFormat(", SmtpPort={0:n0}", this.SmtpPort);
      // A null or empty register string prints as (omitted) and anything else as (present). The
      // text itself is never written.
      outVal.AppendFormat(", SmtpRegister1={0}", (((this.SmtpRegister1 ?? string.Empty).Length > 0)
                                              ? "(present)" : "(omitted)"));
      outVal.AppendFormat(", SmtpRegister2={0}", (((this.SmtpRegister2 ?? string.Empty).Length > 0)
                                              ? "(present)" : "(omitted)"));
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("SenderName={0}", this.SenderName);
      outVal.AppendFormat(", SenderAddress={0}", this.SenderAddress);
      outVal.AppendFormat(", ReplyAddress={0}", this.ReplyAddress);
      // Casting to MFTEnums.SmtpProfile_Flags makes the value print by enum name where one is
      // defined, otherwise as a number.
      outVal.AppendFormat(", Flags={0}", (MFTEnums.SmtpProfile_Flags)this.Flags);
      outVal.Append(Environment.NewLine);
      outVal.Append("    ");
      outVal.AppendFormat("AlterHubId={0}", this.AlterHubId);
      outVal.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
      outVal.AppendFormat(", AlterUser={0}", this.AlterUser);
    
      return outVal.ToString();
    } //ToString

  } //class SmtpProfile

} //MFTDbHubLib
