/*
 * Holds one alert about a source file and a destination file, each named by volume, file and
 * instance numbers, for data contract serialization in which each member's Order fixes its
 * position. ToString renders the fields as indented multi-line text, leaving out a server group
 * whose name is empty. It also includes ClassSize, which estimates the record's size from fixed
 * field costs plus the UTF-8 length of its strings. Each member reads or writes only its own
 * field, so calls need no particular order.
 */
using System;
using System.Text;

namespace JalmeDor
{
    /// <summary>
    /// This class has no Clone method, unlike the other message classes here.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTAlert
    {
        /// <summary>
        /// The data contract serializer writes members in ascending Order and expects them in that
        /// sequence when reading. Renumbering a member therefore changes the wire layout, and a
        /// peer built with the old numbers will not read that member.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=1)]
        public Guid AlertId { get; set; }

        [System.Runtime.Serialization.DataMember(Order=2)]
        public int SourceVolumeId { get; set; }

        [System.Runtime.Serialization.DataMember(Order=3)]
        public Int64 SourceFileId { get; set; }

        [System.Runtime.Serialization.DataMember(Order=4)]
        public Int64 SourceInstanceId { get; set; }

        [System.Runtime.Serialization.DataMember(Order=5)]
        public int DestVolumeId { get; set; }

        [System.Runtime.Serialization.DataMember(Order=6)]
        public Int64 DestFileId { get; set; }

        [System.Runtime.Serialization.DataMember(Order=7)]
        public Int64 DestInstanceId { get; set; }

        [System.Runtime.Serialization.DataMember(Order=8)]
        public SPIStdEnumLib.MFTEnums.Alert_Flags Flags { get; set; }

        [System.Runtime.Serialization.DataMember(Order=9)]
        public Boolean IsResolved { get; set; }

        /// <summary>
        /// A backing field is needed here because the setter normalizes the value before storing
        /// it, which an auto-property cannot do.
        /// </summary>
        private DateTime _EventTime;
        [System.Runtime.Serialization.DataMember(Order=10)]
        public DateTime EventTime
        {
            get { return _EventTime; }
            // SpecifyKind keeps the ticks and changes only the kind tag, so 10:00 Utc is stored as
            // 10:00 Unspecified, not converted.
            set { _EventTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        [System.Runtime.Serialization.DataMember(Order=11)]
        public string ResolvedByUser { get; set; }

        /// <summary>
        /// Being a byte rather than an enum, LastAction prints in ToString as a bare number.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=12)]
        public byte LastAction { get; set; }

        [System.Runtime.Serialization.DataMember(Order=13)]
        public LandaRia.SPIBase.EventSeverity EventSeverity { get; set; }

        [System.Runtime.Serialization.DataMember(Order=14)]
        public LandaRia.SPIBase.EventCategory EventCategory { get; set; }

        [System.Runtime.Serialization.DataMember(Order=15)]
        public SPIStdEnumLib.MFTEnums.AlertFilter_FilterTypes AlertType { get; set; }

        [System.Runtime.Serialization.DataMember(Order=16)]
        public int LastError { get; set; }

        [System.Runtime.Serialization.DataMember(Order=17)]
        public string Message { get; set; }

        /// <summary>
        /// Display information, hold with alert so that alert can be resolved
        /// even if configuration data changes (removed)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=18)]
        public Guid RuleSetId { get; set; }
        [System.Runtime.Serialization.DataMember(Order=19)]
        public string SourceServerName { get; set; }
        [System.Runtime.Serialization.DataMember(Order=20)]
        public string DestServerName { get; set; }
        [System.Runtime.Serialization.DataMember(Order=21)]
        public string SourceRoot { get; set; }
        [System.Runtime.Serialization.DataMember(Order=22)]
        public string DestRoot { get; set; }
        [System.Runtime.Serialization.DataMember(Order=23)]
        public string SubfolderPath { get; set; }

        [System.Runtime.Serialization.DataMember(Order=24)]
        public int DestRootGroupId { get; set; }
        [System.Runtime.Serialization.DataMember(Order=25)]
        public int SourceRootGroupId { get; set; }

        //for GUI use only
        [System.Runtime.Serialization.DataMember(Order=26)]
        public int DbId { get; set; }

        public override string ToString()
        {
            // The 2048-character starting capacity only avoids early regrowth; longer text still
            // works because the builder expands as needed.
            StringBuilder sb = new StringBuilder(1024 * 2);


            sb.AppendFormat("MFTAlert AlertId={0}", AlertId);
            // The n0 format adds group separators from the current culture and no decimals, so
            // 1234567 prints as 1,234,567 under en-US.
            sb.AppendFormat(", SourceVolumeId={0:n0}", SourceVolumeId);
            sb.AppendFormat(", SourceFileId={0:n0}", SourceFileId);
            sb.AppendFormat(", SourceInstanceId={0:n0}", SourceInstanceId);
            sb.AppendFormat(", SourceRootGroupId={0:n0}", SourceRootGroupId);
            // DbId is printed on the first line together with the source identifiers, although it
            // is not one of them.
            sb.AppendFormat(", DbId={0:n0}", DbId);


            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("DestVolumeId={0:n0}", DestVolumeId);
            sb.AppendFormat(", DestFileId={0:n0}", DestFileId);
            sb.AppendFormat(", DestInstanceId={0:n0}", DestInstanceId);
            sb.AppendFormat(", DestRootGroupId={0:n0}", DestRootGroupId);


            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("RuleSetId={0}", RuleSetId);
            sb.AppendFormat(", LastAction={0}", LastAction);
            // Reading ClassSize here re-encodes all seven strings each time ToString runs.
            sb.AppendFormat(", ClassSize={0:n0}", ClassSize);


            // SourceRoot is printed only when SourceServerName is not empty, so a root with no
            // server name never appears in the text.
            if ((SourceServerName ?? string.Empty).Length > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("    ");
                sb.AppendFormat("SourceServerName={0}", SourceServerName);
                sb.AppendFormat(", SourceRoot={0}", SourceRoot);
            }


            // The destination root and the subfolder path are printed only together with a
            // non-empty DestServerName.
            if ((DestServerName ?? string.Empty).Length > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("    ");
                sb.AppendFormat("DestServerName={0}", DestServerName);
                sb.AppendFormat(", DestRoot={0}", DestRoot);
                sb.AppendFormat(", SubfolderPath={0}", SubfolderPath);
            }


            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("IsResolved={0}", IsResolved);
            sb.AppendFormat(", Flags={0}", Flags);
            // EventTime is stored as Unspecified, and ToLocalTime treats an Unspecified time as
            // UTC, so a time that was already local will be shifted here.
            sb.AppendFormat(", EventTime.ToLocalTime={0}", EventTime.ToLocalTime());
            // A null ResolvedByUser is formatted as empty text, so the output shows
            // "ResolvedByUser=" with nothing after it.
            sb.AppendFormat(", ResolvedByUser={0}", ResolvedByUser);


            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("EventSeverity={0}", EventSeverity);
            sb.AppendFormat(", EventCategory={0}", EventCategory);
            sb.AppendFormat(", AlertType={0}", AlertType);
            sb.AppendFormat(", LastError={0}", LastError);


            sb.Append(Environment.NewLine);
            sb.Append("    ");
            // Nothing is appended after Message, so the returned text ends with it and has no
            // trailing newline.
            sb.AppendFormat("Message={0}", Message);


            return sb.ToString();
        }



        /// <summary>
        /// Unlike LockStatus.ClassSize, this value is not cached; it is recomputed on every read,
        /// so it follows later changes to the strings.
        /// </summary>
        public int ClassSize
        {
            get
            {
                // A fixed estimate covers the numeric, Guid and enum fields. The seven strings are
                // then added by their UTF-8 byte count, with null counting as empty; Message "abc"
                // with every other string null gives 180 + 14 + 3 = 197.
                int num = 64 + 24 + 4 + 48 + 8 + 32;


                // GetByteCount counts each character at its UTF-8 width, so "é" adds 2 bytes and
                // "a" adds 1.
                System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
                num += 14 + utf8.GetByteCount(ResolvedByUser + Message + SourceServerName + SourceRoot + DestServerName + DestRoot + SubfolderPath);


                return num;
            }
        }
    }
}
