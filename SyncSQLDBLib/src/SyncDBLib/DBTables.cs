/*
 * The constructor adds the two typed tables and two plain tables to the dataset. Each typed row
 * class reads its cells through column fields kept on its own table, and each typed table
 * overrides row creation so that filled rows come back as its row class.
 */
using System;
using System.Data;

namespace SyncDBLib
{
    /// <summary>
    /// The older product's tables as SyncDBAccess fills them. Only the columns read by name are
    /// declared; the others are added from the database when a table is filled.
    /// </summary>
    public class DBTables : DataSet
    {
        public SchedulesDataTable Schedules { get; } = new SchedulesDataTable();
        public JobDefinitionsDataTable JobDefinitions { get; } = new JobDefinitionsDataTable();
        /// <summary>
        /// SPI_Control and Servers have no typed row class, so their cells are reached only through
        /// the plain DataRow indexer.
        /// </summary>
        public DataTable SPI_Control { get; } = new DataTable("SPI_Control");
        public DataTable Servers { get; } = new DataTable("Servers");

        public DBTables()
        {
            DataSetName = "DBTables";
            Tables.Add(Schedules);
            Tables.Add(JobDefinitions);
            Tables.Add(SPI_Control);
            Tables.Add(Servers);
        }

        public class SchedulesDataTable : TypedTableBase<SchedulesRow>
        {
            /// <summary>
            /// Assigned once, in the constructor; SchedulesRow's properties index their cells
            /// through these fields.
            /// </summary>
            internal readonly DataColumn ScheduleIdColumn, ScheduleNameColumn, FlagsColumn;

            public SchedulesDataTable()
            {
                TableName = "Schedules";
                // The row properties cast to exactly these types, so a column's declared type and
                // its property's cast must be changed together.
                ScheduleIdColumn = Columns.Add("ScheduleId", typeof(int));
                ScheduleNameColumn = Columns.Add("ScheduleName", typeof(string));
                FlagsColumn = Columns.Add("Flags", typeof(int));
            }

            /// <summary>
            /// These overrides make Fill and NewRow create SchedulesRow objects; without them the
            /// typed row properties could not be used.
            /// </summary>
            protected override DataTable CreateInstance() => new SchedulesDataTable();
            protected override DataRow NewRowFromBuilder(DataRowBuilder Builder) => new SchedulesRow(Builder);
            protected override Type GetRowType() => typeof(SchedulesRow);
        }

        public class SchedulesRow : DataRow
        {
            private readonly SchedulesDataTable m_Table;
            internal SchedulesRow(DataRowBuilder Builder) : base(Builder) { m_Table = (SchedulesDataTable)Table; }

            public int ScheduleId { get => (int)this[m_Table.ScheduleIdColumn]; set => this[m_Table.ScheduleIdColumn] = value; }
            public string ScheduleName { get => this[m_Table.ScheduleNameColumn] as string; set => this[m_Table.ScheduleNameColumn] = value; }
            /// <summary>
            /// A DBNull Flags cell throws InvalidCastException here, and this row offers no IsNull
            /// check, so test the cell with IsNull before reading it.
            /// </summary>
            public int Flags { get => (int)this[m_Table.FlagsColumn]; set => this[m_Table.FlagsColumn] = value; }
        }

        public class JobDefinitionsDataTable : TypedTableBase<JobDefinitionsRow>
        {
            internal readonly DataColumn ScheduleIdColumn, JobStepColumn, RelationIdColumn;

            public JobDefinitionsDataTable()
            {
                TableName = "JobDefinitions";
                ScheduleIdColumn = Columns.Add("ScheduleId", typeof(int));
                // JobStep is declared as short to match the (short) cast in JobDefinitionsRow;
                // unboxing a stored int as short would throw.
                JobStepColumn = Columns.Add("JobStep", typeof(short));
                RelationIdColumn = Columns.Add("RelationId", typeof(int));
            }

            protected override DataTable CreateInstance() => new JobDefinitionsDataTable();
            protected override DataRow NewRowFromBuilder(DataRowBuilder Builder) => new JobDefinitionsRow(Builder);
            protected override Type GetRowType() => typeof(JobDefinitionsRow);
        }

        public class JobDefinitionsRow : DataRow
        {
            private readonly JobDefinitionsDataTable m_Table;
            internal JobDefinitionsRow(DataRowBuilder Builder) : base(Builder) { m_Table = (JobDefinitionsDataTable)Table; }

            public int ScheduleId { get => (int)this[m_Table.ScheduleIdColumn]; set => this[m_Table.ScheduleIdColumn] = value; }
            /// <summary>
            /// The cast unboxes the stored value, so it works only while the column stays typed as
            /// short.
            /// </summary>
            public short JobStep { get => (short)this[m_Table.JobStepColumn]; set => this[m_Table.JobStepColumn] = value; }
            public int RelationId { get => (int)this[m_Table.RelationIdColumn]; set => this[m_Table.RelationIdColumn] = value; }
        }
    }
}
