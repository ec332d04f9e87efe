/*
 * Keeps one database open at a time, SQL Server through SqlClient or Jet through OLE DB, and sends
 * every query through whichever connection OpenDatabase chose. OpenDatabase sets m_SQLServer from
 * the connection string, and IsSqlServer then picks the SqlCommand or OleDbCommand path in each
 * query method. BeginTransaction takes LockAdoNet and keeps it across calls. SQLCommandFor,
 * OleCommandFor and ControlValueGet attach the open transaction to each command they build. The
 * static dataset helpers shift or re-mark DateTime columns without making unchanged rows look
 * edited.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Transactions;
using LandaRia;
using static SPIBaseSource;
using DString = System.String;

namespace IxlaLia
{
    /// <summary>Connection, transaction, command and control-value state of MELRADEXAdoNet:
    /// one SQL Server (System.Data.SqlClient) or OLE DB (Jet) database at a time.</summary>
    public partial class MELRADEXAdoNet
    {
        /// <summary>
        /// Prepared Control-table commands are built on first use and then reused. ControlValueGet
        /// sets the transaction again on each call, because a cached command can outlive the
        /// transaction it last ran in.
        /// </summary>
        private SqlCommand m_CmdSQLGetInt, m_CmdSQLGetDate, m_CmdSQLGetDec, m_CmdSQLGetString, m_CmdSQLUpdateCtl, m_CmdSQLIncrCtl, m_CmdSQLIncrDecCtl;
        private OleDbCommand m_CmdOleGetInt, m_CmdOleGetDate, m_CmdOleGetDec, m_CmdOleGetString, m_CmdOleUpdateCtl, m_CmdOleIncrCtl, m_CmdOleIncrDecCtl;
        /// <summary>
        /// Holds one entry per SQL Server transaction level, and every entry is the same object.
        /// Index 0 is the real transaction and deeper levels are savepoints on it, so commands are
        /// given index 0 and Count equals the depth.
        /// </summary>
        private readonly List<SqlTransaction> m_SQLTransaction = new List<SqlTransaction>();
        /// <summary>
        /// Nested OLE DB transactions, with the innermost on top; commands join the top one.
        /// </summary>
        private readonly Stack<OleDbTransaction> m_OLETransaction = new Stack<OleDbTransaction>();
        /// <summary>
        /// Ambient scopes are pushed here instead of SqlTransaction entries when
        /// m_UseTransactionScope is set on an open SQL Server 2005 or later connection.
        /// </summary>
        private readonly Stack<TransactionScope> m_TransactionScope = new Stack<TransactionScope>();
        private bool m_SQLServer;
        private bool m_UseTransactionScope;
        /// <summary>
        /// Transaction depth minus one: -1 means no transaction, 0 one level, and 1 a second level
        /// with savepoint Trans1.
        /// </summary>
        private int m_TransNestIndex = -1;
        /// <summary>
        /// Managed thread id of the thread that began the transaction; it is reset to 0 when the
        /// first level fails to start.
        /// </summary>
        private int m_TransactionThreadId;
        /// <summary>
        /// UTC time the outermost level began; nested levels leave it unchanged.
        /// </summary>
        private DateTime m_TransStartTime = SPIBase.DateZero;

        /// <summary>Held by the thread that owns the open transaction and around shared commands.</summary>
        public readonly Mutex LockAdoNet = new Mutex();

        /// <summary>
        /// OpenDatabase creates either the SQL connection or the OLE DB one, as m_SQLServer
        /// decides. CloseDB closes whichever exist but leaves the objects set.
        /// </summary>
        public SqlConnection SQLDBConnection { get; set; }
        public OleDbConnection OleDBConnection { get; set; }
        /// <summary>
        /// Counts of successful and failed opens for this instance. A call that finds the database
        /// already open counts in neither.
        /// </summary>
        public int DBOpenCount { get; private set; }
        public int DBOpenFails { get; private set; }

        /// <summary>
        /// OpenDatabase uses this when it is passed a blank string. When this is blank too,
        /// BuildConnectString assembles one from the fields below.
        /// </summary>
        public string ConnectString { get; set; } = "";
        public string SQLServerName { get; set; } = "";
        public string SQLDBName { get; set; } = "";
        public string SQLFailoverPartner { get; set; } = "";
        public string JetPath { get; set; } = "";
        /// <summary>SQL account, encrypted with SPICrypto.Symmetric.TranslateTo(Account, 1).</summary>
        public string Register1 { get; set; } = "";
        /// <summary>SQL password, encrypted with SPICrypto.Symmetric.TranslateTo(Password, 2).</summary>
        public string Register2 { get; set; } = "";

        /// <summary>
        /// Stores clsSPI in the static SPIBaseSource.cSPI, which every instance shares for its
        /// SPIEnter/SPIExit calls, so the object given to the most recently constructed instance is
        /// the one in use.
        /// </summary>
        public MELRADEXAdoNet(SPIBase clsSPI)
        {
            SPIBaseSource.cSPI = clsSPI;
        }

        ~MELRADEXAdoNet()
        {
            Dispose(true);
        }

        /// <summary>True when the database is SQL Server (set by OpenDatabase; before that, when a SQL database name is set).</summary>
        public bool IsSqlServer
        {
            // Once SQLDBConnection exists, the choice OpenDatabase made wins. Until then a
            // nonblank SQLDBName predicts SQL Server, which matches BuildConnectString's choice.
            get { return (SQLDBConnection != null) ? m_SQLServer : (SQLDBName ?? "").Length > 0; }
        }

        /// <summary>True for an open SQL Server 2005 (version 9) or later connection.</summary>
        public bool IsSqlServer2005
        {
            get
            {
                // Reading ServerVersion of a connection that is not open throws
                // InvalidOperationException, so the state is checked first.
                if (!m_SQLServer || SQLDBConnection == null || SQLDBConnection.State != ConnectionState.Open)
                {
                    return false;
                }
                Version ServerVersion;
                // ServerVersion reads like 09.00.5000, which parses to Major 9 and passes; a
                // string that does not parse gives false.
                return Version.TryParse(SQLDBConnection.ServerVersion, out ServerVersion) && ServerVersion.Major >= 9;
            }
        }

        /// <summary>The SQL database name, or the Jet file's name.</summary>
        public string DatabaseName
        {
            // A Jet path Data\Ops.mdb gives Ops.
            get { return IsSqlServer ? SQLDBName : Path.GetFileNameWithoutExtension(JetPath ?? ""); }
        }

        /// <summary>Longest text kept in a column: Jet text 255; SQL Server 450 in an index key, else 4000.</summary>
        public int MaxTextLengthNum(bool AsIndex = false)
        {
            if (!IsSqlServer)
            {
                return 255;
            }
            // 450 Unicode characters fill the 900-byte SQL Server index key limit, and 4000 is the
            // longest nvarchar below max.
            return AsIndex ? 450 : 4000;
        }

        /// <summary>Keeps the connection details OpenDatabase uses next.</summary>
        public void SaveConnectionInfo(string ConnectString, string SQLFailoverPartner, string JetPath, string SQLServerName, string SQLDBName)
        {
            // A nonblank ConnectString saved here takes precedence over the other details whenever
            // OpenDatabase is given a blank string.
            this.ConnectString = ConnectString ?? "";
            this.SQLFailoverPartner = SQLFailoverPartner ?? "";
            this.JetPath = JetPath ?? "";
            this.SQLServerName = SQLServerName ?? "";
            this.SQLDBName = SQLDBName ?? "";
        }

        /// <summary>Builds the connection string from the saved details: SQL Server when a database name is set, else Jet.</summary>
        public string BuildConnectString()
        {
            if ((SQLDBName ?? "").Length > 0)
            {
                // Multiple active result sets let one connection keep several readers open at
                // once, where SqlClient would otherwise allow only one.
                var csb = new SqlConnectionStringBuilder
                {
                    DataSource = SQLServerName,
                    InitialCatalog = SQLDBName,
                    MultipleActiveResultSets = true
                };
                if ((SQLFailoverPartner ?? "").Length > 0)
                {
                    csb.FailoverPartner = SQLFailoverPartner;
                }
                // With a saved account, Register1 and Register2 are decrypted by TranslateFrom
                // with 1 and 2 for a SQL login. With no account, the process's Windows identity
                // logs in.
                if ((Register1 ?? "").Length > 0)
                {
                    csb.UserID = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(Register1, 1);
                    csb.Password = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(Register2, 2);
                }
                else
                {
                    csb.IntegratedSecurity = true;
                }
                return csb.ConnectionString;
            }
            // This string starts with Provider=, which is how OpenDatabase recognises OLE DB.
            return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + JetPath;
        }

        /// <summary>Opens the database unless it is already open.</summary>
        /// <param name="ConnectString">Connection string to use; blank for the saved details.</param>
        /// <param name="AlreadyOpen">Returns true when the database was open before the call.</param>
        public void OpenDatabase(string ConnectString, ref bool AlreadyOpen)
        {
            int IndentIndex = 0;
            try
            {
                IndentIndex = cSPI.SPIEnter("MELRADEXAdoNet.OpenDatabase");
                // An open connection of either kind returns at once, leaving the counts and
                // m_SQLServer unchanged.
                AlreadyOpen = (SQLDBConnection != null && SQLDBConnection.State == ConnectionState.Open)
                    || (OleDBConnection != null && OleDBConnection.State == ConnectionState.Open);
                if (AlreadyOpen)
                {
                    return;
                }
                if ((ConnectString ?? "").Length == 0)
                {
                    // The order of precedence is the argument, then the saved ConnectString, then
                    // a string built from the saved details.
                    ConnectString = (this.ConnectString ?? "").Length > 0 ? this.ConnectString : BuildConnectString();
                }
                // Any string that does not start with Provider= (ignoring leading spaces and case)
                // goes to SqlClient, while Provider=Microsoft.Jet.OLEDB.4.0;... picks OLE DB. The
                // flag is set before the open, so it changes even when the open fails.
                m_SQLServer = !ConnectString.TrimStart().StartsWith("Provider=", StringComparison.OrdinalIgnoreCase);
                try
                {
                    if (m_SQLServer)
                    {
                        SQLDBConnection = new SqlConnection(ConnectString);
                        SQLDBConnection.Open();
                    }
                    else
                    {
                        OleDBConnection = new OleDbConnection(ConnectString);
                        OleDBConnection.Open();
                    }
                    DBOpenCount += 1;
                }
                catch (Exception)
                {
                    // The failure is counted and rethrown, and the outer catch passes it to
                    // SPI_AssertErrAttach before it reaches the caller.
                    DBOpenFails += 1;
                    throw;
                }
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // SPIExit runs on every exit path, including the early return, to pair with
                // SPIEnter.
                cSPI.SPIExit(IndentIndex);
            }
        }

        /// <summary>Closes the connections; an open transaction is rolled back only when Force is set.</summary>
        public void CloseDB(bool Force)
        {
            // Without Force, an open transaction leaves both connections open and the prepared
            // commands in place.
            if (TransactionActive)
            {
                if (!Force)
                {
                    return;
                }
                RollbackTransaction(true);
            }
            ClearPreparedCmds();
            if (SQLDBConnection != null)
            {
                SQLDBConnection.Close();
            }
            if (OleDBConnection != null)
            {
                OleDBConnection.Close();
            }
        }

        /// <summary>Starts a transaction level: the first level begins a transaction ("Trans0"), each
        /// further level a savepoint "TransN" (SQL Server) or a nested OLE DB transaction.
        /// The calling thread owns the transaction until its outermost commit or rollback.</summary>
        public void BeginTransaction(System.Data.IsolationLevel IsolationLevel = System.Data.IsolationLevel.ReadCommitted)
        {
            // The mutex is taken before the try and is not released on success, so the thread
            // keeps it until its outermost commit or rollback. Meanwhile other threads wait in
            // ControlValueGet and BeginTransaction. Mutex ownership counts, so each nested call on
            // the owning thread adds one more hold.
            LockAdoNet.WaitOne();
            int IndentIndex = 0;
            try
            {
                IndentIndex = cSPI.SPIEnter("MELRADEXAdoNet.BeginTransaction");
                m_TransactionThreadId = Thread.CurrentThread.ManagedThreadId;
                if (m_TransNestIndex < 0)
                {
                    // Only the outermost level records the start time.
                    m_TransStartTime = DateTime.UtcNow;
                }
                if (m_UseTransactionScope && IsSqlServer2005)
                {
                    // No SqlTransaction is added on this path, so SQLCommandFor and
                    // ControlValueGet attach none to their commands.
                    m_TransactionScope.Push(new TransactionScope(TransactionScopeOption.Required));
                }
                else if (m_SQLServer)
                {
                    // The savepoint name follows the level. The first call names the transaction
                    // Trans0, and with m_TransNestIndex at 0 the second call saves Trans1 on that
                    // same transaction.
                    string SavePoint = "Trans" + Convert.ToString(m_TransNestIndex + 1);
                    SqlTransaction TransSQLServer;
                    if (m_TransNestIndex < 0)
                    {
                        TransSQLServer = SQLDBConnection.BeginTransaction(IsolationLevel, SavePoint);
                    }
                    else
                    {
                        // Deeper levels are savepoints on the first transaction, and the same
                        // object is appended again to keep Count equal to the depth.
                        TransSQLServer = m_SQLTransaction[0];
                        TransSQLServer.Save(SavePoint);
                    }
                    m_SQLTransaction.Add(TransSQLServer);
                }
                else
                {
                    // The first level begins on the connection, and each further level begins a
                    // nested transaction inside the innermost one.
                    m_OLETransaction.Push(m_TransNestIndex < 0 ? OleDBConnection.BeginTransaction(IsolationLevel) : m_OLETransaction.Peek().Begin(IsolationLevel));
                }
                // The depth is raised only after the transaction work succeeds, so a failure
                // leaves it unchanged.
                m_TransNestIndex += 1;
            }
            catch (Exception ex)
            {
                // A failed first level gives up thread ownership, while a failed nested level
                // keeps the outer transaction and its thread id. Releasing the mutex once undoes
                // only this call's WaitOne, so the outer levels still hold it.
                if (m_TransNestIndex < 0)
                {
                    m_TransactionThreadId = 0;
                }
                LockAdoNet.ReleaseMutex();
                SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cSPI.SPIExit(IndentIndex);
            }
        }

        private SqlCommand SQLCommandFor(string SQL, CommandType CmdType, int Timeout, SqlParameter[] SQLParams)
        {
            // Timeout is in seconds, as CommandTimeout takes it.
            var Cmd = new SqlCommand(SQL, SQLDBConnection) { CommandType = CmdType, CommandTimeout = Timeout };
            if (SQLParams != null)
            {
                Cmd.Parameters.AddRange(SQLParams);
            }
            // SqlClient refuses to run a command on a connection with a pending local transaction
            // unless the command carries that transaction. So the outermost one is attached, and
            // savepoints need no command of their own.
            if (TransactionActive && m_SQLTransaction.Count > 0)
            {
                Cmd.Transaction = m_SQLTransaction[0];
            }
            return Cmd;
        }

        private OleDbCommand OleCommandFor(string SQL, CommandType CmdType, int Timeout, OleDbParameter[] OleParams)
        {
            var Cmd = new OleDbCommand(SQL, OleDBConnection) { CommandType = CmdType, CommandTimeout = Timeout };
            if (OleParams != null)
            {
                Cmd.Parameters.AddRange(OleParams);
            }
            // The innermost OLE DB transaction is attached, so the work lands in the deepest
            // level.
            if (TransactionActive && m_OLETransaction.Count > 0)
            {
                Cmd.Transaction = m_OLETransaction.Peek();
            }
            return Cmd;
        }

        /// <summary>Fills Table from a query. The commands made are returned in SQLCmd/OleCmd;
        /// ErrorsTable returns the rows in error, or null.</summary>
        public void FillDataTable(string SQL, ref DataTable ErrorsTable, CommandType CmdType, int Timeout, SqlParameter[] SQLParams, OleDbParameter[] OleParams,
            bool ClearTable, DataTable Table, ref int RowsAffected, ref SqlCommand SQLCmd, ref OleDbCommand OleCmd)
        {
            int IndentIndex = 0;
            try
            {
                IndentIndex = cSPI.SPIEnter("MELRADEXAdoNet.FillDataTable");
                // ErrorsTable is reset first, so a caller never sees a previous call's error
                // table.
                ErrorsTable = null;
                if (ClearTable)
                {
                    // Without ClearTable, Fill adds to the rows already there, or refreshes rows
                    // that match on the primary key.
                    Table.Clear();
                }
                if (IsSqlServer)
                {
                    // Only the command for the current database kind is returned; the other ref
                    // argument keeps whatever the caller passed.
                    SQLCmd = SQLCommandFor(SQL, CmdType, Timeout, SQLParams);
                    using (var Adapter = new SqlDataAdapter(SQLCmd))
                    {
                        // Fill returns the number of rows added or refreshed in Table.
                        RowsAffected = Adapter.Fill(Table);
                    }
                }
                else
                {
                    OleCmd = OleCommandFor(SQL, CmdType, Timeout, OleParams);
                    using (var Adapter = new OleDbDataAdapter(OleCmd))
                    {
                        RowsAffected = Adapter.Fill(Table);
                    }
                }
                if (Table.HasErrors)
                {
                    // Clone copies only the schema, and ImportRow then copies each row in error
                    // with its error text and row state.
                    ErrorsTable = Table.Clone();
                    foreach (DataRow Row in Table.GetErrors())
                    {
                        ErrorsTable.ImportRow(Row);
                    }
                }
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex, SQL);
                throw;
            }
            finally
            {
                cSPI.SPIExit(IndentIndex);
            }
        }

        /// <summary>Runs a command; Result returns its first value, or null when there is none.</summary>
        public int ExecuteCmd(string SQL, CommandType CmdType, int Timeout, SqlParameter[] SQLParams, OleDbParameter[] OleParams, ref object Result)
        {
            int IndentIndex = 0;
            try
            {
                IndentIndex = cSPI.SPIEnter("MELRADEXAdoNet.ExecuteCmd");
                if (IsSqlServer)
                {
                    using (var Cmd = SQLCommandFor(SQL, CmdType, Timeout, SQLParams))
                    {
                        // ExecuteScalar gives the first column of the first row, or null when
                        // there are no rows.
                        Result = Cmd.ExecuteScalar();
                    }
                }
                else
                {
                    using (var Cmd = OleCommandFor(SQL, CmdType, Timeout, OleParams))
                    {
                        Result = Cmd.ExecuteScalar();
                    }
                }
                if (Convert.IsDBNull(Result))
                {
                    Result = null;
                }
                // Because DBNull became null, the return is 1 when a value came back and 0 for no
                // row or a null value; it is not a row count.
                return Result == null ? 0 : 1;
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex, SQL);
                throw;
            }
            finally
            {
                cSPI.SPIExit(IndentIndex);
            }
        }

        /// <summary>Returns the CurrencyValue of the Control row ItemCode, or DefaultValue when there is none.</summary>
        public double ControlValueGet(string ItemCode, double DefaultValue)
        {
            const string SQL = "Select CurrencyValue from Control Where ItemCode=@ItemCode";
            object Result;
            try
            {
                // The shared cached commands run under LockAdoNet. A thread that holds an open
                // transaction passes at once because it already owns the mutex, and the finally
                // releases only this hold.
                LockAdoNet.WaitOne();
                if (IsSqlServer)
                {
                    if (m_CmdSQLGetDec == null)
                    {
                        m_CmdSQLGetDec = new SqlCommand(SQL, SQLDBConnection);
                        m_CmdSQLGetDec.Parameters.Add("@ItemCode", SqlDbType.NVarChar, 50);
                    }
                    // The transaction is set on each call, because a command that points at a
                    // finished transaction, or lacks the current one, fails to run.
                    m_CmdSQLGetDec.Transaction = (TransactionActive && m_SQLTransaction.Count > 0) ? m_SQLTransaction[0] : null;
                    m_CmdSQLGetDec.Parameters["@ItemCode"].Value = ItemCode;
                    Result = m_CmdSQLGetDec.ExecuteScalar();
                }
                else
                {
                    if (m_CmdOleGetDec == null)
                    {
                        // OLE DB takes positional ? markers, so the named marker is swapped out
                        // and the value is set by index 0.
                        m_CmdOleGetDec = new OleDbCommand(SQL.Replace("@ItemCode", "?"), OleDBConnection);
                        m_CmdOleGetDec.Parameters.Add("@ItemCode", OleDbType.VarWChar, 50);
                    }
                    m_CmdOleGetDec.Transaction = (TransactionActive && m_OLETransaction.Count > 0) ? m_OLETransaction.Peek() : null;
                    m_CmdOleGetDec.Parameters[0].Value = ItemCode;
                    Result = m_CmdOleGetDec.ExecuteScalar();
                }
                // A missing row or a null value gives DefaultValue; otherwise the stored value is
                // converted, so a decimal 12.50 becomes 12.5.
                return (Result == null || Convert.IsDBNull(Result)) ? DefaultValue : Convert.ToDouble(Result);
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex, ItemCode);
                throw;
            }
            finally
            {
                LockAdoNet.ReleaseMutex();
            }
        }

        /// <summary>Finds the time shift of a dataset read from another time zone: the offset of its
        /// first date within 14 hours of DBDateZero (which marks an empty date), or zero.</summary>
        public static TimeSpan FindAdjustTime(DataSet DataSet)
        {
            foreach (DataTable Table in DataSet.Tables)
            {
                foreach (DataColumn Col in Table.Columns)
                {
                    if (Col.DataType != typeof(DateTime))
                    {
                        continue;
                    }
                    foreach (DataRow Row in Table.Rows)
                    {
                        // Reading a deleted row's current values throws, so deleted rows are
                        // skipped, and so are null dates.
                        if (Row.RowState == DataRowState.Deleted || Convert.IsDBNull(Row[Col]))
                        {
                            continue;
                        }
                        // Empty dates hold DBDateZero, so data read with a 5-hour zone shift shows
                        // them 5 hours off. The first nonzero offset within 14 hours is returned,
                        // searching tables, then columns, then rows in order.
                        TimeSpan Diff = Convert.ToDateTime(Row[Col]) - SPIBase.DBDateZero;
                        if (Diff != TimeSpan.Zero && Math.Abs(Diff.TotalHours) <= 14)
                        {
                            return Diff;
                        }
                    }
                }
            }
            return TimeSpan.Zero;
        }

        /// <summary>Takes AdjustTime off every date of the dataset; unchanged rows stay unchanged.</summary>
        public static void AdjustTimeValues(TimeSpan AdjustTime, DataSet DataSet)
        {
            foreach (DataTable Table in DataSet.Tables)
            {
                // Subtracting the offset moves the placeholder dates back to DBDateZero and shifts
                // every other date by the same amount; an offset of +5 hours turns 05:00 on that
                // date into 00:00.
                ChangeDates(Table, d => d - AdjustTime);
            }
        }

        /// <summary>Marks every date of the dataset DateTimeKind.Unspecified, keeping its value.</summary>
        public static void ForceAllUTCTimes(DataSet DataSet)
        {
            foreach (DataTable Table in DataSet.Tables)
            {
                // SpecifyKind keeps the ticks and changes only the Kind, so no value moves.
                ChangeDates(Table, d => DateTime.SpecifyKind(d, DateTimeKind.Unspecified));
            }
        }

        private static void ChangeDates(DataTable Table, Func<DateTime, DateTime> Change)
        {
            foreach (DataRow Row in Table.Rows)
            {
                if (Row.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                var StartRowState = Row.RowState;
                foreach (DataColumn Col in Table.Columns)
                {
                    // Writing a read-only column throws, so those columns keep their values.
                    if (Col.DataType == typeof(DateTime) && !Col.ReadOnly && !Convert.IsDBNull(Row[Col]))
                    {
                        Row[Col] = Change(Convert.ToDateTime(Row[Col]));
                    }
                }
                // A row that was Unchanged and became Modified only through this change is
                // accepted again, so the change is not later saved as an edit. Rows that were
                // already Added or Modified keep their pending state.
                if (Row.RowState == DataRowState.Modified && StartRowState == DataRowState.Unchanged)
                {
                    Row.AcceptChanges();
                }
            }
        }
    }
}
