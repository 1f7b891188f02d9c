using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

/// <summary>
/// MySql.Data reads SHOW COLLATION when it opens a connection and cannot take the rows with a NULL
/// id that MariaDB 10.10+ lists (uca1400 collations). This interceptor hands it only the rows with
/// an id.
/// </summary>
public sealed class SYSAFEN_MariaDbCollationInterceptor : BaseCommandInterceptor
{
    public override bool ExecuteReader(string sql, CommandBehavior behavior, ref MySqlDataReader returnValue)
    {
        if (sql != "SHOW COLLATION") return false;
        returnValue = new MySqlCommand("SHOW COLLATION WHERE Id IS NOT NULL", ActiveConnection).ExecuteReader(behavior);
        return true;
    }

    /// <summary>The connection string with this interceptor; empty stays empty.</summary>
    public static string Apply(string? connectionString) =>
        string.IsNullOrWhiteSpace(connectionString) ? ""
            : new MySqlConnectionStringBuilder(connectionString) { CommandInterceptors = typeof(SYSAFEN_MariaDbCollationInterceptor).AssemblyQualifiedName }.ConnectionString;
}
