/*
 * Carries the current state of a file (write time, attributes, size, instance id) and the new
 * times, size and attributes to apply, together with a raw security descriptor, its info and
 * flags, option bits and a backup date, as a serializable data contract. Four of the times are
 * stored as FILETIME tick counts and clamped in their setters. Matching DateTime properties
 * convert to and from those ticks and map tick 0 to SPIBase.DBDateZero. ToString renders every
 * field for logs, and Clone returns a copy that owns its own descriptor bytes.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

using LandaRia;
using SPIStdEnumLib;
using WinAPIs = SPIStdEnumLib.WinAPIs;




namespace JalmeDor
{
    /// <summary>
    /// Serialized peers match on this contract namespace, not on the CLR namespace, so it must stay
    /// identical on both ends.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SPIFileIOShared")]  
    public class SPIFileRequest2
    {
        /// <summary>
        /// Only the property setters clamp these backing fields, so anything that writes them
        /// directly bypasses the range check; Clone's memberwise copy writes them directly.
        /// </summary>
        private long _CurLastWriteTime;
        private long _NewCreationTime;
        private long _NewLastAccessTime;
        private long _NewLastWriteTime;

        /// <summary>
        /// The setter keeps 0 as the "no date" value and pins any other tick count into
        /// SPIBase.MinFileTime to SPIBase.MaxFileTime; e.g. a value one tick below MinFileTime is
        /// stored as MinFileTime. A 0 skips the lower bound but still goes through the upper check.
        /// </summary>
        [DataMember(Order = 1)] public long CurLastWriteTime
        {
            get { return _CurLastWriteTime; }
            set
            {
                long timeValue = value;
                if (timeValue != 0L && timeValue < SPIBase.MinFileTime)
                {
                    timeValue = SPIBase.MinFileTime;
                }
                else if (timeValue > SPIBase.MaxFileTime)
                {
                    timeValue = SPIBase.MaxFileTime;
                }
                _CurLastWriteTime = timeValue;

            }
        }

        /// <summary>
        /// Non-zero reads come back with Kind Utc. Writes go through the clamping setter, so a date
        /// outside the allowed range reads back as the nearest bound.
        /// </summary>
        public DateTime CurModificationDate
        {
            get
            {
                if (CurLastWriteTime == 0L)
                {
                    return SPIBase.DBDateZero;
                }
                return DateTime.FromFileTimeUtc(CurLastWriteTime);
            }
            set
            {
                if (value == SPIBase.DBDateZero)
                {
                    CurLastWriteTime = 0L;
                    return;
                }
                // ToFileTimeUtc converts a Local-kind value to UTC first and throws
                // ArgumentOutOfRangeException for dates before 1601, so such a date never reaches
                // the clamp.
                CurLastWriteTime = value.ToFileTimeUtc();
            }
        }
        /// <summary>
        /// Order values fix the serialized element sequence; skipped numbers simply produce no
        /// element.
        /// </summary>
        [DataMember(Order = 2)] public WinAPIs.FileAttributes CurAttributes { get; set; }
        /// <summary>
        /// Reinterprets the same numeric bits as System.IO.FileAttributes with no translation; only
        /// CurAttributes is serialized.
        /// </summary>
        public System.IO.FileAttributes CurIOAttributes
        {
            get { return (System.IO.FileAttributes)(CurAttributes); }
            set { CurAttributes = (WinAPIs.FileAttributes)value; }
        }
        [DataMember(Order = 4)] public System.Int64 CurFileSize { get; set; }

            
        /// <summary>
        /// Same clamping rule as CurLastWriteTime.
        /// </summary>
        [DataMember(Order = 5)] public long NewCreationTime
        {
            get { return _NewCreationTime; }
            set
            {
                long timeValue = value;
                if (timeValue != 0L && timeValue < SPIBase.MinFileTime)
                {
                    timeValue = SPIBase.MinFileTime;
                }
                else if (timeValue > SPIBase.MaxFileTime)
                {
                    timeValue = SPIBase.MaxFileTime;
                }
                _NewCreationTime = timeValue;
            }

        }

        /// <summary>
        /// Same mapping between tick 0 and DBDateZero as CurModificationDate, applied to
        /// NewCreationTime.
        /// </summary>
        public DateTime NewCreateDate
        {
            get
            {
                if (NewCreationTime == 0)
                {
                    return SPIBase.DBDateZero;
                }
                return DateTime.FromFileTimeUtc(NewCreationTime);
            }
            set
            {
                if (value == SPIBase.DBDateZero)
                {
                    NewCreationTime = 0L;
                    return;
                }
                NewCreationTime = value.ToFileTimeUtc();
            }
        }
        /// <summary>
        /// Same clamping rule as CurLastWriteTime.
        /// </summary>
        [DataMember(Order = 6)] public long NewLastAccessTime
        {
            get { return _NewLastAccessTime; }
            set
            {
                long timeValue = value;
                if (timeValue != 0L && timeValue < SPIBase.MinFileTime)
                {
                    timeValue = SPIBase.MinFileTime;
                }
                else if (timeValue > SPIBase.MaxFileTime)
                {
                    timeValue = SPIBase.MaxFileTime;
                }
                _NewLastAccessTime = timeValue;
            }

        }

        /// <summary>
        /// Same tick 0 and DBDateZero mapping, applied to NewLastAccessTime.
        /// </summary>
        public DateTime NewLastAccessDate
        {
            get
            {
                if (NewLastAccessTime == 0L)
                {
                    return SPIBase.DBDateZero;
                }
                return DateTime.FromFileTimeUtc(NewLastAccessTime);
            }
            set
            {
                if (value == SPIBase.DBDateZero)
                {
                    NewLastAccessTime = 0L;
                    return;
                }
                NewLastAccessTime = value.ToFileTimeUtc();
            }
        }

        /// <summary>
        /// Same clamping rule as CurLastWriteTime.
        /// </summary>
        [DataMember(Order = 7)] public long NewLastWriteTime
        {
            get { return _NewLastWriteTime; }
            set
            {
                long timeValue = value;
                if (timeValue != 0L && timeValue < SPIBase.MinFileTime)
                {
                    timeValue = SPIBase.MinFileTime;
                }
                else if (timeValue > SPIBase.MaxFileTime)
                {
                    timeValue = SPIBase.MaxFileTime;
                }
                _NewLastWriteTime = timeValue;
            }

        }

        /// <summary>
        /// Same tick 0 and DBDateZero mapping, applied to NewLastWriteTime.
        /// </summary>
        public DateTime NewModificationDate
        {
            get
            {
                if (NewLastWriteTime == 0)
                {
                    return SPIBase.DBDateZero;
                }
                return DateTime.FromFileTimeUtc(NewLastWriteTime);
            }
            set
            {
                if (value == SPIBase.DBDateZero)
                {
                    NewLastWriteTime = 0L;
                    return;
                }
                NewLastWriteTime = value.ToFileTimeUtc();
            }
        }
        [DataMember(Order = 8)] public System.Int64 NewFileSize { get; set; }
        [DataMember(Order = 9)] public WinAPIs.FileAttributes NewAttributes { get; set; }
        /// <summary>
        /// Same bit-for-bit cast as CurIOAttributes; only NewAttributes is serialized.
        /// </summary>
        public System.IO.FileAttributes NewIOAttributes
        {
            get { return (System.IO.FileAttributes) (NewAttributes); }
            set { NewAttributes = (WinAPIs.FileAttributes) value; }
        }
        /// <summary>
        /// ToString parses these bytes only at detailed logging, and Clone copies the array so two
        /// objects never share it.
        /// </summary>
        [DataMember(Order = 11)] public byte[] SecurityDescriptor { get; set; }
        [DataMember(Order = 12)] public WinAPIs.SECURITY_INFORMATION SecInfo { get; set; }
        [DataMember(Order = 13)] public MELRADEXSecurityDescriptor.MELRADEX_SecurityDescriptor_Flags SecFlags { get; set; }
        [DataMember(Order = 14)] public int NetType { get; set; }
        [DataMember(Order = 15)] public SPI_File_Request_Flags2 Flags { get; set; }
        /// <summary>
        /// Unlike the four clamped times, this tick value is stored exactly as given, including
        /// when it is written through BackupCreateDate.
        /// </summary>
        [DataMember(Order = 16)] public long BkupFileCreateDate { get; set; }

        public DateTime BackupCreateDate
        {
            get
            {
                if (BkupFileCreateDate == 0L)
                {
                    return SPIBase.DBDateZero;
                }
                return DateTime.FromFileTimeUtc(BkupFileCreateDate);
            }
            set
            {
                if (value == SPIBase.DBDateZero)
                {
                    BkupFileCreateDate = 0L;
                    return;
                }
                BkupFileCreateDate = value.ToFileTimeUtc();
            }
        }

        [DataMember(Order = 17)] public System.Int64 CurInstanceId { get; set; }

        /// <summary>
        /// DataContractSerializer does not run field initializers, so a message without this member
        /// leaves it at DateTime.MinValue rather than DBDateZero.
        /// </summary>
        private DateTime _NewEventDate = LandaRia.SPIBase.DBDateZero;
        [DataMember(Order = 18)] public System.DateTime NewEventDate
        {
            get { return _NewEventDate; }
            // Dropping the Kind makes the serializer write the value with no UTC or local offset.
            // The clock value itself is unchanged, e.g. 10:00 UTC becomes 10:00 Unspecified.
            set { _NewEventDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        /// <summary>
        /// Each member is a single distinct bit, combined with OR; e.g. ioReq2_ReplaceFile |
        /// ioReq2_CreateFolders is 0x10001 and prints both names in ToString.
        /// </summary>
        [Flags]
        public enum SPI_File_Request_Flags2 : int
        {
            None = 0,
            ioReq2_ReplaceFile = 0x1,
            ioReq2_DeleteOld = 0x2,
            ioReq2_OpenFile = 0x4,
            ioReq2_AdvOpenFile = 0x8,
            ioReq2_SrcArchive = 0x10,
            ioReq2_LockDest = 0x20,
            ioReq2_SetCreateDate = 0x40,
            ioReq2_UseReplacedSecur = 0x80,
            ioReq2_ForceClose = 0x100,
            ioReq2_VerifyAdd = 0x200,
            ioReq2_SrcAccessDate = 0x400,
            ioReq2_NoOpenVerify = 0x800,
            ioReq2_NTFSCompressUseSrc = 0x1000, // 4096
            ioReq2_NTFSCompressAlways = 0x2000, // 8192
            ioReq2_NTFSCompressInherit = 0x4000, // 16384
            ioReq2_NTFSCompressNever = 0x8000, // 32768
            ioReq2_CreateFolders = 0x10000, // 65536
            ioReq2_InheritIndexing = 0x20000, // 131072
            TIMESTAMPS_ONLY = 0x40000,
            COMPRESSED = 0x80000,
            RECOVERY = 0x100000,
            EFS = 0x200000,
            UPDATE_LAST_ACCESS_TIME = 0x400000,
            INCREMENTAL = 0x800000,
            INHERIT_ATTRIBUTES = 0x1000000,
            REPLACE_EXISTING = 0x2000000,
            ASYNCHRONOUS = 0x4000000,
            IN_LINE_SECURITY = 0x8000000,
        }

        /// <summary>
        /// Uses no indent and detail level 0.
        /// </summary>
        public override string ToString()
        {
            return ToString(0);
        }

        /// <summary>
        /// The format slots are not in argument order: {13} (CurInstanceId) and {14} (NewEventDate)
        /// appear early in the text, so a new field needs an appended argument and the next free
        /// index. Dates formatted with FFF show milliseconds without trailing zeros, while the
        /// others stop at seconds.
        /// </summary>
        public string ToString(Int32 Indent, SPIEnums.LogDetailLevels DetailLevel = 0)
        {
            string RetVal = null;
            string IndentStr = "";
            // A zero or negative Indent gives no padding.
            if (Indent > 0) IndentStr = new string(' ', Indent);
            RetVal = String.Format(
                IndentStr + "SPIFileRequest2 CurModificationDate={0:yyyy-MM-dd HH:mm:ss.FFF}, CurIOAttributes={1}" + Environment.NewLine +
                IndentStr + "    CurFileSize={2:n0}, CurInstanceId={13:n0}, NewCreateDate={3:yyyy-MM-dd HH:mm:ss.FFF}"  + Environment.NewLine +
                IndentStr + "    NewModificationDate={4:yyyy-MM-dd HH:mm:ss.FFF}, NewLastAccessDate={5:yyyy-MM-dd HH:mm:ss}, NewFileSize={6:n0}"  + Environment.NewLine + 
                IndentStr + "    NewIOAttributes={7}, NewEventDate={14:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine +
                IndentStr + "    SecInfo={8}, SecFlags={9}, NetType={10}"  + Environment.NewLine +
                IndentStr + "    Flags={11}"  + Environment.NewLine +
                IndentStr + "    BackupCreateDate={12:yyyy-MM-dd HH:mm:ss}", 
                CurModificationDate, CurIOAttributes.ToString(), CurFileSize, NewCreateDate, NewModificationDate, NewLastAccessDate, NewFileSize, NewIOAttributes.ToString(), SecInfo.ToString(), SecFlags.ToString(),
                NetType.ToString(), Flags.ToString(),BackupCreateDate,CurInstanceId,NewEventDate);
            RetVal = RetVal + Environment.NewLine;
            // A null descriptor and an empty one print the same line. A non-empty descriptor is
            // parsed and traced only when DetailLevel has FilesDetailed; otherwise only its byte
            // count is shown.
            if (SecurityDescriptor == null || SecurityDescriptor.Length == 0)
            {
                RetVal += IndentStr + "    SecurityDescriptor=Nothing";
            }
            else if (DetailLevel.HasFlag(SPIEnums.LogDetailLevels.FilesDetailed))
            {
                // The bytes are parsed as a non-container, non-directory-service descriptor
                // starting at offset 0. Bytes that are not a valid binary descriptor can make this
                // constructor throw. The trace indents itself by Indent + 4 instead of using
                // IndentStr.
                RetVal += MELRADEXSecurityDescriptor.TraceSecurityDescriptor(SecurityDescriptor: new System.Security.AccessControl.CommonSecurityDescriptor(false, false, SecurityDescriptor, 0), Indent: Indent + 4);
            }
            else
            {
                RetVal = RetVal + IndentStr + String.Format("    SecurityDescriptor.Length={0:n0}", SecurityDescriptor.Length);
            }

            return RetVal;
        }
        
        /// <summary>
        /// The memberwise copy takes every field, including the private tick fields as stored, with
        /// no re-clamping. A fresh SecurityDescriptor array follows, so byte edits on one object
        /// don't show in the other. Null stays null, and an empty array becomes a new empty array.
        /// </summary>
        public SPIFileRequest2 Clone()
        {
            SPIFileRequest2 RetVal = null;
            RetVal = (SPIFileRequest2) MemberwiseClone();

            if ((SecurityDescriptor != null))
            {
                RetVal.SecurityDescriptor = new byte[SecurityDescriptor.Length];
                System.Array.Copy(SecurityDescriptor, RetVal.SecurityDescriptor, SecurityDescriptor.Length);
            }
            return RetVal;
        }
    }
}
