/*
 * SMTP profile record with server address and port, two register strings, sender name and address,
 * reply address, flags and change stamps, plus a set of related alert definitions. The constructor
 * starts AlertDefns as an empty set, and the interface Id maps to SMTPProfileId.
 */
using System;
using System.Collections.Generic;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib {
  public partial class SmtpProfile : IIdentifier<System.Guid> {

    public SmtpProfile() {
      AlertDefns = new HashSet<AlertDefn>();
    }

    public System.Guid SMTPProfileId { get; set; }
    public string ProfileName { get; set; }
    public string SmtpAddress { get; set; }
    /// <summary>
    /// ToString never prints SmtpRegister1 or SmtpRegister2 themselves; it only marks each as
    /// present or omitted.
    /// </summary>
    public string SmtpRegister1 { get; set; }
    public string SmtpRegister2 { get; set; }
    public int SmtpPort { get; set; }
    public string SenderName { get; set; }
    public string SenderAddress { get; set; }
    public string ReplyAddress { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual ICollection<AlertDefn> AlertDefns { get; set; }

    #region IIdentifier [for type safety]
    Guid IIdentifier<Guid>.Id {
      get { return SMTPProfileId; }
      set { SMTPProfileId = value; }
    } //Id
    #endregion IIdentifier [for type safety]
  } //class SmtpProfile

} //namespace MFTDbHubLib
