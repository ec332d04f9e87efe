/*
 * Holds the communication configuration as a DataSet of four keyed tables: source databases, the
 * service configuration of each computer, their listening agent configurations, and connections
 * between computers. The constructor adds each typed table, whose columns come from name/type
 * pairs given to the shared base table class, with the first column as primary key. Typed rows
 * read columns through a helper that turns null or DBNull into the type's default, so readers see
 * 0, Guid.Empty or DateTime.MinValue rather than an exception. Tables are found by name through
 * the properties, so those names must match the ones each table's constructor passes.
 */
using System;
using System.Data;

namespace SPIComConfigLib
{
    /// <summary>
    /// Typed dataset of the communication configuration: the source databases, the service
    /// configuration of each computer, its listening agent configurations and the connections
    /// between computers. It is what the configuration XML file holds and what the hub sends.
    /// </summary>
    [Serializable]
    public class DBAgentConfig : DataSet
    {
        /// <summary>
        /// Each property looks the table up by name and casts it: a missing table gives null, and a
        /// table of that name that is not the typed class makes the cast throw.
        /// </summary>
        public SourceDatabasesDataTable SourceDatabases => (SourceDatabasesDataTable)Tables["SourceDatabases"];
        public ServiceConfigsDataTable ServiceConfigs => (ServiceConfigsDataTable)Tables["ServiceConfigs"];
        public AgentConfigsDataTable AgentConfigs => (AgentConfigsDataTable)Tables["AgentConfigs"];
        public AgentConnectionsDataTable AgentConnections => (AgentConnectionsDataTable)Tables["AgentConnections"];

        public DBAgentConfig()
        {
            // DataSetName is the root element name used when the dataset is written to or read
            // from XML.
            DataSetName = "DBAgentConfig";
            // All four tables are added on construction, so the typed properties return a table
            // for a dataset made this way.
            Tables.Add(new SourceDatabasesDataTable());
            Tables.Add(new ServiceConfigsDataTable());
            Tables.Add(new AgentConfigsDataTable());
            Tables.Add(new AgentConnectionsDataTable());
        }

        /// <summary>Base of the typed tables: columns given as name/type pairs, the first is the key.</summary>
        public abstract class DBAgentConfigTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// ColumnDefs alternates names and types: ("Id", typeof(Guid), "Name", typeof(string))
            /// gives an Id column of Guid and a Name column of string. An odd count makes
            /// ColumnDefs[I + 1] throw, and an item of the wrong kind makes its cast throw.
            /// </summary>
            protected DBAgentConfigTable(string Name, params object[] ColumnDefs)
            {
                TableName = Name;
                for (int I = 0; I < ColumnDefs.Length; I += 2)
                {
                    Columns.Add((string)ColumnDefs[I], (Type)ColumnDefs[I + 1]);
                }
                // The first column becomes the primary key, which keeps it unique and non-null:
                // adding a row with a duplicate key throws, and Rows.Find searches on it.
                PrimaryKey = new DataColumn[] { Columns[0] };
            }
            /// <summary>
            /// Tells TypedTableBase which row type the table holds; NewRowFromBuilder in each
            /// subclass builds that same type.
            /// </summary>
            protected override Type GetRowType() => typeof(TRow);
        }

        /// <summary>Base of the typed rows: a null column reads as the type's default.</summary>
        public abstract class DBAgentConfigRow : DataRow
        {
            protected DBAgentConfigRow(DataRowBuilder rb) : base(rb) { }
            /// <summary>
            /// The pattern test fails for DBNull.Value and for a stored value of another type, so
            /// both give default(T): a null Flags reads 0, a null AlterDate reads DateTime.MinValue
            /// and a null string reads null.
            /// </summary>
            protected T Get<T>(string Column) => this[Column] is T Value ? Value : default(T);
        }

        public class SourceDatabasesDataTable : DBAgentConfigTable<SourceDatabasesRow>
        {
            /// <summary>
            /// Only the position of the first column matters for the key: DBGUID comes first and is
            /// the primary key used by FindByDBGUID.
            /// </summary>
            public SourceDatabasesDataTable() : base("SourceDatabases", "DBGUID", typeof(Guid), "AlterDate", typeof(DateTime),
                "DBDateZero", typeof(DateTime), "Description", typeof(string), "Flags", typeof(int), "SchemaVersion", typeof(int)) { }
            /// <summary>
            /// CreateInstance lets DataTable copies and clones come back as the typed class rather
            /// than a plain DataTable.
            /// </summary>
            protected override DataTable CreateInstance() => new SourceDatabasesDataTable();
            /// <summary>
            /// NewRowFromBuilder makes NewRow build the typed row, which is why the cast in
            /// NewSourceDatabasesRow succeeds.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder rb) => new SourceDatabasesRow(rb);
            public SourceDatabasesRow NewSourceDatabasesRow() => (SourceDatabasesRow)NewRow();
            public void AddSourceDatabasesRow(SourceDatabasesRow Row) => Rows.Add(Row);
            /// <summary>
            /// Rows.Find returns null when no row has the key, so callers get null rather than an
            /// exception.
            /// </summary>
            public SourceDatabasesRow FindByDBGUID(Guid DBGUID) => (SourceDatabasesRow)Rows.Find(DBGUID);
        }

