// Replacement of DevExpress XPO written for this project (see README.md): only what the project's files call.
using System.Collections.Generic;
using DevExpress.Data.Filtering;

namespace DevExpress.Xpo.DB
{
    /// <summary>The schema is created by IposCoreXPO/hqr.sql, so only its existence is stated.</summary>
    public enum AutoCreateOption { SchemaAlreadyExists }

    public static class ConnectionProviderSql
    {
        /// <summary>Seconds each command may run.</summary>
        public static int GlobalDefaultCommandTimeout { get; set; } = 30;
    }

    public class QueryParameterCollection : List<OperandValue>
    {
        public QueryParameterCollection(params OperandValue[] parameters) : base(parameters) { }
    }

    public class SelectedData
    {
        public SelectedData(params SelectStatementResult[] resultSet) { ResultSet = resultSet; }
        public SelectStatementResult[] ResultSet { get; }
    }

    public class SelectStatementResult
    {
        public SelectStatementResult(SelectStatementResultRow[] rows) { Rows = rows; }
        public SelectStatementResultRow[] Rows { get; }
    }

    public class SelectStatementResultRow
    {
        public SelectStatementResultRow(object[] values) { Values = values; }
        public object[] Values { get; }
    }

    public enum DBColumnType { Int32, String, DateTime, Guid }

    /// <summary>ReturnValue is an OUT parameter of the procedure (MariaDB procedures return no value).</summary>
    public enum SprocParameterDirection { Input, Output, InputOutput, ReturnValue }

    public class SprocParameter
    {
        public string ParameterName { get; set; }
        public DBColumnType DbType { get; set; }
        public SprocParameterDirection Direction { get; set; }
        public int Size { get; set; }
        public object Value { get; set; }
    }
}
