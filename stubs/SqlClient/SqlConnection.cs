// Stands in for Microsoft.Data.SqlClient.SqlConnection (SQL Server): an NpgsqlConnection to PostgreSQL under the same name.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : DbConnection
{
    internal readonly NpgsqlConnection Inner;

    public SqlConnection() : this(null) { }

    public SqlConnection(string? connectionString)
    {
        // The string goes straight to NpgsqlConnection, so it must be in a form Npgsql accepts
        // rather than SqlClient's own keyword set.
        Inner = new NpgsqlConnection(connectionString);
        Inner.StateChange += (_, e) => OnStateChange(e);
    }

#pragma warning disable CS8765
    public override string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = value; }
#pragma warning restore CS8765
    public override string Database => Inner.Database;
    public override string DataSource => Inner.DataSource;
    /// <summary>
    /// This reports the PostgreSQL server's version, not a SQL Server version string.
    /// </summary>
    public override string ServerVersion => Inner.ServerVersion;
    public override ConnectionState State => Inner.State;
    public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
    public override void Open() => Inner.Open();
    public override Task OpenAsync(CancellationToken cancellationToken) => Inner.OpenAsync(cancellationToken);
    public override void Close() => Inner.Close();
    public override Task CloseAsync() => Inner.CloseAsync();
    public new SqlCommand CreateCommand() => new() { Connection = this };
    protected override DbCommand CreateDbCommand() => CreateCommand();
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new SqlTransaction(this, Inner.BeginTransaction(isolationLevel));

    protected override void Dispose(bool disposing)
    {
        if (disposing) Inner.Dispose();
        base.Dispose(disposing);
    }
}

// Stands in for Microsoft.Data.SqlClient.SqlTransaction: wraps the NpgsqlTransaction of the connection above.
public sealed class SqlTransaction : DbTransaction
{
    internal readonly NpgsqlTransaction Inner;
    private readonly SqlConnection _connection;

    internal SqlTransaction(SqlConnection connection, NpgsqlTransaction inner) { _connection = connection; Inner = inner; }

    protected override DbConnection DbConnection => _connection;
    public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
    public override void Commit() => Inner.Commit();
    public override void Rollback() => Inner.Rollback();
    public override Task CommitAsync(CancellationToken cancellationToken = default) => Inner.CommitAsync(cancellationToken);
    public override Task RollbackAsync(CancellationToken cancellationToken = default) => Inner.RollbackAsync(cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) Inner.Dispose();
        base.Dispose(disposing);
    }
}
