/*
 * Records one file-system change event with its USN values, file reference numbers, reason code,
 * attributes, dates, security bytes and any exception data, plus the relation, root and rule
 * indexes that route it. The four date setters strip the DateTimeKind, so stored dates carry no
 * time-zone marking. Clone copies the mutable parts, so the four-argument overload can reroute a
 * copy without touching the original. ClassSize computes a memory estimate once and caches it.
 * ToString spreads the event over several lines and adds the volume details only when VolumeId is
 * set.
 */
using SPIStdEnumLib;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Text;

namespace JalmeDor
    {
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    [Serializable()]
    public class MonitorEvent
        {
        /// <summary>
        /// The low four values are independent bits, while ScanReason masks bits 16 to 23 and the
        /// Scan values inside it share bits. For example, ScanFRNNotFound 0xC0000 contains both
        /// ScanOptimize 0x40000 and ScanRequested 0x80000. Read a reason as Flags &amp; ScanReason
        /// and compare for equality rather than testing single bits.
        /// </summary>
        [Flags]
        public enum EventFlags
            {
            None = 0x00000000,
            DoNotProcess = 0x00000001,
            FileLockHeld = 0x00000002,
            USNStopFound = 0x00000004,
            PossiblePathChange = 0x00000008,
            ScanReason = 0xFF0000,
            ScanOptimize = 0x040000,
            ScanRequested = 0x080000,
            ScanJrnlSmall = 0xb0000,
            ScanFRNNotFound = 0xc0000,
            ScanLargeJrnl = 0xD00000,
            ScanBadUSN = 0xE00000,
            ScanNewJrnl =  0xF00000
            }

        /// <summary>
        /// Zero means ClassSize has not been computed yet.
        /// </summary>
        private int _ClassSize = 0;

        /// <summary>
        /// These fields are initialized directly, not through the setters, so the defaults keep
        /// DBDateZero's own Kind.
        /// </summary>
        private DateTime _ModificationDate = LandaRia.SPIBase.DBDateZero;
        private DateTime _FileCreationDate = LandaRia.SPIBase.DBDateZero;
        private DateTime _ArchiveCreateDate = LandaRia.SPIBase.DBDateZero;
        private DateTime _ArchiveEventDate = LandaRia.SPIBase.DBDateZero;

        [DataMember(Order=1)]
        public int RelationId { get; set; }
        [DataMember(Order = 2)]
        public int RootIndex { get; set; }
        [DataMember(Order=3)]
        public string Subfolder { get; set; }
        [DataMember(Order=4)]
        public string FileName { get; set; }
        [DataMember(Order=5)]
        public int RuleIndex { get; set; }
        [DataMember(Order=6)]
        public Int64 USN { get; set; }
        [DataMember(Order=7)]
        public Int64 NextUSN { get; set; }
        [DataMember(Order=8)]
        public FRN FRN { get; set; }
        [DataMember(Order=9)]
        public Int64 EventTimestamp { get; set; }
        [DataMember(Order = 10)]
        public SPIEnums.USN_ReasonCodes USN_ReasonCode { get; set; }
        [DataMember(Order = 11)]
        public WinAPIs.FileAttributes FileAttributes { get; set; }
        /// <summary>
        /// Not a data member: it reinterprets the stored WinAPIs value as System.IO.FileAttributes
        /// by numeric value, and writes back the same way.
        /// </summary>
        public System.IO.FileAttributes FileIOAttributes
            {
            get
                {
                return (System.IO.FileAttributes)FileAttributes;
                }
            set
                {
                FileAttributes = (WinAPIs.FileAttributes)value;
                }
            }
        [DataMember(Order = 12)]
        public EventFlags Flags { get; set; }
        [DataMember(Order = 13)]
        public Int64 VolumeId { get; set; }
        [DataMember(Order = 14)]
        public DateTime ModificationDate
            {
            get { return _ModificationDate; }
            // SpecifyKind keeps the ticks and clears the Kind, so a UTC or local value is stored
            // with the same clock time, marked Unspecified.
            set { _ModificationDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
            }
        [DataMember(Order = 15)]
        public DateTime FileCreationDate
            {
            get { return _FileCreationDate; }
            set { _FileCreationDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
            }
        [DataMember(Order = 16)]
        public int SecurityError { get; set; }
        [DataMember(Order = 17)]
        public byte[] Security { get; set; }
        [DataMember(Order = 18)]
        public Int64 FileSize { get; set; }
        [DataMember(Order = 19)]
        public MELRADEXExceptionData MELRADEXEx { get; set; }
        [DataMember(Order=20)]
        public string AccessedBy { get; set; }
        [DataMember(Order=21)]
        public byte[] ArchiveSecurity { get; set; }
        [DataMember(Order=22)]
        public DateTime ArchiveCreateDate
            {
            get { return _ArchiveCreateDate; }
            set { _ArchiveCreateDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
            }
        [DataMember(Order=23)]
        public DateTime ArchiveEventDate
            {
            get { return _ArchiveEventDate; }
            set { _ArchiveEventDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
            }
        [DataMember(Order=24)]
        public Int64 JournalEndUSN { get; set; }
        [DataMember(Order=25)]
        public FRN ParentFRN { get; set; }
        /// <summary>
        /// A public field rather than a property, but still serialized through its DataMember.
        /// </summary>
        [DataMember(Order=26)]
        public int ReadJournalCount = 0;
        [DataMember(Order=27)]
        public string NewRelativePath { get; set; }


        public override string ToString()
            {
            StringBuilder SB = new StringBuilder(4096);
            SB.Append("MonitorEvent ");
            SB.AppendFormat("RelationId={0}, RootIndex={1}, ClassSize={2:n0}", RelationId, RootIndex, ClassSize);

            SB.Append(Environment.NewLine);
            SB.Append("    ");
            SB.AppendFormat("Subfolder={0}", Subfolder);
            SB.AppendFormat(", FileName={0}", FileName);
            SB.AppendFormat(", NewRelativePath={0}", NewRelativePath);

            SB.Append(Environment.NewLine);
            SB.Append("    ");
            SB.AppendFormat("USN=0x{0:x}, NextUSN=0x{1:x}, JournalEndUSN=0x{2:x}", USN, NextUSN, JournalEndUSN);
            SB.AppendFormat(", ReadJournalCount={0:n0}", ReadJournalCount);

            SB.Append(Environment.NewLine);
            SB.Append("    ");
            // FRN and ParentFRN are formatted by their own ToString; the parent's text is prefixed
            // with "Parent".
            SB.AppendFormat("{0}, Parent{1}", FRN.ToString(), ParentFRN.ToString());

            SB.Append(Environment.NewLine);
            SB.Append("    ");
            SB.AppendFormat("RuleIndex={0}, FileIOAttributes={1}", RuleIndex, FileIOAttributes.ToString());

            SB.Append(Environment.NewLine);
            SB.Append("    ");
            // EventTimestamp is read as a Windows file time, and FromFileTime converts it to local
            // time, which matches the label.
            SB.AppendFormat("EventTimestamp.ToLocalTime={0:yyyy-MM-dd HH:mm:ss.fff}, Flags={1}", DateTime.FromFileTime(EventTimestamp), Flags.ToString());
            SB.AppendFormat(", AccessedBy={0}", AccessedBy);

            SB.Append(Environment.NewLine);
            SB.Append("    ");
            SB.AppendFormat("USN_ReasonCode={0}", USN_ReasonCode.ToString());

            SB.Append(Environment.NewLine);
            SB.Append("    ");
            if (ArchiveSecurity != null)
                {
                SB.AppendFormat("ArchiveSecurity.Length={0:n0}", ArchiveSecurity.Length);
                }
            else
                {
                SB.Append("ArchiveSecurity=(none)");
                }
            // These dates print as stored, with no time-zone conversion.
            SB.AppendFormat(", ArchiveCreateDate={0:yyyy-MM-dd HH:mm:ss}", ArchiveCreateDate);
            SB.AppendFormat(", ArchiveEventDate={0:yyyy-MM-dd HH:mm:ss}", ArchiveEventDate);
            
            // The block with volume, dates, size and security appears only when VolumeId is
            // nonzero.
            if (VolumeId != 0)
                {
                SB.Append(Environment.NewLine);
                SB.Append("    ");
                // FFF drops trailing zeros in the fraction, so .500 prints as .5, and it drops the
                // decimal point entirely when the fraction is zero.
                SB.AppendFormat("VolumeId={0:n0}, ModificationDate={1:yyyy-MM-dd HH:mm:ss.FFF}, FileCreationDate={2:yyyy-MM-dd HH:mm:ss.FFF}", VolumeId, ModificationDate, FileCreationDate);
                SB.Append(Environment.NewLine);
                SB.Append("    ");
                SB.AppendFormat("FileSize={0:n0}, SecurityError=0x{1:x}", FileSize, SecurityError);
                if (Security != null)
                    {
                    SB.AppendFormat(", Security.Length={0:n0}", Security.Length);
                    }
                else
                    {
                    SB.Append(", Security=(none)");
                    }
                }
            
            if (MELRADEXEx != null)
                {
                SB.Append(Environment.NewLine);
                SB.Append(MELRADEXEx.ToString(4));
                }
            return SB.ToString();
            }

        /// <summary>
        /// Builds on Clone, then replaces the four routing values; a ClassSize cached before
        /// cloning still reflects the original Subfolder.
        /// </summary>
        public MonitorEvent Clone(int RelationId, int RootIndex, string Subfolder, int RuleIndex)
            {
            MonitorEvent CloneInstance = Clone();
            CloneInstance.RelationId = RelationId;
            CloneInstance.RootIndex = RootIndex;
            CloneInstance.Subfolder = Subfolder;
            CloneInstance.RuleIndex = RuleIndex;
            return CloneInstance;
            }
        /// <summary>
        /// Copies FRN, Security and MELRADEXEx. ParentFRN, ArchiveSecurity and the cached ClassSize
        /// are taken over from the original as they are.
        /// </summary>
        public MonitorEvent Clone()
            {
            MonitorEvent CloneInstance = null;
            CloneInstance = (MonitorEvent)MemberwiseClone();
            // Only FRN1 and FRN2 are carried into the new FRN.
            CloneInstance.FRN = new FRN() { FRN1 = this.FRN.FRN1, FRN2 = this.FRN.FRN2 };
            if (Security != null)
                {
                // GetUpperBound(0) + 1 equals Length for this zero-based array, so the copy has
                // the same size.
                CloneInstance.Security = new byte[Security.GetUpperBound(0) + 1];
                Array.Copy(Security, CloneInstance.Security, Security.Length);
                }
            if (MELRADEXEx != null)
                {
                CloneInstance.MELRADEXEx = MELRADEXEx.Clone();
                }
            return CloneInstance;
            }

        public int ClassSize
            {
            get
                {
                // Cached on the first read. The fixed part alone is 179, so the cache never stays
                // zero, and later changes to the strings or Security do not update it.
                if (_ClassSize == 0)
                    {
                    _ClassSize = 35;                // Bools and ints.
                    _ClassSize += 56;
                    _ClassSize += 16;               // Longlongs
                    _ClassSize += 72;
                    UTF8Encoding u8 = new UTF8Encoding();
                    // Null strings concatenate as empty. Example: Subfolder "A", FileName "b.txt",
                    // the other two null and a 20-byte Security gives 179 + 8 + 6 = 193, then + 20
                    // = 213.
                    _ClassSize += 8 + u8.GetByteCount(Subfolder + FileName + AccessedBy + NewRelativePath);
                    if (Security != null)
                        {
                        _ClassSize += Security.Length;
                        }
                    }
                return _ClassSize;
                }
            }
        }
    }
