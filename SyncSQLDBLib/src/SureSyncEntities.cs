/*
 * Entity Framework 6 context for a database-first model, exposing each mapped table as a DbSet
 * that EF fills in when the context is constructed. A constructor picks the connection, and the
 * DbConfigurationType attribute makes EF apply the named configuration class for this context.
 * OnModelCreating refuses Code First model building, so the model must come from entity metadata
 * in the connection string.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using WelreRix;

namespace SyncSQLDBLib
{
    [DbConfigurationType(typeof(MELRADEXEntityConfiguration))]
    public class SureSyncEntities : DbContext
    {
        /// <summary>
        /// The string goes to DbContext's nameOrConnectionString, so it may be a full connection
        /// string or a "name=" lookup into the application config.
        /// </summary>
        public SureSyncEntities(string ConnectionString)
            : base(ConnectionString)
        {
        }
        /// <summary>
        /// The "name=" form makes EF require a SureSyncEntities entry in the config connection
        /// strings and throw if it is missing.
        /// </summary>
        public SureSyncEntities() : base("name=SureSyncEntities")
        {
        }

        /// <summary>
        /// This only runs when EF tries to build the model by Code First, meaning the connection
        /// lacked model metadata.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }

        /// <summary>
        /// The sets are virtual so derived contexts or test doubles can override them.
        /// </summary>
        public virtual DbSet<AgentAdapter> AgentAdapters { get; set; }
        public virtual DbSet<AgentConfig> AgentConfigs { get; set; }
        public virtual DbSet<AgentConnection> AgentConnections { get; set; }
        public virtual DbSet<AlertDefn> AlertDefns { get; set; }
        public virtual DbSet<AlertFilter> AlertFilters { get; set; }
        public virtual DbSet<ArchiveRuleInterval> ArchiveRuleIntervals { get; set; }
        public virtual DbSet<ArchiveRule> ArchiveRules { get; set; }
        public virtual DbSet<DesktopFolder> DesktopFolders { get; set; }
        public virtual DbSet<FtpProfile> FtpProfiles { get; set; }
        public virtual DbSet<JobDefinition> JobDefinitions { get; set; }
        public virtual DbSet<JobLog> JobLogs { get; set; }
        public virtual DbSet<JobStatistic> JobStatistics { get; set; }
        public virtual DbSet<License> Licenses { get; set; }
        public virtual DbSet<PriorityDefinition> PriorityDefinitions { get; set; }
        public virtual DbSet<RootCheckpoint> RootCheckpoints { get; set; }
        public virtual DbSet<SecurityDefn> SecurityDefns { get; set; }
        public virtual DbSet<Server> Servers { get; set; }
        public virtual DbSet<SmtpProfile> SmtpProfiles { get; set; }
        public virtual DbSet<SPI_Control> SPI_Controls { get; set; }
        public virtual DbSet<Schedule> Schedules { get; set; }
        public virtual DbSet<RootPath> RootPaths { get; set; }
        public virtual DbSet<Alert> Alerts { get; set; }
        public virtual DbSet<FileHistory> FileHistories { get; set; }
        public virtual DbSet<Preview> Previews { get; set; }
        public virtual DbSet<QueuedScan> QueuedScans { get; set; }
        public virtual DbSet<RelationRule> RelationRules { get; set; }
        public virtual DbSet<Tombstone> Tombstones { get; set; }
        public virtual DbSet<RelationJob> RelationJobs { get; set; }
        public virtual DbSet<MonitorInterval> MonitorIntervals { get; set; }
        public virtual DbSet<FileAction> FileActions { get; set; }
        public virtual DbSet<RelationRulePath> RelationRulePaths { get; set; }
    }
}
