using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// One parameter of a find condition.
    /// </summary>
    public class FindParameter
    {
        public string Name { get; set; }

        public DbType DbType { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// Builds the WHERE fragment and its parameters from a find condition set: the first row of the
    /// set's first table, one column per condition name.
    /// </summary>
    public class FindHelper
    {
        private readonly DataRow condition;
        private readonly StringBuilder conditionSql = new StringBuilder();

        public FindHelper(DataSet dsFindCondition)
        {
            if (dsFindCondition != null && dsFindCondition.Tables.Count > 0 && dsFindCondition.Tables[0].Rows.Count > 0)
            {
                condition = dsFindCondition.Tables[0].Rows[0];
            }
        }

        public List<FindParameter> Parameters { get; } = new List<FindParameter>();

        /// <summary>
        /// Adds " AND field = @name" when the condition holds a value for name that is not empty.
        /// </summary>
        public void AddCondition(string name, string field, DbType dbType)
        {
            if (condition == null || !condition.Table.Columns.Contains(name)
                || condition[name] == DBNull.Value || condition[name].ToString().Length == 0)
            {
                return;
            }
            conditionSql.Append(" AND " + field + " = @" + name);
            Parameters.Add(new FindParameter { Name = name, DbType = dbType, Value = condition[name] });
        }

        /// <summary>
        /// Returns the conditions added so far, each starting with " AND ".
        /// </summary>
        public string GetConditionSQL()
        {
            return conditionSql.ToString();
        }
    }
}
