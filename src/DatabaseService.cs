using System;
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
                definitions.Append(separator + "[" + column.ColumnName + "] " + SqlType(column.DataType) + " NULL");
                columns.Append(separator + "[" + column.ColumnName + "]");
                values.Append(separator + "@P" + column.Ordinal);
            }
            using (DbCommand cmd = db.GetSqlStringCommand("CREATE TABLE " + tableName + " (" + definitions + ")"))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
            string insertSql = "INSERT INTO " + tableName + " (" + columns + ") VALUES (" + values + ")";
            foreach (DataRow row in dt.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                using (DbCommand cmd = db.GetSqlStringCommand(insertSql))
                {
                    foreach (DataColumn column in dt.Columns)
                    {
                        db.AddInParameter(cmd, "P" + column.Ordinal, DbTypeOf(column.DataType), row[column]);
                    }
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
            }
            return tableName;
        }

        private static string SqlType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int32: return "int";
                case TypeCode.Int64: return "bigint";
                case TypeCode.Decimal: return "decimal(18,4)";
                case TypeCode.Double: return "float";
                case TypeCode.Boolean: return "bit";
                case TypeCode.DateTime: return "datetime";
                default: return type == typeof(Guid) ? "uniqueidentifier" : "nvarchar(4000)";
            }
        }

        private static DbType DbTypeOf(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int32: return DbType.Int32;
                case TypeCode.Int64: return DbType.Int64;
                case TypeCode.Decimal: return DbType.Decimal;
                case TypeCode.Double: return DbType.Double;
                case TypeCode.Boolean: return DbType.Boolean;
                case TypeCode.DateTime: return DbType.DateTime;
                default: return type == typeof(Guid) ? DbType.Guid : DbType.String;
            }
        }
    }
}
