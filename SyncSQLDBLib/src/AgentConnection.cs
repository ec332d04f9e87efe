/*
 * Describes one routed link between agents: the source, destination and routing agent ids, the
 * AgentConfig it uses, and measured and limited throughput values. Clone returns a copy with every
 * navigation reference cleared. ToString prints the record over five lines and converts the
 * performance test date to local time.
 */
using System;
using System.Linq;
using System.Text;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{
  public class AgentConnection
  {
    public System.Guid ConnectionId { get; set; }
    public int SourceAgentId { get; set; }
    public int DestAgentId { get; set; }
    public int RoutingAgentId { get; set; }
    public System.Guid AgentConfigId { get; set; }
    public string AccessName { get; set; }
    /// <summary>
    /// Throughput values are in bytes per millisecond as floats; ToString rounds them to whole
    /// numbers with n0.
    /// </summary>
    public float BestBytesPerMS { get; set; }
    public byte Compression { get; set; }
    public float Latency { get; set; }
    public float LimitPercentOfNet { get; set; }
    public float LimitBytesPerMS { get; set; }
    public System.DateTime PerformanceTestDate { get; set; }
    public byte Priority { get; set; }
    public string SendIPAddress { get; set; }
    public short TimeoutSeconds { get; set; }
    public int Flags { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual AgentConfig AgentConfig { get; set; }
    public virtual Server Server { get; set; }
    public virtual Server Server1 { get; set; }
    public virtual Server Server2 { get; set; }

    public AgentConnection Clone()
    {
      // The shallow copy would keep the same AgentConfig and the three Server objects, so all four
      // are set to null; the id fields that refer to them stay copied.
      AgentConnection cClone = (AgentConnection)MemberwiseClone();
      // Reset non-potrayable objects.
      cClone.AgentConfig = null;
      cClone.Server = null;
      cClone.Server1 = null;
      cClone.Server2 = null;
      return cClone;
    }

    public override string ToString()
    {
      StringBuilder sbReturn = new StringBuilder(2048);
      sbReturn.AppendFormat("AgentConnection ConnectionId={0}, AgentConfigId={1}", ConnectionId, AgentConfigId);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("SourceAgentId={0:n0}", SourceAgentId);
      sbReturn.AppendFormat(", DestAgentId={0:n0}", DestAgentId);
      sbReturn.AppendFormat(", RoutingAgentId={0:n0}", RoutingAgentId);
      sbReturn.AppendFormat(", AccessName={0:n0}", AccessName);
      sbReturn.AppendFormat(", SendIPAddress={0}", SendIPAddress);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("Priority={0}", Priority);
      sbReturn.AppendFormat(", Compression={0}", Compression);
      // ToLocalTime converts a value whose Kind is Utc or Unspecified from UTC and leaves a Local
      // value unchanged.
      sbReturn.AppendFormat(", PerformanceTestDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", PerformanceTestDate.ToLocalTime());
      // Latency keeps three decimals, so 1.23456 prints as 1.235 under a culture with a dot
      // decimal separator.
      sbReturn.AppendFormat(", Latency={0:n3}", Latency);
      sbReturn.AppendFormat(", BestBytesPerMS={0:n0}", BestBytesPerMS);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("LimitPercentOfNet={0:n2}", LimitPercentOfNet);
      sbReturn.AppendFormat(", LimitBytesPerMS={0:n0}", LimitBytesPerMS);
      sbReturn.AppendFormat(", TimeoutSeconds={0:n0}", TimeoutSeconds);
      // Flags is cast to MFTEnums.AgentConnnection_Flags so set bits print by member name.
      sbReturn.AppendFormat(", Flags={0}", (MFTEnums.AgentConnnection_Flags)Flags);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sbReturn.AppendFormat(", AlterUser={0}", AlterUser);
      return sbReturn.ToString();
    }
  }
}
