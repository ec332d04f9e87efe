/*
 * Attaches one file-size threshold with a priority adjustment and flags to the Interval named by
 * IntervalId. It exposes IntervalSizeId as the generic Id through IIdentifier<Guid>. ToString
 * prints keys, filter values, decoded flags and audit fields over three lines.
 */
using System;
using System.Text;
using LandaRia;
using SPIStdEnumLib;
namespace MFTDbHubLib
{
    public class IntervalSizeFilter : IIdentifier<Guid>
    {
        // Primary Key
        public Guid IntervalSizeId { get; set; }
        // Parent Key
        public Guid IntervalId { get; set; }

        public float FilterFileSize { get; set; }
        public short PriorityAdjust { get; set; }
        public int Flags { get; set; }

        public short AlterHubId { get; set; }
        public DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        // navigation properties
        public virtual Interval Interval { get; set; }

        #region IIdentifier
        /// <summary>
        /// Explicit implementation: Id reads and writes IntervalSizeId, so code written against the
        /// interface reaches the same key.
        /// </summary>
        Guid IIdentifier<Guid>.Id { get => IntervalSizeId; set => IntervalSizeId = value; }
        #endregion IIdentifier

        public override string ToString()
        {
            StringBuilder s = new StringBuilder(2048);
            s.AppendFormat("IntervalSizeFilter IntervalSizeId={0}, IntervalId={1}", IntervalSizeId, IntervalId);
            s.Append(Environment.NewLine);
            s.Append("    ");
            // "n0" rounds the float size, so fractional values do not show.
            s.AppendFormat("FilterFileSize={0:n0}", FilterFileSize);
            s.AppendFormat(", PriorityAdjust={0:n0}", PriorityAdjust);
            // The cast prints flag names from IntervalSizeFilter_Flags; undefined bits appear as a
            // number.
            s.AppendFormat(", Flags={0}", (SPIStdEnumLib.MFTEnums.IntervalSizeFilter_Flags)Flags);
            s.Append(Environment.NewLine);
            s.Append("    ");
            s.AppendFormat("AlterHubId={0}", AlterHubId);
            s.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            s.AppendFormat(", AlterUser={0}", AlterUser);
            return s.ToString();
        }
    }
}
