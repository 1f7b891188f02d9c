/*
 * Turns spec JSON text into typed lists of spec items and delete keys, and gives field readers
 * that accept numbers written as strings and lists written as comma-separated text. The parser
 * checks in a fixed order: valid JSON, an object root, the required fields, version, apply_mode,
 * the strategy object, the four arrays of objects and the optional delete arrays of strings. The
 * first failed check returns its code, German message and details through out parameters. A
 * catalog maps criterion names and aliases, in any case, to canonical names.
 */
using System.Globalization;
using System.Text.Json;

namespace DalvaRia.Specs;

/// <summary>One object of a spec (the strategy, a leg group, leg, indicator or trigger), read by field name.</summary>
public sealed class SYSAFEN_SpecItem
{
    /// <summary>
    /// Index is the item's position in its source array.
    /// </summary>
    public SYSAFEN_SpecItem(JsonElement raw, int index)
    {
        Raw = raw;
        Index = index;
    }

    public JsonElement Raw { get; }

    /// <summary>Position in its list, -1 for the strategy.</summary>
    public int Index { get; }

    public string? Key => Str("key");

    /// <summary>
    /// A field set to JSON null counts as absent, here and in Get and in every reader built on Get.
    /// </summary>
    public bool Has(string name) => Raw.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null;

    public JsonElement? Get(string name) => Raw.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    /// <summary>
    /// Strings come back as they are and numbers as their raw JSON text, so 1 gives "1"; any other
    /// kind gives null.
    /// </summary>
    public string? Str(string name) => Get(name) is { } v
        ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null
        : null;

    /// <summary>A JSON number, or a string holding one.</summary>
    public decimal? Dec(string name)
    {
        if (Get(name) is not { } v) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDecimal();
        // Float style allows a sign, a decimal point and an exponent, e.g. "1.5e2" gives 150; the
        // invariant culture means a comma is not a decimal separator.
        return v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Only whole values in int range pass, e.g. 3.0 gives 3 while 3.5 gives null rather than a
    /// rounded number.
    /// </summary>
    public int? Int(string name) => Dec(name) is { } d && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : null;

    /// <summary>
    /// Only JSON true or false count; the string "true" gives null.
    /// </summary>
    public bool? Bool(string name) => Get(name) is { } v && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    /// <summary>A list given as JSON array or as comma-separated string.</summary>
    public List<string> List(string name) => Get(name) is not { } v ? new List<string>()
        : v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText()).ToList()
        : (Str(name) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}

/// <summary>Strategy spec version 1, as get_strategy_spec_schema describes it.</summary>
public sealed class SYSAFEN_StrategySpecV1
{
    /// <summary>
    /// The parser sets only "merge" or "desired_state".
    /// </summary>
    public string ApplyMode { get; init; } = "merge";
    /// <summary>
    /// Set by TryParseV1 on every successful parse.
    /// </summary>
    public SYSAFEN_SpecItem Strategy { get; init; } = null!;
    public List<SYSAFEN_SpecItem> LegGroups { get; init; } = new();
    public List<SYSAFEN_SpecItem> Legs { get; init; } = new();
    public List<SYSAFEN_SpecItem> Indicators { get; init; } = new();
    public List<SYSAFEN_SpecItem> Triggers { get; init; } = new();
    /// <summary>
    /// Keys from delete_leg_groups; empty when that field is absent.
    /// </summary>
    public List<string> DeleteLegGroups { get; init; } = new();
    public List<string> DeleteLegs { get; init; } = new();
    public List<string> DeleteIndicators { get; init; } = new();
    public List<string> DeleteTriggers { get; init; } = new();

