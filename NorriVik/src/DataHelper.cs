using System;
using System.Data;
using System.Text;

namespace NorriVik
{
   /// <summary>
   /// DataSet helpers of the licence engine: shift all date values of a licence, copy a row
   /// between tables, mark date values as UTC and list a DataSet's rows for the trace log.
   /// </summary>
   internal static class DataHelper
   {
      /// <summary>
      /// Takes TimeAdj off every date value of every table, so dates that were read in another time
      /// zone than the one that wrote them line up again with SPIBase.DBDateZero.
      /// </summary>
      public static void AdjustTimeValues(TimeSpan TimeAdj, DataSet DS)
      {
         foreach (DataTable Table in DS.Tables)
         {
            foreach (DataColumn Column in Table.Columns)
            {
               if (Column.DataType != typeof(DateTime))
                  continue;
               foreach (DataRow Row in Table.Rows)
               {
                  if (Row.RowState != DataRowState.Deleted && !Row.IsNull(Column))
                     Row[Column] = ((DateTime)Row[Column]) - TimeAdj;
               }
            }
         }
      }

      /// <summary>
      /// Copies the values of FromRow (a row of FromTable) into ToRow, column by column name.
      /// </summary>
      public static void CopyDataRow(DataTable FromTable, DataRow FromRow, DataRow ToRow)
      {
         foreach (DataColumn Column in FromTable.Columns)
         {
            if (ToRow.Table.Columns.Contains(Column.ColumnName))
               ToRow[Column.ColumnName] = FromRow[Column];
         }
      }

      /// <summary>
      /// Marks every date value of the table as UTC, so it is written without a local offset.
      /// </summary>
      public static void ForceAllUTCTimes(DataTable Table)
      {
         foreach (DataColumn Column in Table.Columns)
         {
            if (Column.DataType != typeof(DateTime))
               continue;
            foreach (DataRow Row in Table.Rows)
            {
               if (Row.RowState != DataRowState.Deleted && !Row.IsNull(Column))
                  Row[Column] = DateTime.SpecifyKind((DateTime)Row[Column], DateTimeKind.Utc);
            }
         }
      }

      /// <summary>
      /// One line per row: the table name and each column's name and value.
      /// </summary>
      public static string DisplayDatasetRows(DataSet DS)
      {
         StringBuilder Msg = new StringBuilder(4096);
         foreach (DataTable Table in DS.Tables)
         {
            foreach (DataRow Row in Table.Rows)
            {
               Msg.Append(Table.TableName).Append(':');
               foreach (DataColumn Column in Table.Columns)
               {
                  Msg.AppendFormat(" {0}={1}", Column.ColumnName, Row.RowState == DataRowState.Deleted ? "(deleted)" : Row[Column]);
               }
               Msg.Append("\r\n");
            }
         }
         return Msg.ToString();
      }
   }
}
