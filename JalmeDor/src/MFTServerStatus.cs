/*
 * Carries one server's identity, flags and an embedded MFTRootStats across the same data contract
 * namespace as the other status types. ServerFlags travels as a raw int and is cast to
 * MFTEnums.Server_Flags only when printed, while Flags uses the local enum. ToString prints the
 * statistics at indent 4, ClassSize adds the nested statistics' estimate to its own, and Clone
 * replaces the shallow-copied statistics reference with a separate clone.
 */
using System;
using System.Text;
using System.ServiceModel;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.CodeDom.Compiler;
using System.ServiceModel.Channels;

namespace JalmeDor
{
    /// <summary>
    /// Class containing server statistic.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTServerStatus
    {
        [DataMember(Order=1)]
        public string AgentName { get; set; }
        [DataMember(Order=2)]
        public string ServerName { get; set; }
        [DataMember(Order=3)]
        public int ServerFlags { get; set; }
        [DataMember(Order=4)]
        public MFTServerStatus_Flags Flags { get; set; }
        [DataMember(Order=5)]
        public int ServerId { get; set; }
        [DataMember(Order=6)]
        public MFTRootStats ServerStatistics { get; set; }
        [DataMember(Order=7)]
        public Guid ServerFolderId { get; set; }

        /// <summary>
        /// Flags for MFTBase object.
        /// </summary>
        [Flags]
        public enum MFTServerStatus_Flags : int
        {
            /// <summary>
            /// Each member is a separate bit, so several can be set at once and ToString prints
            /// them as a comma-separated list of names.
            /// </summary>
            None = 0,
            Online = 0x00000001,
            ServerEnabled = 0x00000002,
            ServerBlockFileActions = 0x00000004,
            HasRootPaths = 0x00000008,
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);

            sb.AppendFormat("MFTServerStatus ServerName={0}", this.ServerName);
            sb.AppendFormat(", ServerId={0:n0}", this.ServerId);
            sb.AppendFormat(", AgentName={0}{1}", this.AgentName, System.Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("ServerFolderId={0}", this.ServerFolderId);
            sb.AppendFormat(", ClassSize={0:n0}", this.ClassSize);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            // The stored int is cast here only for display, so it prints in Server_Flags form.
            sb.AppendFormat("ServerFlags={0}", (SPIStdEnumLib.MFTEnums.Server_Flags)this.ServerFlags);
            sb.AppendFormat(", Flags={0}", this.Flags);

            if (this.ServerStatistics != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append("    ");
                sb.Append("ServerStatistics: ");
                // Indent 4 makes MFTRootStats.ToString pad its first line with four more spaces
                // after the label and its later lines with eight.
                sb.Append(this.ServerStatistics.ToString(4));
            }
            return sb.ToString();
        }

        public int ClassSize
        {
            get
            {
                int ClassSize = 0;

                // Fixed part: three 4-byte ints plus 32, 8 and 16, for a total of 68.
                ClassSize = 4 * 3;
                ClassSize += 32;
                ClassSize += 8;
                ClassSize += 16;

                UTF8Encoding UTF8Enc = new UTF8Encoding();

                // String concatenation treats a null name as empty; with AgentName "ag1" and
                // ServerName "srv" this adds 4 + 6 = 10, giving 78 before the statistics.
                ClassSize += 4 + UTF8Enc.GetByteCount(this.AgentName + this.ServerName);

                if (this.ServerStatistics != null)
                {
                    ClassSize += this.ServerStatistics.ClassSize;
                }

                return ClassSize;
            }
        }
        /// <summary>
        /// Clones this thing...
        /// Copies primitive fields first then specific - must update when changed
        /// </summary>
        /// <returns></returns>
        public MFTServerStatus Clone()
        {
            MFTServerStatus clone = null;
            clone = this.MemberwiseClone() as MFTServerStatus;

            if (this.ServerStatistics != null)
            {
                // Without this the copy and the original would share one MFTRootStats instance.
                clone.ServerStatistics = this.ServerStatistics.Clone();
            }

            return clone;
        }
    }
}
