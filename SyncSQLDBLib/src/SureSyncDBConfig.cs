/*
 * The constructor creates the one DBConfig table and adds it to the dataset. DBConfigDataTable
 * declares the columns and keeps a field for each one, and DBConfigRow reads and writes its cells
 * through those fields on its owning table. A caller makes a row with NewDBConfigRow, fills it,
 * adds it with AddDBConfigRow and later finds it again by its Guid with FindByDBConfigId.
 */
using System;
using System.Data;

namespace SyncSQLDBLib
{
    /// <summary>
    /// Typed dataset of the sync database connections this machine has opened (the MRU list kept in
    /// the DB info file): one DBConfig row per database, keyed by DBConfigId.
    /// </summary>
    [Serializable]
    public class SureSyncDBConfig : DataSet
    {
        public DBConfigDataTable DBConfig { get; private set; }

        public SureSyncDBConfig()
        {
            DataSetName = "SureSyncDBConfig";
            DBConfig = new DBConfigDataTable();
            Tables.Add(DBConfig);
        }

        public class DBConfigDataTable : TypedTableBase<DBConfigRow>
        {
            /// <summary>
            /// These fields are set once, in the constructor, and every DBConfigRow property
            /// indexes its cell through one of them, so a new column needs a field here and a
            /// matching row property.
            /// </summary>
            internal DataColumn DBConfigIdColumn, SQLInstanceNameColumn, DatabaseNameColumn, FailoverPartnerColumn, Register1Column, Register2Column,
                LastAccessColumn, FlagsColumn, CertFindTypeColumn, CertMatchValueColumn;

            public DBConfigDataTable() : base()
            {
                TableName = "DBConfig";
                DBConfigIdColumn = Columns.Add("DBConfigId", typeof(Guid));
                SQLInstanceNameColumn = Columns.Add("SQLInstanceName", typeof(string));
                DatabaseNameColumn = Columns.Add("DatabaseName", typeof(string));
                FailoverPartnerColumn = Columns.Add("FailoverPartner", typeof(string));
                Register1Column = Columns.Add("Register1", typeof(string));
                Register2Column = Columns.Add("Register2", typeof(string));
                LastAccessColumn = Columns.Add("LastAccess", typeof(DateTime));
                FlagsColumn = Columns.Add("Flags", typeof(int));
                CertFindTypeColumn = Columns.Add("CertFindType", typeof(int));
                CertMatchValueColumn = Columns.Add("CertMatchValue", typeof(string));
                // LastAccess is kept and serialised as UTC; the mode is set while the table still
                // has no rows, which is when it can be changed freely.
                LastAccessColumn.DateTimeMode = DataSetDateTime.Utc;
                // The key is what lets FindByDBConfigId use Rows.Find, and it rejects a second row
                // with a DBConfigId already present.
                PrimaryKey = new[] { DBConfigIdColumn };
            }

            public DBConfigRow this[int Index] => (DBConfigRow)Rows[Index];

            public DBConfigRow NewDBConfigRow() => (DBConfigRow)NewRow();

            public void AddDBConfigRow(DBConfigRow Row) => Rows.Add(Row);

            /// <summary>
            /// Gives null when no row has the id, since Rows.Find returns null and the cast passes
            /// null through.
            /// </summary>
            public DBConfigRow FindByDBConfigId(Guid DBConfigId) => (DBConfigRow)Rows.Find(DBConfigId);

            /// <summary>
            /// CreateInstance and NewRowFromBuilder make Clone, Copy and NewRow produce the typed
            /// classes; without them the casts in NewDBConfigRow and the indexer would fail.
            /// </summary>
            protected override DataTable CreateInstance() => new DBConfigDataTable();

            protected override DataRow NewRowFromBuilder(DataRowBuilder Builder) => new DBConfigRow(Builder);

            protected override Type GetRowType() => typeof(DBConfigRow);
        }

        public class DBConfigRow : DataRow
        {
            private readonly DBConfigDataTable m_Table;

            internal DBConfigRow(DataRowBuilder Builder) : base(Builder)
            {
                // The owning table is cached so each property can reach its column field without
                // casting Table again.
                m_Table = (DBConfigDataTable)Table;
            }

            public Guid DBConfigId { get => (Guid)this[m_Table.DBConfigIdColumn]; set => this[m_Table.DBConfigIdColumn] = value; }
            public string SQLInstanceName { get => this[m_Table.SQLInstanceNameColumn] as string; set => this[m_Table.SQLInstanceNameColumn] = value; }
            public string DatabaseName { get => this[m_Table.DatabaseNameColumn] as string; set => this[m_Table.DatabaseNameColumn] = value; }
            public string FailoverPartner { get => this[m_Table.FailoverPartnerColumn] as string; set => this[m_Table.FailoverPartnerColumn] = value; }
            public string Register1 { get => this[m_Table.Register1Column] as string; set => this[m_Table.Register1Column] = value; }
            public string Register2 { get => this[m_Table.Register2Column] as string; set => this[m_Table.Register2Column] = value; }
            /// <summary>
            /// Value-type getters cast the cell directly, so a DBNull cell throws
            /// InvalidCastException; for Flags and CertFindType call IsFlagsNull or
            /// IsCertFindTypeNull first, while the string getters return null instead.
            /// </summary>
            public DateTime LastAccess { get => (DateTime)this[m_Table.LastAccessColumn]; set => this[m_Table.LastAccessColumn] = value; }
            public int Flags { get => (int)this[m_Table.FlagsColumn]; set => this[m_Table.FlagsColumn] = value; }
            public int CertFindType { get => (int)this[m_Table.CertFindTypeColumn]; set => this[m_Table.CertFindTypeColumn] = value; }
            public string CertMatchValue { get => this[m_Table.CertMatchValueColumn] as string; set => this[m_Table.CertMatchValueColumn] = value; }

            public bool IsFlagsNull() => IsNull(m_Table.FlagsColumn);
            public bool IsCertFindTypeNull() => IsNull(m_Table.CertFindTypeColumn);
            public bool IsCertMatchValueNull() => IsNull(m_Table.CertMatchValueColumn);
        }
    }
}
