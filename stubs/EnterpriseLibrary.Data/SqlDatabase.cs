// Stand-in for Enterprise Library's SqlDatabase, the SQL Server database, which here keeps its data in
// SQLite through Microsoft.Data.Sqlite: the T-SQL that the project sends is translated on the way.
// See README.md.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    /// <summary>
    /// The SQL Server database, kept in the SQLite file that the connection string names.
    /// </summary>
    public class SqlDatabase : Database
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // UPDATE t SET ... FROM t A INNER JOIN x B ON c [WHERE w]
        private static readonly Regex UpdateJoin = new Regex(
            @"^UPDATE\s+(\w+)\s+SET\s+(.+?)\s+FROM\s+\1\s+(\w+)\s+INNER\s+JOIN\s+(\S+)\s+(\w+)\s+ON\s+(.+?)(?:\s+WHERE\s+(.+))?$", Options);

        // DELETE t FROM t C, x D WHERE w
        private static readonly Regex DeleteJoin = new Regex(
            @"^DELETE\s+(\w+)\s+FROM\s+\1\s+(\w+)\s*,\s*(\S+)\s+(\w+)\s+WHERE\s+(.+)$", Options);

        private readonly string connectionString;

        public SqlDatabase(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Creates a SQLite connection on which NEWID() returns a new GUID.
        /// </summary>
        public override DbConnection CreateConnection()
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            connection.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant());
            return connection;
        }

        /// <summary>
        /// Splits the T-SQL batch into its statements, rewrites the forms that SQLite lacks and joins
        /// them with ';'.
        /// </summary>
        public override DbCommand GetSqlStringCommand(string query)
        {
            IList<ParseError> errors;
            TSqlScript script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(query), out errors);
            if (errors.Count > 0)
            {
                throw new ArgumentException(errors[0].Message + " (line " + errors[0].Line + ")");
            }
            List<string> statements = new List<string>();
            foreach (TSqlBatch batch in script.Batches)
            {
                foreach (TSqlStatement statement in batch.Statements)
                {
                    statements.Add(Translate(query.Substring(statement.StartOffset, statement.FragmentLength)));
                }
            }
            return new SqliteCommand(string.Join(";\n", statements));
        }

        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql.TrimEnd(';'), @"(?<!\[)#(\w+)", "[#$1]");
            sql = Regex.Replace(sql, @"^CREATE\s+TABLE\s+\[#", "CREATE TEMP TABLE [#", Options);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", Options);
            sql = UpdateJoin.Replace(sql, m => m.Result("UPDATE $1 AS $3 SET $2 FROM $4 $5 WHERE $6")
                + (m.Groups[7].Success ? m.Result(" AND $7") : ""));
            return DeleteJoin.Replace(sql, "DELETE FROM $1 AS $2 WHERE EXISTS (SELECT 1 FROM $3 $4 WHERE $5)");
        }
    }
}
