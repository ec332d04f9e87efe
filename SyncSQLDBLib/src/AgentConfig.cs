/*
 * Holds an agent's listening configuration (binding, port, encryption, access name and flags) and
 * turns its integer codes into display text by casting them to MFTEnums types. Clone gives a
 * detached copy with empty navigation links. DisplayName and DisplayPort build one-line summaries,
 * with DisplayName reusing BindingTypeShortName and ConnectionConfig.EncryptionShortName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SPIComConfigLib;
using LandaRia;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{
  public class AgentConfig
  {
    public AgentConfig()
    {
      // Starting with an empty set lets code add connections to a new config without a null check.
      AgentConnections = new HashSet<AgentConnection>();
    }

    public System.Guid AgentConfigId { get; set; }
    public int AgentId { get; set; }
    public int PortNumber { get; set; }
    public int BindingType { get; set; }
    public int EncryptionType { get; set; }
    public string ListenAccessName { get; set; }
    public int Flags { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual ICollection<AgentConnection> AgentConnections { get; set; }
    public virtual Server Server { get; set; }

    public AgentConfig Clone()
    {
      // MemberwiseClone copies every field, including the references to the connection set and
      // Server, so both are replaced below to keep the copy from sharing them with the original.
      AgentConfig cC = (AgentConfig)MemberwiseClone();
      // Reset non-potrayable objects.
      cC.AgentConnections = new HashSet<AgentConnection>();
      cC.Server = null;
      return cC;
    }

    public string BindingTypeShortName
    {
      get
      {
        string BindingTypeShortName = null;
        // Only TCP, NamedPipes and UDP get a name; any other value, HTTP included, falls to the
        // default text.
        switch ((MFTEnums.BindingTypes)BindingType)
        {
          case MFTEnums.BindingTypes.TCP:
            {
              BindingTypeShortName = "TCP";
              break;
            }

          case MFTEnums.BindingTypes.NamedPipes:
            {
              BindingTypeShortName = "Named Pipes";
              break;
            }

          case MFTEnums.BindingTypes.UDP:
            {
              BindingTypeShortName = "UDP";
              break;
            }

          default:
            {
              BindingTypeShortName = "Binding Type Not Set";
              break;
            }
        }
        return BindingTypeShortName;
      }
    }

    public string DisplayName
    {
      get
      {
        string ret = null;
        ret = "";
        // Tests the Config bit alone, so other bits set in Flags do not change the prefix.
        if ((Flags & ((int)MFTEnums.AgentConfig_Flags.Config)) != 0)
        {
          ret += "(Config) ";
        }

        if ((MFTEnums.BindingTypes)BindingType == MFTEnums.BindingTypes.NamedPipes)
        {
          // With named pipes listen port does not apply.
          ret += string.Format("{0} (Within same machine only)", BindingTypeShortName);
        }
        else
        {
          // Example: a TCP binding on port 8080 with the Config bit set gives "(Config) TCP,
          // Port=8080, " followed by the encryption short name.
          ret += string.Format("{0}, Port={1}, {2}", BindingTypeShortName, PortNumber, ConnectionConfig.EncryptionShortName((MFTEnums.EncryptionTypes)EncryptionType));
        }

        return ret;
      }
    }

    public string DisplayPort
    {
      get
      {
        string sPort = "";

        // Only HTTP and UDP are named here; TCP, NamedPipes and any other value all read as TCP,
        // and the port is shown even for named pipes.
        if ((MFTEnums.BindingTypes)BindingType == MFTEnums.BindingTypes.HTTP)
        {
          sPort = "HTTP";
        }
        else if ((MFTEnums.BindingTypes)BindingType == MFTEnums.BindingTypes.UDP)
        {
          sPort = "UDP";
        }
        else
        {
          sPort = "TCP";
        }

        sPort = string.Format("{0} Port {1}", sPort, PortNumber);
        // Example: ListenAccessName "Main" with UDP on port 5000 gives "Main - UDP Port 5000"; a
        // null or empty name gives just "UDP Port 5000".
        if (string.IsNullOrEmpty(ListenAccessName))
        {
          return sPort;
        }
        else
        {
          return ListenAccessName + " - " + sPort;
        }
      }
    }

    public override string ToString()
    {
      StringBuilder sbReturn = new StringBuilder(2048);
      sbReturn.AppendFormat("AgentConfig AgentConfigId={0}", AgentConfigId);
      sbReturn.AppendFormat(", AgentId={0:n0}", AgentId);
      sbReturn.AppendFormat(", ListenAccessName={0}", ListenAccessName);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("BindingType={0}", (MFTEnums.BindingTypes)BindingType);
      sbReturn.AppendFormat(", PortNumber={0}", PortNumber);
      sbReturn.AppendFormat(", EncryptionType={0}", (MFTEnums.EncryptionTypes)EncryptionType);
      sbReturn.AppendFormat(", Flags={0}", (MFTEnums.AgentConfig_Flags)Flags);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sbReturn.AppendFormat(", AlterUser={0}", AlterUser);
      return sbReturn.ToString();
    }
  }
}
