using System;
using System.IO;

namespace Torvoza.Core
{
    /// <summary>
    /// The error log, a file in the program's folder.
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        private static readonly string FileName = Path.Combine(AppContext.BaseDirectory, "Torvoza.log");

        /// <summary>
        /// Appends one entry: the time, the place, the exception and the SQL text that failed.
        /// </summary>
        public void SaveLog(string place, Exception ex, string sql)
        {
            File.AppendAllText(FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + place + Environment.NewLine
                + ex + Environment.NewLine + sql + Environment.NewLine);
        }
    }
}
