/*
 * Holds one file's directory metadata as a WCF data contract: name, attributes, size, three
 * timestamps kept as raw FILETIME tick counts, security blobs and archive dates. The two
 * constructors fill it from a Win32 find record or attribute record, clamp out-of-range
 * timestamps, and can then shift them from local wall-clock time to UTC, either with full zone
 * rules or by the base offset only. The DateTime properties map a stored zero to
 * SPIBase.DBDateZero and back, so zero means "no date" in both directions. Clone makes an
 * independent copy of the byte arrays and FRN, and ClassSize estimates the object's size from
 * fixed amounts plus its variable-length parts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Serialization;

using LandaRia;

namespace JalmeDor
{
    /// <summary>
    /// DataContractSerializer writes only members marked DataMember, private properties included,
    /// and the namespace has to match on both ends of the channel for the data to deserialize.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXFindDataMember
    {
        public MELRADEXFindDataMember()
        {
        }

        /// <summary>
        /// Each FILETIME and the file size arrive as high and low 32-bit halves, which
        /// SPIBase.SPI_IntegersToLong combines into one long per value.
        /// </summary>
        public MELRADEXFindDataMember(SPIStdEnumLib.WinAPIs.WIN32_FIND_DATA WinFindData, bool ConvertToUTC = false, bool FixZone = false)
        {
            // The name goes straight into the backing property, so the trailing-space trimming in
            // the FileName setter is not applied here.
            m_FileName = WinFindData.cFileName;
            m_FileAttributes = WinFindData.dwFileAttributes;
            m_CreationTime = SPIBase.SPI_IntegersToLong(WinFindData.ftCreationTime.dwHighDateTime, WinFindData.ftCreationTime.dwLowDateTime);
            m_LastAccessTime = SPIBase.SPI_IntegersToLong(WinFindData.ftLastAccessTime.dwHighDateTime, WinFindData.ftLastAccessTime.dwLowDateTime);
            m_LastWriteTime = SPIBase.SPI_IntegersToLong(WinFindData.ftLastWriteTime.dwHighDateTime, WinFindData.ftLastWriteTime.dwLowDateTime);
            FileSize = SPIBase.SPI_IntegersToLong((int)WinFindData.nFileSizeHigh, (int)WinFindData.nFileSizeLow);
            // This must run before the time conversion so that out-of-range FILETIMEs are clamped
            // before DateTime.FromFileTimeUtc sees them.
            FixBadDates();

            // When both flags are true, only ConvertToUTC runs, because FixZone sits in the else
            // branch.
            if (ConvertToUTC)
                ConvertTimeToUTC();
            else if (FixZone)
                FixTimeZone();
        }

        /// <summary>
        /// The attribute-data record carries no file name, so FileName keeps its string.Empty
        /// initializer.
        /// </summary>
        public MELRADEXFindDataMember(SPIStdEnumLib.WinAPIs.WIN32_FILE_ATTRIBUTE_DATA WinFindData, bool ConvertToUTC = false, bool FixZone = false)
        {
            m_FileAttributes = WinFindData.dwFileAttributes;
            m_CreationTime = SPIBase.SPI_IntegersToLong(WinFindData.ftCreationTime.dwHighDateTime, WinFindData.ftCreationTime.dwLowDateTime);
            m_LastAccessTime = SPIBase.SPI_IntegersToLong(WinFindData.ftLastAccessTime.dwHighDateTime, WinFindData.ftLastAccessTime.dwLowDateTime);
            m_LastWriteTime = SPIBase.SPI_IntegersToLong(WinFindData.ftLastWriteTime.dwHighDateTime, WinFindData.ftLastWriteTime.dwLowDateTime);
            FileSize = SPIBase.SPI_IntegersToLong((int)WinFindData.nFileSizeHigh, (int)WinFindData.nFileSizeLow);
            FixBadDates();

            if (ConvertToUTC)
                ConvertTimeToUTC();
            else if (FixZone)
                FixTimeZone();
        }

        /// <summary>
        /// Last-write time falls back to creation time before anything else is clamped, and the
        /// range check runs again afterwards. For example, a write time of 0 with a valid creation
        /// time becomes that creation time. If the creation time is also out of range, the second
        /// check sets the write time to MinFileTime, and the creation time itself is clamped too.
        /// Access time never borrows from another field.
        /// </summary>
        private void FixBadDates()
        {
            if (m_LastWriteTime < SPIBase.MinFileTime)
                m_LastWriteTime = m_CreationTime;
            if (m_LastWriteTime < SPIBase.MinFileTime || m_LastWriteTime > SPIBase.MaxFileTime)
                m_LastWriteTime = SPIBase.MinFileTime;
            if (m_CreationTime < SPIBase.MinFileTime || m_CreationTime > SPIBase.MaxFileTime)
                m_CreationTime = SPIBase.MinFileTime;
            if (m_LastAccessTime < SPIBase.MinFileTime || m_LastAccessTime > SPIBase.MaxFileTime)
                m_LastAccessTime = SPIBase.MinFileTime;
        }

        /// <summary>
        /// Each stored tick count is treated as local wall-clock time, and ToUniversalTime converts
        /// it using the local zone's rules for that date, daylight saving included. In a zone at
        /// UTC+2, a stored 12:00 becomes 10:00.
        /// </summary>
        private void ConvertTimeToUTC()
        {
            DateTime dt = DateTime.SpecifyKind(DateTime.FromFileTimeUtc(m_LastWriteTime), DateTimeKind.Local);
            dt = dt.ToUniversalTime();
            m_LastWriteTime = dt.ToFileTimeUtc();

            dt = DateTime.SpecifyKind(DateTime.FromFileTimeUtc(m_CreationTime), DateTimeKind.Local);
            dt = dt.ToUniversalTime();
            m_CreationTime = dt.ToFileTimeUtc();

            dt = DateTime.SpecifyKind(DateTime.FromFileTimeUtc(m_LastAccessTime), DateTimeKind.Local);
            dt = dt.ToUniversalTime();
            m_LastAccessTime = dt.ToFileTimeUtc();
        }

        /// <summary>
        /// Subtracts the base UTC offset in 100 ns FILETIME ticks. Daylight saving is not taken into
        /// account.
        /// </summary>
        private void FixTimeZone()
        {
            // At a base offset of +2 hours, each value drops by 72,000,000,000 ticks. In a zone
            // west of UTC the offset is negative, so the values increase instead.
            m_LastWriteTime = Convert.ToInt64(m_LastWriteTime - TimeZoneInfo.Local.BaseUtcOffset.Ticks);
            m_CreationTime = Convert.ToInt64(m_CreationTime - TimeZoneInfo.Local.BaseUtcOffset.Ticks);
            m_LastAccessTime = Convert.ToInt64(m_LastAccessTime - TimeZoneInfo.Local.BaseUtcOffset.Ticks);
        }


        //
        // Public Properties
        //
        [DataMember(Order = 1)]
        private long m_CreationTime { get; set; }
        /// <summary>
        /// Exposes the raw FILETIME ticks, without the zero-to-DBDateZero mapping that CreateTime
        /// applies.
        /// </summary>
        public long ftCreationTime { get => m_CreationTime; set => m_CreationTime = value; }

        /// <summary>
        /// Archive dates start at DBDateZero rather than DateTime.MinValue, which keeps them on the
        /// same "no date" value the timestamp properties use.
        /// </summary>
        private DateTime _ArchiveCreateDate = SPIBase.DBDateZero;
        private DateTime _ArchiveEventDate = SPIBase.DBDateZero;
        public DateTime CreateTime
        {
            get
            {
                // A stored 0 means "no date" and reads back as DBDateZero. Any other value is
                // decoded as UTC, so the returned DateTime has Kind Utc.
                if (m_CreationTime == 0)
                    return SPIBase.DBDateZero;
                return DateTime.FromFileTimeUtc(m_CreationTime);
            }
            set
            {
                // Dates at or before DBDateZero store 0. ToFileTime converts a Local or
                // Unspecified value from local time to UTC and stores a Utc value unchanged, so a
                // value read from the getter round-trips exactly.
                if (value <= SPIBase.DBDateZero)
                    m_CreationTime = 0;
                else
                    m_CreationTime = value.ToFileTime();
            }
        }


        [DataMember(Order = 2)]
        private long m_LastAccessTime { get; set; }
        public long ftLastAccessTime { get => m_LastAccessTime; set => m_LastAccessTime = value; }

        public DateTime AccessTime
        {
            get
            {
                // Same zero rule as CreateTime: 0 reads back as DBDateZero, and anything else
                // comes back as a Utc-kind DateTime.
                if (m_LastAccessTime == 0)
                    return SPIBase.DBDateZero;
                return DateTime.FromFileTimeUtc(m_LastAccessTime);
            }
            set
            {
                if (value <= SPIBase.DBDateZero)
                    m_LastAccessTime = 0;
                else
                    m_LastAccessTime = value.ToFileTime();
            }
        }

        [DataMember(Order = 3)]
        private long m_LastWriteTime { get; set; }
        public long ftLastWriteTime { get => m_LastWriteTime; set => m_LastWriteTime = value; }

        public DateTime ModificationDate
        {
            get
            {
                // Same zero rule as CreateTime, applied to the last-write ticks.
                if (m_LastWriteTime == 0)
                    return SPIBase.DBDateZero;
                return DateTime.FromFileTimeUtc(m_LastWriteTime);
            }
            set
            {
                if (value <= SPIBase.DBDateZero)
                    m_LastWriteTime = 0;
                else
                    m_LastWriteTime = value.ToFileTime();
            }
        }

        [DataMember(Order = 4)]
        private SPIStdEnumLib.WinAPIs.FileAttributes m_FileAttributes { get; set; }
        public SPIStdEnumLib.WinAPIs.FileAttributes dwFileAttributes { get => m_FileAttributes; set => m_FileAttributes = value; }

        /// <summary>
        /// The casts reinterpret the same numeric flag bits between System.IO.FileAttributes and
        /// the SPIStdEnumLib enum, with no mapping of individual values.
        /// </summary>
        public FileAttributes FileIOAttributes
        {
            get
            {
                return (FileAttributes)m_FileAttributes;
            }
            set
            {
                m_FileAttributes = (SPIStdEnumLib.WinAPIs.FileAttributes)value;
            }
        }

        [DataMember(Order = 6)]
        private string m_FileName { get; set; } = string.Empty;
        public string FileName
        {
            get
            {
                return m_FileName;
            }
            set
            {
                // Null is stored as an empty string and trailing spaces are removed, so "a.txt  "
                // is stored as "a.txt".
                m_FileName = (value == null) ? string.Empty : value.TrimEnd(' ');
            }
        }

        [DataMember(Order = 7)]
        private byte[] m_Security { get; set; }
        public byte[] Security { get => m_Security; set => m_Security = value; }

        [DataMember(Order = 8)]
        public long FileSize { get; set; }

        [DataMember(Order = 9)]
        public int SecurityError { get; set; }

        [DataMember(Order = 10)]
        public string ReparsePath { get; set; }

        [DataMember(Order = 11)]
        public byte[] ArchiveSecurity { get; set; }

        [DataMember(Order = 12)]
        public DateTime ArchiveCreateDate
        {
            get
            {
                return _ArchiveCreateDate;
            }
            set
            {
                // Forcing Kind to Unspecified makes the serializer write the date with no zone
                // suffix, so the receiver gets the same wall-clock value without a local-time
                // shift.
                _ArchiveCreateDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }

        [DataMember(Order = 13)]
        public DateTime ArchiveEventDate
        {
            get
            {
                return _ArchiveEventDate;
            }
            set
            {
                _ArchiveEventDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }

        [DataMember(Order = 14)]
        public FRN FRN { get; set; }

        public long FileId { get; set; } = 0;
        public int ClassSize
        {
            get
            {
                int result = 0;
                // The size is fixed amounts plus the UTF-8 length of the name and reparse path
                // plus both security arrays. For FileName "a.txt" and a null ReparsePath, the null
                // concatenates as empty, giving 548 + 24 + 16 + 4 + 5 = 597.
                result = 548;
                result += 24;
                result += 16;

                UTF8Encoding enc = new UTF8Encoding();
                result += 4 + enc.GetByteCount(this.FileName + this.ReparsePath);
                if (m_Security != null)
                {
                    result += m_Security.Length;
                }

                if (this.ArchiveSecurity != null)
                {
                    result += ArchiveSecurity.Length;
                }

                return result;
            }
        }

        public MELRADEXFindDataMember Clone()
        {
            MELRADEXFindDataMember Result = null;

            // MemberwiseClone is shallow, so FRN and both byte arrays are replaced with fresh
            // copies, while strings stay shared because they are immutable. An empty array in the
            // source becomes null in the clone.
            Result = (MELRADEXFindDataMember)MemberwiseClone();
            Result.FRN = new FRN() { FRN1 = this.FRN.FRN1, FRN2 = this.FRN.FRN2 };
            Result.Security = null;
            if (Security != null && Security.Length > 0)
            {
                Result.Security = new byte[Security.Length];
                Array.Copy(Security, 0, Result.Security, 0, Security.Length);
            }
            Result.ArchiveSecurity = null;
            if (ArchiveSecurity != null && ArchiveSecurity.Length > 0)
            {
                Result.ArchiveSecurity = new byte[ArchiveSecurity.Length];
                Array.Copy(ArchiveSecurity, 0, Result.ArchiveSecurity, 0, ArchiveSecurity.Length);
            }
            return Result;
        }

        public override string ToString()
        {
            StringBuilder SB = new StringBuilder();

            SB.Append("MELRADEXFindDataMember ");
            SB.AppendFormat("CreateTime.ToLocal={0:yyyy-MM-dd HH:mm:ss.FFF}", CreateTime.ToLocalTime());
            // FileId is printed only when it is nonzero.
            if (FileId != 0)
                SB.AppendFormat(", FileId={0:n0}", FileId);
            SB.AppendFormat(", AccessTime.ToLocal={0:yyyy-MM-dd HH:mm:ss}", AccessTime.ToLocalTime());
            SB.AppendFormat(", ClassSize={0:n0}", ClassSize);
            SB.Append(Environment.NewLine);

            SB.Append("    ");
            SB.AppendFormat("ModificationDate.ToLocal={0:yyyy-MM-dd HH:mm:ss.FFF}", ModificationDate.ToLocalTime());
            SB.Append(Environment.NewLine);

            SB.Append("    ");
            SB.AppendFormat("FileSize={0:n0}", FileSize);
            SB.AppendFormat(", FileIOAttributes={0}", FileIOAttributes.ToString());
            SB.Append(Environment.NewLine);

            SB.Append("    ");
            SB.AppendFormat("FileName=\"{0}\"", m_FileName);
            SB.AppendFormat(", ReparsePath={0}", ReparsePath);
            SB.AppendFormat(", SecurityError={0}", SecurityError);
            if (m_Security != null)
                SB.AppendFormat(", Security.Length={0:n0}", m_Security.Length);
            else
                SB.Append(", Security=(none)");
            SB.Append(Environment.NewLine);

            SB.Append("    ");
            if (ArchiveSecurity != null)
                SB.AppendFormat("ArchiveSecurity.Length={0:n0}", ArchiveSecurity.Length);
            else
                SB.Append("ArchiveSecurity=(none)");
            SB.AppendFormat(", ArchiveCreateDate={0:yyyy-MM-dd HH:mm:ss}", ArchiveCreateDate);
            SB.AppendFormat(", ArchiveEventDate={0:yyyy-MM-dd HH:mm:ss}", ArchiveEventDate);

            // The FRN is appended only when at least one of its two parts is nonzero.
            if (this.FRN.FRN1 != 0 || this.FRN.FRN2 != 0)
                SB.AppendFormat(", {0}", this.FRN);

            return SB.ToString();
        }
    }
}
