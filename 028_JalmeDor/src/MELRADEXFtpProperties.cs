using System;
using System.Security;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using SPIStdEnumLib;

// see https://www.codeproject.com/Articles/27942/How-to-Use-Data-Contract-Version-Tolerance-for-Bac
// see https://www.codeproject.com/Articles/32608/WCF-Extensible-Object-Data-Contract-Pattern-for-Ve

namespace JalmeDor
{
    /// <summary>
    /// The data contract namespace is part of the wire identity; changing it breaks exchange with
    /// peers built against the existing contract.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXFtpProperties
    {

        #region Constants

        private const string ModuleName = "MELRADEXFtp";

        #endregion

        #region Public Enums

        public enum ConnectionType
        {
            None = 0,
            FTP,
            SFTP
        }

        [Flags]
        public enum MELRADEXFtpProperties_Flags
        {
            None = 0,
            IgnoreCertificateErrors = 1,
            FtpAllowAllCipherSuites = 2,
            FtpAllowSecureCihperSuitsOnly = 4,
            IsFileCatalystServer = 8,
            ForceUDP = 0x0010,
            UseCongestionControl = 0x0020,
            PacketLoss = 0x0040,
        }

        #endregion

        #region Properties

        public int FtpConnectionType
        {
            get { return (m_FtpType); }
            set { m_FtpType = value; }
        }

        public bool IsSftp
        {
            get { return (m_FtpType == (int)ConnectionType.SFTP); }
        }

        public string HostName
        {
            get { return (m_HostName); }
            set { m_HostName = value; }
        }

        public int PortNumber
        {
            get { return (m_FtpPort); }
            set { m_FtpPort = value; }
        }

        public string UserName
        {
            get { return (m_UserName); }
            set { m_UserName = value; }
        }

        public string UserPassword
        {
            get { return (m_UserPassword); }
            set { m_UserPassword = value; }
        }

        public bool UsePassive
        {
            get { return (m_UsePassive); }
            set { m_UsePassive = value; }
        }

        public int FtpSecurityType
        {
            get { return (m_FTPSecurityType); }
            set { m_FTPSecurityType = value; }
        }

        public bool UseClearChannelCmds
        {
            get { return (m_UseClearChannelCmds); }
            set { m_UseClearChannelCmds = value; }
        }

        public long AllowedTlsCipherSuites
        {
            get { return (m_AllowedTlsSuites); }
            set { m_AllowedTlsSuites = value; }
        }

        public int AllowedTlsProtocols
        {
            get { return (m_AllowedTlsProtocols); }
            set { m_AllowedTlsProtocols = value; }
        }

        public int ProxyType
        {
            get { return (m_ProxyType); }
            set { m_ProxyType = value; }
        }

        public string ProxyHostName
        {
            get { return (m_ProxyHostName); }
            set { m_ProxyHostName = value; }
        }

        public int ProxyPortNumber
        {
            get { return (m_ProxyPort); }
            set { m_ProxyPort = value; }
        }

        public string ProxyUserName
        {
            get { return (m_ProxyUserName); }
            set { m_ProxyUserName = value; }
        }

        public string ProxyPassword
        {
            get { return (m_ProxyPassword); }
            set { m_ProxyPassword = value; }
        }

        public string ProxyBypass
        {
            get { return (m_ProxyBypass); }
            set { m_ProxyBypass = value; }
        }

        public bool CanSetModTime
        {
            get { return (m_SupportsMFMT); }
            set { m_SupportsMFMT = value; }
        }

        public bool UseTempFolder
        {
            get { return (m_UseTempFolder); }
            set { m_UseTempFolder = value; }
        }

        public bool IgnoreCertificateErrors
        {
            get { return (m_IgnoreCertErrors); }
            set { m_IgnoreCertErrors = value; }
        }

        public bool FtpPathIsAbsolute
        {
            get { return (m_FtpPathIsAbsolute); }
            set { m_FtpPathIsAbsolute = value; }
        }

        public int Flags
        {
            get { return (m_Flags); }
            set { m_Flags = value; }
        }

        public bool IsFileCatalystServer
        {
            // Derived from the bit field only, so it has no setter; set it through Flags.
            get { return ((m_Flags & (int)(MELRADEXFtpProperties_Flags.IsFileCatalystServer)) != 0); }
        }

        public bool ForceUDP
        {
            get { return ((m_Flags & (int)(MELRADEXFtpProperties_Flags.ForceUDP)) != 0); }
        }

        public int TargetTransferRate
        {
            get { return (m_TargetTransferRate); }
            // Writes only when the value differs; an equal value leaves the member untouched.
            set { if( value != m_TargetTransferRate ) { m_TargetTransferRate = value; } }
        }

        public int ClassSize
        {
            get
            {
                // Fixed part of the size estimate for the non-string members; the strings are
                // added below by their UTF-8 byte count.
                int cnt = 288 + 64 + 32 + 128;

                UTF8Encoding u = new UTF8Encoding();
                // Example: host "srv" and user "bob" with all other strings empty gives 512 + 14 +
                // 6 = 532. Concatenating a null string adds nothing, so a null member does not
                // throw here.
                cnt += 14 + u.GetByteCount(m_HostName + m_UserName + m_UserPassword + m_ProxyHostName + m_ProxyUserName + m_ProxyPassword + m_ProxyBypass);

                return (cnt);
            }
        }

        #endregion

        #region Data Members

        /// <summary>
        /// Order values fix the element order on the wire. New members must take higher numbers,
        /// and existing numbers must not be reused or moved.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        private int m_FtpType = (int)(ConnectionType.FTP);

        [DataMember(Order = 2)]
        private string m_HostName = "";

        /// <summary>
        /// The port defaults to 21 and is not switched when the connection type is set to SFTP, so
        /// callers set it themselves.
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        private int m_FtpPort = 21;

        [DataMember(Order = 4)]
        private string m_UserName = "";

        [DataMember(Order = 5)]
        private string m_UserPassword = "";

        [DataMember(Order = 6, IsRequired = true)]
        private bool m_UsePassive = true;

        [DataMember(Order = 7, IsRequired = true)]
        private int m_FTPSecurityType;

        [DataMember(Order = 8, IsRequired = true)]
        private bool m_UseClearChannelCmds;

        /// <summary>
        /// The default cipher suite mask and protocol mask below are bit sets. ToString reads them
        /// as TlsCipherSuite and TlsVersion values.
        /// </summary>
        [DataMember(Order = 9, IsRequired = true)]
        private long m_AllowedTlsSuites = 873483661670875136L;

        [DataMember(Order = 10, IsRequired = true)]
        private int m_AllowedTlsProtocols = 14;

        [DataMember(Order = 11, IsRequired = true)]
        private int m_ProxyType;

        [DataMember(Order = 12)]
        private string m_ProxyHostName = "";

        [DataMember(Order = 13)]
        private int m_ProxyPort;

        [DataMember(Order = 14)]
        private string m_ProxyUserName = "";

        [DataMember(Order = 15)]
        private string m_ProxyPassword = "";

        [DataMember(Order = 16)]
        private string m_ProxyBypass = "";

        [DataMember(Order = 17, IsRequired = true)]
        private bool m_SupportsMFMT = true;

        [DataMember(Order = 18)]
        private bool m_UseTempFolder;

        [DataMember(Order = 19)]
        private bool m_IgnoreCertErrors;

        [DataMember(Order = 20)]
        private bool m_FtpPathIsAbsolute;

        /// <summary>
        /// These bits overlap with IgnoreCertificateErrors, which is also kept as its own boolean;
        /// the two are not synchronised.
        /// </summary>
        [DataMember(Order = 21)]
        private int m_Flags;

        [DataMember(Order = 22)]
        private int m_TargetTransferRate;

        #endregion

        #region Default Constructor

        /// <summary>
        /// Field initializers do not run when the data contract serializer creates the object. Any
        /// member missing from an incoming message therefore takes the type default rather than the
        /// values shown above.
        /// </summary>
        public MELRADEXFtpProperties()
        {
        }

        #endregion
        
        #region General Methods
        
        public override string ToString()
        {
            return ( ToString( 0 ) );
        }

        /// <summary>
        /// Indent counts the spaces put before each line; zero or a negative value gives no indent.
        /// Passwords are reported only as present or absent.
        /// </summary>
        public string ToString( int Indent )
        {
            string LeadSpaces = "";

            if( Indent > 0 ) { LeadSpaces = new String( ' ', Indent ); }

            StringBuilder e = new StringBuilder( 1024 );

            e.Append( LeadSpaces + "MELRADEXFtpProperties " );
            e.Append( "HostName=" );
            e.Append( HostName );
            e.Append( ", PortNumber=" ); e.Append( PortNumber.ToString() );
            e.Append( ", IsSftp=" ); e.Append( IsSftp.ToString() );
            e.AppendFormat( ", IsFileCatalystServer={0}", IsFileCatalystServer );
            e.AppendFormat( ", FtpPathIsAbsolute={0}", FtpPathIsAbsolute );

            e.Append( Environment.NewLine );
            e.Append( LeadSpaces +  "    " );
            e.Append( "UseClearChannelCmds=" ); e.Append( UseClearChannelCmds );
            e.Append( ", UsePassive=" ); e.Append( UsePassive.ToString() );
            e.Append( ", UserName=" ); e.Append( UserName );
            e.Append( ", UserPassword present=" ); e.Append( ( !String.IsNullOrEmpty( UserPassword ) ).ToString() );
            e.AppendFormat( ", Flags={0}", m_Flags );

            e.Append( Environment.NewLine );
            e.Append( LeadSpaces + "    " );
            e.Append( "ProxyHostName=" ); e.Append( ProxyHostName );
            e.Append( ", ProxyPortNumber=" ); e.Append( ProxyPortNumber.ToString() );
            e.Append( ", ProxyType=" ); e.Append( ProxyType.ToString() );
            e.Append( ", ProxyBypass=" ); e.Append( ProxyBypass );
            e.Append( ", ProxyUserName=" ); e.Append( ProxyUserName );
            e.Append( ", ProxyPassword present=" ); e.Append( ( !String.IsNullOrEmpty( ProxyPassword ) ).ToString() );

            e.Append( Environment.NewLine );
            e.Append( LeadSpaces + "    " );

            e.AppendFormat( "AllowedTlsCipherSuites={0}", (SPIEnums.TlsCipherSuite)AllowedTlsCipherSuites );
            e.AppendFormat( ", AllowedTlsProtocols={0}", ( SPIEnums.TlsVersion ) AllowedTlsProtocols );
            e.AppendFormat( ", FtpConnectionType={0}", ( ConnectionType ) FtpConnectionType );
            e.AppendFormat( ", FtpSecurityType={0}", ( SPIEnums.SslMode ) FtpSecurityType );

            e.Append( Environment.NewLine );
            e.Append( LeadSpaces + "    " );
            e.Append( "CanSetModTime=" ); e.Append( CanSetModTime.ToString() );
            e.Append( ", UseTempFolder=" ); e.Append( m_UseTempFolder.ToString() );
            e.AppendFormat( ", IgnoreCertificateErrors={0}", IgnoreCertificateErrors );

            e.AppendFormat( ", ClassSize={0:n0}", ClassSize );
            
            return( e.ToString() );
        }

        /// <summary>
        /// Shallow copy. Every member is a value type or an immutable string, so the copy shares
        /// nothing that can change.
        /// </summary>
        public MELRADEXFtpProperties Clone()
        {
            return( ( MELRADEXFtpProperties ) ( MemberwiseClone() ) );
        }

        #endregion
    }
}
