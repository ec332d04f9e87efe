using System;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;

using VelvaTec;

namespace JalmeDor
{
    /// <summary>
    /// Shares its contract namespace with the other protocol types; changing it breaks
    /// deserialization on peers.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXPathRequest
    {

        #region Public Enums

        [Flags]
        public enum MELRADEX_PathParts_Flags
        {
            None = 0,
            MELRADEX_PathParts_Flag_SetServer = 0x0001,
            MELRADEX_PathParts_Flag_Expand = 0x0002,
            MELRADEX_PathParts_Flag_MakeUNC = 0x0004,
        }

        #endregion

        #region Serializable Properties

        [DataMember(Order = 1)]
        public int ErrorCode { set; get; }

        [DataMember(Order = 2)]
        public int NetType { set; get; }

        [DataMember(Order = 3)]
        public string ServerName { set; get; }

        [DataMember(Order = 4)]
        public MELRADEX_PathParts_Flags Flags { set; get; }

        [DataMember(Order = 5)]
        public int RootPathLength { set; get; }

        [DataMember(Order = 6)]
        public string FilePath { set; get; }

        [DataMember(Order = 7)]
        public MELRADEXPathInfo FilePathInfo { set; get; }

        #endregion
        
        #region General Methods

        /// <summary>
        /// FilePathInfo is the only reference member besides strings, so it is cloned separately to
        /// keep the copy from sharing it with the original.
        /// </summary>
        public MELRADEXPathRequest Clone()
        {
            MELRADEXPathRequest R = null;

            R = (MELRADEXPathRequest)(MemberwiseClone());

            if( FilePathInfo != null ) { R.FilePathInfo = FilePathInfo.Clone(); }

            return ( R );
        }
        
        public override string ToString()
        {
            string Result = null;

            // Flags prints as its enum names, so combined values list every set flag.
            Result = String.Format( "MELRADEXPathRequest: ErrorCode={0}, NetType={1}, ServerName={2}, RootPathLength={3}, FilePath={4}" + System.Environment.NewLine + 
                                    "    Flags={5}", 
                                       ErrorCode,
                                       NetType.ToString(),
                                       ServerName,
                                       RootPathLength,
                                       FilePath,
                                       Flags.ToString() );
                                         
            if( FilePathInfo != null ) 
            { 
                Result += Environment.NewLine;
                Result += "    FilePathInfo=" + FilePathInfo.ToString();
            }

            return ( Result );
        }

        #endregion

    }
}
