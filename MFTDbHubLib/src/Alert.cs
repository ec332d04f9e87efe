/*
 * Alert event recorded against a source and a destination. Each side is identified by volume, file
 * and instance ids plus an optional path, and the alert also carries severity, category, type,
 * error code, resolution state and its rule set. ToString prints a multi-line dump in which the
 * path lines appear only when a path is present.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using LandaRia;
using SPIStdEnumLib;

namespace MFTDbHubLib

{
    public class Alert : IIdentifier<Guid>
    {
        public Guid AlertId { get; set; }
        public Int32 SourceVolumeId { get; set; }
        public Int64 SourceFileId { get; set; }
        public Int64 SourceInstanceId { get; set; }
        public Int32 DestVolumeId { get; set; }
        public Int64 DestFileId { get; set; }
        public Int64 DestInstanceId { get; set; }
        public bool IsResolved { get; set; }
        public DateTime EventTime { get; set; }
        public string ResolvedByUser { get; set; }
        public Int32 LastError { get; set; }
        public Byte EventSeverity { get; set; }
        public Int16 EventCategory { get; set; }
        public Int16 AlertType { get; set; }
        public string Message { get; set; }
        public string SourcePath { get; set; }
        public string DestPath { get; set; }
        public Guid RuleSetId { get; set; }
        public Int32 Flags { get; set; }
        public Int32 DbId { get; set; }
        public Int32 SourceRelPathOffset { get; set; }
        public Int32 DestRelPathOffset { get; set; }

        public virtual RuleSet RuleSet { get; set; }
        Guid IIdentifier<Guid>.Id { get { return AlertId; } set { AlertId = value; } }

        public override string ToString()
        {
            var Lines = new StringBuilder(2048);
            // DbId sits on the first line next to the alert id and the source id triple.
            Lines.AppendFormat("Alert AlertId={0}", AlertId);
            Lines.AppendFormat(", DbId={0}", DbId);
            Lines.AppendFormat(", SourceVolumeId={0:n0}", SourceVolumeId);
            Lines.AppendFormat(", SourceFileId={0:n0}", SourceFileId);
            Lines.AppendFormat(", SourceInstanceId={0:n0}", SourceInstanceId);
            Lines.Append( Environment.NewLine ); Lines.Append("    ");
            Lines.AppendFormat("DestVolumeId={0:n0}", DestVolumeId);
            Lines.AppendFormat(", DestFileId={0:n0}", DestFileId );
            Lines.AppendFormat(", DestInstanceId={0:n0}", DestInstanceId );
            // Coalescing to empty keeps a null path from throwing on Length; a null or empty path
            // skips its whole line, offset included.
            if ( (SourcePath??string.Empty).Length > 0 )
            {
                Lines.Append( Environment.NewLine ); Lines.Append("    ");
                Lines.AppendFormat("SourcePath={0}", SourcePath);
                Lines.AppendFormat(", SourceRelPathOffset={0:n0}", SourceRelPathOffset);
            }
            if ( (DestPath??string.Empty).Length > 0 )
            {
                Lines.Append( Environment.NewLine ); Lines.Append("    ");
                Lines.AppendFormat("DestPath={0}", DestPath);
                Lines.AppendFormat(", DestRelPathOffset={0:n0}", DestRelPathOffset);
            }

            Lines.Append( Environment.NewLine );Lines.Append("    ");
            // EventTime is converted to local time first; ToLocalTime takes an Unspecified Kind as
            // UTC.
            Lines.AppendFormat("EventTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", EventTime.ToLocalTime() );
            // The same argument is formatted twice, in decimal and then hex: 5 prints as "5 0x5"
            // and -1 as "-1 0xffffffff", since x on an Int32 shows its two's-complement bits.
            Lines.AppendFormat(", LastError={0} 0x{0:x}", LastError );
            Lines.AppendFormat(", Flags={0}", (MFTEnums.Alert_Flags)Flags );
            Lines.AppendFormat(", ResolvedByUser={0}", ResolvedByUser);
            Lines.AppendFormat(", RuleSetId={0}", RuleSetId);

            Lines.Append( Environment.NewLine ); Lines.Append("    ");
            Lines.AppendFormat("IsResolved={0}", IsResolved );
            // The severity byte and the Int16 category are cast to SPIBase enums so their names
            // appear instead of numbers.
            Lines.AppendFormat(", EventSeverity={0}", (SPIBase.EventSeverity)EventSeverity);
            Lines.AppendFormat(", EventCategory={0}", (SPIBase.EventCategory)EventCategory);
            // AlertType is shown through the filter-type enum, the same one AlertFilter uses for
            // FilterType, so both fields read through one enum.
            Lines.AppendFormat(", AlertType={0}", (MFTEnums.AlertFilter_FilterTypes)AlertType );

            Lines.Append( Environment.NewLine ); Lines.Append("    ");
            Lines.AppendFormat("Message={0}", Message );

            return Lines.ToString();
        }
    }
}
