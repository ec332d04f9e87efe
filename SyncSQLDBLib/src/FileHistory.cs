/*
 * Holds one history row for a file action, keyed by relation, file id and root path. It records
 * the current and original actions, dates and attributes, and the file size. FileHistoryKeyValue
 * packs the three key fields into a comparable struct, and ToString prints every field on indented
 * lines for logging.
 */
using System;
using System.Linq;
using System.Text;

using static SPIStdEnumLib.SureSyncEnums;
using JalmeDor;

namespace SyncSQLDBLib
{
    /// <summary>
    /// A log of file actions that are performed by SureSync.
    /// </summary>
    public class FileHistory
    {
        public int RelationId { get; set; }
        public long FileId { get; set; }
        public System.Guid RootPathId { get; set; }
        public string FileName { get; set; }
        public byte FileAction { get; set; }
        public byte OrigFileAction { get; set; }
        public byte DirAction { get; set; }
        public byte OrigDirAction { get; set; }
        public System.DateTime ModificationDate { get; set; }
        public System.DateTime OrigModDate { get; set; }
        public System.DateTime CreateDate { get; set; }
        public int Attributes { get; set; }
        public int OrigAttr { get; set; }
        public long FileSize { get; set; }
        public int Flags { get; set; }

        public virtual FileAction FileAction1 { get; set; }

        public FileHistoryKey FileHistoryKeyValue
        {
            get
            {
                // Built fresh on each read from the current property values.
                return new FileHistoryKey()
                { RelationId = RelationId, FileId = FileId, RootPathId = RootPathId };
            }
        }


        public override string ToString()
        {

            StringBuilder lsb = new StringBuilder(2048);

            lsb.AppendFormat("FileHistory RelationId={0:n0}", RelationId);
            lsb.AppendFormat(", RootPathId={0}", RootPathId);
            lsb.AppendFormat(", FileId={0:n0}", FileId);
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("FileName={0}", FileName);
            // These dates print with milliseconds and without time-zone conversion, unlike the
            // local-time thin dates in FileAction.
            lsb.AppendFormat(", ModificationDate={0:yyyy-MM-dd HH:mm:ss.fff}", ModificationDate);
            lsb.AppendFormat(", OrigModDate={0:yyyy-MM-dd HH:mm:ss.fff}", OrigModDate);
            lsb.AppendFormat(", CreateDate={0:yyyy-MM-dd HH:mm:ss.fff}", CreateDate);
            lsb.Append(Environment.NewLine + "    ");

            // Each action byte is cast to SyncActions so the log shows enum text instead of a
            // number.
            lsb.AppendFormat("FileAction={0}", (SyncActions)FileAction);
            lsb.AppendFormat(", OrigFileAction={0}", (SyncActions)OrigFileAction);
            lsb.AppendFormat(", DirAction={0}", (SyncActions)DirAction);
            lsb.AppendFormat(", OrigDirAction={0}", (SyncActions)OrigDirAction);
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("FileSize={0:n0}", FileSize);
            // Cast to FileAttributes, a value prints as names; for example 33 (1 + 32) prints
            // "ReadOnly, Archive".
            lsb.AppendFormat(", Attributes={0}", (System.IO.FileAttributes)Attributes);
            lsb.AppendFormat(", OrigAttr={0}", (System.IO.FileAttributes)OrigAttr);
            // Flags takes its text from ActionPath.FileHistoryFlags.
            lsb.AppendFormat(", Flags={0}", (ActionPath.FileHistoryFlags)Flags);
            return lsb.ToString();
        }

        public struct FileHistoryKey : IComparable<FileHistoryKey>
        {
            public int RelationId { get; set; }
            public long FileId { get; set; }
            public System.Guid RootPathId { get; set; }

            /// <summary>
            /// Orders by RelationId, then FileId, then RootPathId. The Guid comparison decides only
            /// when the first two fields are equal, for example between (1, 5, a) and (1, 5, b).
            /// </summary>
            public int CompareTo(FileHistoryKey other)
            {
                int lReturn = 0;

                lReturn = RelationId.CompareTo(other.RelationId);

                if (lReturn == 0)
                {
                    lReturn = FileId.CompareTo(other.FileId);

                    if (lReturn == 0)
                    {
                        lReturn = RootPathId.CompareTo(other.RootPathId);
                    }
                }
                return lReturn;
            }
        }

    }
}
