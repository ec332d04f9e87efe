/*
 * Carries a pending-activity reply: four optional status lists, a flags value and optional
 * exception data, all marked as data contract members so they cross the wire, plus a plain
 * exception field that stays local. ToString turns the object into a multi-line log dump, writing
 * each list only when it has entries and printing every entry through its own ToString. The lists
 * are written in the reverse of their declaration order, rule set groups first and file statuses
 * last, with exception data at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;

using LandaRia;
namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class PendingActivityResponse
    {
        #region Enums


        /// <summary>
        /// IncompleteResponse tells the caller the lists do not hold all the matching records.
        /// </summary>
        [Flags]
        public enum ResponseFlags
        {
            None = 0x00,
            IncompleteResponse = 0x01
        }
        #endregion Enums

        #region Properties
        /// <summary>
        /// Order values fix the serialization order; 1 and 3 are unused, and renumbering would
        /// change the member order that other readers of this contract expect.
        /// </summary>
        [DataMember(Order = 2)]
        public ResponseFlags Flags { get; set; }
        [DataMember(Order = 4)]
        public List<MFTFileStatus> FileStatusList { get; set; }
        [DataMember(Order = 5)]
        public List<MFTJobStatistics> JobStatisticsList { get; set; }
        [DataMember(Order = 6)]
        public List<MFTRootStats> RootStatusList { get; set; }
        [DataMember(Order = 7)]
        public List<MFTRuleSetGroupStatus> RuleSetGroupStatusList { get; set; }
        [DataMember(Order = 8)]
        public MELRADEXExceptionData MELRADEXExData { get; set; }

        /// <summary>
        /// Not a data member, so it is never serialized; only MELRADEXExData crosses the wire.
        /// </summary>
        public SPIException MELRADEXEx;

        #endregion

        #region Methods

        public override string ToString()
        {
            // 4096 is only the starting capacity; the builder grows as needed for long lists.
            StringBuilder SB = new StringBuilder(4096);
            // The log header reads "DisconnectRequest", not this type's name, so search logs for
            // that label.
            SB.AppendFormat("{0} ", "DisconnectRequest" );

            SB.AppendFormat("Flags={0}", Flags);
            // A null or empty list is skipped entirely, so no header line appears for it; for
            // example, with only two root entries the dump is the flags line, the RootStatusList
            // header and two item lines.
            if (RuleSetGroupStatusList != null && RuleSetGroupStatusList.Count > 0)
            {
                SB.Append(Environment.NewLine);
                // The opening parenthesis is never closed in the output, e.g. "RootStatusList: (3
                // items".
                SB.AppendFormat("RuleSetGroupStatusList: ({0:n0} items", RuleSetGroupStatusList.Count);
                foreach (var Status in RuleSetGroupStatusList)
                {
                    SB.Append(Environment.NewLine);
                    // A null entry in the list would throw here, since ToString is called on each
                    // item directly.
                    SB.Append(Status.ToString());
                }
            }
            if (RootStatusList != null && RootStatusList.Count > 0)
            {
                SB.Append(Environment.NewLine);
                SB.AppendFormat("RootStatusList: ({0:n0} items", RootStatusList.Count);
                foreach (var Status in RootStatusList)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(Status.ToString());
                }
            }
            if (JobStatisticsList != null && JobStatisticsList.Count > 0)
            {
                SB.Append(Environment.NewLine);
                SB.AppendFormat("JobStatisticsList: ({0:n0} items", JobStatisticsList.Count);
                foreach (var Status in JobStatisticsList)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(Status.ToString());
                }
            }
            if (FileStatusList != null && FileStatusList.Count > 0)
            {
                SB.Append(Environment.NewLine);
                SB.AppendFormat("FileStatusList: ({0:n0} items", FileStatusList.Count);
                foreach (var Status in FileStatusList)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(Status.ToString());
                }
            }
            // Exception data is appended last, after every list.
            if (MELRADEXExData != null)
            {
                SB.Append(Environment.NewLine);
                // The argument 4 is passed on to the exception data's own ToString overload.
                SB.Append(MELRADEXExData.ToString(4));
            }

            return SB.ToString();
        }
        #endregion
    }
}
