/*
 * Builds a spec v1 document from the stored rows of one strategy: strategy settings from its
 * config JSON, then leg groups and their legs, then indicators and their triggers. Every entity
 * gets its key through the local Key function, which reads the stored key table, creates and saves
 * a missing key at once, and caches it. Because of that cache, a row referenced from elsewhere (a
 * leg's group, a leg it depends on, a trigger's indicator) resolves to the same key it is exported
 * under. ExportTriggerAsync translates each trigger, and one with no spec form becomes a warning
 * instead of a spec entry. The result is a JSON envelope with ok, strategy_id, spec and warnings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Services;

namespace DalvaRia.Specs;

/// <summary>
/// Exports a strategy as spec v1 that apply_strategy_spec takes back unchanged. Entities without a
/// key get strategy_&lt;id&gt;, leg_group_&lt;id&gt;, leg_&lt;id&gt;, indicator_&lt;id&gt; or trigger_&lt;id&gt;, stored
/// so that later exports and applies use the same keys.
/// </summary>
public sealed class SYSAFEN_StrategySpecExportService
{
    private readonly SYSAFEN_DatabaseService _db;

    public SYSAFEN_StrategySpecExportService(SYSAFEN_DatabaseService db)
    {
        _db = db;
    }

    public async Task<string> ExportAsync(long strategyId)
    {
        var strategy = await _db.GetStrategyByIdAsync(strategyId);
        if (strategy == null)
        {
            // A missing strategy returns the tool error text instead of the export envelope; both
            // are plain strings, so callers tell them apart by content.
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Strategie mit ID {strategyId} nicht gefunden.", new { strategy_id = strategyId });
        }

        // Stored keys are indexed by entity type and row id; ToDictionary throws if the key table
        // holds two entries for the same pair.
        var stored = (await _db.ListSpecKeysAsync(strategyId)).ToDictionary(k => (k.EntityType, k.EntityId), k => k.Key);
        var warnings = new List<string>();
        // Returns the stored key for (kind, id), or builds prefix_id (leg row 42 becomes leg_42),
        // saves it and caches it, so a second request for the same row writes nothing.
        async Task<string> Key(string kind, string prefix, long id)
        {
            if (stored.TryGetValue((kind, id), out var key)) return key;
            key = $"{prefix}_{id}";
            await _db.SetSpecKeyAsync(strategyId, kind, id, key);
            stored[(kind, id)] = key;
            return key;
        }

        // Missing or empty config, or config whose root is not an object, becomes an empty object,
        // so the optional copies below simply find nothing.
        var config = strategy.ConfigJson is { Length: > 0 } cfg ? JsonNode.Parse(cfg) as JsonObject ?? new JsonObject() : new JsonObject();
        var strategyNode = new JsonObject { ["key"] = await Key("strategy", "strategy", strategyId), ["name"] = strategy.Name, ["symbol"] = strategy.OptionSymbol };
        // The config's camelCase backtest dates are renamed to the spec's snake_case fields; the
        // settings copied below keep their names unchanged.
        if (config["backtestStartDate"] is { } start) strategyNode["backtest_start_date"] = start.DeepClone();
        if (config["backtestEndDate"] is { } end) strategyNode["backtest_end_date"] = end.DeepClone();
        foreach (var field in new[] { "trade_fee", "use_margin", "margin_value", "record_timeseries", "scale_contracts_based_on_current_capital", "capital_scaling_mode", "carry_forward_unused_entry_slot_budget", "require_exit" })
        {
            // The value still belongs to the parsed config tree, and a node can have only one
            // parent, so it is cloned before it is attached.
            if (config[field] is { } value) strategyNode[field] = value.DeepClone();
        }

        var legGroups = new JsonArray();
        var legs = new JsonArray();
        var legRows = new List<SYSAFEN_LegRow>();
        foreach (var group in await _db.ListLegGroupsAsync(strategyId))
        {
            // Compact drops the null columns, so an unset stop loss, DTE bound or DSL exit is
            // absent from the group instead of null.
            legGroups.Add(Compact(new JsonObject
            {
                ["key"] = await Key("leg_groups", "leg_group", group.Id), ["name"] = group.Name, ["quantity"] = group.Quantity,
                ["contracts_factor"] = group.ContractsFactor, ["min_dte_days"] = group.MinDteDays, ["max_dte_days"] = group.MaxDteDays,
                ["stop_loss_pct"] = group.StopLossPct, ["take_profit_pct"] = group.TakeProfitPct, ["stop_loss_use_high"] = group.StopLossUseHigh,
                ["early_exit_ms"] = group.EarlyExitMs, ["slippage"] = group.Slippage, ["dsl_exit_json"] = group.DslExitJson
            }));
            // Legs are gathered group by group and written after all groups, so the legs array
            // follows the order of the groups.
            legRows.AddRange(await _db.ListLegsAsync(group.Id));
        }
        foreach (var leg in legRows)
        {
            legs.Add(Compact(new JsonObject
            {
                ["key"] = await Key("legs", "leg", leg.Id), ["group_key"] = await Key("leg_groups", "leg_group", leg.LegGroupId),
                ["execution_type"] = leg.ExecutionType, ["option_type"] = leg.OptionType, ["criterion_name"] = leg.CriterionName,
                ["criterion_value1"] = leg.CriterionValue1, ["criterion_value2"] = leg.CriterionValue2, ["highest_in_range"] = leg.HighestInRange,
                ["depend_leg_key"] = leg.DependLegId is { } depend ? await Key("legs", "leg", depend) : null,
                ["stop_loss_pct"] = leg.StopLossPct, ["take_profit_pct"] = leg.TakeProfitPct, ["stop_loss_use_high"] = leg.StopLossUseHigh,
                ["slippage"] = leg.Slippage, ["dsl_exit_json"] = leg.DslExitJson
            }));
        }

        var indicators = new JsonArray();
        var triggers = new JsonArray();
        var triggerRows = new List<TriggerInfo>();
        foreach (var indicator in await _db.ListIndicatorsAsync(strategyId))
        {
            var node = new JsonObject { ["key"] = await Key("indicators", "indicator", indicator.Id), ["name"] = indicator.Name, ["accuracy_ms"] = indicator.AccuracyMs };
            var indicatorConfig = JsonNode.Parse(indicator.ConfigJson is { Length: > 0 } c ? c : "{}")!.AsObject();
            // Only the type name SYSAFEN_DslIndicator makes a DSL indicator; every other type is
            // exported as kind data.
            if (indicator.Type == "SYSAFEN_DslIndicator")
            {
                node["kind"] = "dsl";
                // The freshly parsed config object has no parent yet, so it is attached as
                // dsl_json without a clone.
                node["dsl_json"] = indicatorConfig;
            }
            else
            {
                node["kind"] = "data";
                // Data indicator config fields are spread flat onto the node after key, name,
                // accuracy_ms and kind are set; each one is cloned because it still belongs to
                // indicatorConfig.
                foreach (var (name, value) in indicatorConfig) node[name] = value?.DeepClone();
            }
            indicators.Add(node);
            triggerRows.AddRange(await _db.ListTriggersAsync(indicator.Id));
        }
        foreach (var trigger in triggerRows)
        {
            // The key prefix follows the kind: indicators get indicator_<id> and triggers get
            // trigger_<id>, which are the only two kinds ExportTriggerAsync requests.
            var node = await ExportTriggerAsync(trigger, (kind, id) => Key(kind, kind == "indicators" ? "indicator" : "trigger", id));
            if (node == null)
                warnings.Add($"Trigger {trigger.Id} ({trigger.TriggerType}) hat keine Spec-Form und wurde nicht exportiert.");
            else
                triggers.Add(node);
        }

        var spec = new JsonObject
        {
            ["version"] = "1",
            ["apply_mode"] = "merge",
            ["strategy"] = strategyNode,
            ["leg_groups"] = legGroups,
            ["legs"] = legs,
            ["indicators"] = indicators,
            ["triggers"] = triggers
        };
        // Each warning string becomes a JsonNode through the implicit conversion, and the whole
        // envelope is written indented.
        return new JsonObject { ["ok"] = true, ["strategy_id"] = strategyId, ["spec"] = spec, ["warnings"] = new JsonArray(warnings.Select(w => (JsonNode)w!).ToArray()) }
            .ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>The spec form of a UniversalTrigger as the create_*_trigger tools store it; null for any other.</summary>
    private static async Task<JsonObject?> ExportTriggerAsync(TriggerInfo trigger, Func<string, long, Task<string>> key)
    {
        JsonObject root, main;
        try
        {
            // The stored trigger is a wrapper whose mainTriggerJson field holds the inner trigger
            // as a JSON string, which is why a second parse is needed.
            root = JsonNode.Parse(trigger.TriggerJson)!.AsObject();
            main = JsonNode.Parse((string)root["mainTriggerJson"]!)!.AsObject();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException or FormatException)
        {
            // Malformed JSON, a missing mainTriggerJson or a wrongly typed value makes the trigger
            // unexportable, which becomes a warning rather than a failed export.
            return null;
        }

        var node = new JsonObject
        {
            ["key"] = await key("triggers", trigger.Id),
            ["name"] = trigger.TriggerName,
            ["indicator_key"] = await key("indicators", trigger.IndicatorId),
            ["fire_type"] = root["fireType"]?.DeepClone()
        };
        // Used by the weekday, date_range and simple cases: it copies the closest-match settings,
        // and copies the floating retry fields only when useFloating is true, so a non-floating
        // trigger exports no floating_* fields.
        void Floating()
        {
            node["use_closest"] = root["useClosest"]?.DeepClone();
            node["allowed_time_span_ms"] = root["allowedTimeSpanMs"]?.DeepClone();
            if ((bool?)root["useFloating"] != true) return;
            node["use_floating"] = true;
            node["floating_attempt_interval_ms"] = root["attemptIntervalMs"]?.DeepClone();
            node["floating_max_attempts"] = root["maxAttempts"]?.DeepClone();
            // Milliseconds become whole minutes by integer division: 5400000 gives 90 and 90000
            // gives 1; a missing maxDurationMs yields null, which Compact later drops.
            node["floating_max_duration_minutes"] = root["maxDurationMs"] is { } ms ? (int)ms / 60000 : null;
        }

        // The guarded SYSAFEN_IntervalTrigger case has to stay ahead of the plain one, because the
        // plain case also matches every interval trigger.
        switch ((string?)root["mainTriggerType"])
        {
            case "SYSAFEN_WeekDayTrigger":
                node["type"] = "weekday";
                node["from_date"] = main["fromDate"]?.DeepClone();
                node["to_date"] = main["toDate"]?.DeepClone();
                node["weekday_bitmask"] = main["weekdays"]?.DeepClone();
                node["times_of_day"] = main["times"]?.DeepClone();
                Floating();
                break;
            case "SYSAFEN_DateRangeTrigger":
                node["type"] = "date_range";
                node["from_date"] = main["fromDate"]?.DeepClone();
                node["to_date"] = main["toDate"]?.DeepClone();
                node["times_of_day"] = main["times"]?.DeepClone();
                Floating();
                break;
            case "SYSAFEN_Trigger":
                node["type"] = "simple";
                node["timestamps"] = main["timestamps"]?.DeepClone();
                Floating();
                break;
            case "SYSAFEN_DependentTrigger":
                node["type"] = "condition";
                node["condition"] = main["condition"]?.DeepClone();
                // The dependent indicator's row id is turned into its spec key, so the condition
                // points at the key that indicator is exported under.
                node["dependent_indicator_key"] = await key("indicators", (long)main["dependentIndicatorId"]!);
                node["interval_ms"] = main["intervalMs"]?.DeepClone();
                // Only compareTo "value" adds compare_to_value and target_value; any other
                // compareTo exports a condition without them.
                if ((string?)main["compareTo"] == "value")
                {
                    node["compare_to_value"] = true;
                    node["target_value"] = main["value"]?.DeepClone();
                }
                break;
            // An interval around a date-time range is exported in the compact
            // every_minute_in_backtest_range form instead of as a raw interval.
            case "SYSAFEN_IntervalTrigger" when (string?)main["mainTriggerType"] == "SYSAFEN_DateTimeRangeTrigger":
                var range = JsonNode.Parse((string)main["mainTriggerJson"]!)!;
                node["type"] = "schedule";
                node["schedule"] = "every_minute_in_backtest_range";
                // intervalMs 300000 becomes min_gap_minutes 5; integer division drops any leftover
                // seconds.
                node["min_gap_minutes"] = (int)main["intervalMs"]! / 60000;
                node["max_hits_per_day"] = main["maxHits"]?.DeepClone();
                // In a text laid out as yyyy-MM-ddTHH:mm:ss, characters 11 to 15 are the HH:mm
                // part, which becomes the session bound.
                node["session_start"] = ((string)range["fromDateTime"]!)[11..16];
                node["session_end"] = ((string)range["toDateTime"]!)[11..16];
                break;
            case "SYSAFEN_IntervalTrigger":
                node["type"] = "interval";
                node["interval_minutes"] = (int)main["intervalMs"]! / 60000;
                node["max_hits_per_day"] = main["maxHits"]?.DeepClone();
                node["inner_trigger_type"] = main["mainTriggerType"]?.DeepClone();
                // For a general interval, the inner trigger's type and JSON are copied unchanged
                // rather than translated.
                node["inner_trigger_json"] = main["mainTriggerJson"]?.DeepClone();
                break;
            default:
                // Any other inner type has no spec form, and the null result makes ExportAsync
                // record a warning for this trigger.
                return null;
        }
        return Compact(node);
    }

    /// <summary>Drops null fields, so the export names only what is set.</summary>
    private static JsonObject Compact(JsonObject node)
    {
        // The names are copied into a list first, because the object cannot be changed while it is
        // being enumerated.
        foreach (var name in node.Where(p => p.Value == null).Select(p => p.Key).ToList())
        {
            node.Remove(name);
        }
        return node;
    }
}
