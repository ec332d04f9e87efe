/*
 * Holds one network adapter record tied to an agent by AgentId, and renders it as three lines of
 * text for logs or diagnostics, with a four-space indent on the second and third lines.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{
  public class AgentAdapter
  {
    public System.Guid AgentAdapterId { get; set; }
    public string AdapterId { get; set; }
    public string AdapterName { get; set; }
    public int AgentId { get; set; }
    /// <summary>
    /// Stored as a plain int; ToString casts it to the System.Net.NetworkInformation enum of that
    /// name, so a known value prints as its member name and an unknown one as its number.
    /// </summary>
    public int NetworkInterfaceType { get; set; }
    public int Flags { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public override string ToString()
    {
      StringBuilder sbReturn = new StringBuilder(2048);
      sbReturn.AppendFormat("AgentAdapter AgentAdapterId={0}", AgentAdapterId);
      sbReturn.AppendFormat(", AgentId={0:n0}", AgentId);
      sbReturn.AppendFormat(", AdapterName={0}", AdapterName);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("AdapterId={0}", AdapterId);
      sbReturn.AppendFormat(", NetworkInterfaceType={0}", (NetworkInterfaceType)NetworkInterfaceType);
      sbReturn.AppendFormat(", Flags={0}", Flags);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sbReturn.AppendFormat(", AlterUser={0}", AlterUser);
      return sbReturn.ToString();
    }
  }
}
