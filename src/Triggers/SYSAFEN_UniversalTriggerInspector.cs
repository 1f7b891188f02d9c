using System.Text.Json;

namespace DalvaRia.Triggers;

/// <summary>Reads the structure of a stored UniversalTrigger JSON.</summary>
public static class SYSAFEN_UniversalTriggerInspector
{
    /// <summary>
    /// The inner trigger type of a UniversalTrigger whose main trigger is SYSAFEN_IntervalTrigger,
    /// as create_interval_trigger and create_every_minute_when_true_trigger store it; else null.
    /// </summary>
    public static string? TryGetIntervalInnerTriggerType(string triggerJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(triggerJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("mainTriggerType", out var mainType)
                || mainType.GetString() != "SYSAFEN_IntervalTrigger"
                || !root.TryGetProperty("mainTriggerJson", out var mainJson)
                || mainJson.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            using var inner = JsonDocument.Parse(mainJson.GetString() ?? "{}");
            return inner.RootElement.ValueKind == JsonValueKind.Object
                && inner.RootElement.TryGetProperty("mainTriggerType", out var innerType)
                && innerType.ValueKind == JsonValueKind.String
                ? innerType.GetString()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentNullException)
        {
            return null;
        }
    }
}
