using System.Text.Json;

namespace DalvaRia;

/// <summary>
/// The JSON envelope every tool answers with: ok, entity, id, name, data, warnings, next_actions;
/// errors give ok=false with code, message and details.
/// </summary>
public static class SYSAFEN_ToolResult
{
    private static readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public static string Ok(
        string? entityType = null,
        object? id = null,
        string? name = null,
        object? data = null,
        IEnumerable<string>? warnings = null,
        IEnumerable<string>? next_actions = null)
    {
        return JsonSerializer.Serialize(new
        {
            ok = true,
            entity = entityType,
            id,
            name,
            data,
            warnings = warnings?.ToArray() ?? Array.Empty<string>(),
            next_actions = next_actions?.ToArray() ?? Array.Empty<string>()
        }, _options);
    }

    public static string Error(string code, string message, object? details = null)
    {
        return JsonSerializer.Serialize(new { ok = false, code, message, details }, _options);
    }
}