    /// <summary>The parsed root element.</summary>
    public JsonElement RootRaw { get; init; }
}

public sealed class SYSAFEN_StrategySpecParser
{
    /// <summary>
    /// On success spec is set and code, message and details stay null; on failure spec stays null
    /// and the other three are set by Fail.
    /// </summary>
    public bool TryParseV1(string json, out SYSAFEN_StrategySpecV1? spec, out string? code, out string? message, out object? details)
    {
        spec = null;
        code = null;
        message = null;
        details = null;

        JsonElement root;
        try
        {
            // A null text is parsed as empty text, so it is reported as invalid JSON.
            using var doc = JsonDocument.Parse(json ?? "");
            // Cloned so the root stays readable after the document is disposed at the end of the
            // using block.
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            return Fail("SPEC_JSON_INVALID", "Spec ist kein gültiges JSON.", new { error = ex.Message }, out code, out message, out details);
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return Fail("VALIDATION_ERROR", "Spec muss ein JSON-Objekt sein.", new { kind = root.ValueKind.ToString() }, out code, out message, out details);
        }

        var top = new SYSAFEN_SpecItem(root, -1);
        // Has treats a null field as missing, so "legs": null is reported as a missing field
        // rather than a wrong type.
        foreach (var field in new[] { "version", "strategy", "leg_groups", "legs", "indicators", "triggers" })
        {
            if (!top.Has(field))
            {
                return Fail("SPEC_MISSING_FIELD", $"Pflichtfeld '{field}' fehlt.", new { field }, out code, out message, out details);
            }
        }

        // Because Str gives a number's raw text, both 1 and "1" pass, while 1.0 gives "1.0" and
        // fails.
        if (top.Str("version") != "1")
        {
            return Fail("SPEC_VERSION_UNSUPPORTED", "Nur Spec version '1' wird unterstützt.", new { version = top.Get("version")?.GetRawText() }, out code, out message, out details);
        }

        // An absent or null apply_mode means merge, and so does a value of a kind Str cannot read,
        // such as true.
        var applyMode = top.Str("apply_mode") ?? "merge";
        if (applyMode != "merge" && applyMode != "desired_state")
        {
            return Fail("SPEC_INVALID_APPLY_MODE", "apply_mode muss 'merge' oder 'desired_state' sein.", new { apply_mode = applyMode }, out code, out message, out details);
        }

        if (root.GetProperty("strategy").ValueKind != JsonValueKind.Object)
        {
            return Fail("SPEC_INVALID_TYPE", "'strategy' muss ein Objekt sein.", new { field = "strategy" }, out code, out message, out details);
        }

        var lists = new Dictionary<string, List<SYSAFEN_SpecItem>>();
        foreach (var field in new[] { "leg_groups", "legs", "indicators", "triggers" })
        {
            var array = root.GetProperty(field);
            // An empty array passes this check.
            if (array.ValueKind != JsonValueKind.Array || array.EnumerateArray().Any(e => e.ValueKind != JsonValueKind.Object))
            {
                return Fail("SPEC_INVALID_TYPE", $"'{field}' muss ein Array von Objekten sein.", new { field }, out code, out message, out details);
            }
            lists[field] = array.EnumerateArray().Select((e, i) => new SYSAFEN_SpecItem(e, i)).ToList();
        }

        var deletes = new Dictionary<string, List<string>>();
        foreach (var field in new[] { "delete_leg_groups", "delete_legs", "delete_indicators", "delete_triggers" })
        {
            var value = top.Get(field);
            // A missing or null delete field is allowed; a present one must be an array holding
            // only strings.
            if (value is { } array && (array.ValueKind != JsonValueKind.Array || array.EnumerateArray().Any(e => e.ValueKind != JsonValueKind.String)))
            {
                return Fail("SPEC_INVALID_TYPE", $"'{field}' muss ein Array von Keys (Strings) sein.", new { field }, out code, out message, out details);
            }
            // Absent delete fields become empty lists, so all four keys exist in deletes.
            deletes[field] = value?.EnumerateArray().Select(e => e.GetString()!).ToList() ?? new List<string>();
        }

        spec = new SYSAFEN_StrategySpecV1
        {
            ApplyMode = applyMode,
            Strategy = new SYSAFEN_SpecItem(root.GetProperty("strategy"), -1),
            LegGroups = lists["leg_groups"],
            Legs = lists["legs"],
            Indicators = lists["indicators"],
            Triggers = lists["triggers"],
            DeleteLegGroups = deletes["delete_leg_groups"],
            DeleteLegs = deletes["delete_legs"],
            DeleteIndicators = deletes["delete_indicators"],
            DeleteTriggers = deletes["delete_triggers"],
            RootRaw = root
        };
        return true;
    }

    /// <summary>
    /// Sets all three outs and returns false, so each check ends in a single return statement.
    /// </summary>
    private static bool Fail(string c, string m, object d, out string? code, out string? message, out object? details)
    {
        code = c;
        message = m;
        details = d;
        return false;
    }
}

/// <summary>The criterion names of help_legs, and the aliases the server maps to them.</summary>
public static class SYSAFEN_LegCriterionNameCatalog
{
    /// <summary>
    /// Matched ignoring case by TryCanonicalize.
    /// </summary>
    public static readonly string[] CanonicalNames =
    {
        "Delta",
        "Premium Range",
        "Strike Offset",
        "Leg to Leg Strike Offset",
        "Leg to Leg Strike Offset Closest",
        "Leg to Leg Strike MaxOffset maxPrice"
    };

    /// <summary>Known but not implemented, so refused.</summary>
    public const string NotImplemented = "Percentage (OTM)";

    /// <summary>
    /// Lookups ignore case; the alias keys use underscores where the canonical names use spaces.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["delta"] = "Delta",
        ["premium"] = "Premium Range",
        ["premium_range"] = "Premium Range",
        ["strike_offset"] = "Strike Offset",
        ["strike_offset_points"] = "Strike Offset",
        ["leg_to_leg"] = "Leg to Leg Strike Offset",
        ["leg_to_leg_strike_offset"] = "Leg to Leg Strike Offset",
        ["leg_to_leg_strike_offset_closest"] = "Leg to Leg Strike Offset Closest",
        ["leg_to_leg_strike_maxoffset_maxprice"] = "Leg to Leg Strike MaxOffset maxPrice"
    };

    /// <summary>The canonical name for a canonical name (any case) or an alias; null when unknown.</summary>
    public static string? TryCanonicalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var trimmed = name.Trim();
        // Canonical names are tried first, then aliases. Example: " premium_range " trims to
        // "premium_range" and maps to "Premium Range"; "DELTA" matches "Delta" directly;
        // "Percentage (OTM)" matches neither and gives null.
        return CanonicalNames.FirstOrDefault(c => c.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
            ?? (Aliases.TryGetValue(trimmed, out var canonical) ? canonical : null);
    }
}
