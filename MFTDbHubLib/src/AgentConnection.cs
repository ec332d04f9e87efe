/*
 * Connection record naming the source, destination and routing agents and the agent config it
 * uses, with figures from a performance test, rate limits, a timeout and audit fields. ToString
 * lays these out as five indented lines for logs.
 */
using System;
using System.Text;
using SPIStdEnumLib;

namespace MFTDbHubLib

{
    public class AgentConnection : IIdentifier<Guid>
    {
        public Guid ConnectionId { get; set; }
        public Int32 SourceAgentId { get; set; }
        public Int32 DestAgentId { get; set; }
        public Int32 RoutingAgentId { get; set; }
        public Guid AgentConfigId { get; set; }
        public string AccessName { get; set; }
        /// <summary>
        /// Priority and Compression are bytes, so each ranges from 0 to 255 and prints as a plain
        /// number.
        /// </summary>
        public byte Priority { get; set; }
        public byte Compression { get; set; }
        public DateTime PerformanceTestDate { get; set; }
        public Single Latency { get; set; }
        public Single BestBytesPerMS { get; set; }
        public Single LimitPercentOfNet { get; set; }
        public Single LimitBytesPerMS { get; set; }
        /// <summary>
        /// Int16 caps the timeout at 32,767 seconds.
        /// </summary>
        public Int16 TimeoutSeconds { get; set; }
        public string SendIPAddress { get; set; }  // Specify optional source IP address to bind to.
        public int Flags { get; set; }
        public Int16 AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual AgentConfig AgentConfig { get; set; }
        public virtual Server Server { get; set; }
        public virtual Server Server1 { get; set; }
        public virtual Server Server2 { get; set; }
        Guid IIdentifier<Guid>.Id { get { return ConnectionId; } set { ConnectionId = value; } }

        public override string ToString()
        {
            var Lines = new StringBuilder(2048);

            // The first line carries both keys, so a log entry can be matched to its connection
            // and its config.
            Lines.AppendFormat("AgentConnection ConnectionId={0}, AgentConfigId={1}", ConnectionId, AgentConfigId);

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            Lines.AppendFormat("SourceAgentId={0:n0}", SourceAgentId);
            Lines.AppendFormat(", DestAgentId={0:n0}", DestAgentId );
            Lines.AppendFormat(", RoutingAgentId={0:n0}", RoutingAgentId );
            Lines.AppendFormat(", AccessName={0:n0}", AccessName );
            Lines.AppendFormat(", SendIPAddress={0}", SendIPAddress );

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            Lines.AppendFormat("Priority={0}", Priority );
            Lines.AppendFormat(", Compression={0}", Compression);
            // ToLocalTime treats a value whose Kind is Unspecified as UTC, so a date read back
            // without a Kind shifts by the local offset.
            Lines.AppendFormat(", PerformanceTestDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", PerformanceTestDate.ToLocalTime() );
            // n3 keeps three decimals, so a latency of 1.5 prints as 1.500; the byte-rate fields
            // use n0 and round to whole numbers.
            Lines.AppendFormat(", Latency={0:n3}", Latency);
            Lines.AppendFormat(", BestBytesPerMS={0:n0}", BestBytesPerMS );

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            // The percent limit prints with two decimals, e.g. 12.5 as 12.50.
            Lines.AppendFormat("LimitPercentOfNet={0:n2}", LimitPercentOfNet);
            Lines.AppendFormat(", LimitBytesPerMS={0:n0}", LimitBytesPerMS );
            Lines.AppendFormat(", TimeoutSeconds={0:n0}", TimeoutSeconds );
            // Flags are cast to the connection flag enum so the dump shows the enum's text rather
            // than the raw int.
            Lines.AppendFormat(", Flags={0}", (MFTEnums.AgentConnnection_Flags)Flags);

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            Lines.AppendFormat("AlterHubId={0}", AlterHubId);
            Lines.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            Lines.AppendFormat(", AlterUser={0}", AlterUser);

            return Lines.ToString();
        }
    }
}
