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
        IEnumerable<string>? nextActions = null,
        object? dataObject = null,
        object? documentId = null,
        object? info = null,
        IEnumerable<string>? next_actions = null,
        IEnumerable<string>? nextSteps = null,
        IEnumerable<string>? nextCalls = null)
    {
        return Envelope(entityType, id ?? documentId, name, data ?? info ?? dataObject, warnings,
            nextActions ?? next_actions ?? nextSteps ?? nextCalls);
    }

    /// <summary>The form with operationId/display, as the leg tools call it.</summary>
    public static string Ok(
        string operationId,
        long? id,
        string? display = null,
        object? data = null,
        IEnumerable<string>? warnings = null,
        IEnumerable<string>? nextActions = null,
        object? dataObject = null,
        IEnumerable<string>? nextHints = null)
    {
        return Envelope(operationId, id, display, data ?? dataObject, warnings, nextActions ?? nextHints);
    }

    public static string Error(string code, string message, object? details = null)
    {
        return JsonSerializer.Serialize(new { ok = false, code, message, details }, _options);
    }

    private static string Envelope(string? entity, object? id, string? name, object? data, IEnumerable<string>? warnings, IEnumerable<string>? nextActions)
    {
        return JsonSerializer.Serialize(new
        {
            ok = true,
            entity,
            id,
            name,
            data,
            warnings = warnings?.ToArray() ?? Array.Empty<string>(),
            next_actions = nextActions?.ToArray() ?? Array.Empty<string>()
        }, _options);
    }
}
