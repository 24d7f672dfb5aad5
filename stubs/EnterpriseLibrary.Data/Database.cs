// Stand-in for Enterprise Library's Data block (Microsoft.Practices.EnterpriseLibrary.Data), which no
// package registry here serves: only the members that this project calls. See README.md.
using System;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>
    /// A database that hands out connections and commands, and runs commands into DataSets.
    /// </summary>
    public abstract class Database
    {
        /// <summary>
        /// Creates a new connection, not yet opened.
        /// </summary>
        public abstract DbConnection CreateConnection();

        /// <summary>
        /// Creates a command for the SQL text; the caller sets its connection.
        /// </summary>
        public abstract DbCommand GetSqlStringCommand(string query);

        /// <summary>
        /// Adds an input parameter to the command.
        /// </summary>
        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name.StartsWith("@") ? name : "@" + name;
            parameter.DbType = dbType;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Runs the command on the connection that the caller set, and returns every result set of
        /// the batch as a table, in order.
        /// </summary>
        public DataSet ExecuteDataSet(DbCommand command)
        {
            DataSet ds = new DataSet();
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (!reader.IsClosed)
                {
                    DataTable table = new DataTable();
                    table.Load(reader);
                    ds.Tables.Add(table);
                }
            }
            return ds;
        }
    }
}
