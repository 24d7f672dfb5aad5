using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// The outcome of a data access call: Code 0 for success, else the failure and its Message.
    /// </summary>
    public class Result
    {
        public int Code { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// A Result that also carries the DataSet that was read.
    /// </summary>
    public class ResultDataSet : Result
    {
        public DataSet Result { get; set; }
    }
}
