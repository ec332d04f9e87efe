/*
 * Defines a named alert: the addresses to notify, the SMTP profile to send through, and a set of
 * AlertFilter rows that each point back by AlertDefnId. ToString prints the scalar fields over
 * three lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{
  public class AlertDefn
  {
    public AlertDefn()
    {
      // The filter set starts empty, not null, so filters can be added straight away.
      AlertFilters = new HashSet<AlertFilter>();
    }
    public System.Guid AlertDefnId { get; set; }
    public string AlertName { get; set; }
    public string AlertAddresses { get; set; }
    /// <summary>
    /// Key of the SmtpProfile navigation below; ToString prints this id, not the profile.
    /// </summary>
    public System.Guid SMTPProfileId { get; set; }
    public int Flags { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual SmtpProfile SmtpProfile { get; set; }

    public virtual ICollection<AlertFilter> AlertFilters { get; set; }

    public override string ToString()
    {
      StringBuilder sbReturn = new StringBuilder(2048);
      sbReturn.AppendFormat("AlertDefn AlertDefnId={0}, AlertName={1}", AlertDefnId, AlertName);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("AlertAddresses={0}", AlertAddresses);
      sbReturn.AppendFormat(", SMTPProfileId={0}", SMTPProfileId);
      sbReturn.AppendFormat(", Flags={0}", (MFTEnums.AlertDefn_Flags)Flags);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sbReturn.AppendFormat(", AlterUser={0}", AlterUser);
      return sbReturn.ToString();
    }
  }
}