        public class SourceDatabasesRow : DBAgentConfigRow
        {
            internal SourceDatabasesRow(DataRowBuilder rb) : base(rb) { }
            public Guid DBGUID { get => Get<Guid>("DBGUID"); set => this["DBGUID"] = value; }
            public DateTime AlterDate { get => Get<DateTime>("AlterDate"); set => this["AlterDate"] = value; }
            public DateTime DBDateZero { get => Get<DateTime>("DBDateZero"); set => this["DBDateZero"] = value; }
            public string Description { get => Get<string>("Description"); set => this["Description"] = value; }
            public int Flags { get => Get<int>("Flags"); set => this["Flags"] = value; }
            public int SchemaVersion { get => Get<int>("SchemaVersion"); set => this["SchemaVersion"] = value; }
        }

        public class ServiceConfigsDataTable : DBAgentConfigTable<ServiceConfigsRow>
        {
            /// <summary>
            /// ServiceConfigId leads and is the key. DBGUID refers to a SourceDatabases row by
            /// value only; no relation or constraint between the tables is declared here.
            /// </summary>
            public ServiceConfigsDataTable() : base("ServiceConfigs", "ServiceConfigId", typeof(Guid), "DBGUID", typeof(Guid),
                "ComputerName", typeof(string), "AgentOptions", typeof(int), "AlterDate", typeof(DateTime), "AlterUser", typeof(string),
                "CertFindType", typeof(int), "CertMatchValue", typeof(string), "DestLimitBytesPerMS", typeof(float), "Flags", typeof(int),
                "MaxDiskBusy", typeof(short), "MaxFileCopies", typeof(short), "SendIPAddress", typeof(string), "ServerId", typeof(int),
                "SID", typeof(string), "SystemLimitBytesPerMS", typeof(float), "SystemLimitPercentOfNet", typeof(float),
                "TracePath", typeof(string), "VersionMajor", typeof(int), "VersionMinor", typeof(int)) { }
            protected override DataTable CreateInstance() => new ServiceConfigsDataTable();
            protected override DataRow NewRowFromBuilder(DataRowBuilder rb) => new ServiceConfigsRow(rb);
            public ServiceConfigsRow NewServiceConfigsRow() => (ServiceConfigsRow)NewRow();
            public void AddServiceConfigsRow(ServiceConfigsRow Row) => Rows.Add(Row);
            public ServiceConfigsRow FindByServiceConfigId(Guid ServiceConfigId) => (ServiceConfigsRow)Rows.Find(ServiceConfigId);
        }

