/*
 * Runs one scalar query against SQL Server. Callers fill a DBParameterCollection with name, value,
 * DbType and direction. MSSqlDBHelper opens a fresh connection from the configured connection
 * string, turns each carrier into a SqlParameter, and returns the first column of the first row.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Violet.API.DataHelper
{
    /// <summary>Parameter carriers and a synchronous helper that runs a command on its own connection (DefaultConnection).</summary>
    public class DataHelper
    {
        public class DBParameter
        {
            public DBParameter(string name, object? value, DbType type, ParameterDirection direction = ParameterDirection.Input)
            {
                Name = name;
                Value = value;
                Type = type;
                Direction = direction;
            }

            public string Name { get; }
            public object? Value { get; }
            public DbType Type { get; }
            public ParameterDirection Direction { get; }
        }

        public class DBParameterCollection : List<DBParameter>
        {
        }

        public class MSSqlDBHelper
        {
            private readonly string? _connectionString;

            public MSSqlDBHelper(IConfiguration configuration)
            {
                // A missing DefaultConnection entry leaves this null, and nothing here checks for
                // it.
                _connectionString = configuration.GetConnectionString("DefaultConnection");
            }

            public object? ExecuteScalar(string commandText, DBParameterCollection parameters, CommandType commandType)
            {
                using var connection = new SqlConnection(_connectionString);
                connection.Open();
                using var command = new SqlCommand(commandText, connection) { CommandType = commandType };
                // A null Value is sent as DBNull.Value, because ADO.NET treats a parameter whose
                // value is null as not supplied at all.
                foreach (var p in parameters)
                    command.Parameters.Add(new SqlParameter(p.Name, p.Value ?? DBNull.Value) { DbType = p.Type, Direction = p.Direction });
                // Returns null when the command yields no rows, and DBNull.Value when the first
                // column of the first row is NULL.
                return command.ExecuteScalar();
            }
        }
    }
}
