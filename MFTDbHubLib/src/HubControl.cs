/*
 * Holds one hub's control record: its primary key and database Guid, role and activity flags, the
 * server it maps to, and paired Next/Last values for server, volume, file, file instance,
 * completion, exec and encryption ids, plus a RuleSetInstanceIdNext that has no Last partner.
 * HubId also serves as the generic Id through IIdentifier<short>, so code written against that
 * interface reads and writes the same key. ToString renders every property except SourceAgentId
 * and ForClient as an indented multi-line dump.
 */
using System;
using System.Text;
using LandaRia;
using SPIStdEnumLib;
namespace MFTDbHubLib
{
    public class HubControl : IIdentifier<short>
    {
        // Primary Key
        public short HubId { get; set; }
        public Guid HubDBGuid { get; set; }

        public bool IsHubMaster { get; set; }
        public bool IsGroupMaster { get; set; }
        public bool IsHub { get; set; } // We can have other hub types later
        public bool IsActive { get; set; }

        // Not columns: the server-list queries (GetServerListAsync...) read these as their filter,
        // the agent whose view is built and whether it is for a client.
        public int SourceAgentId { get; set; }
        public bool ForClient { get; set; }
        public int ServerId { get; set; }
        public string ServerName { get; set; } // This is a MFT.Server Identifier
        public int ServerIdNext { get; set; }
        public int ServerIdLast { get; set; }
        public int VolumeIdNext { get; set; }
        public int VolumeIdLast { get; set; }
        public long FileIdNext { get; set; }
        public long FileIdLast { get; set; }
        public long CompletionIdNext { get; set; }
        public long CompletionIdLast { get; set; }
        public long ExecIdNext { get; set; }
        public long ExecIdLast { get; set; }
        public int EncryptionIdNext { get; set; }
        public int EncryptionIdLast { get; set; }
        public int RuleSetInstanceIdNext { get; set; }
        /// <summary>
        /// Stored as a plain int; only ToString decodes it, by casting to
        /// MFTEnums.HubControl_Flags.
        /// </summary>
        public int Flags { get; set; }
        public DateTime AlterDate { get; set; }

        public long FileInstanceIdNext { get; set; }
        public long FileInstanceIdLast { get; set; }

        #region IIdentifier
        /// <summary>
        /// Explicit implementation: Id is reachable only through an IIdentifier&lt;short&gt;
        /// reference, and it reads and writes HubId directly, so the two never drift apart.
        /// </summary>
        short IIdentifier<short>.Id { get => HubId; set => HubId = value; }
        #endregion IIdentifier

        /// <summary>
        /// Builds six lines; each one after the first starts with four spaces. The "n0" format
        /// inserts the current culture's group separators, so an ExecIdNext of 1234567 prints as
        /// 1,234,567 under en-US.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder(2048);
            s.AppendFormat("HubControl HubId={0:n0}", HubId);
            s.AppendFormat(", IsHubMaster={0}", IsHubMaster);
            s.AppendFormat(", IsGroupMaster={0}", IsGroupMaster);
            s.AppendFormat(", HubDBGuid={0}", HubDBGuid);
            s.Append(Environment.NewLine);
            s.Append("    ");
            s.AppendFormat("IsHub={0}", IsHub);
            s.AppendFormat(", IsActive={0}", IsActive);
            s.AppendFormat(", ServerId={0:n0}", ServerId);
            s.AppendFormat(", ServerName={0}", ServerName);
            s.Append(Environment.NewLine);
            s.Append("    ");
            s.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            // The cast makes the output show flag names instead of the raw int; a value with bits
            // the enum does not define prints as a number instead.
            s.AppendFormat(", Flags={0}", (SPIStdEnumLib.MFTEnums.HubControl_Flags)Flags);
            s.AppendFormat(", ExecIdNext={0:n0}", ExecIdNext);
            s.AppendFormat(", ExecIdLast={0:n0}", ExecIdLast);
            s.Append(Environment.NewLine);
            s.Append("    ");
            s.AppendFormat("ServerIdNext={0:n0}", ServerIdNext);
            s.AppendFormat(", ServerIdLast={0:n0}", ServerIdLast);
            s.AppendFormat(", VolumeIdNext={0:n0}", VolumeIdNext);
            s.AppendFormat(", VolumeIdLast={0:n0}", VolumeIdLast);
            s.AppendFormat(", RuleSetInstanceIdNext={0:n0}", RuleSetInstanceIdNext);
            s.Append(Environment.NewLine);
            s.Append("    ");
            s.AppendFormat("FileIdNext={0:n0}", FileIdNext);
            s.AppendFormat(", FileIdLast={0:n0}", FileIdLast);
            s.AppendFormat(", FileInstanceIdNext={0:n0}", FileInstanceIdNext);
            s.AppendFormat(", FileInstanceIdLast={0:n0}", FileInstanceIdLast);
            s.Append(Environment.NewLine);
            s.Append("    ");
            s.AppendFormat("CompletionIdNext={0:n0}", CompletionIdNext);
            s.AppendFormat(", CompletionIdLast={0:n0}", CompletionIdLast);
            s.AppendFormat(", EncryptionIdNext={0:n0}", EncryptionIdNext);
            s.AppendFormat(", EncryptionIdLast={0:n0}", EncryptionIdLast);
            return s.ToString();
        }
    }
}
