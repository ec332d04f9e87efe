using System;
using System.Collections.Generic;
using SPIStdEnumLib;

namespace SPIComConfigLib
{
    /// <summary>
    /// What this computer knows of another computer (or itself): its service configuration id,
    /// its options and the outbound connections that reach it, with the one in use.
    /// </summary>
    public class ComputerConfig
    {
        /// <summary>Bits of ServiceConfigsFlags read by the communicator.</summary>
        public static class ComFlags
        {
            public const MFTEnums.ServiceConfigFlags TraceAllJobsJrnl = (MFTEnums.ServiceConfigFlags)MFTEnums.Server_ServiceConfigsFlags.TraceJournalForAllRuleSets;
        }

        /// <summary>Bits of ServiceConfigsFlags that tell which file I/O service a computer runs.</summary>
        public static class ServiceConfigsFlagEnum
        {
            public const MFTEnums.ServiceConfigFlags FileIO_HubService = (MFTEnums.ServiceConfigFlags)MFTEnums.Server_ServiceConfigsFlags.MFTHub;
            public const MFTEnums.ServiceConfigFlags FileIO_ServiceRunning = (MFTEnums.ServiceConfigFlags)MFTEnums.Server_ServiceConfigsFlags.RunningAsAgent;
        }

        public string ComputerName { get; set; } = "";
        public Guid ServiceConfigId { get; set; }
        public MFTEnums.ServiceConfigFlags ServiceConfigsFlags { get; set; }
        public string TracePath { get; set; } = "";
        public int TimeoutSeconds { get; set; }
        public double SystemLimitBytesPerMS { get; set; }
        public double SystemLimitPercentOfNet { get; set; } = 1.0;
        /// <summary>True when the client opens the connection to this computer (it accepts no callbacks of its own).</summary>
        public bool ClientCreatesConnection { get; set; } = true;
        public bool HasScheduler => (ServiceConfigsFlags & (MFTEnums.ServiceConfigFlags)MFTEnums.Server_ServiceConfigsFlags.MFTHub) != 0;
        public bool DiscoverOtherServices => (ServiceConfigsFlags & (MFTEnums.ServiceConfigFlags)MFTEnums.Server_ServiceConfigsFlags.DiscoverOtherServices) != 0;
        public bool TraceDriver => (ServiceConfigsFlags & (MFTEnums.ServiceConfigFlags)MFTEnums.Server_ServiceConfigsFlags.MFTTraceDriver) != 0;
        public bool TraceJournal => (ServiceConfigsFlags & (MFTEnums.ServiceConfigFlags)MFTEnums.Server_ServiceConfigsFlags.TraceJrnlService) != 0;

        /// <summary>The outbound connections that reach this computer, best first.</summary>
        public List<OutboundConnection> AvailableConnectionConfigs { get; set; } = new List<OutboundConnection>();
        /// <summary>The connection the last endpoint was created on.</summary>
        public OutboundConnection CurrentConnectionConfig { get; set; }
        /// <summary>The connection used to exchange status with this computer, or null.</summary>
        public OutboundConnection DestExchangeConfig { get; set; }

        private OutboundConnection CurConn => CurrentConnectionConfig ?? (AvailableConnectionConfigs.Count > 0 ? AvailableConnectionConfigs[0] : null);
        public Guid CurConnAgentConfigId => CurConn?.AgentConfigId ?? Guid.Empty;
        public int CurConnPort => CurConn?.Port ?? 0;
        public string CurConnAccessName => CurConn?.AccessName ?? ComputerName;
        public MFTEnums.BindingTypes CurConnBindingType => CurConn?.BindingType ?? MFTEnums.BindingTypes.TCP;
        public MFTEnums.EncryptionTypes CurConnEncryptionType => CurConn?.EncryptionType ?? MFTEnums.EncryptionTypes.Unknown;
        public double CurConnLimitBytesPerMS => CurConn?.LimitBytesPerMS ?? 0;
        public double CurConnLimitPercentOfNet => CurConn?.LimitPercentOfNet ?? 1.0;
    }
}
