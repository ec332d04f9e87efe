/*
 * Holds one file or folder action row keyed by relation id and file id. The row carries an
 * optional parent file, the rule that applied, archive thinning times, and links to child actions,
 * the owning relation job and its history rows. FileActionKeyValue packs the two key fields into a
 * comparable struct, and ToString formats the row for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using JalmeDor;
using static SPIStdEnumLib.SureSyncEnums;

namespace SyncSQLDBLib
{
    /// <summary>
    /// Represents a file operation by a SureSync Job.
    /// </summary>
    public class FileAction
    {
        /// <summary>
        /// Collections start empty, so new rows can be enumerated or added to at once.
        /// </summary>
        public FileAction()
        {
            this.FileActions1 = new HashSet<FileAction>();
            this.FileHistories = new HashSet<FileHistory>();
        }
        public int RelationId { get; set; }
        public long FileId { get; set; }
        public Nullable<long> ParentFileId { get; set; }
        public string FileNameKey { get; set; }
        public string FileName { get; set; }
        public byte Method { get; set; }
        public bool IsFolder { get; set; }
        public bool SaveHistory { get; set; }
        public short RuleNumber { get; set; }
        public int ArchiveVersion { get; set; }
        public Nullable<System.DateTime> NextArchiveThin { get; set; }
        public Nullable<System.DateTime> NextBackupThin { get; set; }
        public int Flags { get; set; }

        public virtual ICollection<FileAction> FileActions1 { get; set; }
        public virtual FileAction FileAction1 { get; set; }
        public virtual RelationJob RelationJob { get; set; }
        public virtual ICollection<FileHistory> FileHistories { get; set; }

        /// <summary>
        /// The key of this record as its own struct.
        /// </summary>
        public FileActionKey FileActionKeyValue { get { 
                // A new key is built on every read, so a key taken earlier does not follow later
                // changes to RelationId or FileId.
                return new FileActionKey() { RelationId = RelationId, FileId = FileId }; } }



        public override string ToString()
        {

            StringBuilder lsb = new StringBuilder(2048);

            lsb.AppendFormat("FileAction RelationId={0:n0}", RelationId);
            lsb.AppendFormat(", FileId={0:n0}", FileId);
            // A null ParentFileId formats as an empty string, leaving "ParentFileId=" with no
            // value.
            lsb.AppendFormat(", ParentFileId={0:n0}", ParentFileId);
            lsb.Append(Environment.NewLine+"    ");

            lsb.AppendFormat("IsFolder={0}", IsFolder);
            lsb.AppendFormat(", FileNameKey={0}", FileNameKey);
            lsb.AppendFormat(", FileName={0}", FileName);
            // Flags and, below, Method are cast to FileTaskRequest.FileActionsFlags and
            // RuleMethods so the log shows enum text.
            lsb.AppendFormat(", Flags={0}", (FileTaskRequest.FileActionsFlags)Flags);
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("Method={0}", (RuleMethods)Method);
            lsb.AppendFormat(", RuleNumber={0:n0}", RuleNumber);
            lsb.AppendFormat(", ArchiveVersion={0:n0}", ArchiveVersion);

            lsb.AppendFormat(", SaveHistory={0}", SaveHistory);


            // Each thin time appears only when set. ToLocalTime treats a value whose Kind is
            // Unspecified as UTC.
            if (NextArchiveThin.HasValue)
            {
                lsb.Append(Environment.NewLine + "    ");
                lsb.AppendFormat("NextArchiveThin.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", Convert.ToDateTime(NextArchiveThin).ToLocalTime());
            }


            if (NextBackupThin.HasValue)
            {
                lsb.Append(Environment.NewLine + "    ");
                lsb.AppendFormat("NextBackupThin.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", Convert.ToDateTime(NextBackupThin).ToLocalTime());
            }


            return lsb.ToString();
        }

        public struct FileActionKey : IComparable<FileActionKey>
        {
            public int RelationId { get; set; }
            public long FileId { get; set; }

            /// <summary>
            /// Orders by RelationId and then by FileId, so (1, 900) sorts before (2, 5), and (2, 5)
            /// sorts before (2, 7). The result is zero only when both fields match.
            /// </summary>
            public int CompareTo(FileActionKey other)
            {
                int lReturn = 0;
                lReturn = RelationId.CompareTo(other.RelationId);
                if (lReturn == 0)
                {
                    lReturn = FileId.CompareTo(other.FileId);
                }

                return lReturn;
            }
        }


    }
}
