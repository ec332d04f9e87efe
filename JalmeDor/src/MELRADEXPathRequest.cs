/*
 * Carries a path request across a data contract with fixed member order. Clone gives a copy whose
 * FilePathInfo is separate from the original's, and ToString builds a multi-line log text.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Xml.Serialization;

using System.Net.Sockets;

using System.Runtime.Serialization;

using VelvaTec;
using LandaRia;
using SPIStdEnumLib;

namespace JalmeDor
{
    /// <summary>
    /// Path-resolution request. The Flags values choose which resolution steps apply.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXPathRequest
    {
        [DataMember(Order = 1)]
        public int ErrorCode { get; set; }

        [DataMember(Order = 2)]
        public int NetType { get; set; }

        [DataMember(Order = 3)]
        public string ServerName { get; set; }

        /// <summary>
        /// Defaults to None. The DataContractSerializer skips constructors and initializers, so a
        /// received request holds only the value that was sent.
        /// </summary>
        [DataMember(Order = 4)]
        public MELRADEX_PathParts_Flags Flags { get; set; } = MELRADEX_PathParts_Flags.None;

        [DataMember(Order = 5)]
        public int RootPathLength { get; set; }

        [DataMember(Order = 6)]
        public string FilePath { get; set; }

        [DataMember(Order = 7)]
        public MELRADEXPathInfo FilePathInfo { get; set; }


        /// <summary>
        /// Each value is a single bit so they can be combined, for example SetServer with MakeUNC
        /// gives 0x05.
        /// </summary>
        [Flags]
        public enum MELRADEX_PathParts_Flags
        {
            None = 0x00,
            MELRADEX_PathParts_Flag_SetServer = 0x01,
            MELRADEX_PathParts_Flag_Expand = 0x02,
            MELRADEX_PathParts_Flag_MakeUNC = 0x04
        }

        /// <summary>
        /// FilePathInfo gets its own clone. Every other member is a value or a string.
        /// </summary>
        public MELRADEXPathRequest Clone()
        {
            MELRADEXPathRequest Result = null;

            Result = (MELRADEXPathRequest)MemberwiseClone();
            // MemberwiseClone copies only the reference, so without this the copy and the original
            // would share one FilePathInfo.
            if (FilePathInfo != null)
                Result.FilePathInfo = FilePathInfo.Clone();

            return Result;
        }

        public override string ToString()
        {
            string Result = null;

            // Flags prints as member names, for example "MELRADEX_PathParts_Flag_SetServer,
            // MELRADEX_PathParts_Flag_Expand" for 0x03. NetType prints as a plain number.
            Result = string.Format("MELRADEXPathRequest: ErrorCode={0}, NetType={1}, ServerName={2}, RootPathLength={3}, FilePath={4}" + Environment.NewLine
                + "    Flags={5}",
                    ErrorCode, NetType.ToString(), ServerName, RootPathLength, FilePath, Flags.ToString());

            // The FilePathInfo line is added only when it is set, so a null value gives a two-line
            // result.
            if (FilePathInfo != null)
            {
                Result += Environment.NewLine;
                Result += "    FilePathInfo=" + FilePathInfo.ToString();
            }
            return Result;
        }
    }
}