        public class ServiceConfigsRow : DBAgentConfigRow
        {
            internal ServiceConfigsRow(DataRowBuilder rb) : base(rb) { }
            public Guid ServiceConfigId { get => Get<Guid>("ServiceConfigId"); set => this["ServiceConfigId"] = value; }
            public Guid DBGUID { get => Get<Guid>("DBGUID"); set => this["DBGUID"] = value; }
            /// <summary>
            /// Unlike most string columns, ComputerName reads as an empty string when null.
            /// </summary>
            public string ComputerName { get => Get<string>("ComputerName") ?? ""; set => this["ComputerName"] = value; }
            public int AgentOptions { get => Get<int>("AgentOptions"); set => this["AgentOptions"] = value; }
            public DateTime AlterDate { get => Get<DateTime>("AlterDate"); set => this["AlterDate"] = value; }
            public string AlterUser { get => Get<string>("AlterUser"); set => this["AlterUser"] = value; }
            public int CertFindType { get => Get<int>("CertFindType"); set => this["CertFindType"] = value; }
            public string CertMatchValue { get => Get<string>("CertMatchValue"); set => this["CertMatchValue"] = value; }
            public float DestLimitBytesPerMS { get => Get<float>("DestLimitBytesPerMS"); set => this["DestLimitBytesPerMS"] = value; }
            public int Flags { get => Get<int>("Flags"); set => this["Flags"] = value; }
            /// <summary>
            /// The column type converts values set through these setters to short, so
            /// Get&lt;short&gt; matches them when read back.
            /// </summary>
            public short MaxDiskBusy { get => Get<short>("MaxDiskBusy"); set => this["MaxDiskBusy"] = value; }
            public short MaxFileCopies { get => Get<short>("MaxFileCopies"); set => this["MaxFileCopies"] = value; }
            public string SendIPAddress { get => Get<string>("SendIPAddress"); set => this["SendIPAddress"] = value; }
            public int ServerId { get => Get<int>("ServerId"); set => this["ServerId"] = value; }
            public string SID { get => Get<string>("SID"); set => this["SID"] = value; }
            public float SystemLimitBytesPerMS { get => Get<float>("SystemLimitBytesPerMS"); set => this["SystemLimitBytesPerMS"] = value; }
            /// <summary>
            /// SystemLimitPercentOfNet reads 0 when the column is null; the row applies no 1.0
            /// default like the one ComputerConfig starts with.
            /// </summary>
            public float SystemLimitPercentOfNet { get => Get<float>("SystemLimitPercentOfNet"); set => this["SystemLimitPercentOfNet"] = value; }
            public string TracePath { get => Get<string>("TracePath"); set => this["TracePath"] = value; }
            public int VersionMajor { get => Get<int>("VersionMajor"); set => this["VersionMajor"] = value; }
            public int VersionMinor { get => Get<int>("VersionMinor"); set => this["VersionMinor"] = value; }
        }

        public class AgentConfigsDataTable : DBAgentConfigTable<AgentConfigsRow>
        {
            /// <summary>
            /// AgentConfigId is the key; ServiceConfigId ties each listening configuration to its
            /// computer's ServiceConfigs row by value.
            /// </summary>
            public AgentConfigsDataTable() : base("AgentConfigs", "AgentConfigId", typeof(Guid), "ServiceConfigId", typeof(Guid),
                "AccessName", typeof(string), "AlterDate", typeof(DateTime), "AlterUser", typeof(string), "BindingType", typeof(int),
                "EncryptionType", typeof(int), "Flags", typeof(int), "LimitBytesPerMS", typeof(float), "LimitPercentOfNet", typeof(float),
                "TimeoutSeconds", typeof(short), "PortNumber", typeof(int)) { }
            protected override DataTable CreateInstance() => new AgentConfigsDataTable();
            protected override DataRow NewRowFromBuilder(DataRowBuilder rb) => new AgentConfigsRow(rb);
            public AgentConfigsRow NewAgentConfigsRow() => (AgentConfigsRow)NewRow();
            public void AddAgentConfigsRow(AgentConfigsRow Row) => Rows.Add(Row);
            public AgentConfigsRow FindByAgentConfigId(Guid AgentConfigId) => (AgentConfigsRow)Rows.Find(AgentConfigId);
        }

        public class AgentConfigsRow : DBAgentConfigRow
        {
            internal AgentConfigsRow(DataRowBuilder rb) : base(rb) { }
            public Guid AgentConfigId { get => Get<Guid>("AgentConfigId"); set => this["AgentConfigId"] = value; }
            public Guid ServiceConfigId { get => Get<Guid>("ServiceConfigId"); set => this["ServiceConfigId"] = value; }
            public string AccessName { get => Get<string>("AccessName") ?? ""; set => this["AccessName"] = value; }
            public DateTime AlterDate { get => Get<DateTime>("AlterDate"); set => this["AlterDate"] = value; }
            public string AlterUser { get => Get<string>("AlterUser"); set => this["AlterUser"] = value; }
            /// <summary>
            /// BindingType and EncryptionType are stored as plain int; the row does no mapping to
            /// or checking against the enum types.
            /// </summary>
            public int BindingType { get => Get<int>("BindingType"); set => this["BindingType"] = value; }
            public int EncryptionType { get => Get<int>("EncryptionType"); set => this["EncryptionType"] = value; }
            public int Flags { get => Get<int>("Flags"); set => this["Flags"] = value; }
            public float LimitBytesPerMS { get => Get<float>("LimitBytesPerMS"); set => this["LimitBytesPerMS"] = value; }
            public float LimitPercentOfNet { get => Get<float>("LimitPercentOfNet"); set => this["LimitPercentOfNet"] = value; }
            /// <summary>
            /// TimeoutSeconds is a short column and reads 0 when unset.
            /// </summary>
            public short TimeoutSeconds { get => Get<short>("TimeoutSeconds"); set => this["TimeoutSeconds"] = value; }
            /// <summary>
            /// The port column is named PortNumber here, while ConnectionConfig calls it Port.
            /// </summary>
            public int PortNumber { get => Get<int>("PortNumber"); set => this["PortNumber"] = value; }
        }

