/*
 * Runs stored procedures through the connection owned by the EF Core context, so they share that
 * connection and any open transaction. Both public methods go through RunAsync. It opens the
 * connection only when it was closed, binds the caller's SqlParameter objects, runs the given
 * delegate, and then detaches the parameters and restores the connection state. ExecuteQueryAsync
 * maps each result row onto a new T by column name.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SubdomainPlatform.Data;

namespace Violet.API.DataHelper
{
    /// <summary>Runs stored procedures on the context's own connection, opening and closing it only if it was closed.</summary>
    public class StoredProcedureExecutor
    {
        private readonly AppDbContext _context;

        public StoredProcedureExecutor(AppDbContext context)
        {
            _context = context;
        }

        public Task<int> ExecuteNonQueryAsync(string procedureName, params SqlParameter[] parameters)
            => RunAsync(procedureName, parameters, command => command.ExecuteNonQueryAsync());

        /// <summary>Each row becomes a T; columns fill the properties of the same name (any case).</summary>
        public Task<List<T>> ExecuteQueryAsync<T>(string procedureName, params SqlParameter[] parameters) where T : new()
            => RunAsync(procedureName, parameters, async command =>
            {
                // Built once per call from the writable public properties, keyed ignoring case, so
                // a column USEREMAILID fills a property UserEmailID. Two properties that differ
                // only in case would make ToDictionary throw.
                var properties = typeof(T).GetProperties().Where(p => p.CanWrite).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
                var result = new List<T>();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var item = new T();
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // NULL columns and columns with no matching property are skipped, which
                        // leaves the property at the value new T() gave it.
                        if (reader.IsDBNull(i) || !properties.TryGetValue(reader.GetName(i), out var property)) continue;
                        // Converts to the underlying type of a nullable property, so an int column
                        // filling a long? property is converted to long. A pair with no
                        // IConvertible conversion throws.
                        property.SetValue(item, Convert.ChangeType(reader.GetValue(i), Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
                    }
                    result.Add(item);
                }
                return result;
            });

        private async Task<TResult> RunAsync<TResult>(string procedureName, SqlParameter[] parameters, Func<DbCommand, Task<TResult>> run)
        {
            var connection = _context.Database.GetDbConnection();
            // Records whether this call is the one that opens the connection, so only a connection
            // opened here is closed afterwards. A connection the context already holds open, for
            // example inside a transaction, stays open.
            var opened = connection.State != ConnectionState.Open;
            if (opened) await connection.OpenAsync();
            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = procedureName;
                command.CommandType = CommandType.StoredProcedure;
                // Enlists the command in the context's current transaction, if there is one;
                // SqlClient refuses to run a command without it on a connection with a pending
                // local transaction.
                command.Transaction = _context.Database.CurrentTransaction?.GetDbTransaction();
                command.Parameters.AddRange(parameters);
                try
                {
                    return await run(command);
                }
                finally
                {
                    // Detaches the SqlParameter instances so the caller can add them to another
                    // command; a SqlParameter can belong to only one collection at a time.
                    command.Parameters.Clear();
                }
            }
            finally
            {
                if (opened) await connection.CloseAsync();
            }
        }
    }
}
