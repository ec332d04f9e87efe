/*
 * Holds one file utility operation as a serializable data contract: a request code, option bits, a
 * seek offset and origin, three raw Int64 time values, stream byte counts, a hash, an error code
 * and an event category. ToString renders all fields for logs with the hash as hex, and Clone
 * returns a copy that owns its own hash buffer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

using LandaRia;
using SPIStdEnumLib;


namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SPIFileIOShared")]
    public class SPIFileUtility
    {
        [DataMember(Order = 1)] public SPIBase.EventCategory EventCategory { get; set; }
        [DataMember(Order = 2)] public int ErrorCode { get; set; }
        [DataMember(Order = 3)] public SPI_File_Utility_Req Request { get; set; }
        [DataMember(Order = 4)] public System.Int64 FileOffset { get; set; }
        [DataMember(Order = 5)] public SeekOrigin MoveMethod { get; set; }
        /// <summary>
        /// These tick values are stored as given, with no clamping and no DateTime wrapper;
        /// ToString prints them as plain numbers.
        /// </summary>
        [DataMember(Order = 6)] public Int64 CreationTime { get; set; }
        [DataMember(Order = 7)] public Int64 LastAccessTime { get; set; }
        [DataMember(Order = 8)] public Int64 LastWriteTIme { get; set; }
        [DataMember(Order = 9)] public Int64 cbDataStream { get; set; }
        [DataMember(Order = 10)] public Int64 cbAllStreams { get; set; }
        [DataMember(Order = 11)] public byte[] HashValue { get; set; }
        [DataMember(Order = 12)] public SPI_File_Utility_Flags Flags { get; set; }
        [DataMember(Order = 13)] public Int32 Version { get; set; }


        /// <summary>
        /// Bits are combined with OR. Bits 0x20 and 0x80 have no name, so a value carrying them
        /// prints as a plain number in ToString.
        /// </summary>
        [Flags]
        public enum SPI_File_Utility_Flags : int
        {
            ioNone = 0,
            ioCreationTime = 0x1,
            ioLastAccessTime = 0x2,
            ioLastWriteTime = 0x4,
            ioDeleteFile = 0x8,
            ioDontReposition = 0x10,
            ioCloseSuccess = 0x40,
            ioIsArchiveFile = 0x100,
            MELRADEX_FileUtil_Calc_Hash_Forcefully = 0x200,
            REMOTE_SAVE = 0x400,
            OVERWRITE_REMOTE_INVALID_FILE = 0x800,
            EXTRACTOPEN = 0x1000,
        }

        /// <summary>
        /// These are plain codes, not bits, so a request holds one value. No value 5 is defined,
        /// and an undefined code prints as its number.
        /// </summary>
        public enum SPI_File_Utility_Req : int
        {
            ioReqNone = 0,
            ioReqPosition = 0x1, // 1 
            ioReqClose = 0x2,
            ioReqSetDates = 0x3,
            ioReqGetStatstics = 0x4, // 4
            ioReqReComputeCRC = 0x6,
            CalculateHashForName = 7,
            REQ_OPEN_LOCAL_COPY = 8,
        }


        /// <summary>
        /// A null hash prints as an empty string; any other hash is rendered by
        /// SPIBase.DisplayHexFromBytes.
        /// </summary>
        public override string ToString()
        {
            string strHash = "";
            if ((this.HashValue != null))
            {
                strHash = SPIBase.DisplayHexFromBytes(this.HashValue);
            }

            return String.Format(
                "SPIFileUtility: StructVersion={0}, SPIBase.EventCategory={1}" + Environment.NewLine +
                "    ErrorCode={2}, Request={3}, FileOffset={4:n0}, MoveMethod={5}" + Environment.NewLine +
                "    CreationTime={6}, LastAccessTime={7}, LastWriteTime={8}"  + Environment.NewLine +
                "    cbDataStream={9:n0}, cbAllStreams={10:n0}, HashValue={11}"  + Environment.NewLine +
                "    Flags={12}", 
                Version, EventCategory, ErrorCode, Request.ToString(), FileOffset, MoveMethod.ToString(),
                 CreationTime, LastAccessTime, LastWriteTIme, 
                 cbDataStream, cbAllStreams, strHash,Flags.ToString());        
        }

        /// <summary>
        /// Shallow copy plus a new HashValue array, so the clone and the original can change their
        /// hash bytes independently; null stays null.
        /// </summary>
        public SPIFileUtility Clone()
        {
            SPIFileUtility RetVal = null;
            RetVal = (SPIFileUtility)MemberwiseClone();

            if ((this.HashValue != null))
            {
                RetVal.HashValue = new byte[this.HashValue.Length];
                System.Array.Copy(this.HashValue, RetVal.HashValue, this.HashValue.Length);
            }
            return RetVal;
        }
    }
}
