// Stands in for Microsoft.Data.SqlClient.SqlCommand (SQL Server): runs on an NpgsqlCommand. A StoredProcedure command
// "[API].[X]" runs as SELECT * FROM api.x(name => @name, ...); the T-SQL forms the project's SQL uses are rewritten.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand : DbCommand
{
    private readonly NpgsqlCommand _inner = new();
    private SqlConnection? _connection;
    private SqlTransaction? _transaction;
    private string _text = "";

    public SqlCommand() { }

    public SqlCommand(string? cmdText) => CommandText = cmdText ?? "";

    public SqlCommand(string? cmdText, SqlConnection? connection) : this(cmdText) => Connection = connection;

#pragma warning disable CS8765
    public override string CommandText { get => _text; set => _text = value ?? ""; }
#pragma warning restore CS8765
    public override int CommandTimeout { get => _inner.CommandTimeout; set => _inner.CommandTimeout = value; }
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    public new NpgsqlParameterCollection Parameters => _inner.Parameters;
    protected override DbParameterCollection DbParameterCollection => _inner.Parameters;

    public new SqlConnection? Connection
    {
        get => _connection;
        set { _connection = value; _inner.Connection = value?.Inner; }
    }

    protected override DbConnection? DbConnection { get => Connection; set => Connection = (SqlConnection?)value; }

    protected override DbTransaction? DbTransaction
    {
        get => _transaction;
        set { _transaction = (SqlTransaction?)value; _inner.Transaction = _transaction?.Inner; }
    }

    public new SqlParameter CreateParameter() => new();
    protected override DbParameter CreateDbParameter() => CreateParameter();
    public override void Cancel() => _inner.Cancel();
    public override void Prepare() => _inner.Prepare();

    public override int ExecuteNonQuery() => Translate().ExecuteNonQuery();
    public override object? ExecuteScalar() => Translate().ExecuteScalar();
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Translate().ExecuteReader(behavior);
    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) => Translate().ExecuteNonQueryAsync(cancellationToken);
    public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken) => Translate().ExecuteScalarAsync(cancellationToken);

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        => await Translate().ExecuteReaderAsync(behavior, cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _inner.Dispose(); _call?.Dispose(); }
        base.Dispose(disposing);
    }

    private NpgsqlCommand? _call;

    // A procedure call names the function's parameters; one whose value is null (not DBNull) is left out, so the function's default applies.
    private NpgsqlCommand Translate()
    {
        foreach (var p in _inner.Parameters.OfType<SqlParameter>()) p.ConvertToDeclaredType();
        if (CommandType != CommandType.StoredProcedure) { _inner.CommandText = RewriteTSql(_text); return _inner; }
        var name = string.Join(".", _text.Split('.').Select(part => part.Trim().Trim('[', ']').ToLowerInvariant()));
        var given = _inner.Parameters.Where(p => p.Value != null && p.Direction is ParameterDirection.Input or ParameterDirection.InputOutput).ToList();
        var args = given.Select(p => p.ParameterName.TrimStart('@')).Select(n => $"{n.ToLowerInvariant()} => @{n}");
        _call?.Dispose();
        _call = new NpgsqlCommand($"SELECT * FROM {name}({string.Join(", ", args)})", _inner.Connection, _inner.Transaction) { CommandTimeout = CommandTimeout };
        // Clones of the parameters go to the new command, so output or return-value parameters on
        // this command are never filled after execution. SqlClient, by contrast, sets them once
        // the call completes.
        given.ForEach(p => _call.Parameters.Add(p.Clone()));
        return _call;
    }

    private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    // T-SQL forms used by the project's SQL: IF NOT EXISTS (...) BEGIN INSERT ... VALUES (...) END, OUTPUT INSERTED.x,
    // TOP n / TOP (n), [brackets], dbo. A plain column in a select list keeps the case it is written in, as on SQL Server.
    public static string RewriteTSql(string sql)
    {
        sql = Regex.Replace(sql, @"^\s*IF\s+NOT\s+EXISTS\s*\((.*?)\)\s*BEGIN\s*(INSERT\s+INTO\s+[^(]+\([^)]*\))\s*VALUES\s*\((.*)\)\s*END\s*;?\s*$",
            m => $"{m.Groups[2].Value} SELECT {m.Groups[3].Value} WHERE NOT EXISTS ({m.Groups[1].Value})", Opts);
        var tail = "";
        var output = Regex.Match(sql, @"\bOUTPUT\s+(INSERTED\.\w+(?:\s*,\s*INSERTED\.\w+)*)", Opts);
        if (output.Success)
        {
            sql = sql.Remove(output.Index, output.Length);
            tail += " RETURNING " + string.Join(", ", Regex.Matches(output.Groups[1].Value, @"INSERTED\.(\w+)", Opts).Select(c => $"{c.Groups[1].Value} AS \"{c.Groups[1].Value}\""));
        }
        var top = Regex.Match(sql, @"(?<=\bSELECT\s+)TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))\s*", Opts);
        if (top.Success)
        {
            sql = sql.Remove(top.Index, top.Length);
            tail += " LIMIT " + top.Groups[1].Value + top.Groups[2].Value;
        }
        sql = Regex.Replace(sql, @"\[([A-Za-z_]\w*)\]", "$1");
        sql = Regex.Replace(sql, @"\bdbo\.", "public.", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"(?<=\bSELECT\s+)[A-Za-z_]\w*(?:\s*,\s*[A-Za-z_]\w*)*(?=\s+FROM\b)",
            m => string.Join(", ", m.Value.Split(',').Select(c => c.Trim()).Select(c => $"{c} AS \"{c}\"")), Opts);
        return tail.Length == 0 ? sql : sql.TrimEnd().TrimEnd(';') + tail;
    }
}