        public class AgentConnectionsDataTable : DBAgentConfigTable<AgentConnectionsRow>
        {
            /// <summary>
            /// ConnectionId is the key. Each row names a source and a destination computer, with
            /// route computer and route agent configuration columns, all by ServiceConfigId or
            /// AgentConfigId value.
            /// </summary>
            public AgentConnectionsDataTable() : base("AgentConnections", "ConnectionId", typeof(Guid), "SourceServiceConfigId", typeof(Guid),
                "DestServiceConfigId", typeof(Guid), "RouteServiceConfigId", typeof(Guid), "RouteAgentConfigId", typeof(Guid),
                "AccessName", typeof(string), "AlterDate", typeof(DateTime), "BestBytesPerMS", typeof(float), "Compression", typeof(byte),
                "Flags", typeof(int), "Latency", typeof(float), "LimitBytesPerMS", typeof(float), "LimitPercentOfNet", typeof(float),
                "PerformanceTestDate", typeof(DateTime), "Priority", typeof(byte), "SendIPAddress", typeof(string), "TimeoutSeconds", typeof(short)) { }
            protected override DataTable CreateInstance() => new AgentConnectionsDataTable();
            protected override DataRow NewRowFromBuilder(DataRowBuilder rb) => new AgentConnectionsRow(rb);
            public AgentConnectionsRow NewAgentConnectionsRow() => (AgentConnectionsRow)NewRow();
            /// <summary>
            /// This table has no Find method; rows can still be found with Rows.Find on
            /// ConnectionId, since that column is the primary key.
            /// </summary>
            public void AddAgentConnectionsRow(AgentConnectionsRow Row) => Rows.Add(Row);
        }

        public class AgentConnectionsRow : DBAgentConfigRow
        {
            internal AgentConnectionsRow(DataRowBuilder rb) : base(rb) { }
            public Guid ConnectionId { get => Get<Guid>("ConnectionId"); set => this["ConnectionId"] = value; }
            public Guid SourceServiceConfigId { get => Get<Guid>("SourceServiceConfigId"); set => this["SourceServiceConfigId"] = value; }
            public Guid DestServiceConfigId { get => Get<Guid>("DestServiceConfigId"); set => this["DestServiceConfigId"] = value; }
            public Guid RouteServiceConfigId { get => Get<Guid>("RouteServiceConfigId"); set => this["RouteServiceConfigId"] = value; }
            public Guid RouteAgentConfigId { get => Get<Guid>("RouteAgentConfigId"); set => this["RouteAgentConfigId"] = value; }
            /// <summary>
            /// AccessName reads as empty when null, like the AgentConfigs column of the same name.
            /// </summary>
            public string AccessName { get => Get<string>("AccessName") ?? ""; set => this["AccessName"] = value; }
            public DateTime AlterDate { get => Get<DateTime>("AlterDate"); set => this["AlterDate"] = value; }
            public float BestBytesPerMS { get => Get<float>("BestBytesPerMS"); set => this["BestBytesPerMS"] = value; }
            public byte Compression { get => Get<byte>("Compression"); set => this["Compression"] = value; }
            public int Flags { get => Get<int>("Flags"); set => this["Flags"] = value; }
            public float Latency { get => Get<float>("Latency"); set => this["Latency"] = value; }
            public float LimitBytesPerMS { get => Get<float>("LimitBytesPerMS"); set => this["LimitBytesPerMS"] = value; }
            public float LimitPercentOfNet { get => Get<float>("LimitPercentOfNet"); set => this["LimitPercentOfNet"] = value; }
            public DateTime PerformanceTestDate { get => Get<DateTime>("PerformanceTestDate"); set => this["PerformanceTestDate"] = value; }
            /// <summary>
            /// Priority is a byte column, so stored priorities range from 0 to 255 and read 0 when
            /// unset.
            /// </summary>
            public byte Priority { get => Get<byte>("Priority"); set => this["Priority"] = value; }
            public string SendIPAddress { get => Get<string>("SendIPAddress"); set => this["SendIPAddress"] = value; }
            public short TimeoutSeconds { get => Get<short>("TimeoutSeconds"); set => this["TimeoutSeconds"] = value; }
        }
    }
}
