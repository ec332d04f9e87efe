using WelreRix;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace MFTDbHistoryLib
{
	/// <summary>NOTE: You must change your connection string in app.Config to have the proper connection string and provider.  Verify the SQLserver is configured to allow either connection type in you deployment case.</summary>
	[DbConfigurationType(typeof(MELRADEXEntityConfiguration))]
	public class MFTHistoryEntities : DbContext
	{
		/// <summary>
		/// The connection string is passed to DbContext as given. It may be a full string or
		/// "name=...".
		/// </summary>
		public MFTHistoryEntities(string ConnectionString) : base(ConnectionString)
		{
		}

		/// <summary>
		/// Reads the connection named MFTHistoryEntities from the application configuration file.
		/// </summary>
		public MFTHistoryEntities() : base("name=MFTHistoryEntities")
		{
		}

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // The model comes from an existing database mapping rather than Code First. Throwing
            // here prevents Entity Framework from building or altering a schema from these
            // classes.
            throw new UnintentionalCodeFirstException();
        }

        public virtual DbSet<DelayedStateScan> DelayedStateScans { get; set; }

        public virtual DbSet<FileIdDefinition> FileIdDefinitions { get; set; }

        public virtual DbSet<FileState> FileStates { get; set; }

        public virtual DbSet<QueuedAction> QueuedActions { get; set; }

        public virtual DbSet<QueuedArchiveThin> QueuedArchiveThins { get; set; }

        public virtual DbSet<QueuedFolderScan> QueuedFolderScans { get; set; }

        public virtual DbSet<QueuedStateScan> QueuedStateScans { get; set; }

        public virtual DbSet<RootCheckpoint> RootCheckpoints { get; set; }

        public virtual DbSet<HistoryControl> HistoryControls { get; set; }

        public virtual DbSet<CompletedAction> CompletedActions { get; set; }

        public virtual DbSet<JobStatistic> JobStatistics { get; set; }

    }

}
