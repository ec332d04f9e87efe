/*
 * Record of a network adapter belonging to an agent, with audit fields and a link to its server;
 * ToString builds a three-line indented dump for logs.
 */
using System;
using System.Net.NetworkInformation;
using System.Text;

namespace MFTDbHubLib

{
    public class AgentAdapter : IIdentifier<Guid>
    {
        public Guid AgentAdapterId { get; set; }
        public Int32 AgentId { get; set; }
        public string AdapterName { get; set; }
        public string AdapterId { get; set; }
        public int NetworkInterfaceType { get; set; }
        public int Flags { get; set; }
        public Int16 AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual Server Server { get; set; }
        /// <summary>
        /// Id is AgentAdapterId under another name, so setting either one changes the same value.
        /// </summary>
        Guid IIdentifier<Guid>.Id { get { return AgentAdapterId; } set { AgentAdapterId = value; } }

        public override string ToString()
        {
            var Lines = new StringBuilder(2048);

            Lines.AppendFormat("AgentAdapter AgentAdapterId={0}", AgentAdapterId);
            // The n0 format adds group separators for the current culture, so 12345 prints as
            // 12,345 under en-US.
            Lines.AppendFormat(", AgentId={0:n0}", AgentId);
            Lines.AppendFormat(", AdapterName={0}", AdapterName);

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            Lines.AppendFormat("AdapterId={0}", AdapterId );
            // The stored int is cast to the framework's NetworkInterfaceType so the enum name
            // prints; an int that matches no member prints as the bare number.
            Lines.AppendFormat(", NetworkInterfaceType={0}", (System.Net.NetworkInformation.NetworkInterfaceType)NetworkInterfaceType);
            Lines.AppendFormat(", Flags={0}", Flags);

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            Lines.AppendFormat("AlterHubId={0}", AlterHubId);
            Lines.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            Lines.AppendFormat(", AlterUser={0}", AlterUser);

            return Lines.ToString();
        }
    }
}
