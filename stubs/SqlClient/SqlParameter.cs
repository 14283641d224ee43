// Stands in for Microsoft.Data.SqlClient.SqlParameter: an NpgsqlParameter that also takes a SqlDbType.
using System.Data;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlParameter : NpgsqlParameter
{
    private SqlDbType? _sqlDbType;

    public SqlParameter() { }

    public SqlParameter(string parameterName, object? value) : base(parameterName, value) { }

    public SqlParameter(string parameterName, SqlDbType dbType) : base(parameterName, (object?)null) => SqlDbType = dbType;

    public SqlDbType SqlDbType
    {
        // When the type is unset, this reports NVarChar whatever the value, whereas SqlClient
        // infers the type from Value.
        get => _sqlDbType ?? SqlDbType.NVarChar;
        set
        {
            _sqlDbType = value;
            // Decimal, Float and any other unlisted type map to String here.
            DbType = value switch
            {
                SqlDbType.Int => DbType.Int32,
                SqlDbType.BigInt => DbType.Int64,
                SqlDbType.SmallInt => DbType.Int16,
                SqlDbType.Bit => DbType.Boolean,
                SqlDbType.DateTime or SqlDbType.DateTime2 => DbType.DateTime,
                _ => DbType.String
            };
        }
    }

    // SQL Server converts a value to the parameter's declared type (e.g. "12" for an Int); PostgreSQL's driver does not.
    internal void ConvertToDeclaredType()
    {
        if (_sqlDbType == null || Value == null || Value is DBNull) return;
        Type target = DbType switch
        {
            DbType.Int32 => typeof(int), DbType.Int64 => typeof(long), DbType.Int16 => typeof(short),
            DbType.Boolean => typeof(bool), DbType.DateTime => typeof(DateTime), _ => typeof(string)
        };
        if (Value.GetType() != target) Value = Convert.ChangeType(Value, target, System.Globalization.CultureInfo.InvariantCulture);
    }
}
