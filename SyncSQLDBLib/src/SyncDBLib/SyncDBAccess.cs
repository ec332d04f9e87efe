using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using IxlaLia;
using LandaRia;

namespace SyncDBLib
{
    /// <summary>
    /// The older product's (3.1 - 8.x) database read through MELRADEXAdoNet, SQL Server or Jet:
    /// its tables are filled into the DBTables dataset by table name.
    /// </summary>
    public class SyncDBAccess
    {
        private readonly MELRADEXAdoNet m_AdoNet;
        private readonly System.Collections.Generic.Dictionary<DataTable, string> m_Selects = new System.Collections.Generic.Dictionary<DataTable, string>();

        public DBTables Tables { get; } = new DBTables();

        public SyncDBAccess(SPIBase clsSPI, MELRADEXAdoNet AdoNet)
        {
            SPIBaseSource.cSPI = clsSPI;
            m_AdoNet = AdoNet;
        }

        /// <summary>Prepares the query that fills Table: all its rows, or those matching WhereClause.</summary>
        /// <param name="ClearTable">Clears the rows already held.</param>
        /// <param name="ForUpdate">Unused here: the tables are read, not written back.</param>
        public void DataAdapterInit(DataTable Table, bool ClearTable, bool ForUpdate = false, string WhereClause = "")
        {
            if (ClearTable)
            {
                Table.Clear();
            }
            m_Selects[Table] = "SELECT * FROM " + Table.TableName + ((WhereClause ?? "").Length > 0 ? " WHERE " + WhereClause : "");
        }

        /// <summary>Fills Table with the query DataAdapterInit prepared; RowCount returns the rows read.</summary>
        /// <param name="Append">Keeps the rows already held; otherwise they are cleared first.</param>
        public void DataAdapterFill(DataTable Table, bool Append, ref int RowCount)
        {
            if (!Append)
            {
                Table.Clear();
            }
            bool AlreadyOpen = false;
            m_AdoNet.OpenDatabase("", ref AlreadyOpen);
            string SQL = m_Selects.TryGetValue(Table, out string Select) ? Select : "SELECT * FROM " + Table.TableName;
            bool Enforce = Table.DataSet?.EnforceConstraints ?? false;
            if (Table.DataSet != null)
            {
                Table.DataSet.EnforceConstraints = false;
            }
            using (DbDataAdapter Adapter = m_AdoNet.IsSqlServer
                ? (DbDataAdapter)new SqlDataAdapter(SQL, m_AdoNet.SQLDBConnection)
                : new OleDbDataAdapter(SQL, m_AdoNet.OleDBConnection))
            {
                RowCount = Adapter.Fill(Table);
            }
            if (Table.DataSet != null)
            {
                Table.DataSet.EnforceConstraints = Enforce;
            }
        }

        /// <summary>The IntegerValue of the SPI_Control row ItemName, or DefaultValue.</summary>
        public int ControlValueGet(string ItemName, int DefaultValue)
        {
            object Value = ControlValue(ItemName, "IntegerValue");
            return Value == null ? DefaultValue : Convert.ToInt32(Value);
        }

        /// <summary>The CurrencyValue of the SPI_Control row ItemName, or DefaultValue.</summary>
        public decimal ControlValueGet(string ItemName, decimal DefaultValue)
        {
            object Value = ControlValue(ItemName, "CurrencyValue");
            return Value == null ? DefaultValue : Convert.ToDecimal(Value);
        }

        private object ControlValue(string ItemName, string Column)
        {
            bool AlreadyOpen = false;
            m_AdoNet.OpenDatabase("", ref AlreadyOpen);
            object Result = null;
            m_AdoNet.ExecuteCmd("SELECT " + Column + " FROM SPI_Control WHERE ItemName=" + (m_AdoNet.IsSqlServer ? "@ItemName" : "?"), CommandType.Text, 90,
                new[] { new SqlParameter("@ItemName", ItemName) }, new[] { new OleDbParameter("@ItemName", ItemName) }, ref Result);
            return Result;
        }
    }
}
