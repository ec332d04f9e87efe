/*
 * Holds the serialized state of one subfolder under a rule set: its flags, record number, queued
 * actions, alert count, delay reason, scan time, root path ids, volume and retry count. The data
 * contract members carry explicit Order values, and a peer must match the contract namespace, not
 * the C# namespace, to read them. SubfolderUpper, ToString and ClassSize are all derived on demand
 * from the stored members. Clone deep-copies the queued actions and shares everything else with
 * the original.
 */
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
    {
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTSubfolderStatus
        {
        /// <summary>
        /// Each value is a single bit, so several can be set at once and tested with a bitwise AND;
        /// None is the empty set.
        /// </summary>
        [Flags]
        public enum MFTSubfolderStatus_Flags
            {
            None = 0x00000000,
            IsFolder = 0x00000001,
            InArchiveRoot = 0x00000002,
            InBackupRoot = 0x00000004,
            FileExists = 0x00000008,
            StateScanRequest = 0x00000010,
            ScanSubfolders = 0x00000020
            }

        /// <summary>
        /// Cache for SubfolderUpper; null means it has not been computed yet.
        /// </summary>
        private string _SubfolderUpper = null;

        [DataMember(Order = 1)]
        public Guid RuleSetId { get; set; }
        [DataMember(Order = 2)]
        public string Subfolder { get; set; }
        public string SubfolderUpper
          {
          get
            {
            // The value is computed once, on the first read, and then kept, so a later change to
            // Subfolder does not refresh it; Subfolder must be non-null at that first read or
            // ToUpperInvariant throws.
            if (_SubfolderUpper == null)
              {
              _SubfolderUpper = Subfolder.ToUpperInvariant();
              }
            return _SubfolderUpper;
            }
          }
        [DataMember(Order = 3)]
        public MFTSubfolderStatus_Flags Flags { get; set; }
        [DataMember(Order = 4)]
        public int RecordNumber { get; set; }
        [DataMember(Order = 5)]
        public MFTActionsQueued ActionsQueued { get; set; }
        [DataMember(Order = 6)]
        public int UnresolvedAlerts { get; set; }
        [DataMember(Order = 7)]
        public string DelayReason { get; set; }
        /// <summary>
        /// Starts at the shared DBDateZero value, which ToString treats as no scan time set.
        /// </summary>
        [DataMember(Order = 8)]
        public DateTime WhenToScan { get; set; } = LandaRia.SPIBase.DBDateZero;
        [DataMember(Order = 9)]
        public List<Guid> RootPathIdList { get; set; }
        [DataMember(Order = 10)]
        public int VolumeId { get; set; }
        [DataMember(Order = 11)]
        public int Retries { get; set; }

        public override string ToString()
            {
            StringBuilder SB = new StringBuilder(2048);
            // Values are written in the order RuleSetId, flags, alerts, record number, size, then
            // subfolder details on an indented second line.
            SB.AppendFormat("MFTSubfolderStatus RuleSetId={0}", RuleSetId);
            SB.AppendFormat(", Flags={0}", Flags);
            SB.AppendFormat(", UnresolvedAlerts={0:n0}", UnresolvedAlerts);
            SB.AppendFormat(", RecordNumber={0:n0}", RecordNumber);
            SB.AppendFormat(", ClassSize={0:n0}", ClassSize);
            SB.Append(Environment.NewLine);
            SB.Append("    ");
            SB.AppendFormat("Subfolder={0}", Subfolder);
            SB.AppendFormat(", DelayReason={0}", DelayReason);
            SB.AppendFormat(", Retries={0:n0}", Retries);
            if (WhenToScan != LandaRia.SPIBase.DBDateZero)
                {
                SB.AppendFormat(", WhenToScan.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", WhenToScan.ToLocalTime());
                }
            if (RootPathIdList != null && RootPathIdList.Count > 0)
                {
                SB.Append(Environment.NewLine);
                SB.Append("    RootPathIdList=");
                foreach (Guid CRootPathId in RootPathIdList)
                    {
                    SB.AppendFormat("{0}, ", CRootPathId);
                    }
                // Each id is followed by ", ", so trimming two characters removes only the last
                // separator: two ids give "A, B, " and then "A, B".
                if (SB.Length > 1)
                    {
                    SB.Length -= 2;
                    }
                }
            if (ActionsQueued != null)
                {
                SB.Append(Environment.NewLine);
                SB.Append(ActionsQueued.ToString(4));
                }
            return SB.ToString();
            }

        /// <summary>
        /// Recomputed on every read rather than cached. Example with no root path ids, Subfolder
        /// "Data", DelayReason null and no queued actions: 12+24+8+16 = 60, then 2 plus 4 UTF-8
        /// bytes gives 66.
        /// </summary>
        public int ClassSize
            {
            get
                {
                int ClassSize = 0;
                ClassSize = 12;  // Class Overhead
                ClassSize += (8 * 3);  // DateTimes
                ClassSize += 8;
                ClassSize += (4 * 4);
                if (RootPathIdList != null)
                    {
                    ClassSize += (16 * RootPathIdList.Count);
                    }
                UTF8Encoding u8 = new UTF8Encoding();
                // String concatenation treats null as empty, so either text may be null here; if
                // both are null only the 2 is added.
                ClassSize += 2 + u8.GetByteCount(Subfolder + DelayReason);
                if (ActionsQueued != null)
                    {
                    ClassSize += ActionsQueued.ClassSize;
                    }
                return ClassSize;
                }
            }
        public MFTSubfolderStatus Clone()
            {
            MFTSubfolderStatus MemberClone = null;
            // MemberwiseClone shares the RootPathIdList instance with the original and carries
            // over the cached SubfolderUpper; only ActionsQueued is replaced, by its own Clone.
            MemberClone = (MFTSubfolderStatus)MemberwiseClone();
            if (ActionsQueued != null)
                {
                MemberClone.ActionsQueued = ActionsQueued.Clone();
                }
            return MemberClone;
            }
        }
    }
