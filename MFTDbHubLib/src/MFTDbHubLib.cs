/*
 * Entity classes for a configuration database, plus the Entity Framework 6 context that exposes
 * them as sets. Each entity implements IIdentifier<T> by mapping Id onto its own key property, so
 * generic code can read and write keys without knowing the type. Each entity overrides ToString to
 * build an indented, multi-line text for logs: flag integers are cast to enums where one is given,
 * durations are shown as TimeSpan, and secret fields are masked. Constructors fill navigation
 * collections with empty HashSets, so a new object can take children before it is saved.
 * MftEntities refuses code-first model building, so it only works from a connection string or
 * config entry that carries model metadata.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Data.Entity.Infrastructure;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using WelreRix;
using LandaRia;
using SPIStdEnumLib;
using System.Data.SqlClient;
using System.IO;
using SPICryptoLib;
using System.Security.Cryptography;
using static LandaRia.SPIBase;


namespace MFTDbHubLib {
    /// <summary>
    /// One retention rule. It owns a set of ArchiveRuleInterval rows and a set of Rule rows, and
    /// its ArchiveRetention is read as a number of seconds when printed.
    /// </summary>
    public class ArchiveRule : IIdentifier<Guid> {

        /// <summary>
        /// Starting both collections as empty sets means callers can Add straight away without a
        /// null check. When Entity Framework loads the entity, it fills or replaces these
        /// collections.
        /// </summary>
        public ArchiveRule () {
            this.ArchiveRuleIntervals = new HashSet<ArchiveRuleInterval> ();
            this.Rules = new HashSet<Rule> ();
        }

        public System.Guid ArchiveRuleId { get; set;}
        public string ArchiveRuleName { get; set;}
        /// <summary>
        /// Stored in seconds as a float. A float holds whole numbers exactly only up to 16,777,216
        /// (about 194 days), so larger values may lose their last second.
        /// </summary>
        public float ArchiveRetention { get; set; }
        public int RecentVersions { get; set;}
        /// <summary>
        /// Printed below as a plain integer, not cast to an enum as the other classes do.
        /// </summary>
        public int Flags { get; set;}
        /// <summary>
        /// AlterHubId, AlterDate and AlterUser are stamps of the last change. Every entity in this
        /// file except ChangeLog carries all three, and ChangeLog has only AlterDate and AlterUser.
        /// </summary>
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        public virtual ICollection<ArchiveRuleInterval> ArchiveRuleIntervals { get; set; }
        public virtual ICollection<Rule> Rules { get; set; }
        #region IIdentifier Methods
        /// <summary>
        /// Explicit interface implementation, so Id is reachable only through an
        /// IIdentifier&lt;Guid&gt; reference. Setting it writes ArchiveRuleId itself, and there is
        /// no separate storage.
        /// </summary>
        Guid IIdentifier<Guid>.Id { get { return this.ArchiveRuleId; } set { this.ArchiveRuleId = value; } }
        #endregion
        #region ToString
        public override string ToString () {
            // 2048 is only the starting capacity. The builder grows if the text gets longer.
            StringBuilder lSB = new StringBuilder (2048);

            lSB.AppendFormat ("ArchiveRule ArchiveRuleId={0}, ArchiveRuleName={1}", this.ArchiveRuleId, this.ArchiveRuleName);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            // Cast to double for TimeSpan.FromSeconds. For example, 90061 gives "1.01:01:01".
            // FromSeconds throws OverflowException for values beyond TimeSpan's range and
            // ArgumentException for NaN, so a corrupt value makes ToString fail.
            lSB.AppendFormat ("ArchiveRetention={0}", TimeSpan.FromSeconds((double)this.ArchiveRetention));
            // The n0 format groups thousands by the current culture and shows no decimals. For
            // example, 12000 prints as "12,000" under en-US.
            lSB.AppendFormat (", RecentVersions={0:n0}", this.RecentVersions);
            lSB.AppendFormat (", Flags={0}", this.Flags);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("AlterHubId={0}", this.AlterHubId);
            // Uses a 24-hour clock and drops fractions of a second and the DateTimeKind, so UTC
            // and local values look alike.
            lSB.AppendFormat (", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            lSB.AppendFormat (", AlterUser={0}", this.AlterUser);

            return lSB.ToString();
        }
        #endregion ToString
    }

    /// <summary>
    /// Child row of ArchiveRule, linked through ArchiveRuleId and the ArchiveRule navigation
    /// property. It gives a version cap (MaxVersions) up to an end point (IntervalEnd) in seconds.
    /// </summary>
    public class ArchiveRuleInterval : IIdentifier<Guid> {
        public System.Guid ArchiveRuleIntervalId { get; set;}
        public System.Guid ArchiveRuleId { get; set;}
        /// <summary>
        /// Seconds stored as a float, formatted below the same way as ArchiveRule.ArchiveRetention.
        /// </summary>
        public float IntervalEnd { get; set; }
        public int MaxVersions { get; set;}
        public int Flags { get; set;}
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        public virtual ArchiveRule ArchiveRule { get; set; }
        #region IIdentifier Methods
        Guid IIdentifier<Guid>.Id { get { return this.ArchiveRuleIntervalId; } set { this.ArchiveRuleIntervalId = value; } }
        #endregion
        #region ToString
        public override string ToString () {
            StringBuilder lSB = new StringBuilder (2048);

            lSB.AppendFormat ("ArchiveRuleInterval ArchiveRuleIntervalId={0}, ArchiveRuleId={1}", this.ArchiveRuleIntervalId, this.ArchiveRuleId);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("IntervalEnd={0}", TimeSpan.FromSeconds((double)this.IntervalEnd));
            lSB.AppendFormat (", MaxVersions={0:n0}", this.MaxVersions);
            // Enum formatting prints the member name when the value matches one. A value that
            // matches no member prints as its number, so unknown bits still show up.
            lSB.AppendFormat (", Flags={0}", (MFTEnums.ArchiveRuleInterval_Flags)this.Flags);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("AlterHubId={0}", this.AlterHubId);
            lSB.AppendFormat (", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            lSB.AppendFormat (", AlterUser={0}", this.AlterUser);

            return lSB.ToString();
        }
        #endregion ToString
    }

    /// <summary>
    /// One audit record of a change to a column, with a long key instead of a Guid. The key and
    /// both values are stored as strings, and KeyType and ColumnType record how to read them back.
    /// </summary>
    public class ChangeLog : IIdentifier <long> {
        public long ChangeId { get; set; }
        /// <summary>
        /// A short code for the kind of change. It is printed as a number, with no enum cast.
        /// </summary>
        public short ActionType { get; set;}
        public string TableName { get; set; }
        public string ColumnName { get; set;}
        public string ColumnType { get; set;}
        public string KeyType { get; set; }
        public string ObjectKey { get; set;}
        public string OldValue { get; set;}
        public string NewValue { get; set;}
        public int Flags { get; set;}
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        #region IIdentifier Methods
        long IIdentifier<long>.Id { get { return this.ChangeId; } set { this.ChangeId = value; } }
        #endregion
        #region ToString
        /// <summary>
        /// Unlike the other ToString overrides here, this output ends with a newline.
        /// </summary>
        public override string ToString () {
            StringBuilder lSB = new StringBuilder (2048);

            // The key is printed with n0 grouping, so 1234567 shows as "1,234,567".
            lSB.AppendFormat ("ChangeLog ChangeId={0:n0}", this.ChangeId);
            lSB.AppendFormat (", ActionType={0}", this.ActionType);
            lSB.AppendFormat (", TableName={0}", this.TableName);
            lSB.AppendFormat (", ColumnName={0}", this.ColumnName);
            lSB.AppendFormat (", ColumnType={0}", this.ColumnType);
            lSB.Append (Environment.NewLine);
            lSB.AppendFormat ("    KeyType={0}", this.KeyType);
            lSB.AppendFormat (", ObjectKey={0}", this.ObjectKey);
            lSB.Append (Environment.NewLine);
            lSB.AppendFormat ("    OldValue={0}", this.OldValue);
            lSB.AppendFormat (", NewValue={0}", this.NewValue);
            lSB.Append (Environment.NewLine);
            lSB.AppendFormat ("    Flags={0}", (MFTEnums.ChangeLog_Flags)this.Flags);
            lSB.AppendFormat (", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            lSB.AppendFormat (", AlterUser={0}", this.AlterUser);
            lSB.Append (Environment.NewLine);

            return lSB.ToString();
        }
        #endregion
    }

    /// <summary>
    /// A folder row. DesktopFolders1 and DesktopFolder1 both have type DesktopFolder, so folders
    /// link to other folders. A folder also owns endpoint root paths, rule sets and security rows.
    /// </summary>
    public class DesktopFolder : IIdentifier<Guid> {

        /// <summary>
        /// All four collections start empty so a new folder can collect related rows before it is
        /// saved.
        /// </summary>
        public DesktopFolder () {
            this.DesktopFolders1 = new HashSet<DesktopFolder> ();
            this.EndpointRootPaths = new HashSet<EndpointRootPath> ();
            this.RuleSets = new HashSet<RuleSet> ();
            this.Securities = new HashSet<Security> ();
        }

        public System.Guid DesktopFolderId { get; set;}
        /// <summary>
        /// A non-nullable Guid, so a new DesktopFolder starts with Guid.Empty here until it is set.
        /// </summary>
        public System.Guid ParentFolderId { get; set;}
        public string FolderName { get; set;}
        public string FolderDescription { get; set;}
        public System.Guid ScheduleId { get; set;}
        public int Flags { get; set;}
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        public int PreferredHubId { get; set; }
        /// <summary>
        /// Printed without n0 grouping, unlike PreferredHubId just before it.
        /// </summary>
        public long LastExecId { get; set; }
        public virtual ICollection<DesktopFolder> DesktopFolders1 { get; set; }
        public virtual DesktopFolder DesktopFolder1 { get; set; }
        public virtual ICollection<EndpointRootPath> EndpointRootPaths { get; set; }
        public virtual ICollection<RuleSet> RuleSets { get; set; }
        public virtual ICollection<Security> Securities { get; set; }
        #region IIdentifier Methods
        Guid IIdentifier<Guid>.Id { get { return this.DesktopFolderId; } set { this.DesktopFolderId = value; } }
        #endregion
        #region ToString
        public override string ToString() {
            StringBuilder lSB = new StringBuilder (2048);
            lSB.AppendFormat ("DesktopFolder DesktopFolderId={0}", this.DesktopFolderId);
            lSB.AppendFormat (", ParentFolderId={0}", this.ParentFolderId);
            lSB.AppendFormat (", PreferredHubId={0:n0}", this.PreferredHubId);
            lSB.AppendFormat (", LastExecId={0}", this.LastExecId);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("FolderName={0}", this.FolderName);
            lSB.AppendFormat (", FolderDescription={0}", this.FolderDescription);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("ScheduleId={0}", this.ScheduleId);
            lSB.AppendFormat (", Flags={0}", (MFTEnums.DesktopFolders_Flags)this.Flags);
            lSB.AppendFormat (", AlterHubId={0}", this.AlterHubId);
            lSB.AppendFormat (", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            lSB.AppendFormat (", AlterUser={0}", this.AlterUser);
            return lSB.ToString ();
        }
        #endregion ToString
    }

    /// <summary>
    /// Key material row with an int key. The symmetric key is held as raw bytes, and a certificate
    /// is found by an X509FindType code plus a match value.
    /// </summary>
    public class EncryptionKey : IIdentifier<int> {
        public int EncryptionId { get; set;}
        public short SymTypeId { get; set;}
        public short AsymTypeId { get; set;}
        /// <summary>
        /// ToString prints only this array's length, never its bytes. It reads Length directly, so
        /// ToString needs SymKey to be non-null.
        /// </summary>
        public byte[] SymKey { get; set;}
        /// <summary>
        /// Holds an X509FindType value as an int. For example, 1 is FindBySubjectName and 0 is
        /// FindByThumbprint.
        /// </summary>
        public int CertFindType { get; set;}
        public string CertMatchValue { get; set;}
        public int Flags { get; set;}
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        #region IIdentifier Methods
        int IIdentifier<int>.Id { get { return this.EncryptionId; } set { this.EncryptionId = value; } }
        #endregion
        #region ToString
        public override string ToString() {
            StringBuilder lSB = new StringBuilder (2048);
            // The label prints "EncryptionKeys" in the plural while the class name is singular, so
            // a log search for "EncryptionKey " will not match.
            lSB.AppendFormat ("EncryptionKeys EncryptionId={0}", this.EncryptionId);
            lSB.AppendFormat (", SymTypeId={0}", this.SymTypeId);
            lSB.AppendFormat (", AsymTypeId={0}", this.AsymTypeId);
            lSB.AppendFormat (", SymKey.Length={0:n0}", this.SymKey.Length);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("CertFindType={0}", (X509FindType)this.CertFindType);
            lSB.AppendFormat (", CertMatchValue={0}", this.CertMatchValue);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("Flags={0}", this.Flags);
            lSB.AppendFormat (", AlterHubId={0}", this.AlterHubId);
            lSB.AppendFormat (", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            lSB.AppendFormat (", AlterUser={0}", this.AlterUser);
            return lSB.ToString ();
        }
        #endregion
    }

    /// <summary>
    /// Ties a path on an agent to a DesktopFolder through DesktopFolderId. It also has a Server
    /// navigation property. IsSource and IsDestination are independent, so one path can be both or
    /// neither.
    /// </summary>
    public class EndpointRootPath : IIdentifier<Guid> {
        public System.Guid EndpointRootId { get; set;}
        public System.Guid DesktopFolderId { get; set;}
        public int AgentId { get; set;}
        public string Path { get; set;}
        public bool IsSource { get; set;}
        public bool IsDestination { get; set;}
        public short SchedHubId { get; set;}
        public short PriorityAdjust { get; set;}
        /// <summary>
        /// Kept as a short with no enum in this file. It does not appear in the ToString output.
        /// </summary>
        public short StorageType { get; set;}
        /// <summary>
        /// IntervalSetId and ScheduleId are non-nullable Guids, so "no value" has to be some Guid,
        /// Guid.Empty by default.
        /// </summary>
        public System.Guid IntervalSetId { get; set;}
        public System.Guid ScheduleId { get; set;}
        public short AlterHubId { get; set; }
        public int Flags { get; set;}
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        public virtual DesktopFolder DesktopFolder { get; set; }
        public virtual Server Server { get; set; }
        #region IIdentifier Methods
        Guid IIdentifier<Guid>.Id { get { return this.EndpointRootId; } set { this.EndpointRootId = value; } }
        #endregion
        #region ToString
        /// <summary>
        /// The output leaves out DesktopFolderId and StorageType, so two rows that differ only in
        /// those fields print the same.
        /// </summary>
        public override string ToString() {
            StringBuilder lSB = new StringBuilder (2048);
            lSB.AppendFormat ("EndpointRootPath EndpointRootId={0}", this.EndpointRootId);
            lSB.AppendFormat (", AgentId={0:n0}", this.AgentId);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("Path={0}", this.Path);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("IsSource={0}", this.IsSource);
            lSB.AppendFormat (", IsDestination={0}", this.IsDestination);
            lSB.AppendFormat (", PriorityAdjust={0:n0}", this.PriorityAdjust);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("SchedHubId={0:n0}", this.SchedHubId);
            lSB.AppendFormat (", ScheduleId={0}", this.ScheduleId);
            lSB.AppendFormat (", IntervalSetId={0}", this.IntervalSetId);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("Flags={0}", (MFTEnums.EndpointRootPath_Flags)this.Flags);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("AlterHubId={0}", this.AlterHubId);
            lSB.AppendFormat (", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            lSB.AppendFormat (", AlterUser={0}", this.AlterUser);
            return lSB.ToString ();
        }
        #endregion
    }

    /// <summary>
    /// This attribute makes Entity Framework 6 use MELRADEXEntityConfiguration as the code-based
    /// configuration when this context is first used.
    /// </summary>
    [DbConfigurationType(typeof(MELRADEXEntityConfiguration))]
    public class MftEntities : DbContext {

        /// <summary>
        /// The argument can be either "name=..." or a full connection string. Because
        /// OnModelCreating throws, a plain SQL Server connection string fails on first use; it has
        /// to be an entity connection string with model metadata.
        /// </summary>
        public MftEntities(string ConnectionString) : base (ConnectionString) {
        }

        /// <summary>
        /// Resolves the MftEntities entry in the application config. If that entry is missing, the
        /// first query fails.
        /// </summary>
        public MftEntities()
            : base(nameOrConnectionString: "name=MftEntities")
        {
        }
    
        /// <summary>
        /// Entity Framework calls this only when it tries to build the model from the classes.
        /// Throwing UnintentionalCodeFirstException stops it from deriving a schema and makes the
        /// model come from mapping metadata.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }
    
        /// <summary>
        /// The DbContext base constructor fills these public-setter sets for you. They are virtual,
        /// so a subclass or test double can replace them.
        /// </summary>
        public virtual DbSet<AccessKey> AccessKeys { get; set; }
        public virtual DbSet<AgentAdapter> AgentAdapters { get; set; }
        public virtual DbSet<AgentConfig> AgentConfigs { get; set; }
        public virtual DbSet<AgentConnection> AgentConnections { get; set; }
        public virtual DbSet<AlertDefn> AlertDefns { get; set; }
        public virtual DbSet<AlertFilter> AlertFilters { get; set; }
        public virtual DbSet<ArchiveRuleInterval> ArchiveRuleIntervals { get; set; }
        public virtual DbSet<ArchiveRule> ArchiveRules { get; set; }
        public virtual DbSet<DesktopFolder> DesktopFolders { get; set; }
        public virtual DbSet<EncryptionKey> EncryptionKeys { get; set; }
        public virtual DbSet<EndpointRootPath> EndpointRootPaths { get; set; }
        public virtual DbSet<HubControl> HubControls { get; set; }
        public virtual DbSet<Interval> Intervals { get; set; }
        public virtual DbSet<IntervalSet> IntervalSets { get; set; }
        public virtual DbSet<IntervalSizeFilter> IntervalSizeFilters { get; set; }
        public virtual DbSet<RulePath> RulePaths { get; set; }
        public virtual DbSet<Rule> Rules { get; set; }
        public virtual DbSet<RuleSet> RuleSets { get; set; }
        public virtual DbSet<Schedule> Schedules { get; set; }
        public virtual DbSet<Security> Securities { get; set; }
        public virtual DbSet<ServerFolder> ServerFolders { get; set; }
        public virtual DbSet<Server> Servers { get; set; }
        public virtual DbSet<ShareGroupAccessKey> ShareGroupAccessKeys { get; set; }
        public virtual DbSet<ShareGroup> ShareGroups { get; set; }
        public virtual DbSet<SmtpProfile> SmtpProfiles { get; set; }
        public virtual DbSet<SPI_Control> SPI_Controls { get; set; }
        public virtual DbSet<StagingArea> StagingAreas { get; set; }
        public virtual DbSet<Tombstone> Tombstones { get; set; }
        public virtual DbSet<TriggerAction> TriggerActions { get; set; }
        public virtual DbSet<TriggerEventGroup> TriggerEventGroups { get; set; }
        public virtual DbSet<TriggerEvent> TriggerEvents { get; set; }
        public virtual DbSet<Trigger> Triggers { get; set; }
        public virtual DbSet<Volume> Volumes { get; set; }
        public virtual DbSet<ChangeLog> ChangeLogs { get; set; }
        public virtual DbSet<ServerUsage> ServerUsages { get; set; }
        public virtual DbSet<HistoryDatabase> HistoryDatabases { get; set; }
        public virtual DbSet<RootGroup> RootGroups { get; set; }
        public virtual DbSet<RootPath> RootPaths { get; set; }
        public virtual DbSet<FileIdDefinition> FileIdDefinitions { get; set; }
        public virtual DbSet<VolumeCheckpoint> VolumeCheckpoints { get; set; }
        public virtual DbSet<RootCheckpoint> RootCheckpoints { get; set; }
        public virtual DbSet<QueuedFolderScan> QueuedFolderScans { get; set; }
        public virtual DbSet<Alert> Alerts { get; set; }
        public virtual DbSet<FtpProfile> FtpProfiles { get; set; }
        public virtual DbSet<Setup> Setups { get; set; }
        public virtual DbSet<MftMachineSetting> MftMachineSettings { get; set; }
        public virtual DbSet<ComputerJobAssociation> ComputerJobAssociations { get; set; }
        public virtual DbSet<FileState> FileStates { get; set; }
        public virtual DbSet<Listener> Listeners { get; set; }
        public virtual DbSet<StandardRoot> StandardRoots { get; set; }
        public virtual DbSet<JobStatistic> JobStatistics { get; set; }
    }

    /// <summary>
    /// Settings for one FTP-style connection: host, port, proxy, TLS/certificate and SSH
    /// fingerprint, plus congestion settings. It owns a collection of RootPath rows.
    /// </summary>
    public class FtpProfile : IIdentifier<Guid> {

        public FtpProfile () {
            this.RootPaths = new HashSet<RootPath>();
        }

        public System.Guid FtpProfileId { get; set; }
        public string ProfileName { get; set; }
        public int ConnectionType { get; set;}
        public string HostName { get; set; }
        public int Port { get; set;}
        public int FtpSecurity { get; set;}
        public int ProxyType { get; set; }
        public int ProxyPort { get; set;}
        public string ProxyName { get; set;}
        public string ProxyUserName { get; set;}
        /// <summary>
        /// Held as plain text on the entity. ToString only reports whether it is present.
        /// </summary>
        public string ProxyPassword { get; set;}
        public string ProxyBypass { get; set;}
        public bool Passive { get; set;}
        public bool UseClearCommandChannel { get; set; }
        public string CertificatePath { get; set;}
        public string CertificatePassword { get; set;}
        public int CertificateStoreLocation { get; set;}
        public int CertificateStoreName { get; set;}
        public int TlsProtocols { get; set;}
        /// <summary>
        /// A long, so the suite bit mask can use more than 32 bits. It is printed in hex below.
        /// </summary>
        public long TlsCipherSuites { get; set;}
        public int CongestionControlAggression { get; set; }
        public int CongestionControlStrategy { get; set; }
        public string LocalWorkingDirectory { get; set;}
        public string SSHFingerPrint { get; set;}
        public string CertificateHash { get; set;}
        public string ClientIdentifier { get; set;}
        public int Flags { get; set;}
        public int Flags2 { get; set;}
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        public virtual ICollection<RootPath> RootPaths { get; set; }
        #region IIdentifier Methods
        Guid IIdentifier<Guid>.Id { get { return this.FtpProfileId; } set { this.FtpProfileId = value; } }
        #endregion
        #region ToString
        public override string ToString() {
            StringBuilder lSB = new StringBuilder (2048);
            lSB.AppendFormat ("FtpProfile FtpProfileId={0}, ProfileName={1}", this.FtpProfileId, this.ProfileName);
            lSB.AppendFormat (", ConnectionType={0}", this.ConnectionType);
            lSB.AppendFormat (", HostName={0}", this.HostName);
            lSB.AppendFormat (", Port={0:n0}", this.Port);
            lSB.AppendFormat (", Passive={0}", this.Passive);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            // The x format prints lowercase hex without a prefix, so 10 shows as "a" and 255 as
            // "ff".
            lSB.AppendFormat ("FtpSecurity={0:x}", this.FtpSecurity);
            lSB.AppendFormat (", CertificatePath={0}", this.CertificatePath);
            // A null password is treated as empty and shows "(omitted)". Any non-empty value shows
            // "(present)", so the secret text never reaches this output.
            lSB.AppendFormat (", CertificatePassword={0}", (this.CertificatePassword??string.Empty).Length>0?"(present)":"(omitted)");
            lSB.AppendFormat (", CertificateStoreLocation={0:n0}", this.CertificateStoreLocation);
            lSB.AppendFormat (", CertificateStoreName={0:n0}", this.CertificateStoreName);
            lSB.AppendFormat (", CertificateHash={0}", this.CertificateHash);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("ProxyType={0:n0}", this.ProxyType);
            lSB.AppendFormat (", ProxyName={0}", this.ProxyName);
            lSB.AppendFormat (", ProxyPort={0:n0}", this.ProxyPort);
            // Same masking as the certificate password: null or empty gives "(omitted)", anything
            // else gives "(present)".
            lSB.AppendFormat (", ProxyPassword={0}", (this.ProxyPassword??string.Empty).Length>0?"(present)":"(omitted)");
            lSB.AppendFormat (", ProxyBypass={0}", this.ProxyBypass);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            // Printed in decimal, while FtpSecurity and TlsCipherSuites are printed in hex.
            lSB.AppendFormat ("TlsProtocols={0}", this.TlsProtocols);
            lSB.AppendFormat (", TlsCipherSuites={0:x}", this.TlsCipherSuites);
            lSB.AppendFormat (", UseClearCommandChannel={0}", this.UseClearCommandChannel);
            lSB.AppendFormat (", SSHFingerPrint={0}", this.SSHFingerPrint);
            lSB.AppendFormat (", Flags={0}", this.Flags);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("Flags2={0}", this.Flags2);
            lSB.AppendFormat (", CongestionControlAggression={0}", this.CongestionControlAggression);
            lSB.AppendFormat (", CongestionControlStrategy={0}", this.CongestionControlStrategy);
            lSB.AppendFormat (", ClientIdentifier={0}", this.ClientIdentifier);
            lSB.AppendFormat (", LocalWorkingDirectory={0}", this.LocalWorkingDirectory);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("AlterHubId={0}", this.AlterHubId);
            lSB.AppendFormat (", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            lSB.AppendFormat (", AlterUser={0}", this.AlterUser);
            return lSB.ToString ();
        }
        #endregion ToString
    }

    /// <summary>
    /// Describes a history database by server, database name and failover server, with an int key.
    /// </summary>
    public class HistoryDatabase : IIdentifier<int> {
        public int DbId { get; set;}
        public string DBServer { get; set;}
        public string DBDatabase { get; set;}
        public string DBFailoverServer { get; set;}
        /// <summary>
        /// DBReg1 and DBReg2 are not printed as stored. ToString shows only what SPIBase.Left
        /// returns for each with a length of 2.
        /// </summary>
        public string DBReg1 { get; set;}
        public string DBReg2 { get; set;}
        public int Flags { get; set;}
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        #region IIdentifier Methods
        int IIdentifier<int>.Id { get { return this.DbId; } set { this.DbId = value; } }
        #endregion
        #region ToString
        public override string ToString() {
            StringBuilder lSB = new StringBuilder (2048);
            lSB.AppendFormat ("HistoryDatabase DbId={0:n0}", this.DbId);
            lSB.AppendFormat (", DBServer={0}", this.DBServer);
            lSB.AppendFormat (", DBDatabase={0}", this.DBDatabase);
            lSB.AppendFormat (", DBFailoverServer={0}", this.DBFailoverServer);
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("Flags={0}", (MFTEnums.HistoryDatabase_Flags)this.Flags);
            // Goes through SPIBase.Left(…, 2) instead of printing the field, so the full stored
            // string is not written by this method.
            lSB.AppendFormat (", DBReg1={0}", SPIBase.Left(this.DBReg1, 2));
            lSB.AppendFormat (", DBReg2={0}", SPIBase.Left(this.DBReg2, 2));
            lSB.Append (Environment.NewLine);
            lSB.Append ("    ");
            lSB.AppendFormat ("AlterHubId={0}", this.AlterHubId);
            lSB.AppendFormat (", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            lSB.AppendFormat (", AlterUser={0}", this.AlterUser);
            return lSB.ToString ();
        }
        #endregion
    }
}
