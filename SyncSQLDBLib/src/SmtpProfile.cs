/*
 * Holds one outgoing-mail profile: server address and port, sender and reply addresses, flags and
 * two register strings. It also has a set of alert definitions, which the constructor creates
 * empty. ToString gives a three-line summary that shows only whether each register string is set,
 * never its contents.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{
    public class SmtpProfile
    {
        public SmtpProfile()
        {
            // AlertDefns is non-null from the start, so alerts can be added without a null check.
            AlertDefns = new HashSet<AlertDefn>();
        }

        public Guid SMTPProfileId { get; set; }

        public string ProfileName { get; set; }

        public string SmtpAddress { get; set; }

        public string SmtpRegister1 { get; set; }

        public string SmtpRegister2 { get; set; }

        public int SmtpPort { get; set; }

        public string SenderName { get; set; }

        public string SenderAddress { get; set; }

        public string ReplyAddress { get; set; }

        public int Flags { get; set; }

        public DateTime AlterDate { get; set; }

        public string AlterUser { get; set; }

        public virtual ICollection<AlertDefn> AlertDefns { get; set; }

        #region "ToString"

        public override string ToString()
        {
            StringBuilder oSB = new StringBuilder(2 * 1024);

            oSB.AppendFormat("SmtpProfile SMTPProfileId={0}, ProfileName={1}", this.SMTPProfileId, this.ProfileName);
            oSB.AppendFormat(", SmtpAddress={0}", this.SmtpAddress);
            // n0 adds a group separator, so port 2525 prints as "2,525" under an en-US culture.
            oSB.AppendFormat(", SmtpPort={0:n0}", this.SmtpPort);
            // Null and empty give "(omitted)" and any other value gives "(present)", so the
            // register text is never written.
            oSB.AppendFormat(", SmtpRegister1={0}", ((this.SmtpRegister1 ?? string.Empty).Length > 0 ? "(present)" : "(omitted)"));
            oSB.AppendFormat(", SmtpRegister2={0}", ((this.SmtpRegister2 ?? string.Empty).Length > 0 ? "(present)" : "(omitted)"));
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");

            oSB.AppendFormat("SenderName={0}", this.SenderName);
            oSB.AppendFormat(", SenderAddress={0}", this.SenderAddress);
            oSB.AppendFormat(", ReplyAddress={0}", this.ReplyAddress);
            // Flags is cast to an enum for display; a value with no matching member prints as its
            // number.
            oSB.AppendFormat(", Flags={0}", (MFTEnums.SmtpProfile_Flags)this.Flags);
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");

            oSB.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            oSB.AppendFormat(", AlterUser={0}", this.AlterUser);

            return oSB.ToString();
        }
        #endregion

    }
}
