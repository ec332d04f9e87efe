/*
 * Holds connection settings as a data contract. Each private field carries the DataMember
 * attribute, and its public property reads and writes it unchanged. IsSftp, IsFileCatalystServer
 * and ForceUDP decode the stored int fields, and ClassSize and ToString(int) turn the current
 * values into a size estimate and a multi-line trace. Clone copies the whole set. No call order is
 * needed, and no member changes any member other than its own field.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Serialization;

using LandaRia;

namespace JalmeDor
{
    /// <summary>
    /// FTP/SFTP connection settings. Members marked IsRequired must be present in incoming data or
    /// deserialization fails.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXFtpProperties
    {
        private const string ModuleName = "MELRADEXFtp";
        /// <summary>
        /// The type is stored as an int in m_FtpType rather than as this enum, so any int can reach
        /// the field. ToString casts it back to the enum for display only.
        /// </summary>
        public enum ConnectionType
        {
            /// <summary>
            /// None and FTP both make IsSftp false, so None cannot be told apart from FTP through
            /// IsSftp alone.
            /// </summary>
            None = 0,
            FTP = 1,
            SFTP = 2,
        }

        /// <summary>
        /// Holds a ConnectionType value as an int; defaults to FTP.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        private int m_FtpType = (int)ConnectionType.FTP;
        /// <summary>
        /// The setter takes any int without checking it against ConnectionType. For example, 3
        /// makes IsSftp false and is traced as "3", because the enum has no name for it.
        /// </summary>
        public int FtpConnectionType
        {
            get
            {
                return this.m_FtpType;
            }
            set
            {
                m_FtpType = value;
            }
        }

        /// <summary>
        /// True only for SFTP. Both None and FTP read as false.
        /// </summary>
        public bool IsSftp
        {
            get
            {
                return (m_FtpType == (int)ConnectionType.SFTP);
            }
        }


        /// <summary>
        /// DataContractSerializer does not run field initializers. If incoming data omits one of
        /// these optional string members, the field is null rather than "". ClassSize and ToString
        /// still work with null, because string concatenation and StringBuilder.Append treat null
        /// as empty.
        /// </summary>
        [DataMember(Order = 2)]
        private string m_HostName = "";
        public string HostName
        {
            get
            {
                return this.m_HostName;
            }
            set
            {
                m_HostName = value;
            }
        }


        /// <summary>
        /// Defaults to 21. The value is not adjusted when the connection type changes to SFTP.
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        private int m_FtpPort = 21;
        /// <summary>
        /// No range check is made, so 0, negative or values above 65535 are stored as given.
        /// </summary>
        public int PortNumber
        {
            get
            {
                return this.m_FtpPort;
            }
            set
            {
                m_FtpPort = value;
            }
        }


        [DataMember(Order = 4)]
        private string m_UserName = "";
        public string UserName
        {
            get
            {
                return this.m_UserName;
            }
            set
            {
                m_UserName = value;
            }
        }

        /// <summary>
        /// ToString reports only whether this is non-empty, but the value itself is a plain
        /// serialized member.
        /// </summary>
        [DataMember(Order = 5)]
        private string m_UserPassword = "";
        public string UserPassword
        {
            get
            {
                return this.m_UserPassword;
            }
            set
            {
                m_UserPassword = value;
            }
        }

        [DataMember(Order = 6, IsRequired = true)]
        private bool m_UsePassive = true;
        public bool UsePassive
        {
            get
            {
                return this.m_UsePassive;
            }
            set
            {
                m_UsePassive = value;
            }
        }

        /// <summary>
        /// Value cast to SslMode when traced; 0 is the default.
        /// </summary>
        [DataMember(Order = 7, IsRequired = true)]
        private int m_FTPSecurityType = 0;
        public int FtpSecurityType
        {
            get
            {
                return this.m_FTPSecurityType;
            }
            set
            {
                m_FTPSecurityType = value;
            }
        }

        [DataMember(Order = 8, IsRequired = true)]
        private bool m_UseClearChannelCmds = false;
        public bool UseClearChannelCmds
        {
            get
            {
                return this.m_UseClearChannelCmds;
            }
            set
            {
                m_UseClearChannelCmds = value;
            }
        }

        /// <summary>
        /// Bit mask read as TlsCipherSuite when traced.
        /// </summary>
        [DataMember(Order = 9, IsRequired = true)]
        private long m_AllowedTlsSuites = 873483661670875136L;
        /// <summary>
        /// Kept as a long because the default is above the int range. A 32-bit field could not hold
        /// it.
        /// </summary>
        public long AllowedTlsCipherSuites
        {
            get
            {
                return this.m_AllowedTlsSuites;
            }
            set
            {
                m_AllowedTlsSuites = value;
            }
        }

        /// <summary>
        /// Bit mask read as TlsVersion when traced.
        /// </summary>
        [DataMember(Order = 10, IsRequired = true)]
        private int m_AllowedTlsProtocols = 14;
        public int AllowedTlsProtocols
        {
            get
            {
                return this.m_AllowedTlsProtocols;
            }
            set
            {
                m_AllowedTlsProtocols = value;
            }
        }

        /// <summary>
        /// No enum for this value is used here, so ToString prints the raw number.
        /// </summary>
        [DataMember(Order = 11, IsRequired = true)]
        private int m_ProxyType = 0;
        public int ProxyType
        {
            get
            {
                return this.m_ProxyType;
            }
            set
            {
                m_ProxyType = value;
            }
        }

        [DataMember(Order = 12)]
        private string m_ProxyHostName = "";
        public string ProxyHostName
        {
            get
            {
                return this.m_ProxyHostName;
            }
            set
            {
                m_ProxyHostName = value;
            }
        }

        /// <summary>
        /// This field has no initializer, so a new instance starts at 0.
        /// </summary>
        [DataMember(Order = 13)]
        private int m_ProxyPort;
        public int ProxyPortNumber
        {
            get
            {
                return this.m_ProxyPort;
            }
            set
            {
                m_ProxyPort = value;
            }
        }

        [DataMember(Order = 14)]
        private string m_ProxyUserName = "";
        public string ProxyUserName
        {
            get
            {
                return this.m_ProxyUserName;
            }
            set
            {
                m_ProxyUserName = value;
            }
        }

        [DataMember(Order = 15)]
        private string m_ProxyPassword = "";
        public string ProxyPassword
        {
            get
            {
                return this.m_ProxyPassword;
            }
            set
            {
                m_ProxyPassword = value;
            }
        }

        [DataMember(Order = 16)]
        private string m_ProxyBypass = "";
        public string ProxyBypass
        {
            get
            {
                return this.m_ProxyBypass;
            }
            set
            {
                m_ProxyBypass = value;
            }
        }

        /// <summary>
        /// Maps to the server's MFMT support, that is, whether remote modification times can be
        /// set. Defaults to true.
        /// </summary>
        [DataMember(Order = 17, IsRequired = true)]
        private bool m_SupportsMFMT = true;
        public bool CanSetModTime
        {
            get
            {
                return this.m_SupportsMFMT;
            }
            set
            {
                m_SupportsMFMT = value;
            }
        }

        [DataMember(Order = 18)]
        private bool m_UseTempFolder = false;
        public bool UseTempFolder
        {
            get
            {
                return this.m_UseTempFolder;
            }
            set
            {
                m_UseTempFolder = value;
            }
        }

        /// <summary>
        /// This field is separate from the IgnoreCertificateErrors bit in Flags; nothing here keeps
        /// the two in step.
        /// </summary>
        [DataMember(Order = 19)]
        private bool m_IgnoreCertErrors = false;
        public bool IgnoreCertificateErrors
        {
            get
            {
                return this.m_IgnoreCertErrors;
            }
            set
            {
                this.m_IgnoreCertErrors = value;
            }
        }

        [DataMember(Order = 20)]
        private bool m_FtpPathIsAbsolute = false;
        public bool FtpPathIsAbsolute
        {
            get
            {
                return this.m_FtpPathIsAbsolute;
            }
            set
            {
                this.m_FtpPathIsAbsolute = value;
            }
        }

        /// <summary>
        /// Bit set of MELRADEXFtpProperties_Flags stored as an int. Only IsFileCatalystServer and
        /// ForceUDP have readers here.
        /// </summary>
        [DataMember(Order = 21)]
        private int m_Flags = (int)MELRADEXFtpProperties_Flags.None;
        /// <summary>
        /// The setter replaces the whole mask. To change one bit, combine it with the current value
        /// first, for example Flags = Flags | (int)MELRADEXFtpProperties_Flags.ForceUDP.
        /// </summary>
        public int Flags
        {
            get
            {
                return this.m_Flags;
            }
            set
            {
                this.m_Flags = value;
            }
        }

        /// <summary>
        /// Tests bit 0x08 only. For example, Flags = 0x18 makes this true and ForceUDP true, while
        /// Flags = 0x10 makes this false.
        /// </summary>
        public bool IsFileCatalystServer { get { return ((this.m_Flags & (int)MELRADEXFtpProperties_Flags.IsFileCatalystServer) != 0); } }
        /// <summary>
        /// Tests bit 0x10 only, independent of every other bit in the mask.
        /// </summary>
        public bool ForceUDP { get { return ((this.m_Flags & (int)MELRADEXFtpProperties_Flags.ForceUDP) != 0); } }

        [DataMember(Order = 22)]
        private int m_TargetTransferRate = 0;

        public int TargetTransferRate
        {
            get
            {
                return this.m_TargetTransferRate;
            }
            set
            {
                if (value != this.m_TargetTransferRate)
                {
                    this.m_TargetTransferRate = value;
                }
            }
        }

        // Tracing
        public int ClassSize
        {
            // The estimate is a fixed 512 plus 14, plus the UTF-8 byte count of the seven string
            // fields joined together. For example, host "h1" and user "u" with every other string
            // empty gives 512 + 14 + 3 = 529. A non-ASCII character such as "é" adds 2 bytes
            // rather than 1.
            get
            {
                int Total = 0;

                Total = 512;

                UTF8Encoding Enc = new UTF8Encoding();

                // Only these seven strings are measured. The numeric and bool members are covered
                // by the fixed part.
                Total += 14 + Enc.GetByteCount(m_HostName + m_UserName + m_UserPassword + m_ProxyHostName + m_ProxyUserName + m_ProxyPassword + m_ProxyBypass);

                return Total;
            }
        }

        /// <summary>
        /// Same as ToString(0): the trace has no leading indent.
        /// </summary>
        public override string ToString()
        {
            return this.ToString(0);
        }

        /// <summary>
        /// Every line is prefixed with Indent spaces; 0 or a negative value gives no prefix.
        /// Passwords appear only as a present/absent flag.
        /// </summary>
        public string ToString(int Indent)
        {
            string Spaces = "";
            // The guard is needed because new string(' ', n) throws ArgumentOutOfRangeException
            // for a negative n. Negative indents therefore fall back to "".
            if (Indent > 0)
            {
                Spaces = new string(' ', Indent);
            }

            // 1024 is only the starting capacity. The builder grows if long host names or proxy
            // lists need more room.
            StringBuilder SB = new StringBuilder(1024);
            // The first line gets Indent spaces. Each following line gets Indent plus four spaces,
            // so with Indent 2 the later lines start six spaces in.
            SB.Append(Spaces + "MELRADEXFtpProperties ");
            SB.Append("HostName=");
            SB.Append(HostName);
            SB.Append(", PortNumber=");
            SB.Append(PortNumber.ToString());
            SB.Append(", IsSftp=");
            SB.Append(IsSftp.ToString());
            SB.AppendFormat(", IsFileCatalystServer={0}", IsFileCatalystServer);
            SB.AppendFormat(", FtpPathIsAbsolute={0}", FtpPathIsAbsolute);
            SB.Append(Environment.NewLine);

            SB.Append(Spaces + "    ");
            SB.Append("UseClearChannelCmds=");
            SB.Append(UseClearChannelCmds);
            SB.Append(", UsePassive=");
            SB.Append(UsePassive.ToString());
            SB.Append(", UserName=");
            SB.Append(UserName);
            SB.Append(", UserPassword present=");
            // Gives False for both null and "", and True for any other value, without printing the
            // value.
            SB.Append((!String.IsNullOrEmpty(UserPassword)).ToString());
            SB.AppendFormat(", Flags={0}", m_Flags);
            SB.Append(Environment.NewLine);

            SB.Append(Spaces + "    ");
            SB.Append("ProxyHostName=");
            SB.Append(ProxyHostName);
            SB.Append(", ProxyPortNumber=");
            SB.Append(ProxyPortNumber.ToString());
            SB.Append(", ProxyType=");
            SB.Append(ProxyType.ToString());
            SB.Append(", ProxyBypass=");
            SB.Append(ProxyBypass);
            SB.Append(", ProxyUserName=");
            SB.Append(ProxyUserName);
            SB.Append(", ProxyPassword present=");
            SB.Append((!String.IsNullOrEmpty(ProxyPassword)).ToString());
            SB.Append(Environment.NewLine);

            SB.Append(Spaces + "    ");
            // Each numeric setting is cast to its enum before formatting, so a defined value
            // prints by name. A value with no matching name prints as its number.
            SB.AppendFormat("AllowedTlsCipherSuites={0}", (SPIStdEnumLib.SPIEnums.TlsCipherSuite)AllowedTlsCipherSuites);
            SB.AppendFormat(", AllowedTlsProtocols={0}", (SPIStdEnumLib.SPIEnums.TlsVersion)AllowedTlsProtocols);
            SB.AppendFormat(", FtpConnectionType={0}", (ConnectionType)FtpConnectionType);
            SB.AppendFormat(", FtpSecurityType={0}", (SPIStdEnumLib.SPIEnums.SslMode)FtpSecurityType);
            SB.Append(Environment.NewLine);

            SB.Append(Spaces + "    ");
            SB.Append("CanSetModTime=");
            SB.Append(CanSetModTime.ToString());
            SB.Append(", UseTempFolder=");
            SB.Append(m_UseTempFolder.ToString());
            SB.AppendFormat(", IgnoreCertificateErrors={0}", IgnoreCertificateErrors);
            // ClassSize is computed again here, encoding the strings on each call. The last line
            // ends without a trailing newline.
            SB.AppendFormat(", ClassSize={0:n0}", ClassSize);

            return SB.ToString();
        }

        /// <summary>
        /// Shallow copy; every member is a value type or an immutable string.
        /// </summary>
        public MELRADEXFtpProperties Clone()
        {
            return (MELRADEXFtpProperties)MemberwiseClone();
        }

        /// <summary>
        /// Each member is a distinct power of two, so members combine with OR and test with AND.
        /// For example, IsFileCatalystServer | ForceUDP is 0x18.
        /// </summary>
        [Flags]
        public enum MELRADEXFtpProperties_Flags
        {
            None = 0x00,
            IgnoreCertificateErrors = 0x01,
            FtpAllowAllCipherSuites = 0x02,
            FtpAllowSecureCihperSuitsOnly = 0x04,
            IsFileCatalystServer = 0x08,
            ForceUDP = 0x10,
            UseCongestionControl = 0x20,
            PacketLoss = 0x40,
        }
    }
}
