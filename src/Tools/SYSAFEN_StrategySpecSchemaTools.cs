/*
 * Publishes the Spec v1 contract for apply_strategy_spec as a read-only MCP tool. The contract is
 * one anonymous object tree that lists, for each section, the required and optional field names,
 * the allowed enum values, the mapping rules and free-text hints. It is serialized afresh to
 * indented JSON on every call. Only the leg criterion names come from outside, from the
 * canonical-name catalog, so that list follows whatever the catalog holds; everything else is
 * literal in the method.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools;

/// <summary>
/// Holds no state and no injected services, so the output depends only on the constant object tree
/// and the catalog.
/// </summary>
[McpServerToolType]
public sealed class SYSAFEN_StrategySpecSchemaTools
{
    /// <summary>
    /// In the weekday bitmask each day is worth 2 to the power of its index, with Sunday as 0, the
    /// same 0=Sun..6=Sat numbering the run-summary weekday filter uses. Masks add up, so Mon to Wed
    /// is 2+4+8=14, Mon to Fri is 2+4+8+16+32=62 and all seven days is 127. Stop-loss and
    /// take-profit are factors, so 1.5 means 150 percent, and '5-8DTE' maps to min_dte_days=5 and
    /// max_dte_days=8. floating_max_duration_ms defaults to 60000, one minute.
    /// </summary>
    [McpServerTool(Name = "get_strategy_spec_schema"), Description("Gibt das serverseitige Schema/Contract für apply_strategy_spec (Spec v1) zurück: Kernfelder, erlaubte Enums, Trigger-Contracts, Weekday-Bitmask Mapping, DSL Wrapper Format.")]
    public Task<string> GetStrategySpecSchema()
    {
        // Enterprise contract: One source of truth.
        // - Keep stable snake_case keys
        // - Provide explicit rules/hints so clients/LLMs can build valid specs deterministically

        var schema = new
        {
            version = "1",
            top_level = new
            {
                required = new[] { "version", "strategy", "leg_groups", "legs", "indicators", "triggers" },
                optional = new[] { "apply_mode", "delete_indicators", "delete_triggers", "delete_leg_groups", "delete_legs", "enterprise_policy" },
                apply_modes = new[] { "merge", "desired_state" }
            },
            strategy = new
            {
                required = new[] { "key", "name", "symbol" },
                optional = new[] { "backtest_start_date", "backtest_end_date", "trade_fee", "use_margin", "margin_value", "scale_contracts_based_on_current_capital", "capital_scaling_mode", "carry_forward_unused_entry_slot_budget", "record_timeseries", "require_exit" },
                date_fields = new { start = "backtest_start_date", end = "backtest_end_date" }
            },
            leg_group = new
            {
                required = new[] { "key", "name" },
                optional = new[] { "quantity", "contracts_factor", "min_dte_days", "max_dte_days", "stop_loss_pct", "take_profit_pct", "stop_loss_use_high", "slippage", "early_exit_time", "early_exit_ms", "dsl_exit_json" },
                dte_mapping_rules = new[]
                {
                    "DTE: '5-8DTE' => min_dte_days=5, max_dte_days=8. 'exakt 5 DTE' => min=max=5.",
                    "StopLoss/TakeProfit: Faktor (1.5=150%), NICHT Prozentpunkte (150)."
                }
            },
            leg = new
            {
                required = new[] { "key", "group_key", "execution_type", "option_type", "criterion_name", "criterion_value1" },
                execution_type = new[] { "Buy", "Sell" },
                option_type = new[] { "P", "C" },
                criterion_name = DalvaRia.Specs.SYSAFEN_LegCriterionNameCatalog.CanonicalNames,
                optional = new[] { "name", "criterion_value2", "highest_in_range", "depend_leg_key", "stop_loss_pct", "take_profit_pct", "stop_loss_use_high", "slippage", "dsl_exit_json" },
                rules = new[]
                {
                    "WICHTIG: criterion_value1/criterion_value2 müssen echte JSON Numbers sein (z.B. -0.2), NICHT Strings (\"-0.2\").",
                    "Server-Canonicalizer kann numerische Strings oft reparieren, aber Clients/LLMs sollten Numbers senden.",
                    "criterion_name muss einer der oben gelisteten kanonischen Werte sein. Der Server normalisiert häufige Aliases (z.B. 'delta', 'premium', 'strike_offset_points'), aber unknown Werte werden hart abgelehnt (damit kein kaputter Name in die DB gelangt).",
                    "Hinweis: 'Percentage (OTM)' ist aktuell nicht implementiert und wird serverseitig abgelehnt."
                }
            },
            indicator = new
            {
                required = new[] { "key", "kind", "name" },
                kind = new[] { "data", "dsl" },
                hints = new[]
                {
                    "ENTERPRISE CONTRACT: Für neu anzulegende Indikatoren ist 'name' Pflicht. Der Server kann fehlende Namen deterministisch aus dem key ableiten, aber Clients sollten name immer senden."
                },
                kind_data = new { required = new[] { "data_source" }, optional = new[] { "ema_field", "sma_field", "accuracy_ms" } },
                kind_dsl = new
                {
                    required = new[] { "dsl_json" },
                    dsl_json_wrapper = "{ dslSpec: { engineVersion:'1', outputType:'Decimal|Bool|Int', expression:{kind:'...'}, persistValuesToDatabase:true, session:{open:'09:30',close:'16:00'} } }",
                    allowed_output_types = new[] { "Decimal", "Bool", "Int" },
                    outputType_rules = new[]
                    {
                        "outputType='Float'",
                        "Graph-Format (nodes/edges/root)",
                        "debugValueSeries (nutze debugOutputs)"
                    }
                }
            },
            trigger = new
            {
                required = new[] { "key", "type", "indicator_key" },
                type = new[] { "weekday", "date_range", "simple", "condition", "schedule", "interval" },
                weekday_bitmask = new
                {
                    sun = 1,
                    mon = 2,
                    tue = 4,
                    wed = 8,
                    thu = 16,
                    fri = 32,
                    sat = 64,
                    examples = new[] { "Mo-Mi = 14", "Mo-Fr = 62", "Alle = 127" }
                },
                hints = new[]
                {
                    "Condition Trigger darf KEINE Schedule-Felder enthalten (from_date/to_date/times_of_day/weekday_bitmask/schedule/...).",
                    "Pro indicator_key ist genau EIN Schedule-Trigger erlaubt (sonst SPEC_MULTIPLE_SCHEDULE_TRIGGERS).",
                    "use_floating ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times')."
                },
                floating = new
                {
                    fields = new[] { "use_floating", "floating_max_duration_minutes", "floating_max_duration_ms", "floating_max_attempts", "floating_attempt_interval_ms" },
                    defaults = new { floating_max_duration_ms = 60000 }
                }
            }
        };

        // The response is built here by hand as { ok = true, schema } and serialized directly with
        // JsonSerializer, rather than through SYSAFEN_ToolResult like the other tools. No naming
        // policy is set, so member names are written exactly as declared, which keeps the
        // snake_case keys unchanged.
        var json = JsonSerializer.Serialize(new { ok = true, schema }, new JsonSerializerOptions { WriteIndented = true });
        // Nothing is awaited here, so Task.FromResult hands back the finished string as a
        // completed task to match the Task<string> signature.
        return Task.FromResult(json);
    }
}
