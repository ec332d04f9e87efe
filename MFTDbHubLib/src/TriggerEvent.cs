/*
 * Holds one trigger event record: its key, its owning group's key, two generic Guid and long
 * reference ids, timing, signaled state, type, flags and audit fields, plus a navigation property
 * to its TriggerEventGroup. The class implements IIdentifier<Guid> explicitly, so generic code
 * reaches TriggerEventId through Id. ToString builds a multi-line dump that converts the three
 * event times to local time but prints AlterDate as stored.
 */
using MFTDbHistoryLib;
using System;
using System.Data.Entity;
using System.Linq;
using System.Text;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib
{
    public class TriggerEvent : IIdentifier<Guid>
    {
        #region <<< Public Properties >>>

        public Guid TriggerEventId { get; set; }
        /// <summary>
        /// Same name and type as TriggerEventGroup's key property, so it holds the id of the group
        /// reached through TriggerEventGroup.
        /// </summary>
        public Guid TriggerEventGroupId { get; set; }
        public Guid GuidId1 { get; set; }
        public Guid GuidId2 { get; set; }
        public long BigIntId1 { get; set; }
        public long BigIntId2 { get; set; }

        public DateTime TriggerStartTime { get; set; }
        public DateTime TriggeredTime { get; set; }
        public DateTime FilterDate { get; set; }
        public bool IsSignaled { get; set; }
        public short TriggerEventType { get; set; }
        public string EventDescription { get; set; }

        /// <summary>
        /// Stored as a plain int; ToString casts it to TriggerEvent_Flags so named bits show
        /// instead of a number.
        /// </summary>
        public Int32 Flags { get; set; }

        public short AlterHubId { get; set; }
        public DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }


        #endregion


        #region <<< Virtual Repository Mapping Properties >>>
        public virtual TriggerEventGroup TriggerEventGroup { get; set; }
        #endregion

        /// <summary>
        /// Explicit implementation, so Id is visible only through an IIdentifier&lt;Guid&gt;
        /// reference; setting it overwrites TriggerEventId.
        /// </summary>
        Guid IIdentifier<Guid>.Id { get => TriggerEventId; set => TriggerEventId = value; }

        public override string ToString()
        {
            // 2048 only presizes the buffer; longer text still grows it.
            var sb = new StringBuilder(2048);
            sb.AppendFormat("TriggerEvent TriggerEventId={0}", TriggerEventId);
            sb.AppendFormat(", TriggerEventGroupId={0}", TriggerEventGroupId);
            sb.AppendFormat(", EventDescription={0}", EventDescription);

            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("GuidId1={0}", GuidId1);
            sb.AppendFormat(", GuidId2={0}", GuidId2);
            // The n0 format adds group separators in the current culture, e.g. 1234567 prints as
            // 1,234,567 under en-US.
            sb.AppendFormat(", BigIntId1={0:n0}", BigIntId1);
            sb.AppendFormat(", BigIntId2={0:n0}", BigIntId2);

            sb.Append(Environment.NewLine);
            sb.Append("    ");
            // ToLocalTime converts Utc and Unspecified values as if UTC and leaves Local values
            // unchanged, so the printed time depends on each value's Kind.
            sb.AppendFormat("TriggerStartTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}"
                , TriggerStartTime.ToLocalTime());
            sb.AppendFormat(", TriggeredTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}"
                , TriggeredTime.ToLocalTime());
            sb.AppendFormat(", FilterDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}"
                , FilterDate.ToLocalTime());

            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("IsSignaled={0}", IsSignaled);
            sb.AppendFormat(", TriggerEventType={0}", TriggerEventType);

            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("Flags={0}", (TriggerEvent_Flags)Flags);
            sb.AppendFormat(", AlterHubId={0:n0}", AlterHubId);
            // Unlike the three times above, AlterDate is formatted without ToLocalTime.
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            sb.AppendFormat(", AlterUser={0}", AlterUser);

            return sb.ToString();
        }

    }
}
