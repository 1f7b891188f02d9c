using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Specs.Validation;

namespace DalvaRia.Specs;

/// <summary>
/// Rewrites of a spec that keep the strategy's meaning but remove indicators that only carry a
/// schedule or a constant gate (help_overview, help_dsl). Each pass is true only when it changed
/// something.
/// </summary>
public static class SYSAFEN_StrategySpecCanonicalizer
{
    /// <summary>
    /// "Wenn der Bedingungs-Indikator existiert, setze den Zeitplan-Trigger direkt auf ihn": an
    /// indicator H whose only trigger is a schedule, and whose only use is as timestamp source of
    /// value-compare conditions on one other indicator C that has no schedule, is folded into C:
    /// the schedule moves to C, the conditions become self-dependent, H is dropped.
    /// </summary>
    public static bool TryCanonicalizeRedundantScheduleHosts(string json, out string canonicalJson, out List<string> actions)
    {
        var root = JsonNode.Parse(json)!.AsObject();
        actions = new List<string>();
        var (indicators, triggers) = (root["indicators"]!.AsArray(), root["triggers"]!.AsArray());

        foreach (var host in indicators.OfType<JsonObject>().ToList())
        {
            var hostKey = Str(host, "key");
            var hostTriggers = triggers.OfType<JsonObject>().Where(t => Str(t, "indicator_key") == hostKey).ToList();
            var dependents = triggers.OfType<JsonObject>().Where(t => Str(t, "dependent_indicator_key") == hostKey && Str(t, "indicator_key") != hostKey).ToList();
            var targets = dependents.Select(t => Str(t, "indicator_key")).Distinct().ToList();
            if (hostKey == null || Protected(root, host) || hostTriggers.Count != 1 || !IsSchedule(hostTriggers[0])
                || dependents.Count == 0 || targets.Count != 1 || dependents.Any(t => Str(t, "type") != "condition" || !CompareToValue(t)))
            {
                continue;
            }
            var targetKey = targets[0]!;
            if (triggers.OfType<JsonObject>().Any(t => Str(t, "indicator_key") == targetKey && IsSchedule(t)))
            {
                continue;
            }

            hostTriggers[0]["indicator_key"] = targetKey;
            foreach (var condition in dependents)
            {
                condition["dependent_indicator_key"] = targetKey;
            }
            indicators.Remove(host);
            actions.Add($"schedule_host_folded: Indikator '{hostKey}' entfernt; Schedule-Trigger '{Str(hostTriggers[0], "key")}' auf '{targetKey}' verschoben, Condition self-dependent.");
        }

        canonicalJson = root.ToJsonString();
        return actions.Count > 0;
    }

    /// <summary>
    /// help_dsl: a condition must not sit on a separate "Master Gate" or "Host" indicator. A DSL
    /// indicator G whose expression is a constant, and whose condition compares that constant with
    /// the value of another indicator X, stands for X: the condition moves to X as a compare to
    /// the constant (operator mirrored), G's schedule moves to X unless X has one, G is dropped.
    /// </summary>
    public static bool TryCanonicalizeRedundantGateIndicators(string json, out string canonicalJson, out List<string> actions)
    {
        var root = JsonNode.Parse(json)!.AsObject();
        actions = new List<string>();
        var (indicators, triggers) = (root["indicators"]!.AsArray(), root["triggers"]!.AsArray());

        foreach (var gate in indicators.OfType<JsonObject>().ToList())
        {
            var gateKey = Str(gate, "key");
            var gateTriggers = triggers.OfType<JsonObject>().Where(t => Str(t, "indicator_key") == gateKey).ToList();
            var conditions = gateTriggers.Where(t => Str(t, "type") == "condition").ToList();
            var standsFor = conditions.Count == 1 ? Str(conditions[0], "dependent_indicator_key") : null;
            if (gateKey == null || Protected(root, gate) || ConstantValue(gate) is not { } constant || conditions.Count != 1
                || standsFor == null || standsFor == gateKey || CompareToValue(conditions[0])
                || gateTriggers.Any(t => t != conditions[0] && !IsSchedule(t))
                || triggers.OfType<JsonObject>().Any(t => Str(t, "dependent_indicator_key") == gateKey && Str(t, "indicator_key") != gateKey))
            {
                continue;
            }

            var condition = conditions[0];
            var op = Str(condition, "condition");
            condition["indicator_key"] = standsFor;
            condition["compare_to_value"] = true;
            condition["target_value"] = constant;
            condition["condition"] = op switch
            {
                "GreaterThan" => "LessThan",
                "LessThan" => "GreaterThan",
                "GreaterEqualThan" => "LessEqualThan",
                "LessEqualThan" => "GreaterEqualThan",
                _ => op
            };
            var targetHasSchedule = triggers.OfType<JsonObject>().Any(t => Str(t, "indicator_key") == standsFor && IsSchedule(t));
            foreach (var schedule in gateTriggers.Where(IsSchedule))
            {
                if (targetHasSchedule)
                    triggers.Remove(schedule);
                else
                    schedule["indicator_key"] = standsFor;
            }
            indicators.Remove(gate);
            actions.Add($"gate_indicator_folded: Konstanter Gate-Indikator '{gateKey}' entfernt; Condition '{Str(condition, "key")}' liegt jetzt auf '{standsFor}' (Vergleich gegen {constant}).");
        }

        canonicalJson = root.ToJsonString();
        return actions.Count > 0;
    }

    private static string? Str(JsonObject obj, string name) =>
        obj[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool IsSchedule(JsonObject trigger) =>
        SYSAFEN_StrategySpecPreflightValidator.ScheduleTypes.Contains(Str(trigger, "type") ?? "");

    private static bool CompareToValue(JsonObject trigger) =>
        SYSAFEN_StrategySpecPreflightValidator.CompareToValue(new SYSAFEN_SpecItem(JsonSerializer.SerializeToElement(trigger), 0));

    /// <summary>Indicators named in a delete list, or pulse_01 indicators, are left as they are.</summary>
    private static bool Protected(JsonObject root, JsonObject indicator) =>
        (root["delete_indicators"] as JsonArray)?.Any(k => k?.GetValue<string>() == Str(indicator, "key")) == true
        || SYSAFEN_StrategySpecPreflightValidator.IsPulse01(new SYSAFEN_SpecItem(JsonSerializer.SerializeToElement(indicator), 0));

    /// <summary>The number of a DSL indicator whose expression is a numeric const; else null.</summary>
    private static decimal? ConstantValue(JsonObject indicator)
    {
        if (Str(indicator, "kind") != "dsl" || indicator["dsl_json"] is not { } dsl) return null;
        try
        {
            var spec = BestBackTester.SYSAFEN_DslSpec.ParseFromConfigJson(dsl is JsonValue v && v.TryGetValue<string>(out var s) ? s : dsl.ToJsonString());
            return spec.Expression is BestBackTester.SYSAFEN_DslConstantExpression c ? c.Value : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
