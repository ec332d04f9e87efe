/*
 * Holds one record of file-level values as settable properties: identifiers, folder and file
 * names, source and destination dates, sizes and attributes, archive version counters and flag
 * words. ToString turns them into a multi-line diagnostic text, with a header line followed by
 * lines indented by four spaces. It only reads the properties, so it can be called at any point. A
 * null string property such as FileName or NewFileName prints as empty text, because AppendFormat
 * formats a null argument as an empty string.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Text;
using SPIEnums = SPIStdEnumLib.SPIEnums;
using SureSyncEnums = SPIStdEnumLib.SureSyncEnums;

namespace SyncSQLDBLib
{
    public class Preview
    {
        public int ScheduleId { get; set; }
        public int RelationId { get; set; }
        public int EventId { get; set; }
        public System.Guid SourceRootId { get; set; }
        public System.Guid OrigSourceRootId { get; set; }
        public long FolderId { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Stored as a raw byte. ToString shows it by casting to
        /// JalmeDor.FileTaskRequest.ActionRequests, so a byte that matches no member of that enum
        /// prints as its number.
        /// </summary>
        public byte FileAction { get; set; }
        public byte OrigFileAction { get; set; }
        public System.DateTime SourceModDate { get; set; }
        public int SourceAttr { get; set; }
        public long SourceFileSize { get; set; }
        public System.Guid DestRootId { get; set; }
        public System.Guid OrigDestRootId { get; set; }
        public System.DateTime DestModDate { get; set; }
        public System.DateTime DestCreateDate { get; set; }
        public int DestAttr { get; set; }
        public long DestFileSize { get; set; }
        public short RuleNum { get; set; }
        public int ArchiveFileVerNum { get; set; }
        /// <summary>
        /// Printed in hexadecimal by ToString rather than with digit grouping.
        /// </summary>
        public long USN { get; set; }
        public long FileId { get; set; }
        public long NewFolderId { get; set; }
        public string NewFileName { get; set; }
        public short TriggerRootIdx { get; set; }
        public int ArchiveVerPrior { get; set; }
        public int FileHistoryFlags { get; set; }
        public byte ArchiveType { get; set; }
        public short NumVersions { get; set; }
        public int ArchiveSelVerNum { get; set; }
        public System.DateTime SourceCreateDate { get; set; }
        public int Flags { get; set; }

        /// <summary>
        /// Both navigation properties refer to other Preview instances. They are declared virtual,
        /// so a derived type can override them. ToString never reads them, so printing a record
        /// cannot recurse through linked records.
        /// </summary>
        public virtual Preview Previews1 { get; set; }
        public virtual Preview Preview1 { get; set; }

        public override string ToString()
        {
            // 4096 is only the starting capacity. The builder grows if long file names push the
            // text past it.
            StringBuilder sb = new StringBuilder(4096);
            // "n0" inserts culture-specific group separators and no decimals, so an id of 1234567
            // prints as "1,234,567" under an en-US culture.
            sb.AppendFormat("Preview ScheduleId={0:n0}", this.ScheduleId);
            sb.AppendFormat(", RelationId={0:n0}", this.RelationId);
            sb.AppendFormat(", EventId={0:n0}", this.EventId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("FolderId={0:n0}", this.FolderId);
            sb.AppendFormat(", NewFolderId={0:n0}", this.NewFolderId);
            sb.AppendFormat(", FileName={0}", this.FileName);
            sb.AppendFormat(", NewFileName={0}", this.NewFileName);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("SourceRootId={0}", this.SourceRootId);
            sb.AppendFormat(", OrigSourceRootId={0}", this.OrigSourceRootId);
            sb.AppendFormat(", DestRootId={0}", this.DestRootId);
            sb.AppendFormat(", OrigDestRootId={0}", this.OrigDestRootId);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("FileAction={0}",
                (JalmeDor.FileTaskRequest.ActionRequests)this.FileAction);
            sb.AppendFormat(", OrigFileAction={0}",
                (JalmeDor.FileTaskRequest.ActionRequests)this.OrigFileAction);
            sb.AppendFormat(", RuleNum={0:n0}", this.RuleNum);
            sb.AppendFormat(", FileId={0:n0}", this.FileId);
            sb.AppendFormat(", TriggerRootIdx={0:n0}", this.TriggerRootIdx);

            sb.Append(Environment.NewLine); sb.Append("    ");
            // Dates here are printed as stored, with no time-zone conversion. "HH" is a 24-hour
            // clock, so 3 PM shows as 15:00:00.
            sb.AppendFormat("SourceModDate={0:yyyy-MM-dd HH:mm:ss}", this.SourceModDate);
            sb.AppendFormat(", SourceCreateDate={0:yyyy-MM-dd HH:mm:ss}", this.SourceCreateDate);
            // FileAttributes is a flags enum, so a combined value prints as member names. For
            // example, 0x21 prints as "ReadOnly, Archive", and bits with no name make the whole
            // value print as a number.
            sb.AppendFormat(", SourceAttr={0}",
                (System.IO.FileAttributes)this.SourceAttr);
            sb.AppendFormat(", SourceFileSize={0:n0}", this.SourceFileSize);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("DestModDate={0:yyyy-MM-dd HH:mm:ss}", this.DestModDate);
            sb.AppendFormat(", DestCreateDate={0:yyyy-MM-dd HH:mm:ss}", this.DestCreateDate);
            sb.AppendFormat(", DestAttr={0}",
                (System.IO.FileAttributes)this.DestAttr);
            sb.AppendFormat(", DestFileSize={0:n0}", this.DestFileSize);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("ArchiveType={0}",
                (SPIEnums.ArchInternalTypes)this.ArchiveType);
            sb.AppendFormat(", ArchiveFileVerNum={0:n0}", this.ArchiveFileVerNum);
            sb.AppendFormat(", ArchiveSelVerNum={0:n0}", this.ArchiveSelVerNum);
            sb.AppendFormat(", ArchiveVerPrior={0:n0}", this.ArchiveVerPrior);
            sb.AppendFormat(", NumVersions={0:n0}", this.NumVersions);

            sb.Append(Environment.NewLine); sb.Append("    ");
            // "x" gives lowercase hex without padding, so 6699 prints as "0x1a2b". A negative long
            // prints as its 16-digit two's-complement form.
            sb.AppendFormat("USN=0x{0:x}", this.USN);
            sb.AppendFormat(", FileHistoryFlags={0}",
                (JalmeDor.ActionPath.FileHistoryFlags)this.FileHistoryFlags);
            // Flags is printed as a plain decimal int, not decoded through any enum.
            sb.AppendFormat(", Flags={0}", this.Flags);

            return sb.ToString();
        }
    }

}
