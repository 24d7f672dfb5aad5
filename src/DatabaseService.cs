using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Hands out the database and loads DataTables into temp tables for set-based SQL.
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// The connection string, set once by the calling program at its start.
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Returns the SQL Server database for ConnectionString.
        /// </summary>
        public static Database NewDatabase()
        {
            return new SqlDatabase(ConnectionString);
        }

        /// <summary>
        /// Creates a temp table on conn with dt's columns, inserts dt's rows (deleted rows left out)
        /// and returns its name, which works both bare and in [ ]. The table lives on conn alone.
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            string tableName = "#Tmp" + Guid.NewGuid().ToString("N");
            StringBuilder definitions = new StringBuilder();
            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            foreach (DataColumn column in dt.Columns)
            {
                string separator = column.Ordinal == 0 ? "" : ",";
                definitions.Append(separator + "[" + column.ColumnName + "] " + ColumnType(column).SqlType + " NULL");
                columns.Append(separator + "[" + column.ColumnName + "]");
                values.Append(separator + "@P" + column.Ordinal);
            }
            using (DbCommand cmd = db.GetSqlStringCommand("CREATE TABLE " + tableName + " (" + definitions + ")"))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
            // One insert command serves every row; only its parameter values change.
            using (DbCommand cmd = db.GetSqlStringCommand("INSERT INTO " + tableName + " (" + columns + ") VALUES (" + values + ")"))
            {
                foreach (DataColumn column in dt.Columns)
                {
                    db.AddInParameter(cmd, "P" + column.Ordinal, ColumnType(column).DbType, null);
                }
                cmd.Connection = conn;
                foreach (DataRow row in dt.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }
                    foreach (DataColumn column in dt.Columns)
                    {
                        cmd.Parameters[column.Ordinal].Value = row[column];
                    }
                    cmd.ExecuteNonQuery();
                }
            }
            return tableName;
        }

        // The SQL Server column type and parameter type of each DataColumn type; other types are text.
        private static readonly Dictionary<Type, (string SqlType, DbType DbType)> ColumnTypes = new Dictionary<Type, (string, DbType)>
        {
            { typeof(int), ("int", DbType.Int32) },
            { typeof(long), ("bigint", DbType.Int64) },
            { typeof(decimal), ("decimal(18,4)", DbType.Decimal) },
            { typeof(double), ("float", DbType.Double) },
            { typeof(bool), ("bit", DbType.Boolean) },
            { typeof(DateTime), ("datetime", DbType.DateTime) },
            { typeof(Guid), ("uniqueidentifier", DbType.Guid) },
        };

        private static (string SqlType, DbType DbType) ColumnType(DataColumn column)
        {
            return ColumnTypes.TryGetValue(column.DataType, out var type) ? type : ("nvarchar(4000)", DbType.String);
        }
    }
}
