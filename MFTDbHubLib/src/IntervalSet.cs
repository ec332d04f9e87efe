/*
 * Names a group of Interval rows that share its IntervalSetId. The constructor supplies an empty
 * Intervals set, and ToString prints only the set's own id, name, flags and audit fields, never
 * its child intervals.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LandaRia;
namespace MFTDbHubLib
{
    public class IntervalSet : IIdentifier<Guid>
    {
        // Primary Key
        public Guid IntervalSetId { get; set; }

        public string IntervalSetName { get; set; }
        public int Flags { get; set; }

        public short AlterHubId { get; set; }
        public DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        /// <summary>
        /// Each Interval in this set carries the set's key as its IntervalSetId.
        /// </summary>
        public virtual ICollection<Interval> Intervals { get; set; }

        public IntervalSet()
        {

            // Initialized here so a new set can collect intervals before any are loaded.
            Intervals = new HashSet<Interval>();
        }

        #region IIdentifier
        Guid IIdentifier<Guid>.Id { get => IntervalSetId; set => IntervalSetId = value; }
        #endregion IIdentifier

        public override string ToString()
        {
            StringBuilder s = new StringBuilder(2048);
            s.AppendFormat("IntervalSet IntervalSetId={0}", IntervalSetId);
            s.AppendFormat(", IntervalSetName={0}", IntervalSetName);
            s.AppendFormat(", Flags={0}", Flags);
            s.Append(Environment.NewLine);
            s.Append("    ");
            s.AppendFormat("AlterHubId={0}", AlterHubId);
            s.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            s.AppendFormat(", AlterUser={0}", AlterUser);
            return s.ToString();
        }
    }
}
