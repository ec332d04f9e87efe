/*
 * Holds the machine's list of hub database connections as a typed DataSet with one table,
 * DBConfig, whose rows describe each database: its SQL instance and name, failover partner, hub id
 * and name, last access time, flags and certificate lookup values. The table builds its columns
 * once in its constructor and keeps the DataColumn objects, which DBConfigRow reads and writes its
 * typed properties through. DataTable's row-factory overrides make every row created or copied
 * from the table a DBConfigRow.
 */
using System;
using System.Data;

namespace MFTDbHubLib
{
    /// <summary>
    /// Typed dataset of the hub database connections this machine has opened (the MRU list kept in
    /// MFTDbConfig.xml): one DBConfig row per database, keyed by DBConfigId.
    /// </summary>
    [Serializable]
    public class MftDBConfig : DataSet
    {
        public DBConfigDataTable DBConfig { get; private set; }

        public MftDBConfig()
        {
            DataSetName = "MftDBConfig";
            DBConfig = new DBConfigDataTable();
            // The table has to be in Tables for the dataset to read, write or clone it along with
            // the rest.
            Tables.Add(DBConfig);
        }

        public class DBConfigDataTable : TypedTableBase<DBConfigRow>
        {
            internal DataColumn DBConfigIdColumn, SQLInstanceNameColumn, DatabaseNameColumn, FailoverPartnerColumn, Register1Column, Register2Column,
                HubIdColumn, HubNameColumn, LastAccessColumn, SqlOnlyForHubColumn, FlagsColumn, CertFindTypeColumn, CertMatchValueColumn;

            public DBConfigDataTable() : base()
            {
                TableName = "DBConfig";
                DBConfigIdColumn = Columns.Add("DBConfigId", typeof(Guid));
                SQLInstanceNameColumn = Columns.Add("SQLInstanceName", typeof(string));
                DatabaseNameColumn = Columns.Add("DatabaseName", typeof(string));
                FailoverPartnerColumn = Columns.Add("FailoverPartner", typeof(string));
                Register1Column = Columns.Add("Register1", typeof(string));
                Register2Column = Columns.Add("Register2", typeof(string));
                HubIdColumn = Columns.Add("HubId", typeof(short));
                HubNameColumn = Columns.Add("HubName", typeof(string));
                LastAccessColumn = Columns.Add("LastAccess", typeof(DateTime));
                SqlOnlyForHubColumn = Columns.Add("SqlOnlyForHub", typeof(bool));
                FlagsColumn = Columns.Add("Flags", typeof(int));
                CertFindTypeColumn = Columns.Add("CertFindType", typeof(int));
                CertMatchValueColumn = Columns.Add("CertMatchValue", typeof(string));
                // Values in LastAccess are kept as UTC, also when written to and read back from
                // XML.
                LastAccessColumn.DateTimeMode = DataSetDateTime.Utc;
                // The key lets FindByDBConfigId look rows up, and adding a second row with the
                // same DBConfigId throws a ConstraintException.
                PrimaryKey = new[] { DBConfigIdColumn };
            }

            public DBConfigRow this[int Index] => (DBConfigRow)Rows[Index];

            /// <summary>
            /// The row stays detached until AddDBConfigRow, and the key column allows no null, so
            /// set DBConfigId before adding it.
            /// </summary>
            public DBConfigRow NewDBConfigRow() => (DBConfigRow)NewRow();

            public void AddDBConfigRow(DBConfigRow Row) => Rows.Add(Row);

            /// <summary>
            /// Returns null when no row has that id.
            /// </summary>
            public DBConfigRow FindByDBConfigId(Guid DBConfigId) => (DBConfigRow)Rows.Find(DBConfigId);

            /// <summary>
            /// Lets Clone and Copy produce a DBConfigDataTable rather than a plain DataTable.
            /// </summary>
            protected override DataTable CreateInstance() => new DBConfigDataTable();

            /// <summary>
            /// Called by NewRow and when rows are loaded, so each row can be cast to DBConfigRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder Builder) => new DBConfigRow(Builder);

            protected override Type GetRowType() => typeof(DBConfigRow);
        }

        public class DBConfigRow : DataRow
        {
            private readonly DBConfigDataTable m_Table;

            /// <summary>
            /// Keeps the typed table so the properties below reach its stored DataColumn fields
            /// without casting Table each time.
            /// </summary>
            internal DBConfigRow(DataRowBuilder Builder) : base(Builder)
            {
                m_Table = (DBConfigDataTable)Table;
            }

            public Guid DBConfigId { get => (Guid)this[m_Table.DBConfigIdColumn]; set => this[m_Table.DBConfigIdColumn] = value; }
            public string SQLInstanceName { get => this[m_Table.SQLInstanceNameColumn] as string; set => this[m_Table.SQLInstanceNameColumn] = value; }
            public string DatabaseName { get => this[m_Table.DatabaseNameColumn] as string; set => this[m_Table.DatabaseNameColumn] = value; }
            public string FailoverPartner { get => this[m_Table.FailoverPartnerColumn] as string; set => this[m_Table.FailoverPartnerColumn] = value; }
            public string Register1 { get => this[m_Table.Register1Column] as string; set => this[m_Table.Register1Column] = value; }
            public string Register2 { get => this[m_Table.Register2Column] as string; set => this[m_Table.Register2Column] = value; }
            /// <summary>
            /// The value-type properties cast the stored value directly, so reading one whose field
            /// is DBNull throws InvalidCastException; test the matching Is...Null method first. The
            /// string properties read DBNull as null.
            /// </summary>
            public short HubId { get => (short)this[m_Table.HubIdColumn]; set => this[m_Table.HubIdColumn] = value; }
            public string HubName { get => this[m_Table.HubNameColumn] as string; set => this[m_Table.HubNameColumn] = value; }
            public DateTime LastAccess { get => (DateTime)this[m_Table.LastAccessColumn]; set => this[m_Table.LastAccessColumn] = value; }
            public bool SqlOnlyForHub { get => (bool)this[m_Table.SqlOnlyForHubColumn]; set => this[m_Table.SqlOnlyForHubColumn] = value; }
            public int Flags { get => (int)this[m_Table.FlagsColumn]; set => this[m_Table.FlagsColumn] = value; }
            public int CertFindType { get => (int)this[m_Table.CertFindTypeColumn]; set => this[m_Table.CertFindTypeColumn] = value; }
            public string CertMatchValue { get => this[m_Table.CertMatchValueColumn] as string; set => this[m_Table.CertMatchValueColumn] = value; }

            /// <summary>
            /// LastAccess has no such check, so any row read through that property needs a value
            /// there.
            /// </summary>
            public bool IsHubIdNull() => IsNull(m_Table.HubIdColumn);
            public bool IsHubNameNull() => IsNull(m_Table.HubNameColumn);
            public bool IsSqlOnlyForHubNull() => IsNull(m_Table.SqlOnlyForHubColumn);
            public bool IsFlagsNull() => IsNull(m_Table.FlagsColumn);
            public bool IsCertFindTypeNull() => IsNull(m_Table.CertFindTypeColumn);
            public bool IsCertMatchValueNull() => IsNull(m_Table.CertMatchValueColumn);
        }
    }
}
