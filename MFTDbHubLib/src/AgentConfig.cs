/*
 * Listening configuration of an agent: binding, port, encryption and flags are stored as plain
 * ints, alongside a server link and the connections that use this config. Three read-only
 * properties turn those ints into labels for display, with DisplayName building on
 * BindingTypeShortName. ToString dumps every field for logging.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SPIComConfigLib;
using SPIStdEnumLib;

namespace MFTDbHubLib

{
    public class AgentConfig : IIdentifier<Guid>
    {
        public AgentConfig()
        {
            // Starting with an empty set keeps AgentConnections non-null on a newly built object.
            AgentConnections = new HashSet<AgentConnection>();
        }

        public Guid AgentConfigId { get; set; }
        public Int32 AgentId { get; set; }
        public int PortNumber { get; set; }
        public int BindingType { get; set; }
        public int EncryptionType { get; set; }
        public int Flags { get; set; }
        public string ListenAccessName { get; set; }
        public Int16 AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual Server Server { get; set; }
        public virtual ICollection<AgentConnection> AgentConnections { get; set; }
        Guid IIdentifier<Guid>.Id { get { return AgentConfigId; } set { AgentConfigId = value; } }

        public string BindingTypeShortName
        {
            get {
                string Name = null;
                // Each listed binding gets a short label; any other value falls to the default
                // text.
                switch ( BindingType )
                {
                    case (int)MFTEnums.BindingTypes.Tcp: Name = "TCP"; break;
                    case (int)MFTEnums.BindingTypes.NamedPipes: Name = "Named Pipes"; break;
                    case (int)MFTEnums.BindingTypes.Udp: Name = "UDP"; break;
                    case (int)MFTEnums.BindingTypes.Grpc: Name = "gRPC"; break;
                    default: Name = "Binding Type Not Set"; break;
                }
                return Name;
            }
        }

        public string DisplayName
        {
            get {
                string Name = null;
                Name = "";
                // The Config flag bit adds a prefix; for example, that bit set with Tcp on port
                // 8080 yields "(Config) TCP, Port=8080, " followed by the encryption label.
                if ( (Flags & (int)MFTEnums.AgentConfig_Flags.Config) != 0 ) Name += "(Config) ";
                // Named pipes skip the port and encryption, so only the label and a same-machine
                // note are written.
                if ( BindingType == (int)MFTEnums.BindingTypes.NamedPipes)
                    Name += string.Format("{0} (Within same machine only)", BindingTypeShortName);
                else {
                    Name += string.Format("{0}, Port={1}, {2}", BindingTypeShortName,
                    PortNumber, ConnectionConfig.EncryptionShortName((MFTEnums.EncryptionTypes)EncryptionType));

                }
                return Name;
            }
        }

        public string DisplayPort
        {
            get {

                string Name = null;
                // Only Http and Udp get their own names here; every other binding, named pipes
                // included, reads as TCP.
                if ( BindingType == (int)MFTEnums.BindingTypes.Http) Name = "HTTP";
                else if ( BindingType == (int)MFTEnums.BindingTypes.Udp) Name = "UDP";
                else Name = "TCP";
                Name = string.Format("{0} Port {1}", Name, PortNumber);

                // A null or empty ListenAccessName leaves just the protocol and port, e.g. "TCP
                // Port 8080"; otherwise it becomes a prefix, as in "Main - TCP Port 8080".
                if ( string.IsNullOrEmpty(ListenAccessName) ) return Name;
                return ListenAccessName + " - " + Name;
            }
        }

        public override string ToString()
        {
            var Lines = new StringBuilder(2048);

            Lines.AppendFormat("AgentConfig AgentConfigId={0}", AgentConfigId);
            Lines.AppendFormat(", AgentId={0:n0}", AgentId);
            Lines.AppendFormat(", ListenAccessName={0}", ListenAccessName);

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            // Binding, encryption and flag ints are cast to their enums so the dump shows enum
            // text rather than raw numbers.
            Lines.AppendFormat("BindingType={0}", (MFTEnums.BindingTypes)BindingType);
            Lines.AppendFormat(", PortNumber={0}", PortNumber );
            Lines.AppendFormat(", EncryptionType={0}", (MFTEnums.EncryptionTypes)EncryptionType);
            Lines.AppendFormat(", Flags={0}", (MFTEnums.AgentConfig_Flags)Flags);

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            Lines.AppendFormat("AlterHubId={0}", AlterHubId);
            Lines.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            Lines.AppendFormat(", AlterUser={0}", AlterUser);

            return Lines.ToString();
        }
    }
}
