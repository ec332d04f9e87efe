using System;
using SPIStdEnumLib;

namespace SPIComConfigLib
{
    /// <summary>
    /// One listening configuration of a computer (an AgentConfigs row): how its services are
    /// reached, by binding, port, access name and encryption.
    /// </summary>
    public class ConnectionConfig
    {
        /// <summary>Timeout used when a connection has none configured.</summary>
        public const int DefaultTimeoutSeconds = 60;

        /// <summary>Encryption used when a connection leaves it unspecified.</summary>
        public static MFTEnums.EncryptionTypes DefaultEncryptionType = MFTEnums.EncryptionTypes.AES256;

        /// <summary>Encryption written to new listening configurations and cross-group connections.</summary>
        public static MFTEnums.EncryptionTypes DefaultConfigEncryptionType = MFTEnums.EncryptionTypes.AES256Signed;

        /// <summary>The encryption types a user may choose for a listening configuration.</summary>
        public static MFTEnums.EncryptionTypes[] DisplayEncryptionTypes = new MFTEnums.EncryptionTypes[]
        {
            MFTEnums.EncryptionTypes.None, MFTEnums.EncryptionTypes.AES256, MFTEnums.EncryptionTypes.AES256Signed,
            MFTEnums.EncryptionTypes.TransportWindows, MFTEnums.EncryptionTypes.SSL_WellKnown, MFTEnums.EncryptionTypes.TransportX509Certificate
        };

        /// <summary>Encryption of listening configurations written by older versions.</summary>
        public enum ConfigEncryptionType { None = 0, DES = 1 }

        /// <summary>Kind of listener of a configuration.</summary>
        public enum ListenBindingType { WCF = 1 }

        /// <summary>Flag bits of a connection.</summary>
        [Flags]
        public enum ExFlags { None = 0, DestExchange = 0x1, CrossGroup = 0x2, DisableForConfiguration = 0x4 }

        public Guid AgentConfigId { get; set; }
        public Guid ServiceConfigId { get; set; }
        public string AccessName { get; set; } = "";
        public int Port { get; set; }
        public MFTEnums.BindingTypes BindingType { get; set; } = MFTEnums.BindingTypes.TCP;
        public MFTEnums.EncryptionTypes EncryptionType { get; set; }
        public ExFlags Flags { get; set; }
        public int TimeoutSeconds { get; set; }
        public double LimitBytesPerMS { get; set; }
        public double LimitPercentOfNet { get; set; } = 1.0;

        /// <summary>The configured port, or the default TCP port when none is set.</summary>
        public int PortResolved => Port != 0 ? Port : SPIComConfig.DefaultPort;

        /// <summary>Encryption after defaulting: UDP and named pipes carry none.</summary>
        public MFTEnums.EncryptionTypes EncryptionTypeResolved
        {
            get
            {
                if (BindingType == MFTEnums.BindingTypes.UDP || BindingType == MFTEnums.BindingTypes.NamedPipe) return MFTEnums.EncryptionTypes.None;
                return EncryptionType == MFTEnums.EncryptionTypes.Unknown ? DefaultEncryptionType : EncryptionType;
            }
        }

        public bool IsNetTcp => BindingType == MFTEnums.BindingTypes.TCP;
        public bool IsUdp => BindingType == MFTEnums.BindingTypes.UDP;
        public bool IsWSDualHttp => BindingType == MFTEnums.BindingTypes.Http;

        /// <summary>False when the connection is kept out of configuration transfers.</summary>
        public bool EnableUseForConfiguration
        {
            get { return (Flags & ExFlags.DisableForConfiguration) == 0; }
            set { Flags = value ? Flags & ~ExFlags.DisableForConfiguration : Flags | ExFlags.DisableForConfiguration; }
        }

        public string BindingTypeShortName
        {
            get
            {
                switch (BindingType)
                {
                    case MFTEnums.BindingTypes.TCP: return "TCP";
                    case MFTEnums.BindingTypes.NamedPipe: return "Named Pipes";
                    case MFTEnums.BindingTypes.UDP: return "UDP";
                    case MFTEnums.BindingTypes.Grpc: return "gRPC";
                    default: return "Binding Type Not Set";
                }
            }
        }

        /// <summary>Short display name of an encryption type.</summary>
        public static string EncryptionShortName(MFTEnums.EncryptionTypes EncryptionType)
        {
            switch (EncryptionType)
            {
                case MFTEnums.EncryptionTypes.None: return "None";
                case MFTEnums.EncryptionTypes.SSL_WellKnown: return "SSL";
                case MFTEnums.EncryptionTypes.TransportWindows: return "Windows";
                case MFTEnums.EncryptionTypes.TransportX509Certificate: return "Certificate";
                default: return EncryptionType.ToString();
            }
        }

        public override string ToString()
        {
            return string.Format("{0}, Port={1}, {2}", AccessName, PortResolved, EncryptionShortName(EncryptionType));
        }
    }

    /// <summary>
    /// A way this computer reaches another computer's services: a listening configuration of the
    /// destination, either directly or through a routing computer, with its failure time.
    /// </summary>
    public class OutboundConnection : ConnectionConfig
    {
        /// <summary>The service configuration of the computer the connection goes to first.</summary>
        public Guid RouteServiceConfigId { get; set; }
        /// <summary>The service configuration of the destination computer.</summary>
        public Guid DestinationConfigId { get; set; }
        public byte Priority { get; set; }
        /// <summary>Last time a request over this connection failed; DateTime.MinValue when never.</summary>
        public DateTime LastDestFailureTime { get; set; } = DateTime.MinValue;
        /// <summary>True when the connection goes through another computer's routing service.</summary>
        public bool NeedRoutingService => RouteServiceConfigId != Guid.Empty && RouteServiceConfigId != DestinationConfigId;
    }
}
