/*
 * Named alert definition holding a delivery address, an SMTP profile id with its profile link,
 * flags and audit fields, plus the set of filters that belong to it. ToString writes a three-line
 * log dump.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LandaRia;
using SPIStdEnumLib;

namespace MFTDbHubLib

{
    public class AlertDefn : IIdentifier<Guid>
    {
        public AlertDefn()
        {
            // An empty set on construction means AlertFilters can be enumerated or added to
            // without a null check.
            AlertFilters = new HashSet<AlertFilter>();
        }

        public Guid AlertDefnId { get; set; }
        public string AlertName { get; set; }
        public string AlertAddress { get; set; }
        public Guid SMTPProfileId { get; set; }
        public int Flags { get; set; }
        public Int16 AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual SmtpProfile SmtpProfile { get; set; }
        public virtual ICollection<AlertFilter> AlertFilters { get; set; }
        /// <summary>
        /// Id maps straight onto AlertDefnId.
        /// </summary>
        Guid IIdentifier<Guid>.Id { get { return AlertDefnId; } set { AlertDefnId = value; } }

        public override string ToString()
        {
            var Lines = new StringBuilder(2048);

            Lines.AppendFormat("AlertDefn AlertDefnId={0}, AlertName={1}", AlertDefnId, AlertName);

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            Lines.AppendFormat("AlertAddress={0}", AlertAddress);
            Lines.AppendFormat(", SMTPProfileId={0}", SMTPProfileId);
            // Flags are cast to the definition's flag enum so the dump shows its text instead of
            // the raw int.
            Lines.AppendFormat(", Flags={0}", (MFTEnums.AlertDefn_Flags)Flags);

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            Lines.AppendFormat("AlterHubId={0}", AlterHubId);
            Lines.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            Lines.AppendFormat(", AlterUser={0}", AlterUser);

            return Lines.ToString();
        }
    }
}
