/*
 * Holds one rule's settings: which files under SubDir match (FileMask, attribute masks, size and
 * date limits), how they are handled (Method, Flags, Flags2), and links to its ArchiveRule,
 * RuleSet and RulePaths. Id reads and writes RuleId, so code written against IIdentifier<Guid> can
 * find a rule by its key. ToString turns every field into a multi-line text for logs. It casts the
 * raw numeric fields to enums, and to FileAttributes through DisplayAttributes, so they print as
 * names.
 */
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace MFTDbHubLib
{
    public class Rule : IIdentifier<Guid>
    {
        /// <summary>Rule option bits of the older product, read when its rules are converted.</summary>
        [Flags]
        public enum OptionFlags
        {
            /// <summary>
            /// Each member is a single distinct bit, from 0x1 up to 0x10000000 (29 bits in all), so
            /// values combine with bitwise OR and fit in an int. No member is zero, so an empty set
            /// prints as 0.
            /// </summary>
            ALLOW_SHARE_DELETES = 0x1, ARCHIVE_DATED = 0x2, ARCHIVE_DATED_SUB_KILL = 0x4, ARCHIVE_OVERWRITE_OLDEST = 0x8,
            COPY_NEWER_SECURITY = 0x10, CREATE_EMPTY_FOLDERS = 0x20, DELETE_EMPTY_FOLDERS = 0x40, DO_SELECTIVE_BACKUP = 0x80,
            DROP_FIRST_BACKUP_LEVEL = 0x100, INTERVALS_IGNORE_ALL_PACKAGES = 0x200, PRESERVE_TIMESTAMPS = 0x400, RESTORE_DATE = 0x800,
            RUN_JOB_ON_ALL_CHANGES = 0x1000, RUN_JOB_ON_CHANGE = 0x2000, RUN_JOB_ON_CHANGE_ONLY = 0x4000, RUN_JOB_ON_DELETE = 0x8000,
            RUN_JOB_ON_FILE_TYPE = 0x10000, RUN_JOB_ON_INSERT = 0x20000, RUN_JOB_ON_START = 0x40000, RUN_JOB_ON_STOP = 0x80000,
            SCRIPT_HIDDEN = 0x100000, SCRIPT_IS_SHELL_EXEC = 0x200000, SCRIPT_SKIP_IF_CHANGE = 0x400000, SCRIPT_SKIP_IF_NO_CHANGE = 0x800000,
            SHADOW_COPY_ENABLE = 0x1000000, SKIP_FILES_IF_BACKUP_NEWER = 0x2000000, SKIP_HIDDEN_FILES = 0x4000000,
            SKIP_SYSTEM_FILES = 0x8000000, VERIFY_COPY = 0x10000000
        }
        /// <summary>
        /// A second set of single-bit options, from 0x1 to 0x800. Because of [Flags], ToString
        /// lists the set names joined by commas.
        /// </summary>
        [Flags]
        public enum OptionFlags2
        {
            COPY_CHANGED_HEADER = 0x1, COPY_ONWRITE_SECURITY = 0x2, COPY_SECURITY_ACCESS = 0x4, COPY_SECURITY_ONCE = 0x8,
            CRYPT_ASCII_ARMOR = 0x10, CRYPT_CHECK_SIZE = 0x20, CRYPT_COMPRESS = 0x40, CRYPT_HEADER = 0x80, CRYPT_SIGN = 0x100,
            FOLDER_LFN_PATH = 0x200, USE_METADATA = 0x400, USE_METADATA_ANY_TIME = 0x800
        }
        public Rule()
        {
            // The collection starts empty rather than null, so links can be added to a new rule at
            // once.
            this.RulePaths = new HashSet<RulePath>();
        }

        public Guid RuleId { get; set; }
        public Guid RuleSetId { get; set; }
        public short RuleNumber { get; set; }
        public string SubDir { get; set; }
        public string FileMask { get; set; }
        public short Method { get; set; }
        /// <summary>
        /// These eight masks are raw bit values. ToString shows them by casting to
        /// System.IO.FileAttributes, so their bits are read with that enum's meanings.
        /// </summary>
        public int IncludeAttr { get; set; }
        public int ExcludeAttr { get; set; }
        public int ForceAttrOn { get; set; }
        public int ForceAttrOff { get; set; }
        public int FolderIncludeAttr { get; set; }
        public int FolderExcludeAttr { get; set; }
        public int FolderForceAttrOn { get; set; }
        public int FolderForceAttrOff { get; set; }
        public bool DoSubs { get; set; }
        public short PriorityAdjust { get; set; }
        public short RetryBusyCount { get; set; }
        public float RetryBusyWait { get; set; }
        public float FilterFileSize { get; set; }
        public float DeleteFileSize { get; set; }
        public Guid ArchiveRuleId { get; set; }
        public Guid SecurityRootPathId { get; set; }
        public long RestoreInstanceId { get; set; }
        public System.DateTime RestoreDate { get; set; }
        public System.DateTime DateLow { get; set; }
        public System.DateTime DateHigh { get; set; }
        public int RelativeMinutesLow { get; set; }
        public int RelativeMinutesHigh { get; set; }
        /// <summary>
        /// Both are stored as plain ints. ToString prints them through MFTEnums.Rule_Flags and
        /// MFTEnums.Rule_Flags2, not through the OptionFlags enums declared above.
        /// </summary>
        public int Flags { get; set; }
        public int Flags2 { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
                
        public virtual ArchiveRule ArchiveRule { get; set; }
        public virtual ICollection<RulePath> RulePaths { get; set; }
        public virtual RuleSet RuleSet { get; set; }

        /// <summary>
        /// Id has no storage of its own and forwards to RuleId, so setting either one changes both.
        /// </summary>
        public Guid Id 
        { 
            get { return RuleId; } 
            set { RuleId = value; } 
        }

        /// <summary>
        /// Builds a multi-line summary for logs, with each attribute mask spelled out as file
        /// attribute names.
        /// </summary>
        public override string ToString()
        {
            // 2048 is only the starting capacity; the builder grows if the text runs longer.
            StringBuilder sb = new StringBuilder(2048);

            // The first line has no indent. Each later line begins with four spaces, and lines are
            // separated by Environment.NewLine.
            sb.AppendFormat("Rule RuleId={0}, RuleNumber={1}", RuleId, RuleNumber);
            sb.AppendFormat(", RuleSetId={0}", RuleSetId);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("DoSubs={0}", DoSubs);
            sb.AppendFormat(", SubDir={0}", SubDir);
            sb.AppendFormat(", FileMask={0}", FileMask);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            // Method is a short cast to the enum. A value with no defined name prints as its
            // number.
            sb.AppendFormat("Method={0}", (MFTEnums.Rule_Methods)Method);
            // The n0 format uses the current culture's group separators with no decimals; in
            // en-US, 1234 prints as 1,234.
            sb.AppendFormat(", PriorityAdjust={0:n0}", PriorityAdjust);
            sb.AppendFormat(", ArchiveRuleId={0}", ArchiveRuleId);
            // DeleteFileSize is printed with group separators and no decimals, while
            // FilterFileSize prints in the default float format, so the two sizes may look
            // different.
            sb.AppendFormat(", DeleteFileSize={0:n0}", DeleteFileSize);
            sb.AppendFormat(", FilterFileSize={0}", FilterFileSize);
            sb.Append(Environment.NewLine);
            
            sb.Append("    ");
            sb.AppendFormat("IncludeAttr={0}", DisplayAttributes(IncludeAttr));
            sb.AppendFormat(", ExcludeAttr={0}", DisplayAttributes(ExcludeAttr));
            sb.AppendFormat(", ForceAttrOn={0}", DisplayAttributes(ForceAttrOn));
            sb.AppendFormat(", ForceAttrOff={0}", DisplayAttributes(ForceAttrOff));
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("FolderIncludeAttr={0}", DisplayAttributes(FolderIncludeAttr));
            sb.AppendFormat(", FolderExcludeAttr={0}", DisplayAttributes(FolderExcludeAttr));
            sb.AppendFormat(", FolderForceAttrOn={0}", DisplayAttributes(FolderForceAttrOn));
            sb.AppendFormat(", FolderForceAttrOff={0}", DisplayAttributes(FolderForceAttrOff));
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("RetryBusyCount={0:n0}", RetryBusyCount);
            // RetryBusyWait is read as seconds; 2.5 prints as 00:00:02.5000000.
            sb.AppendFormat(", RetryBusyWait={0}", TimeSpan.FromSeconds((double)RetryBusyWait));
            // If a stored value holds bits with no name in these enums, the enum's ToString
            // decides how they print.
            sb.AppendFormat(", Flags={0}", (MFTEnums.Rule_Flags)Flags);
            sb.AppendFormat(", Flags2={0}", (MFTEnums.Rule_Flags2)Flags2);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            // Only RestoreDate is converted to local time; DateLow, DateHigh and AlterDate print
            // as stored.
            sb.AppendFormat("RestoreDate.ToLocalTime={0:s}", RestoreDate.ToLocalTime());
            sb.AppendFormat(", RestoreInstanceId={0:n0}", RestoreInstanceId);
            sb.Append(Environment.NewLine);
                        
            sb.Append("    ");
            // The s format gives yyyy-MM-ddTHH:mm:ss with no time zone and no fractional seconds,
            // so 2.75 seconds past a minute shows as :02.
            sb.AppendFormat("DateLow={0:s}", DateLow);
            sb.AppendFormat(", DateHigh={0:s}", DateHigh);
            sb.AppendFormat(", RelativeMinutesLow={0:n0}", RelativeMinutesLow);
            sb.AppendFormat(", RelativeMinutesHigh={0:n0}", RelativeMinutesHigh);
            sb.Append(Environment.NewLine);
            
            // The last line ends without Environment.NewLine, so callers can append the text
            // directly without a trailing blank line.
            sb.Append("    ");
            sb.AppendFormat("SecurityRootPathId={0}", SecurityRootPathId);
            sb.AppendFormat(", AlterHubId={0}", AlterHubId);
            sb.AppendFormat(", AlterDate={0:s}", AlterDate);
            sb.AppendFormat(", AlterUser={0}", AlterUser);

            return sb.ToString();
        }

        /// <summary>
        /// Casts a stored mask to FileAttributes so each set bit prints by name; 0 prints as 0 and
        /// bits with no name print as a number.
        /// </summary>
        private string DisplayAttributes(int Attributes)
        {
            // For example, 0x21 prints as "ReadOnly, Archive", since ReadOnly is 0x1 and Archive
            // is 0x20.
            return ((FileAttributes)Attributes).ToString();
        }
    }
}
