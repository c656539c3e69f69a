// Stand-in for SQL Server (not available on this machine): the contract between the TDS front end
// (Tds*.cs) and the SQL engine that runs T-SQL on SQLite (TSql*.cs). See README.md.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>SQL Server column types the front end can describe in COLMETADATA.</summary>
public enum SqlType { Int, BigInt, SmallInt, TinyInt, Bit, Decimal, Float, NVarChar, VarBinary, DateTime, DateTime2, Date, UniqueIdentifier }

/// <summary>One column of a result set: name and the type SQL Server would give it.</summary>
public sealed class ResultColumn
{
    public string Name { get; set; } = "";
    public SqlType Type { get; set; }
    /// <summary>For Decimal: precision and scale (values are rescaled to Scale).</summary>
    public byte Precision { get; set; } = 18;
    public byte Scale { get; set; } = 2;
}

/// <summary>A result set. Row values are .NET values matching the column type
/// (int, long, short, byte, bool, decimal, double, string, byte[], DateTime, Guid) or null.</summary>
public sealed class ResultSet
{
    public List<ResultColumn> Columns { get; } = new();
    public List<object?[]> Rows { get; } = new();
}

public enum StatementKind { Select, Insert, Update, Delete, Other }

/// <summary>What one statement of a batch produced, in order.</summary>
public abstract record BatchItem;
public sealed record ResultItem(ResultSet Set) : BatchItem;
/// <summary>Row count of a statement (Kind Other: no count is reported to the client).</summary>
public sealed record CountItem(StatementKind Kind, long Rows) : BatchItem;
/// <summary>An error: the batch stops after it (number as SQL Server would give, e.g. 208, 102, 2627).</summary>
public sealed record ErrorItem(int Number, string Message) : BatchItem;

/// <summary>Per-connection state: its SQLite connection and open transaction.</summary>
public sealed class Session : IDisposable
{
    public SqliteConnection Connection { get; }
    public SqliteTransaction? Transaction { get; set; }
    public Session(SqliteConnection connection) { Connection = connection; }
    public void Dispose() { Transaction?.Dispose(); Connection.Dispose(); }
}

/// <summary>Runs T-SQL on SQLite. Implemented in TSqlEngine.cs.</summary>
public interface IBatchEngine
{
    /// <summary>Opens a session on the database file (creating nothing).</summary>
    Session Open(string databaseFile);
    /// <summary>Creates the database file from the T-SQL schema script (GO-separated), then runs the seed script if given.</summary>
    void CreateDatabase(string databaseFile, string schemaSql, string? seedSql);
    /// <summary>Runs one batch (SQL_BATCH text, or sp_executesql @stmt with its parameters by name, names with '@').</summary>
    IEnumerable<BatchItem> Execute(Session session, string sql, IReadOnlyDictionary<string, object?> parameters);
    void Begin(Session session);
    void Commit(Session session);
    void Rollback(Session session);
}
