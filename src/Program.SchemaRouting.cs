using System;
using System.Collections.Concurrent;
using System.Linq;
using MySql.Data.MySqlClient;

namespace DalvaRia;

/// <summary>
/// Schema-Routing und ConnectionString-Helpers
/// Extracted from Program.cs for better testability and code organization
/// </summary>
internal static class ProgramSchemaRouting
{
    /// <summary>
    /// Validates schema name to prevent SQL injection
    /// Only allows User_* and Project_* schemas with alphanumeric and underscore characters
    /// </summary>
    internal static bool IsSafeSchemaName(string schema)
    {
        if (string.IsNullOrWhiteSpace(schema))
            return false;
        
        // The prefix match ignores case, so "user_A1" is accepted.
        if (!schema.StartsWith("User_", StringComparison.OrdinalIgnoreCase)
            && !schema.StartsWith("Project_", StringComparison.OrdinalIgnoreCase))
            return false;
        
        // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII. Quotes, dots,
        // spaces and backticks never pass.
        return schema.All(c => char.IsLetterOrDigit(c) || c == '_');
    }

    /// <summary>
    /// Builds a MySQL connection string targeting a specific schema
    /// </summary>
    internal static string BuildConnectionStringForSchema(string baseConnectionString, string schema)
    {
        var builder = new MySqlConnectionStringBuilder(baseConnectionString);
        // Replaces any database named in the base string and keeps its other settings.
        builder.Database = schema;
        return builder.ConnectionString;
    }
}
