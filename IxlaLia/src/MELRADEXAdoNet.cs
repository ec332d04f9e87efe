using System;
using System.Data;
using System.Text;
using System.Threading;
using System.Transactions;
using System.Data.SqlClient;
using System.Data.OleDb;
using LandaRia;
using static SPIBaseSource;
using DString = System.String;

namespace IxlaLia
{
    /// <summary>Provides functions and state for ADO.Net Database access.</summary>
    public partial class MELRADEXAdoNet : IDisposable
    {
        /// <summary>Returns true if the nesting level is non-zero, indicating that we're in the middle of a transaction.</summary>
        public bool TransactionActive
        {
            // Reading this property also turns off TransactionScope mode on servers other than SQL
            // Server 2005, so it is not a pure read.
            get
            {
                if (!(IsSqlServer2005))
                {
                    m_UseTransactionScope = false;
                }
                // A transaction counts as active only for the thread that owns it. Other threads
                // see false even while one is open.
                return (m_TransactionThreadId == Thread.CurrentThread.ManagedThreadId);
            }
        }
        /// <summary>Returns nested transaction level. Value of zero means NOT in a transaction.
        /// Ok to test this without calling LockAdoNet.WaitOne, since this reads a 32-bit value that is always changed as one operation.</summary>
        public int TransactionNestingLevel
        {
            // The stored index is zero-based, with -1 meaning no transaction, so the level is
            // index + 1. For example, index 1 means nesting level 2.
            get { return (m_TransNestIndex + 1); }
        }
        /// <summary>Destructor for the MELRADEXAdoNet class.</summary>
        protected virtual void Dispose(bool FromFinalize)
        {
            int IndentIndex = 0;
            try
            {
                // On the finalizer thread, other managed objects may already be finalized, so this
                // path only logs and does not close the connections.
                if (FromFinalize)
                {
                    cSPI.cSPILog.InsertMsg("MELRADEXAdoNet.Finalize called", true, true);
                }
                else
                {
                    IndentIndex = cSPI.SPIEnter("MELRADEXAdoNet.Dispose");
                    // Prepared commands are released before the connections they use are closed
                    // and disposed.
                    ClearPreparedCmds();
                    CloseDB(true);
                    if (SQLDBConnection != null)
                    {
                        SQLDBConnection.Dispose();
                        SQLDBConnection = null;
                    }
                    if (OleDBConnection != null)
                    {
                        OleDBConnection.Dispose();
                        OleDBConnection = null;
                    }
                    cSPI.cSPILog.InsertMsg("ADO.Net Database opens=" + Convert.ToString(DBOpenCount), true, true);
                    cSPI.cSPILog.InsertMsg("ADO.Net Database open failures=" + Convert.ToString(DBOpenFails), true, true);
                    cSPI.SPIExit(IndentIndex);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so Dispose never throws to its caller.
                SPI_AssertErrAttach(ex);
            }
        }
        /// <summary>Release all of our pre-prepared commands.</summary>
        private void ClearPreparedCmds()
        {
            try
            {
                // WaitOne sits inside the try, so if it throws, the finally still calls
                // ReleaseMutex on a mutex this thread does not hold.
                LockAdoNet.WaitOne();
                if (m_CmdSQLGetInt != null)
                {
                    m_CmdSQLGetInt.Dispose();
                    m_CmdSQLGetInt = null;
                }
                if (m_CmdOleGetInt != null)
                {
                    m_CmdOleGetInt.Dispose();
                    m_CmdOleGetInt = null;
                }
                if (m_CmdSQLGetDate != null)
                {
                    m_CmdSQLGetDate.Dispose();
                    m_CmdSQLGetDate = null;
                }
                if (m_CmdOleGetDate != null)
                {
                    m_CmdOleGetDate.Dispose();
                    m_CmdOleGetDate = null;
                }
                if (m_CmdSQLGetDec != null)
                {
                    m_CmdSQLGetDec.Dispose();
                    m_CmdSQLGetDec = null;
                }
                if (m_CmdOleGetDec != null)
                {
                    m_CmdOleGetDec.Dispose();
                    m_CmdOleGetDec = null;
                }
                if (m_CmdSQLGetString != null)
                {
                    m_CmdSQLGetString.Dispose();
                    m_CmdSQLGetString = null;
                }
                if (m_CmdOleGetString != null)
                {
                    m_CmdOleGetString.Dispose();
                    m_CmdOleGetString = null;
                }
                if (m_CmdSQLUpdateCtl != null)
                {
                    m_CmdSQLUpdateCtl.Dispose();
                    m_CmdSQLUpdateCtl = null;
                }
                if (m_CmdOleUpdateCtl != null)
                {
                    m_CmdOleUpdateCtl.Dispose();
                    m_CmdOleUpdateCtl = null;
                }
                if (m_CmdSQLIncrCtl != null)
                {
                    m_CmdSQLIncrCtl.Dispose();
                    m_CmdSQLIncrCtl = null;
                }
                if (m_CmdOleIncrCtl != null)
                {
                    m_CmdOleIncrCtl.Dispose();
                    m_CmdOleIncrCtl = null;
                }
                if (m_CmdSQLIncrDecCtl != null)
                {
                    m_CmdSQLIncrDecCtl.Dispose();
                    m_CmdSQLIncrDecCtl = null;
                }
                if (m_CmdOleIncrDecCtl != null)
                {
                    m_CmdOleIncrDecCtl.Dispose();
                    m_CmdOleIncrDecCtl = null;
                }

            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                LockAdoNet.ReleaseMutex();
            }
        }

        /// <summary>Commit a previously started database transaction level.</summary>
        /// <param name="CommitAll">True to commit all outstanding nesting levels. False to commit one level.</param>
        public void CommitTransaction(bool CommitAll = false)
        {
            // Only the thread that owns the transaction, and so holds the mutex, may commit. Any
            // other thread returns before the finally, so it never releases the mutex.
            if (m_TransactionThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                return; // We DON'T have the mutex...
            }
            int IndentIndex = 0;
            SqlTransaction TransSQLServer;
            try
            {
                IndentIndex = cSPI.SPIEnter("MELRADEXAdoNet.CommitTransaction");
                // TransactionScope mode is turned off for servers other than SQL Server 2005
                // before any level is unwound.
                if (!(IsSqlServer2005))
                {
                    m_UseTransactionScope = false;
                }
                // Each pass releases one nesting level. With CommitAll the loop repeats until the
                // index drops below zero; otherwise it runs once.
                do                /// Commit one transaction level.
                {
                    // The index is -1 when no transaction is open, so committing with nothing
                    // outstanding ends quietly. The finally block still releases the mutex.
                    if (m_TransNestIndex < 0)
                    {
                        return;
                    }
                    if (m_UseTransactionScope)
                    {
                        // In TransactionScope mode the scope stays on the stack and the index stays
                        // put until Complete and Dispose have both succeeded.
                        TransactionScope TransScope = m_TransactionScope.Peek();
                        TransScope.Complete();
                        TransScope.Dispose();
                        m_TransactionScope.Pop();
                        m_TransNestIndex -= 1;
                    }
                    else if (!(m_SQLServer))
                    {
                        OleDbTransaction TransOleDb= m_OLETransaction.Pop();
                        // Only the outermost OLE DB transaction, at index 0, is committed. Inner
                        // levels are only disposed, so their work stands or falls with the outer
                        // commit.
                        if (m_TransNestIndex == 0)
                        {
                            TransOleDb.Commit();
                        }
                        TransOleDb.Dispose();
                        TransOleDb = null;
                        m_TransNestIndex -= 1;
                    }
                    else
                    {
                        // Only the outermost SQL Server transaction, at index 0, gets Commit.
                        // Inner levels just lose their list entry.
                        if (m_TransNestIndex == 0)
                        {
                            TransSQLServer = m_SQLTransaction[0];
                            TransSQLServer.Commit();
                            TransSQLServer.Dispose();
                        }
                        /// Clear out the specific SQL Server transaction details
                        /// at this nested transaction level.
                        TransSQLServer = m_SQLTransaction[m_TransNestIndex];
                        TransSQLServer = null;
                        m_SQLTransaction[m_TransNestIndex] = TransSQLServer;
                        /// Remove the last list entry.
                        m_SQLTransaction.RemoveAt(m_TransNestIndex);
                        m_TransNestIndex -= 1;
                    }
                } while (m_TransNestIndex >= 0 & CommitAll);
                /// Check for final completion of commit.
                if (m_TransNestIndex < 0)
                {
                    m_TransStartTime = SPIBase.DateZero;
                }
            }
            catch (Exception ex)
            {
                // The scope that failed is popped and disposed so the stack stays in step with the
                // nesting index.
                if (m_UseTransactionScope)
                {
                    try
                    {
                        m_TransactionScope.Pop().Dispose();
                    }
                    catch (Exception e2)
                    {
                        SPI_AssertErrAttach(e2);
                    }
                }
                // The level that failed is lowered here once.
                m_TransNestIndex -= 1;
                SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg("New transaction nesting level=" + Convert.ToString(TransactionNestingLevel), true, true);
                }
                // Ownership is released only at the outermost level. Until then, TransactionActive
                // stays true for this thread alone.
                if (m_TransNestIndex < 0)
                {
                    m_TransactionThreadId = 0;
                }
                cSPI.SPIExit(IndentIndex);
                // This matches a WaitOne taken when the transaction began, so every call on the
                // owning thread releases the mutex once, including the early return. Callers on
                // other threads return before the try and never reach this.
                LockAdoNet.ReleaseMutex();
            }
        }
        /// <summary>Rollback a previously started database transaction level.</summary>
        /// <param name="RollbackAll">True to rollback all outstanding nesting levels. False to rollback one level.</param>
        public void RollbackTransaction(bool RollbackAll = false)
        {
            // Only the thread that owns the transaction may roll back. Any other thread returns
            // before the finally, so it never releases a mutex it does not hold.
            if (m_TransactionThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                return; // We DON'T have the mutex...
            }
            int IndentIndex = 0;
            try
            {
                IndentIndex = cSPI.SPIEnter("MELRADEXAdoNet.RollbackTransaction");
                if (!(IsSqlServer2005))
                {
                    m_UseTransactionScope = false;
                }
                do                /// Rollback one transaction level.
                {
                    if (m_TransNestIndex < 0)
                    {
                        return;
                    }
                    if (m_UseTransactionScope)
                    {
                        m_TransNestIndex -= 1;
                        try
                        {
                            // A failure while disposing one scope is logged, not thrown, so
                            // RollbackAll can still unwind the remaining levels.
                            m_TransactionScope.Pop().Dispose();
                        }
                        catch (Exception ex)
                        {
                            SPI_AssertErrAttach(ex);
                        }
                    }
                    else if (m_SQLServer)
                    {
                        // Each SQL Server level is rolled back by the name "Trans" plus its index,
                        // for example "Trans2" at index 2. This only works if the savepoint was
                        // created under that name.
                        m_SQLTransaction[m_TransNestIndex].Rollback("Trans" + Convert.ToString(m_TransNestIndex));
                        // Only the outermost transaction object is disposed. Inner entries refer
                        // to savepoints on it.
                        if (m_TransNestIndex == 0)
                        {
                            m_SQLTransaction[m_TransNestIndex].Dispose();
                        }
                        /// Clear out the specific SQL Server transaction details
                        /// at this nested transaction level.
                        m_SQLTransaction[m_TransNestIndex] = null;
                        /// Remove the last list entry.
                        m_SQLTransaction.RemoveAt(m_TransNestIndex);
                        m_TransNestIndex -= 1;

                    }
                    else
                    {
                        // The OLE DB rollback lowers the index after the call. A failure here
                        // means the catch lowers it instead.
                        OleDbTransaction TransOleDb = m_OLETransaction.Pop();
                        TransOleDb.Rollback();
                        TransOleDb.Dispose();
                        m_TransNestIndex -= 1;
                    }
                } while (m_TransNestIndex >= 0 & RollbackAll);
                /// Check for final completion of rollback.
                if (m_TransNestIndex < 0)
                {
                    m_TransStartTime = SPIBase.DateZero;
                }
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                if (m_TransNestIndex >= 0 && m_UseTransactionScope)
                {
                    try
                    {
                        m_TransactionScope.Pop().Dispose();
                    }
                    catch (Exception e2)
                    {
                        SPI_AssertErrAttach(e2);
                    }
                }
                m_TransNestIndex -= 1;
            }
            finally
            {
                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg("New transaction nesting level=" + Convert.ToString(TransactionNestingLevel), true, true);
                }
                if (m_TransNestIndex < 0)
                {
                    m_TransactionThreadId = 0;
                }
                cSPI.SPIExit(IndentIndex);
                LockAdoNet.ReleaseMutex();
            }
        }
        /// <summary>Clone an ADO.Net command from SQL Server to OleDB.</summary>
        /// <param name="OleCommand">OLE DB Command in/out.</param>
        /// <param name="SQLCommand">SQL Server Command in.</param>
        public void OleCmdFromSQLCmd(ref OleDbCommand OleCommand, SqlCommand SQLCommand)
		{
			try
			{
				// The mutex is held for the whole rewrite. The finally releases it even if a
				// parameter name is not found.
				LockAdoNet.WaitOne();
				if ((OleCommand == null))
				{
					OleCommand = new OleDbCommand();
				}
				// The target command always runs on this object's OLE DB connection, whatever
				// connection it had before.
				OleCommand.Connection = OleDBConnection;
				OleCommand.CommandTimeout = SQLCommand.CommandTimeout;
                int i = 0;
                int j = 0;
                // A parameter name ends at the first of these characters or at the end of the
                // text. Characters such as '+' are not in the list, so a name that runs into one
                // of them picks it up and the lookup fails.
                char[] ArrSpecChars = new char[] {' ', ',', '.', ':', '(', ')', '[', ']', ';', '=', '\t', '\n' };
                System.Text.StringBuilder SB= new System.Text.StringBuilder();
                // Existing parameters are cleared, because their positions must line up with the
                // newly emitted markers.
                OleCommand.Parameters.Clear();
                // CRLF pairs are turned into spaces so that a name ending a line still finds a
                // space as its terminator. A lone "\n" is not replaced.
                DString SQLCmdText = SQLCommand.CommandText.Replace("\r\n", " ");
                while (j < (SQLCmdText ?? "").Length)
                {
                    i = SQLCmdText.IndexOf('@', j);
                    if (i < 0)
                    {
                        SB.Append(SQLCmdText.Substring(j));
                        break;
                    }
                    // When '@' sits right at j, j is not advanced past it. In practice this
                    // happens only at the start of the text, which can then make the Substring
                    // below start one character too early.
                    if (i > j)
                    {
                        SB.Append(SQLCmdText.Substring(j, i - j));
                        j = i + 1;
                    }
                    SB.Append("?");
                    // The search starts after '@', so the name is the text from '@' up to the
                    // delimiter. For example, in "WHERE Id=@Id AND" the name is "@Id".
                    i = SQLCmdText.IndexOfAny(ArrSpecChars, j);
                    if (i < 0)
                    {
                        i = (SQLCmdText ?? "").Length;
                    }
                    AddOleParameter((SQLCmdText.Substring(j - 1, i - j + 1)), SQLCommand.Parameters, OleCommand.Parameters); 
                    j = i;
                }
                OleCommand.CommandText = SB.ToString();
                /// Support OleDB command where table name, but no semi-colon terminator required. i.e. DELETE dbo.CommBill
                if ((SPIBase.Left(OleCommand.CommandText, 12) ?? "").ToUpper() == "DELETE FROM ")
				{
					OleCommand.CommandText = "DELETE * FROM " + SPIBase.Mid(OleCommand.CommandText, 13);
				}
                // CommandType is mapped case by case. Any value not listed leaves the OLE DB
                // command's existing type unchanged.
                switch (SQLCommand.CommandType)
                {
                    case System.Data.CommandType.Text:
                        OleCommand.CommandType = System.Data.CommandType.Text;
                        break;
                    case System.Data.CommandType.StoredProcedure:
                        OleCommand.CommandType = System.Data.CommandType.StoredProcedure;
                        break;
                    case System.Data.CommandType.TableDirect:
                        OleCommand.CommandType = System.Data.CommandType.TableDirect;
                        break;
                }
                OleCommand.UpdatedRowSource = SQLCommand.UpdatedRowSource;
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				throw;
			}
			finally
			{
				LockAdoNet.ReleaseMutex();
			}
		}
        /// <summary>Given a parameter name, retieve and add the specified SqlParameter to the specified OleParameterCollection.
        /// </summary>
        /// <param name="SQLParamName">Param Name with leading "@".</param>
        /// <param name="SQLParams">Source Microsoft SQL Server params.</param>
        /// <param name="OleParams">Target Microsoft Access or Visual Fox Pro OleDB params.</param>
        /// <remarks>Need to use OleDBType=Date for go to JetDB database server.</remarks>
        private void AddOleParameter(string SQLParamName, SqlParameterCollection SQLParams, OleDbParameterCollection OleParams)
        {
            SqlParameter SQLParam = SQLParams[SQLParamName];
            if (SQLParam != null)
            {
                OleDbParameter OleParam = new OleDbParameter();
                // A DateTime parameter is given OleDbType.Date explicitly, as the remark on Jet
                // requires. Other types are mapped through DbType.
                if (SQLParam.DbType == DbType.DateTime)
                {
                    OleParam.OleDbType = OleDbType.Date;
                }
                else
                {
                    OleParam.DbType = SQLParam.DbType;
                }
                OleParam.Direction = SQLParam.Direction;
                OleParam.IsNullable = SQLParam.IsNullable;
                // A position suffix keeps names unique when the same SQL parameter is used more
                // than once. For example, "@Id" used twice becomes "@Id-1" and "@Id-2".
                OleParam.ParameterName = SQLParam.ParameterName + "-" + Convert.ToString(OleParams.Count + 1);
                OleParam.Precision = SQLParam.Precision;
                OleParam.Scale = SQLParam.Scale;
                OleParam.Size = SQLParam.Size;
                OleParam.SourceColumn = SQLParam.SourceColumn;
                OleParam.SourceColumnNullMapping = SQLParam.SourceColumnNullMapping;
                OleParam.SourceVersion = SQLParam.SourceVersion;
                OleParam.Value = SQLParam.Value;
                OleParams.Add(OleParam);
            }
            else
            {
                // An '@' token that has no matching SqlParameter stops the whole conversion. Text
                // such as an email address in a literal would trigger this as well.
                throw new Exception(string.Format(SPI_Msg(2934), SQLParamName));
            }
        }
        /// <summary>Display a .NET Data Row in a friendlier format, including Original version if available.</summary>
        /// <param name="Table">Source Data Table information.</param>
        /// <param name="Row">Specific Data Row information.</param>
        /// <returns>Friendlier display of a Row.</returns>
        public static DString DisplayRow(DataTable Table, DataRow Row)
		{
			DString Result = null;
			try
			{
				System.Text.StringBuilder SB= new System.Text.StringBuilder(512);
				SB.Append("[RowState=");
				SB.Append(Row.RowState.ToString());
                SB.Append(']');
				// A deleted row has no current version, so every read below must use the Original
				// version.
				if ((Row.RowState == DataRowState.Deleted))
				{
					SB.Append(" --- Original values displayed for deleted record ---");
				}
				if ((Row.RowError ?? "").Length > 0)
				{
					SB.Append(Environment.NewLine);
					SB.Append("[RowError=");
					SB.Append(Row.RowError.ToString());
					SB.Append(']');
				}
				SB.Append(Environment.NewLine);
                foreach (DataColumn Col in Table.Columns)
                {
                    SB.Append(Col.Caption);
                    SB.Append('=');
                    if (Row.RowState == DataRowState.Deleted)
                    {
                        if (Convert.IsDBNull(Row[Col.Ordinal, DataRowVersion.Original]))
                        {
                            SB.Append("<DBNull>");
                        }
                        else
                        {
                            SB.Append(SPIBase.DisplayObject(Row[Col.Ordinal, DataRowVersion.Original]));
                        }
                    }
                    else if (Convert.IsDBNull(Row[Col.Ordinal]))
                    {
                        SB.Append("<DBNull>");
                        // The original value is added only for modified rows that still hold an
                        // Original version. A change from a value to DBNull shows both.
                        if (Row.RowState == DataRowState.Modified && Row.HasVersion(DataRowVersion.Original))
                        {
                            if (!(Convert.IsDBNull(Row[Col.Ordinal, DataRowVersion.Original])))
                            {
                                SB.Append(", Original=");
                                SB.Append(SPIBase.DisplayObject((Row[Col.Ordinal, DataRowVersion.Original])));
                            }
                        }
                    }
                    else
                    {
                        SB.Append(SPIBase.DisplayObject((Row[Col.Ordinal])));
                        if (Row.RowState == DataRowState.Modified && Row.HasVersion(DataRowVersion.Original))
                        {
                            if (Convert.IsDBNull(Row[Col.Ordinal, DataRowVersion.Original]))
                            {
                                SB.Append(", Original=<DBNull>");
                            }
                            else if (SPIBase.DisplayObject(Row[Col.Ordinal]) != SPIBase.DisplayObject(Row[Col.Ordinal, DataRowVersion.Original]))
                            {
                                SB.Append(", Original=");
                                SB.Append(SPIBase.DisplayObject(Row[Col.Ordinal, DataRowVersion.Original]));
                            }
                        }
                    }
                    SB.Append(Environment.NewLine);
                }
                Result = SB.ToString();
            }
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				throw;
			}
			return Result;
		}
		/// <summary>Display a .NET SqlError exception.</summary>
		/// <param name="ex">ADO.Net exception object.</param>
		/// <param name="SQLState">Out - SQLState without NativeError if available, else empty string.</param>
		/// <returns>Friendlier display of exception.</returns>
		public DString DisplayDataException(Exception ex, ref DString SQLState)
		{
            int NativeError = 0;
            return (DisplayDataException(ex, ref SQLState, ref NativeError));
        }
        /// <summary>Display a .NET SqlError exception.</summary>
        /// <param name="ex">ADO.Net exception object.</param>
        /// <returns>Friendlier display of exception.</returns>
        public DString DisplayDataException(Exception ex)
        {
            DString SQLState = "";
            int NativeError = 0;
            return (DisplayDataException(ex, ref SQLState, ref NativeError));
        }
        /// <summary>Display a .NET SqlError exception and return SQLState and NativeError.</summary>
        /// <param name="ex">ADO.Net exception object.</param>
        /// <param name="SQLState">Out - SQLState without NativeError if available, else empty string.</param>
        /// <param name="NativeError">Out - SQL Server Native error code if available, else 0.</param>
        /// <returns>Friendlier display of exception.</returns>
        public DString DisplayDataException(Exception ex, ref DString SQLState, ref int NativeError)
        {
            // The out values are reset first, so a non-data exception returns an empty SQLState,
            // NativeError 0 and just the exception message.
            DString Result = null;
            Result = "";
            SQLState = "";
            NativeError = 0;
            if (ex is SqlException)
            {
                foreach (SqlError Err in ((SqlException)ex).Errors)
                {
                    if ((Result ?? "").Length > 0)
                    {
                        Result += "\r\n";
                    }
                    Result += "SQLState=" + Err.State.ToString();
                    // Only the first error that has a non-zero State sets SQLState. Later errors
                    // appear in the text but do not overwrite it.
                    if ((SQLState ?? "").Length == 0 && Err.State != 0)
                    {
                        SQLState = Err.State.ToString();
                    }
                    if (Err.Class != 0)
                    {
                        Result += ", Severity/Class=" + Err.Class.ToString();
                    }
                    if (Err.LineNumber > 0)
                    {
                        Result += ", LineNumber=" + Err.LineNumber.ToString();
                    }
                    if (Err.Number != 0)
                    {
                        Result += ", NativeError=" + Err.Number.ToString();
                        // Likewise, the first non-zero error number wins for NativeError.
                        if (NativeError == 0)
                        {
                            NativeError = Err.Number;
                        }
                    }
                    if ((Err.Procedure ?? "").Length > 0)
                    {
                        Result += ", Procedure=" + Err.Procedure;
                    }
                    if (Err.State != 0)
                    {
                        Result += ", State=" + Err.State.ToString();
                    }
                    if ((Err.Server ?? "").Length > 0)
                    {
                        Result += ", Server=" + Err.Server;
                    }
                }
            }
            else if (ex is OleDbException)
            {
                foreach (OleDbError Err in ((OleDbException)ex).Errors)
                {
                    if ((Result ?? "").Length > 0)
                    {
                        Result += "\r\n";
                    }
                    Result += "SQLState=" + Err.SQLState;
                    // For OLE DB, the first error's SQLState is taken even if it is empty. A later
                    // error can then fill it, because the test checks for length 0.
                    if ((SQLState ?? "").Length == 0)
                    {
                        SQLState = Err.SQLState;
                    }
                    if (Err.NativeError != 0)
                    {
                        Result += ", NativeError=" + Err.NativeError.ToString();
                        if (NativeError == 0)
                        {
                            NativeError = Err.NativeError;
                        }
                    }
                }
            }
            Result += Environment.NewLine + SPIException.SPI_ExceptionMessage(ex);
            return Result;
        }
        /// <summary>Check for modification and "Accept" if there's no real change in the data. This is needed if a synchronize command doesn't find anything to update.</summary>
        /// <param name="ModTable">Table that's being updated.</param>
        /// <param name="ModDataRow">Datarow we're investigating if it actually was updated or not.</param>
        public void VerifyRowChanged(DataTable ModTable, DataRow ModDataRow)
        {
            VerifyRowChanged(cSPI, ModTable, ModDataRow);
        }
        /// <summary>Check for modification and "Accept" if there's no real change in the data. This is needed if a synchronize command doesn't find anything to update.</summary>
        /// <param name="clsMELRADEX">MELRADEXBase object for logging.</param>
        /// <param name="ModTable">Table that's being updated.</param>
        /// <param name="ModDataRow">Datarow we're investigating if it actually was updated or not.</param>
        public static void VerifyRowChanged(SPIBase clsSPI, DataTable ModTable, DataRow ModDataRow)
        {
            if (ModTable == null)
            {
                throw new InvalidOperationException("VerifyRowChanged: DataTable is Nothing");
            }
            if (ModDataRow == null)
            {
                throw new InvalidOperationException("VerifyRowChanged: DataRow is Nothing");
            }
            try
            {
                // Only Modified or Detached rows that still hold an Original version are checked.
                // Added, Deleted and Unchanged rows are left as they are.
                if ((ModDataRow.RowState != DataRowState.Modified & ModDataRow.RowState != DataRowState.Detached) | !ModDataRow.HasVersion(DataRowVersion.Original))
                {
                    return;
                }
                foreach (DataColumn Col in ModTable.Columns)
                {
                    // A change between null and non-null counts as a real change, so the method
                    // returns without accepting.
                    if (ModDataRow.IsNull(Col, DataRowVersion.Current) != ModDataRow.IsNull(Col, DataRowVersion.Original))
                    {
                        return;
                    }
                    // When both versions are null the column counts as equal, and the type checks
                    // are skipped.
                    if (!(ModDataRow.IsNull(Col, DataRowVersion.Current)))
                    {
                        if (Col.DataType == typeof(int))
                        {
                            if (Convert.ToInt32(ModDataRow[Col, DataRowVersion.Current]) != Convert.ToInt32(ModDataRow[Col, DataRowVersion.Original]))
                            {
                                return;
                            }
                        }
                        else if (Col.DataType == typeof(DString))
                        {
                            if (SPIBase.DisplayObject(ModDataRow[Col, DataRowVersion.Current]) != SPIBase.DisplayObject(ModDataRow[Col, DataRowVersion.Original]))
                            {
                                return;
                            }
                        }
                        else if (Col.DataType == typeof(short))
                        {
                            if (Convert.ToInt16(ModDataRow[Col, DataRowVersion.Current]) != Convert.ToInt16(ModDataRow[Col, DataRowVersion.Original]))
                            {
                                return;
                            }
                        }
                        else if (Col.DataType == typeof(byte))
                        {
                            if (Convert.ToByte(ModDataRow[Col, DataRowVersion.Current]) != Convert.ToByte(ModDataRow[Col, DataRowVersion.Original]))
                            {
                                return;
                            }
                        }
                        else if (Col.DataType == typeof(decimal))
                        {
                            if (Convert.ToDecimal(ModDataRow[Col, DataRowVersion.Current]) != Convert.ToDecimal(ModDataRow[Col, DataRowVersion.Original]))
                            {
                                return;
                            }
                        }
                        else if (Col.DataType == typeof(bool))
                        {
                            if (Convert.ToBoolean(ModDataRow[Col, DataRowVersion.Current]) != Convert.ToBoolean(ModDataRow[Col, DataRowVersion.Original]))
                            {
                                return;
                            }
                        }
                        else if (Col.DataType == typeof(double))
                        {
                            if (Convert.ToDouble(ModDataRow[Col, DataRowVersion.Current]) != Convert.ToDouble(ModDataRow[Col, DataRowVersion.Original]))
                            {
                                return;
                            }
                        }
                        else if (Col.DataType == typeof(DateTime))
                        {
                            if (Convert.ToDateTime(ModDataRow[Col, DataRowVersion.Current]) != Convert.ToDateTime(ModDataRow[Col, DataRowVersion.Original]))
                            {
                                return;
                            }
                        }
                        else if (Col.DataType == typeof(float))
                        {
                            if (Convert.ToSingle(ModDataRow[Col, DataRowVersion.Current]) != Convert.ToSingle(ModDataRow[Col, DataRowVersion.Original]))
                            {
                                return;
                            }
                        }
                        else if (Col.DataType == typeof(Guid))
                        {
                            if ((Guid)ModDataRow[Col, DataRowVersion.Current] != (Guid)ModDataRow[Col, DataRowVersion.Original])
                            {
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                // AcceptChanges runs only after every column has matched. This makes Original
                // equal to Current and marks the row Unchanged, so a later update skips it.
                ModDataRow.AcceptChanges();
                if (clsSPI != null)
                {
                    if (clsSPI.cSPILog.LogIsActive)
                    {
                        clsSPI.cSPILog.InsertMsg("VerifyRowChanged: Row state reset to Unchanged for Table=" + ModTable.TableName, true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
        }
        /// <summary>Dispose method required for IDisposable interface.</summary>
		public void Dispose()
		{
			// The finalize path only logs and never touches the managed connections.
			// Dispose(false) is the path that actually releases them, which is the reverse of the
			// usual pattern.
			Dispose(false);
			GC.SuppressFinalize(this);
		}
        /// <summary>Display all Rows in error in a .NET table.</summary>
        /// <param name="Table">.NET Table that may hold rows in error.</param>
        /// <returns>Friendlier display of the rows in error.</returns>
        public static DString DisplayErrorRows(DataTable Table)
        {
            DString Result = null;
            try
            {
                System.Text.StringBuilder SB = new System.Text.StringBuilder(512);
                // GetErrors returns only rows whose RowError is set. A table with no such rows
                // produces an empty string.
                foreach (DataRow Row in Table.GetErrors())
                {
                    SB.Append("--- Row in Error ---");
                    SB.Append(Environment.NewLine);
                    SB.Append(DisplayRow(Table, Row));
                }
                Result = SB.ToString();
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
            return Result;
        }
        /// <summary>Display all Changes in a .NET database.</summary>
        /// <param name="Dataset">.NET Database with pending changes.</param>
        /// <param name="AllChanges">True if all changes are to be displayed. False if only first four rows per table are to be displayed.</param>
        /// <returns>Friendlier display of Changes to Database.</returns>
        public static DString DisplayDatasetChanges(DataSet Dataset, bool AllChanges = false)
        {
            DString Result = null;
            try
            {
                // When AllChanges is false the limit is counted across the whole dataset, not per
                // table, because i is never reset. Once four rows have been shown, later tables
                // get only their header line.
                DataTable TableChanges = null;
                System.Text.StringBuilder SB = new System.Text.StringBuilder(512);
                int i = 0;
                if (Dataset.HasChanges())
                {
                    foreach (DataTable Table in Dataset.Tables)
                    {
                        TableChanges = Table.GetChanges();
                        if (TableChanges != null)
                        {
                            if (TableChanges.Rows.Count > 0)
                            {
                                SB.Append(string.Format("--- {0} Changes to Table {1} ---", TableChanges.Rows.Count, Table.TableName));
                                SB.Append(Environment.NewLine);
                                foreach (DataRow Row in TableChanges.Rows)
                                {
                                    // The i > 3 test lets indices 0 to 3 through, which is the
                                    // first four rows.
                                    if (i > 3 && !AllChanges)
                                    {
                                        break;
                                    }
                                    // The source table, not the changes copy, supplies the
                                    // columns. The copy has the same schema, so the ordinals
                                    // match.
                                    SB.Append(DisplayRow(Table, Row));
                                    SB.Append(Environment.NewLine);
                                    i = i + 1;
                                }
                            }
                        }
                    }
                }
                else
                {
                    SB.Append("There are no changes pending for dataset.");
                }
                Result = SB.ToString();
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
            return Result;
        }
        /// <summary>Display all Changes in a .NET database.</summary>
        /// <param name="Table">.NET Table with pending changes.</param>
        /// <param name="AllChanges">True if all changes are to be displayed. False if only first four rows are to be displayed.</param>
        /// <returns>Friendlier display of Dataterow Changes.</returns>
        public static DString DisplayDataTableChanges(DataTable Table, bool AllChanges = false)
        {
            DString Result = null;
            try
            {
                DataTable TableChanges = null;
                System.Text.StringBuilder SB = new System.Text.StringBuilder(512);
                int i = 0;
                TableChanges = Table.GetChanges();
                if (TableChanges != null && TableChanges.Rows.Count > 0)
                {
                    SB.Append(string.Format("--- {0} Changes to Table {1} ---", TableChanges.Rows.Count, Table.TableName));
                    SB.Append(Environment.NewLine);
                    foreach (DataRow Row in TableChanges.Rows)
                    {
                        if (i > 3 && !AllChanges)
                        {
                            break;
                        }
                        SB.Append(DisplayRow(Table, Row));
                        SB.Append(Environment.NewLine);
                        i = i + 1;
                    }
                }
                else
                {
                    SB.Append(string.Format("--- There are no changes pending for Table {0} ---", Table.TableName));
                }
                Result = SB.ToString();
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
            return Result;
        }
        /// <summary>Display all Rows in a .NET database in a friendlier format.</summary>
        /// <param name="Dataset">.NET database in the original format.</param>
        /// <param name="AllRows">True if all changes are to be displayed. False if only first four rows per table are to be displayed.</param>
        /// <returns>Friendlier display of all rows in a Database.</returns>
        /// <remarks>All Rows displayed, not just changes.</remarks>
        public static DString DisplayDatasetRows(DataSet Dataset, bool AllRows = true)
        {
            DString Result = null;
            try
            {
                System.Text.StringBuilder SB = new StringBuilder(512);
                foreach (DataTable Table in Dataset.Tables)
                {
                    DisplayTableRows(Table, SB, AllRows);
                }
                Result = SB.ToString();
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
            return Result;
        }
        /// <summary>Display all Rows in a .NET database in a friendlier format.</summary>
        /// <param name="Table">.NET Table in the original format.</param>
        /// <param name="AllRows">True if all changes are to be displayed. False if only first four rows are to be displayed.</param>
        /// <returns>Friendlier display of all rows in a Table.</returns>
        public static DString DisplayTableRows(DataTable Table, bool AllRows = true)
        {
            System.Text.StringBuilder SB = new StringBuilder(2048);
            DisplayTableRows(Table, SB, AllRows);
            return SB.ToString();
        }
        /// <summary>Display all Rows in a .NET database in a friendlier format.</summary>
        /// <param name="Table">.NET Table in the original format.</param>
        /// <param name="AllRows">True if all changes are to be displayed. False if only first four rows are to be displayed.</param>
        /// <param name="OutputString">Append this string to output variable.</param>
        private static void DisplayTableRows(DataTable Table, System.Text.StringBuilder OutputString, bool AllRows = true)
        {
            try
            {
                // When AllRows is false, I > 3 caps the output at four rows. The header still
                // reports the full Rows.Count.
                int I = 0;
                OutputString.Append(string.Format("--- {0} Rows in Table {1} ---", Table.Rows.Count, Table.TableName));
                OutputString.Append(Environment.NewLine);
                foreach (DataRow Row in Table.Rows)
                {
                    if (I > 3 && !AllRows)
                    {
                        break;
                    }
                    OutputString.Append(DisplayRow(Table, Row));
                    OutputString.Append(Environment.NewLine);
                    I = I + 1;
                }
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
        }
        /// <summary>Display the contents of a Microsoft SQL Server parameter in a friendlier format.</summary>
        /// <param name="SQLParams">Microsoft SQL Server Command parameters.</param>
        /// <returns>Friendlier display of Microsoft SQL Server command parameters.</returns>
        public DString DisplaySQLParameters(SqlParameterCollection SQLParams)
        {
            DString Result = null;
            try
            {
                System.Text.StringBuilder SB = new StringBuilder(512);
                SB.Append("Parameters:");
                SB.Append(Environment.NewLine);
                foreach (SqlParameter SQLParam in SQLParams)
                {
                    SB.Append(SQLParam.ParameterName);
                    SB.Append('=');
                    SB.Append(SPIBase.DisplayObject(SQLParam.Value));
                    SB.Append(",Size=");
                    SB.Append(SQLParam.Size.ToString());
                    SB.Append(",DbType=");
                    SB.Append(SQLParam.DbType.ToString());
                    if (SQLParam.IsNullable)
                    {
                        SB.Append(",IsNullable=");
                        SB.Append(SQLParam.IsNullable.ToString());
                    }
                    if (SQLParam.Direction != ParameterDirection.Input)
                    {
                        SB.Append(",Direction=");
                        SB.Append(SQLParam.Direction.ToString());
                    }
                    // SourceColumn and Version are shown only when SourceColumnNullMapping is
                    // false.
                    if (!(SQLParam.SourceColumnNullMapping))
                    {
                        SB.Append(",SourceColumn=");
                        SB.Append(SQLParam.SourceColumn);
                        SB.Append(",Version=");
                        SB.Append(SQLParam.SourceVersion.ToString());
                    }
                    SB.Append(Environment.NewLine);
                }
                Result = SB.ToString();
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
            return Result;
        }
    }
}
