// Stand-in for Microsoft SQL Server: the seam between the TDS protocol layer (Tds*.cs) and the
// T-SQL engine that runs the SQL on SQLite (Engine*.cs).
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>One column of a result set. ClrType is one of: int, long, short, byte, bool, decimal,
    /// double, DateTime, string, byte[], Guid.</summary>
    public sealed class ResultColumn
    {
        public string Name = "";
        public Type ClrType = typeof(string);
    }

    /// <summary>A result set; row values are of the column's ClrType or null.</summary>
    public sealed class ResultSet
    {
        public List<ResultColumn> Columns = new List<ResultColumn>();
        public List<object?[]> Rows = new List<object?[]>();
    }

    /// <summary>An error as SQL Server reports it (THROW's own number,
    /// 547 for a foreign-key conflict, 208 for an unknown object, 102 for a syntax error...).</summary>
    public sealed class EngineError
    {
        public int Number;
        public string Message = "";
        public byte State = 1;
        public byte Class = 16;
        public string ProcName = "";
        public int Line = 1;
    }

    /// <summary>What one batch or RPC produced, in the order it was produced: ResultSet,
    /// RowsAffected (an int, after INSERT/UPDATE/DELETE) and at most one EngineError (which ends it).</summary>
    public sealed class ExecResult
    {
        public List<object> Items = new List<object>();
        public int? ReturnStatus;   // set for RPC calls of procedures (RETURN n, else 0)
    }

    /// <summary>An RPC parameter. Value is null for NULL, else int/long/short/byte/bool/decimal/double/
    /// float/string/DateTime/byte[], or for a table-valued parameter a TableValue.</summary>
    public sealed class RpcParameter
    {
        public string Name = "";      // with its leading '@'
        public object? Value;
    }

    public sealed class TableValue
    {
        public string TypeName = "";   // e.g. "UserType" (schema prefix removed)
        public List<string> ColumnNames = new List<string>();
        public List<object?[]> Rows = new List<object?[]>();
    }

    /// <summary>One per TDS connection. Engine.Load(dbFolder) loads db/ once; sessions share the data.</summary>
    public interface IEngineSession : IDisposable
    {
        string Database { get; }
        ExecResult ExecuteBatch(string sql);
        /// <summary>sp_executesql: sql with @parameters bound.</summary>
        ExecResult ExecuteSql(string sql, IList<RpcParameter> parameters);
        /// <summary>A stored procedure called by name (CommandType.StoredProcedure).</summary>
        ExecResult ExecuteProcedure(string name, IList<RpcParameter> parameters);
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        bool InTransaction { get; }
        /// <summary>Pooling's reset flag: roll back an open transaction, drop temp state.</summary>
        void Reset();
    }
}
