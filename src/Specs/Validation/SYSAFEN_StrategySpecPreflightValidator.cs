/*
 * Checks a parsed spec v1 in one pass: the strategy header, leg groups and legs, indicators,
 * triggers, then rules across triggers and the pulse_01 wiring. All findings go into one
 * SYSAFEN_SpecValidationResult through local helpers. Error keeps only the first error's code,
 * message and details, but it collects every fix suggestion passed to it, and Warn collects all
 * warnings. Key sets built for groups, legs and indicators are used later to check references, so
 * the sections must run in this order. Fix suggestions name an item by collection and index, so
 * the auto-repair step can set or remove one of its fields.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using BestBackTester;
using DalvaRia.Tools;

namespace DalvaRia.Specs.Validation;

/// <summary>A change auto-repair may make: set (or, with Remove, drop) one field of one spec item.</summary>
public sealed class SYSAFEN_SpecFixSuggestion
{
    /// <summary>
    /// Collection is the spec array name (legs, indicators or triggers), and Index is the item's
    /// position in it; auto-repair looks the item up by these two values.
    /// </summary>
    public string Collection { get; init; } = "";
    public int Index { get; init; }
    public string Field { get; init; } = "";
    /// <summary>
    /// The value to write; it is not used when Remove is true.
    /// </summary>
    public JsonNode? Value { get; init; }
    public bool Remove { get; init; }
    /// <summary>
    /// Readable text that auto-repair reports back when the change is applied.
    /// </summary>
    public string Action { get; init; } = "";
}

public sealed class SYSAFEN_SpecValidationResult
{
    /// <summary>
    /// A result is OK only when no error was recorded; warnings and fix suggestions do not affect
    /// it.
    /// </summary>
    public bool IsOk => ErrorCode == null;
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public object? ErrorDetails { get; set; }
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Holds the same warnings as Warnings, in the same order, but with their code and details
    /// added.
    /// </summary>
    public List<object> WarningObjects { get; } = new();
    public List<SYSAFEN_SpecFixSuggestion> FixSuggestions { get; } = new();
}

/// <summary>
/// The checks of a spec before it is applied: the rules of get_strategy_spec_schema, help_triggers,
/// help_dsl, help_legs and help_overview. The first error found is the result's error; every
/// error that auto-repair can mend adds its fix suggestion.
/// </summary>
public sealed class SYSAFEN_StrategySpecPreflightValidator
{
    /// <summary>
    /// Trigger types that produce timestamps on their own; the canonicalizer uses the same list to
    /// detect schedule triggers.
    /// </summary>
    public static readonly string[] ScheduleTypes = { "weekday", "date_range", "simple", "schedule" };
    /// <summary>
    /// Fields that belong only to schedule triggers; each one found on a condition trigger is an
    /// error with a fix that removes it.
    /// </summary>
    public static readonly string[] ScheduleFields = { "from_date", "to_date", "times_of_day", "weekday_bitmask", "schedule", "timestamps", "include_weekends", "session_start", "session_end" };
    private static readonly string[] TriggerTypes = { "weekday", "date_range", "simple", "condition", "schedule", "interval" };
    private static readonly string[] Conditions = { "GreaterThan", "LessThan", "GreaterEqualThan", "LessEqualThan", "Equals" };
    /// <summary>
    /// data_source is compared after upper-casing, so lower-case spellings pass.
    /// </summary>
    private static readonly string[] DataSources = { "SPX_MINUTE", "SPX_SECOND", "SPX_EMA", "SPX_SMA", "SPX_FLUCTUATION", "SYSAFEN_EVENT" };

    public SYSAFEN_SpecValidationResult Validate(SYSAFEN_StrategySpecV1 spec)
    {
        var result = new SYSAFEN_SpecValidationResult();

        // The first error wins: later calls leave code, message and details as they are but still
        // add their fix, so one run can yield fixes for many errors while reporting only one.
        void Error(string code, string message, object details, SYSAFEN_SpecFixSuggestion? fix = null)
        {
            if (result.ErrorCode == null)
            {
                result.ErrorCode = code;
                result.ErrorMessage = message;
                result.ErrorDetails = details;
            }
            if (fix != null) result.FixSuggestions.Add(fix);
        }

        void Warn(string code, string message, object details)
        {
            result.Warnings.Add(message);
            result.WarningObjects.Add(new { code, message, details });
        }

        // Reports one error for each missing field; only the first missing field across the whole
        // spec becomes the reported error.
        void Required(SYSAFEN_SpecItem item, string path, params string[] fields)
        {
            foreach (var field in fields.Where(f => !item.Has(f)))
            {
                Error("SPEC_MISSING_FIELD", $"Pflichtfeld '{path}.{field}' fehlt.", new { path, field, key = item.Key });
            }
        }

        // Items without a key are skipped here and left to Required. A repeated key errors once
        // for each extra occurrence, so three items keyed a give two errors, and the set holds a
        // once.
        HashSet<string> Keys(List<SYSAFEN_SpecItem> items, string collection)
        {
            var keys = new HashSet<string>();
            foreach (var key in items.Select(i => i.Key).Where(k => k != null))
            {
                if (!keys.Add(key!)) Error("SPEC_DUPLICATE_KEY", $"Key '{key}' ist in {collection} mehrfach vergeben.", new { collection, key });
            }
            return keys;
        }

        // Strategy
        var strategy = spec.Strategy;
        Required(strategy, "strategy", "key", "name", "symbol");
        DateTime? start = null, end = null;
        // Only the date fields that are present are parsed. An unparseable date leaves its bound
        // null, so the order check below is skipped instead of failing a second time.
        foreach (var field in new[] { "backtest_start_date", "backtest_end_date" }.Where(strategy.Has))
        {
            if (!DateTime.TryParseExact(strategy.Str(field), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                Error("SPEC_INVALID_DATE", $"strategy.{field} muss im Format 'YYYY-MM-DD' sein.", new { field, value = strategy.Str(field) });
            else if (field == "backtest_start_date") start = date;
            else end = date;
        }
        // Equal dates fail as well, because the end must be strictly later than the start.
        if (start != null && end != null && end <= start)
        {
            Error("SPEC_INVALID_DATE", "strategy.backtest_end_date muss nach backtest_start_date liegen.", new { start, end });
        }

        // Leg groups and legs
        var groupKeys = Keys(spec.LegGroups, "leg_groups");
        foreach (var group in spec.LegGroups)
        {
            Required(group, $"leg_groups[{group.Index}]", "key", "name");
            // A group counts as used only when some leg's group_key matches its key exactly; an
            // unused group is only a warning.
            if (!spec.Legs.Any(l => l.Str("group_key") == group.Key))
                Warn("SPEC_LEG_GROUP_WITHOUT_LEGS", $"LegGroup '{group.Key}' hat keine Legs.", new { key = group.Key });
        }

        var legKeys = Keys(spec.Legs, "legs");
        foreach (var leg in spec.Legs)
        {
            var path = $"legs[{leg.Index}]";
            Required(leg, path, "key", "group_key", "execution_type", "option_type", "criterion_name", "criterion_value1");
            // The group is looked up in the key set from Keys, so a leg cannot point at a group
            // that has no key.
            if (leg.Has("group_key") && !groupKeys.Contains(leg.Str("group_key")!))
                Error("SPEC_UNKNOWN_REFERENCE", $"{path}.group_key '{leg.Str("group_key")}' verweist auf keine LegGroup.", new { path, group_key = leg.Str("group_key") });
            if (leg.Has("execution_type") && leg.Str("execution_type") is not ("Buy" or "Sell"))
                Error("SPEC_INVALID_VALUE", $"{path}.execution_type muss 'Buy' oder 'Sell' sein.", new { path, got = leg.Str("execution_type") });
            if (leg.Has("option_type") && leg.Str("option_type") is not ("P" or "C"))
                Error("SPEC_INVALID_VALUE", $"{path}.option_type muss 'P' oder 'C' sein.", new { path, got = leg.Str("option_type") });

            // TryCanonicalize maps a known name or alias to its canonical form and returns null
            // for an unknown name.
            var name = leg.Str("criterion_name");
            var canonical = SYSAFEN_LegCriterionNameCatalog.TryCanonicalize(name);
            // The chain gives one leg at most one of these errors. The not-implemented name
            // (trimmed, case-insensitive) is rejected, an unknown name is rejected, and an alias
            // gets a fix that writes the canonical spelling.
            if (name != null && string.Equals(name.Trim(), SYSAFEN_LegCriterionNameCatalog.NotImplemented, StringComparison.OrdinalIgnoreCase))
                Error("SPEC_CRITERION_NOT_IMPLEMENTED", $"{path}.criterion_name '{name}' ist nicht implementiert.", new { path, got = name, valid = SYSAFEN_LegCriterionNameCatalog.CanonicalNames });
            else if (name != null && canonical == null)
                Error("SPEC_UNKNOWN_CRITERION_NAME", $"{path}.criterion_name '{name}' ist unbekannt.", new { path, got = name, valid = SYSAFEN_LegCriterionNameCatalog.CanonicalNames });
            else if (name != null && canonical != name)
                Error("SPEC_CRITERION_NAME_ALIAS", $"{path}.criterion_name '{name}' ist ein Alias von '{canonical}'.", new { path, got = name, canonical },
                    Fix("legs", leg, "criterion_name", JsonValue.Create(canonical), $"legs[{leg.Key}].criterion_name: '{name}' -> '{canonical}'"));

            foreach (var field in new[] { "criterion_value1", "criterion_value2" }.Where(leg.Has))
            {
                var value = leg.Get(field)!.Value;
                // A JSON number passes. A string that Dec can read errors with a fix that writes
                // the number, so "25" becomes 25; any other value errors without a fix.
                if (value.ValueKind == JsonValueKind.Number) continue;
                if (leg.Dec(field) is { } number)
                    Error("SPEC_CRITERION_VALUE_NOT_NUMBER", $"{path}.{field} ist ein String, erwartet ist eine JSON-Zahl.", new { path, field, got = value.GetRawText() },
                        Fix("legs", leg, field, JsonValue.Create(number), $"legs[{leg.Key}].{field}: \"{value.GetString()}\" -> {number.ToString(CultureInfo.InvariantCulture)}"));
                else
                    Error("SPEC_CRITERION_VALUE_NOT_NUMBER", $"{path}.{field} muss eine Zahl sein.", new { path, field, got = value.GetRawText() });
            }

            var dependKey = leg.Str("depend_leg_key");
            // Leg-to-Leg criteria are recognized by the prefix of the canonical name, so their
            // aliases need depend_leg_key too.
            if (canonical != null && canonical.StartsWith("Leg to Leg", StringComparison.Ordinal) && dependKey == null)
                Error("SPEC_LEG_TO_LEG_MISSING_DEPEND_LEG", $"{path}: Leg-to-Leg Kriterien benötigen depend_leg_key.", new { path, key = leg.Key, criterion_name = canonical });
            // A leg may not depend on itself, and the key it depends on must be among the legs'
            // keys.
            if (dependKey != null && (!legKeys.Contains(dependKey) || dependKey == leg.Key))
                Error("SPEC_UNKNOWN_REFERENCE", $"{path}.depend_leg_key '{dependKey}' verweist auf kein anderes Leg.", new { path, depend_leg_key = dependKey });
        }

        // Indicators
        var indicatorKeys = Keys(spec.Indicators, "indicators");
        foreach (var indicator in spec.Indicators)
        {
            var path = $"indicators[{indicator.Index}]";
            Required(indicator, path, "key", "kind");
            // A missing name is repaired from the key, so an indicator keyed x gets the name x;
            // without a key there is nothing to derive from, and no error for the name is raised.
            if (!indicator.Has("name") && indicator.Key != null)
                Error("SPEC_MISSING_FIELD", $"Pflichtfeld '{path}.name' fehlt.", new { path, field = "name", key = indicator.Key },
                    Fix("indicators", indicator, "name", JsonValue.Create(indicator.Key), $"indicators[{indicator.Key}].name aus key abgeleitet"));

            // A null kind matches no case, because { } kind only matches non-null values; the
            // missing kind was already reported by Required.
            switch (indicator.Str("kind"))
            {
                case "data":
                    if (!DataSources.Contains((indicator.Str("data_source") ?? "").ToUpperInvariant()))
                        Error("SPEC_INVALID_DATA_SOURCE", $"{path}.data_source '{indicator.Str("data_source")}' ist ungültig.", new { path, got = indicator.Str("data_source"), valid = DataSources });
                    break;
                case "dsl":
                    if (indicator.Get("dsl_json") is not { } dsl)
                    {
                        Error("SPEC_MISSING_FIELD", $"Pflichtfeld '{path}.dsl_json' fehlt.", new { path, field = "dsl_json" });
                        break;
                    }
                    // dsl_json may be given either as a JSON string or as an inline object; both
                    // become the text that the DSL parser takes.
                    var dslText = dsl.ValueKind == JsonValueKind.String ? dsl.GetString()! : dsl.GetRawText();
                    if (SYSAFEN_TriggerTools.TryDetectUnsupportedDebugValueSeriesJson(dslText))
                    {
                        Error("DSL_DEBUGVALUESERIES_NOT_SUPPORTED", SYSAFEN_TriggerTools.DebugValueSeriesNotSupported, new { path, key = indicator.Key });
                        // An unsupported debug value series stops the check here, so the DSL is
                        // not also parsed and reported as invalid.
                        break;
                    }
                    try
                    {
                        // The DSL is parsed only to surface format errors; the parsed result is
                        // discarded.
                        SYSAFEN_DslSpec.ParseFromConfigJson(dslText);
                    }
                    catch (Exception ex) when (ex is FormatException or JsonException)
                    {
                        Error("SPEC_DSL_INVALID", $"{path}.dsl_json ist keine gültige DSL Spec: {ex.Message}", new { path, key = indicator.Key, error = ex.Message });
                    }
                    break;
                case { } kind:
                    Error("SPEC_INVALID_VALUE", $"{path}.kind '{kind}' ist ungültig (erlaubt: data, dsl).", new { path, got = kind });
                    break;
            }
            // The warning needs a trigger whose indicator_key matches exactly; triggers that only
            // use this indicator as dependent_indicator_key do not count.
            if (indicator.Key != null && !spec.Triggers.Any(t => t.Str("indicator_key") == indicator.Key))
                Warn("SPEC_INDICATOR_WITHOUT_TRIGGER", $"Indikator '{indicator.Key}' hat keinen Trigger (erzeugt keine Timestamps).", new { key = indicator.Key });
        }

        // Triggers
        Keys(spec.Triggers, "triggers");
        foreach (var trigger in spec.Triggers)
        {
            var path = $"triggers[{trigger.Index}]";
            Required(trigger, path, "key", "type", "indicator_key");
            var type = trigger.Str("type");
            if (type != null && !TriggerTypes.Contains(type))
                Error("SPEC_INVALID_VALUE", $"{path}.type '{type}' ist ungültig.", new { path, got = type, valid = TriggerTypes });
            // Both keys are checked against the indicator key set. A key that is present but
            // unknown errors here; a missing one is left to Required or to the condition check.
            foreach (var field in new[] { "indicator_key", "dependent_indicator_key" }.Where(f => trigger.Has(f) && !indicatorKeys.Contains(trigger.Str(f)!)))
                Error("SPEC_UNKNOWN_REFERENCE", $"{path}.{field} '{trigger.Str(field)}' verweist auf keinen Indikator.", new { path, field, key = trigger.Str(field) });

            var fireType = trigger.Int("fire_type");
            if (type == "condition")
            {
                ValidateCondition(trigger, path, Error);
                // A missing fire_type is accepted; only a present value other than 1 is an error,
                // and its fix sets 1.
                if (fireType is not (null or 1))
                    Error("SPEC_CONDITION_FIRE_TYPE", $"{path}: Condition-Trigger brauchen fire_type=1 (MUST).", new { path, fire_type = fireType },
                        Fix("triggers", trigger, "fire_type", JsonValue.Create(1), $"triggers[{trigger.Key}].fire_type: {fireType} -> 1 (MUST)"));
            }
            else if (type != null && ScheduleTypes.Contains(type))
            {
                ValidateSchedule(trigger, type, path, strategy, Error);
                // The same rule for schedules with fire_type 3: a missing value passes, and any
                // other present value gets a fix that sets 3.
                if (fireType is not (null or 3))
                    Error("SPEC_SCHEDULE_FIRE_TYPE", $"{path}: Zeitplan-Trigger brauchen fire_type=3 (CAN).", new { path, fire_type = fireType },
                        Fix("triggers", trigger, "fire_type", JsonValue.Create(3), $"triggers[{trigger.Key}].fire_type: {fireType} -> 3 (CAN)"));
            }
            else if (type == "interval" && !(trigger.Int("interval_minutes") > 0))
            {
                // A missing or non-integer interval_minutes makes the comparison with 0 false, so
                // it fails the same way as 0 or a negative value.
                Error("SPEC_INVALID_VALUE", $"{path}.interval_minutes muss > 0 sein.", new { path });
            }

            // Only schedules that fire at given times count as point schedules. use_floating on an
            // every_minute schedule, an interval or a condition trigger errors with a fix that
            // removes the field.
            var pointSchedule = type is "weekday" or "date_range" or "simple" || (type == "schedule" && trigger.Str("schedule") == "weekday_at_times");
            if (trigger.Bool("use_floating") == true && !pointSchedule)
                Error("SPEC_USE_FLOATING_NOT_ALLOWED", $"{path}: use_floating ist nur für punktuelle Zeitpläne erlaubt (weekday/date_range/simple oder schedule='weekday_at_times').", new { path, type },
                    new SYSAFEN_SpecFixSuggestion { Collection = "triggers", Index = trigger.Index, Field = "use_floating", Remove = true, Action = $"triggers[{trigger.Key}].use_floating entfernt" });
        }

        // Schedule triggers are grouped by indicator_key, and each group of two or more gives one
        // error listing all its trigger keys; triggers without indicator_key are left out.
        foreach (var group in spec.Triggers.Where(t => ScheduleTypes.Contains(t.Str("type") ?? "") && t.Has("indicator_key")).GroupBy(t => t.Str("indicator_key")).Where(g => g.Count() > 1))
        {
            Error("SPEC_MULTIPLE_SCHEDULE_TRIGGERS", $"Indikator '{group.Key}' hat mehr als einen Schedule-Trigger.", new { indicator_key = group.Key, triggers = group.Select(t => t.Key).ToArray() });
        }

        // Interval triggers also count as a time source here, even though they are not in
        // ScheduleTypes.
        if (!spec.Triggers.Any(t => ScheduleTypes.Contains(t.Str("type") ?? "") || t.Str("type") == "interval"))
            Warn("SPEC_NO_SCHEDULE_TRIGGER", "Kein Zeitplan-Trigger: die Strategie erzeugt keine Entry-Zeitpunkte.", new { });

        // The pulse_01 check runs last, so its error is reported only when no earlier error was
        // found.
        ValidatePulse01(spec, Error);
        return result;
    }

    private static void ValidateCondition(SYSAFEN_SpecItem trigger, string path, Action<string, string, object, SYSAFEN_SpecFixSuggestion?> error)
    {
        // A missing condition is read as an empty string, so it is reported as an invalid value
        // rather than a missing field.
        if (!Conditions.Contains(trigger.Str("condition") ?? ""))
            error("SPEC_INVALID_VALUE", $"{path}.condition muss einer von {string.Join(", ", Conditions)} sein.", new { path, got = trigger.Str("condition") }, null);
        if (!trigger.Has("dependent_indicator_key"))
            error("SPEC_MISSING_FIELD", $"Pflichtfeld '{path}.dependent_indicator_key' fehlt (Timestamp-Quelle; self-dependent = eigener indicator_key).", new { path, field = "dependent_indicator_key" }, null);

        var compareToValue = CompareToValue(trigger);
        // With compare_to_value the trigger needs a numeric target, either target_value or value.
        // Without it, indicator_key and dependent_indicator_key must differ.
        if (compareToValue && TargetValue(trigger) == null)
            error("SPEC_MISSING_FIELD", $"{path}: compare_to_value=true erfordert target_value (Zahl).", new { path, field = "target_value" }, null);
        if (!compareToValue && trigger.Has("dependent_indicator_key") && trigger.Str("dependent_indicator_key") == trigger.Str("indicator_key"))
            error("SPEC_INVALID_VALUE", $"{path}: indicator_key und dependent_indicator_key dürfen nur mit compare_to_value=true gleich sein.", new { path }, null);

        // Each schedule field present gives its own error and its own removal fix, so a condition
        // carrying both from_date and to_date gets two fixes.
        foreach (var field in ScheduleFields.Where(trigger.Has))
        {
            error("SPEC_CONDITION_HAS_SCHEDULE_FIELDS", $"{path}: Condition-Trigger dürfen keine Schedule-Felder enthalten ('{field}').", new { path, field },
                new SYSAFEN_SpecFixSuggestion { Collection = "triggers", Index = trigger.Index, Field = field, Remove = true, Action = $"triggers[{trigger.Key}].{field} entfernt (Condition-Trigger)" });
        }
    }

    private static void ValidateSchedule(SYSAFEN_SpecItem trigger, string type, string path, SYSAFEN_SpecItem strategy, Action<string, string, object, SYSAFEN_SpecFixSuggestion?> error)
    {
        void Need(bool ok, string field) { if (!ok) error("SPEC_MISSING_FIELD", $"Pflichtfeld '{path}.{field}' fehlt.", new { path, field }, null); }
        // Each date bound may come from the trigger or fall back to the strategy's backtest range.
        // A trigger from_date together with the strategy's backtest_end_date is therefore enough.
        var hasDates = (trigger.Has("from_date") || strategy.Has("backtest_start_date")) && (trigger.Has("to_date") || strategy.Has("backtest_end_date"));
        switch (type)
        {
            case "weekday":
                Need(hasDates, "from_date/to_date");
                Need(trigger.List("times_of_day").Count > 0, "times_of_day");
                // A missing or non-integer bitmask fails the range pattern as well; 1 to 127
                // allows any non-empty combination of the seven low bits.
                if (!(trigger.Int("weekday_bitmask") is >= 1 and <= 127))
                    error("SPEC_INVALID_VALUE", $"{path}.weekday_bitmask muss zwischen 1 und 127 liegen (So=1, Mo=2 ... Sa=64).", new { path, got = trigger.Str("weekday_bitmask") }, null);
                break;
            case "date_range":
                Need(hasDates, "from_date/to_date");
                Need(trigger.List("times_of_day").Count > 0, "times_of_day");
                break;
            case "simple":
                Need(trigger.List("timestamps").Count > 0, "timestamps");
                break;
            case "schedule":
                var schedule = trigger.Str("schedule");
                // Both schedule forms read the dates only from the strategy, with no fallback to
                // dates on the trigger.
                if (schedule == "every_minute_in_backtest_range")
                    Need(strategy.Has("backtest_start_date") && strategy.Has("backtest_end_date"), "strategy.backtest_start_date/backtest_end_date");
                else if (schedule == "weekday_at_times")
                {
                    Need(strategy.Has("backtest_start_date") && strategy.Has("backtest_end_date"), "strategy.backtest_start_date/backtest_end_date");
                    Need(trigger.List("times_of_day").Count > 0, "times_of_day");
                }
                else
                    error("SPEC_INVALID_VALUE", $"{path}.schedule muss 'every_minute_in_backtest_range' oder 'weekday_at_times' sein.", new { path, got = schedule }, null);
                break;
        }
    }

    /// <summary>
    /// help_dsl: an indicator with expect.series = "pulse_01" is an entry only with a schedule
    /// (every_minute_in_backtest_range, fire_type 3) and a condition (Equals, compare_to_value,
    /// target_value 1, fire_type 1) on its own indicator_key.
    /// </summary>
    private static void ValidatePulse01(SYSAFEN_StrategySpecV1 spec, Action<string, string, object, SYSAFEN_SpecFixSuggestion?> error)
    {
        foreach (var indicator in spec.Indicators.Where(IsPulse01))
        {
            var own = spec.Triggers.Where(t => t.Str("indicator_key") == indicator.Key).ToList();
            // A missing fire_type counts as the required value: 3 for the schedule and 1 for the
            // condition.
            var hasSchedule = own.Any(t => t.Str("type") == "schedule" && t.Str("schedule") == "every_minute_in_backtest_range" && (t.Int("fire_type") ?? 3) == 3);
            // The target is compared as a decimal, so 1 and 1.0 both match, while a missing target
            // gives null and fails.
            var hasCondition = own.Any(t => t.Str("type") == "condition" && t.Str("condition") == "Equals" && CompareToValue(t) && TargetValue(t) == 1m && (t.Int("fire_type") ?? 1) == 1);
            // Each miswired pulse_01 indicator gets one error without a fix, because the missing
            // triggers cannot be made by setting a single field.
            if (!hasSchedule || !hasCondition)
                error("SPEC_PULSE01_MISWIRED", $"pulse_01 Indikator '{indicator.Key}': schedule (every_minute_in_backtest_range, fire_type=3) und condition (Equals, compare_to_value=true, target_value=1, fire_type=1) müssen auf DEMSELBEN indicator_key liegen.",
                    new { indicator_key = indicator.Key, has_schedule = hasSchedule, has_condition = hasCondition }, null);
        }
    }

    /// <summary>
    /// Only a string series equal to pulse_01 counts; any other shape of expect leaves the
    /// indicator unmarked.
    /// </summary>
    public static bool IsPulse01(SYSAFEN_SpecItem indicator) =>
        indicator.Get("expect") is { ValueKind: JsonValueKind.Object } expect && expect.TryGetProperty("series", out var series) && series.ValueKind == JsonValueKind.String && series.GetString() == "pulse_01";

    /// <summary>compare_to_value=true, or its alias compare_to="value".</summary>
    public static bool CompareToValue(SYSAFEN_SpecItem trigger) => trigger.Bool("compare_to_value") ?? trigger.Str("compare_to") == "value";

    /// <summary>target_value, or its alias value.</summary>
    public static decimal? TargetValue(SYSAFEN_SpecItem trigger) => trigger.Dec("target_value") ?? trigger.Dec("value");

    /// <summary>
    /// The index is taken from the item, so the suggestion points at the array position that
    /// auto-repair will edit.
    /// </summary>
    private static SYSAFEN_SpecFixSuggestion Fix(string collection, SYSAFEN_SpecItem item, string field, JsonNode? value, string action) =>
        new() { Collection = collection, Index = item.Index, Field = field, Value = value, Action = action };
}
