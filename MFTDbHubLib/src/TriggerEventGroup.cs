/*
 * Holds one named group that owns TriggerEvent and Trigger records through two navigation
 * collections, along with flags and audit fields. The constructor seeds both collections with
 * empty HashSets, so items can be added to a new group without a null check. Id maps explicitly to
 * TriggerEventGroupId, and ToString gives a two-line summary.
 */
using MFTDbHistoryLib;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib
{
    public class TriggerEventGroup : IIdentifier<Guid>
    {
        public TriggerEventGroup()
        {
            // TriggerEvent does not override Equals, so this set compares by reference: adding the
            // same instance twice keeps one entry, but two instances with the same TriggerEventId
            // both stay.
            TriggerEvents = new HashSet<TriggerEvent>();
            Triggers = new HashSet<Trigger>();
        }

        #region <<< Public Properties >>>

        public Guid TriggerEventGroupId { get; set; }

        public string GroupName { get; set; }
        public string GroupDescription { get; set; }

        public Int32 Flags { get; set; }

        public short AlterHubId { get; set; }
        public DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        #endregion


        #region <<< Virtual Repository Mapping Properties >>>
        public virtual ICollection<TriggerEvent> TriggerEvents { get; set; }
        public virtual ICollection<Trigger> Triggers { get; set; }
        #endregion

        Guid IIdentifier<Guid>.Id { get => TriggerEventGroupId; set => TriggerEventGroupId = value; }

        public override string ToString()
        {
            var sb = new StringBuilder(2048);
            sb.AppendFormat("TriggerEventGroup GroupName={0}", GroupName);
            sb.AppendFormat(", GroupDescription={0}", GroupDescription);
            sb.AppendFormat(", TriggerEventGroupId={0}", TriggerEventGroupId);

            sb.Append(Environment.NewLine);
            sb.Append("    ");
            // Flags is cast to TriggerEventGroup_Flags for display only; the stored int is
            // unchanged.
            sb.AppendFormat("Flags={0}", (TriggerEventGroup_Flags)Flags);
            sb.AppendFormat(", AlterHubId={0:n0}", AlterHubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            sb.AppendFormat(", AlterUser={0}", AlterUser);

            return sb.ToString();
        }
    }
}
