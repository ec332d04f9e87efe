/*
 * Holds one serializable monitoring rule: a rule number, bit flags, include and exclude
 * file-attribute masks, and arrays of file masks and subfolder masks, any of which may be marked
 * as an exclusion. The flag bits are read through boolean properties that mask `Flags`. The
 * attribute masks are stored as the WinAPIs enum and also exposed as System.IO.FileAttributes by
 * casting. `ToString` builds multi-line log text. `Clone` copies the mask arrays deeply, and
 * `ClassSize` recomputes a byte estimate on each read.
 */
using System;
using System.Text;

using System.IO;
using System.Runtime.Serialization;
using static SPIStdEnumLib.WinAPIs;


namespace JalmeDor
{
    /// <summary>
    /// Every contract class here uses this same namespace, and `DataMember` `Order` fixes the
    /// element order, so changing either changes the serialized form.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MonitorRule
    {
        /// <summary>
        /// Each value is a single bit so several can be combined; the boolean properties below test
        /// one bit each.
        /// </summary>
        [Flags]
        public enum MonitorRule_Flags
        {
            None = 0x00,
            ProcessSubfolders = 0x01,
            ReturnPermissionChanges = 0x02,
            ProcessOpenFiles = 0x04,    // Obsolete Placeholder
            Skip = 0x08
        }

        [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
        public class TFileMask
        {
            /// <summary>
            /// `ToString` and `ClassSize` both use the mask text unchanged, and `ToString` prefixes
            /// it with "-" when `Exclude` is set.
            /// </summary>
            [DataMember(Order = 1)]
            public String Mask { get; set;}
            [DataMember(Order = 2)]
            public bool Exclude { get; set; }

            /// <summary>
            /// `MemberwiseClone` is a full copy here because the only members are a string, which
            /// is immutable, and a bool.
            /// </summary>
            public TFileMask Clone()
            {
                return (TFileMask)MemberwiseClone();
            }


        }
        [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
        public class TSubfolder
        {

            [DataMember(Order = 1)]
            public String SubfolderMask { get; set; }
            [DataMember(Order = 2)]
            public bool Exclude { get; set; }

            public TSubfolder Clone()
            {
                return (TSubfolder)MemberwiseClone();
            }

        }


        [DataMember(Order = 1)]
        public int RuleNumber { get; set; }
        [DataMember(Order = 2)]
        public MonitorRule_Flags Flags { get; set; }
        /// <summary>
        /// This tests one bit and ignores the others, so `Flags` = `ProcessSubfolders` | `Skip`
        /// (0x09) makes both this and `Skip` true.
        /// </summary>
        public bool ProcessSubfolders { get { return ( (Flags & MonitorRule_Flags.ProcessSubfolders) != 0); } }
        public bool ReturnPermissionChanges { get { return ((Flags & MonitorRule_Flags.ReturnPermissionChanges) != 0); } }

        public bool Skip {  get { return ((Flags & MonitorRule_Flags.Skip) != 0); } }


        [DataMember(Order = 3)]
        public SPIStdEnumLib.WinAPIs.FileAttributes IncludeAttr { get; set; }
        /// <summary>
        /// The cast keeps the numeric bits unchanged in both directions, so `IncludeAttr` and
        /// `IncludeIOAttr` always read the same stored value.
        /// </summary>
        public System.IO.FileAttributes IncludeIOAttr { get { return (System.IO.FileAttributes)IncludeAttr; } set { IncludeAttr = (SPIStdEnumLib.WinAPIs.FileAttributes)value; } }
        [DataMember(Order = 4)]
        public SPIStdEnumLib.WinAPIs.FileAttributes ExcludeAttr { get; set; }
        public System.IO.FileAttributes ExcludeIOAttr { get { return (System.IO.FileAttributes)ExcludeAttr; } set { ExcludeAttr = (SPIStdEnumLib.WinAPIs.FileAttributes)value; } }

        [DataMember(Order = 5)]
        public TFileMask[] FileMasks { get; set; }

        [DataMember(Order = 6)]
        public TSubfolder[] Subfolders { get; set; }

        /// <summary>
        /// Example: a subfolder "a" and an excluded subfolder "b" print as "Subfolders=a | -b". A
        /// null array prints an empty list.
        /// </summary>
        public override string ToString()
        {
            String ReturnS = null;

            ReturnS = $"MonitorRule RuleNumber={RuleNumber}, Flags={Flags.ToString()}" + Environment.NewLine +
                $"    IncludeIOAttr={IncludeIOAttr.ToString()}, ExcludeIOAttr={ExcludeIOAttr.ToString()}" ;

            var SubfolderSB = new StringBuilder(1024);
            // The `?? new TSubfolder[0]` fallback lets a null array print as an empty list instead
            // of throwing.
            foreach (var SF in Subfolders ?? new TSubfolder[0])
            {
                if (SubfolderSB.Length > 0) SubfolderSB.Append(" | ");
                if (SF.Exclude) SubfolderSB.Append("-");
                SubfolderSB.Append(SF.SubfolderMask);
            }

            ReturnS += (Environment.NewLine + "    Subfolders=" + SubfolderSB.ToString());
            // The builder is reused for the file masks. Without clearing it, the separator check
            // would see the subfolder text, and the masks would be appended after it.
            SubfolderSB.Clear();

            foreach (var MS in FileMasks ?? new TFileMask[0])
            {
                if (SubfolderSB.Length > 0) SubfolderSB.Append(" | ");
                if (MS.Exclude) SubfolderSB.Append("-");
                SubfolderSB.Append(MS.Mask);
            }

            ReturnS += (Environment.NewLine + "    FileMasks=" + SubfolderSB.ToString());

            return ReturnS;
        }


        /// <summary>
        /// Scalars are copied by `MemberwiseClone`, then both arrays are rebuilt with cloned
        /// elements, so editing masks on the copy leaves the original unchanged. A null array stays
        /// null on the copy.
        /// </summary>
        public MonitorRule Clone()
        {
            MonitorRule Clone = (MonitorRule)this.MemberwiseClone();

            if (FileMasks != null)
            {
                // For these zero-based arrays, `GetUpperBound(0)` + 1 is the length; an empty
                // array gives an upper bound of -1 and a new array of length 0.
                Clone.FileMasks = new TFileMask[FileMasks.GetUpperBound(0) + 1];
                for (int i = 0; i <= FileMasks.GetUpperBound(0); i++)
                {
                    Clone.FileMasks[i] = this.FileMasks[i].Clone();
                }
            }
            if (Subfolders != null)
            {
                Clone.Subfolders = new TSubfolder[Subfolders.GetUpperBound(0) + 1];
                for (int i = 0; i <= Subfolders.GetUpperBound(0); i++)
                {
                    Clone.Subfolders[i] = this.Subfolders[i].Clone();
                }
            }

            return Clone;
        }  // Clone


        /// <summary>
        /// Starts from 40 and adds 8 plus the UTF-8 byte count of the text for each mask entry.
        /// Example: file mask "*.txt" (5 bytes) and subfolder "Logs" (4 bytes) give 40 + 13 + 12 =
        /// 65.
        /// </summary>
        public int ClassSize
        {
            get
            {
                int ReturnS = 36 // 4 + 4 * 8
                    + 4;            // New

                var UTF8 = new UTF8Encoding();

                if (FileMasks != null)
                {
                    foreach (var V in FileMasks)
                    {
                        ReturnS += 8   // Two flags
                            + UTF8.GetByteCount(V.Mask);
                    }
                }
                if (Subfolders != null)
                {
                    foreach (var V in Subfolders)
                    {
                        ReturnS += 8   // Two flags
                            + UTF8.GetByteCount(V.SubfolderMask);
                    }
                }

                return ReturnS;
            }
        }  // ClassSize

    }   // class
}   // namespace
