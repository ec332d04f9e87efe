using System;

namespace MFTDbHubLib
{
    /// <summary>
    /// A row here means the hub database has been set up; the desktop runs its initial
    /// configuration while SetupId reads 0.
    /// </summary>
    public class Setup
    {
        public int SetupId { get; set; }
    }

    /// <summary>
    /// Per machine: the hub it uses and whether that hub was last reached by IP or by server name.
    /// </summary>
    public class MftMachineSetting
    {
        public enum enumHubLastIPOrServer
        {
            IP = 0,
            Server = 1,
        }

        public int ServerId { get; set; }
        public string HubServerName { get; set; }
        public enumHubLastIPOrServer HubLastIPOrServer { get; set; }
    }

    /// <summary>
    /// Which jobs (rule sets) are assigned to which computer.
    /// </summary>
    public class ComputerJobAssociation
    {
        public Guid RuleSetId { get; set; }
        public string ComputerName { get; set; }
    }

    /// <summary>
    /// One state (instance) of a file kept in the hub database; FileInstanceId is the key.
    /// </summary>
    public class FileState
    {
        public long FileId { get; set; }
        public long FileInstanceId { get; set; }
        public long ParentFolderId { get; set; }
        public long NameChangeId { get; set; }
        public long? FRN1 { get; set; }
        public long? FRN2 { get; set; }
        public int VolumeId { get; set; }
        public string FileNameKey { get; set; }
        public string FileName { get; set; }
        public Guid RootPathId { get; set; }
        public DateTime ModificationDate { get; set; }
        public DateTime FileCreationDate { get; set; }
        public DateTime EventDate { get; set; }
        public int Attributes { get; set; }
        public int Flags { get; set; }
        public string FileHash { get; set; }
        public byte[] Security { get; set; }
        public byte[] ArchiveSecurity { get; set; }
        public long FileSize { get; set; }
        public int ArchiveNumber { get; set; }
        public int? EncryptionId { get; set; }
        public short AlterHubId { get; set; }
        public string AlterUser { get; set; }
        public int RootGroupId { get; set; }
    }

    /// <summary>
    /// A listener of an agent; ServerID 0 means it still waits for its server to be configured,
    /// HCDestinationForSenderId is set on listeners made as a destination for a sender.
    /// </summary>
    public class Listener
    {
        public int ID { get; set; }
        public int ServerID { get; set; }
        public int? HCDestinationForSenderId { get; set; }
    }

    /// <summary>
    /// A root path's name by the server it is on.
    /// </summary>
    public class StandardRoot
    {
        public int ServerId { get; set; }
        public string RootName { get; set; }
    }

    /// <summary>
    /// Statistics of one run (ExecId) of a job (RuleSetId).
    /// </summary>
    public class JobStatistic
    {
        public long ExecId { get; set; }
        public Guid RuleSetId { get; set; }
    }
}
