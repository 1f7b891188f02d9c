/*
 * Runs the strategy-spec pipeline piece by piece: JSON text goes through
 * SYSAFEN_StrategySpecParser, the parsed spec through the preflight validator, validation results
 * through auto-repair, and raw JSON through two canonicalizer passes. Most tests start from the
 * base spec built by SpecJobTests.Spec, change one field through a lambda, and read back the error
 * code and fix suggestions the validator returns. Parser and validator are single static instances
 * that every test reuses.
 */
using System.Text.Json.Nodes;
using DalvaRia.Specs;
using DalvaRia.Specs.Validation;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>The parser, validator, auto-repair and canonicalizer rules of the strategy spec.</summary>
public sealed class SpecRuleTests
{
    private static readonly SYSAFEN_StrategySpecParser Parser = new();
    private static readonly SYSAFEN_StrategySpecPreflightValidator Validator = new();

    /// <summary>
    /// Puts the parser's code and message into the failure text, so a broken setup fails here with
    /// its reason instead of later on a null spec.
    /// </summary>
    private static SYSAFEN_StrategySpecV1 Parse(JsonObject spec)
    {
        Assert.True(Parser.TryParseV1(spec.ToJsonString(), out var parsed, out var code, out var message, out _), code + " " + message);
        return parsed!;
    }

    /// <summary>
    /// The change is applied to the JSON object before parsing, so both the parser and the
    /// validator see it.
    /// </summary>
    private static SYSAFEN_SpecValidationResult Validate(Action<JsonObject> change)
    {
        var spec = SpecJobTests.Spec("rules");
        change(spec);
        return Validator.Validate(Parse(spec));
    }

    private static JsonArray Triggers(JsonObject spec) => spec["triggers"]!.AsArray();

    /// <summary>
    /// Each row breaks the envelope once: version "2", no triggers array, apply_mode "replace",
    /// leg_groups as an object, a number inside delete_legs, and truncated JSON. Bad syntax comes
    /// back as a code, not as an exception.
    /// </summary>
    [Theory]
    [InlineData("""{"version":"2","strategy":{},"leg_groups":[],"legs":[],"indicators":[],"triggers":[]}""", "SPEC_VERSION_UNSUPPORTED")]
    [InlineData("""{"version":"1","strategy":{},"leg_groups":[],"legs":[],"indicators":[]}""", "SPEC_MISSING_FIELD")]
    [InlineData("""{"version":"1","apply_mode":"replace","strategy":{},"leg_groups":[],"legs":[],"indicators":[],"triggers":[]}""", "SPEC_INVALID_APPLY_MODE")]
    [InlineData("""{"version":"1","strategy":{},"leg_groups":{},"legs":[],"indicators":[],"triggers":[]}""", "SPEC_INVALID_TYPE")]
    [InlineData("""{"version":"1","strategy":{},"leg_groups":[],"legs":[],"indicators":[],"triggers":[],"delete_legs":[1]}""", "SPEC_INVALID_TYPE")]
    [InlineData("""{"version":1,""", "SPEC_JSON_INVALID")]
    public void Parser_refuses_what_it_cannot_take(string json, string expectedCode)
    {
        Assert.False(Parser.TryParseV1(json, out _, out var code, out _, out _));
        Assert.Equal(expectedCode, code);
    }

    /// <summary>
    /// Each breakage is one change to the base spec. Giving the second leg the key "short" collides
    /// with a key already there, and removing its depend_leg_key raises the leg-to-leg code, so
    /// that leg uses a leg-to-leg criterion. An empty debugValueSeries array is enough to be
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("strategy_symbol", "SPEC_MISSING_FIELD")]
    [InlineData("duplicate_leg_key", "SPEC_DUPLICATE_KEY")]
    [InlineData("unknown_group", "SPEC_UNKNOWN_REFERENCE")]
    [InlineData("unknown_depend_leg", "SPEC_UNKNOWN_REFERENCE")]
    [InlineData("leg_to_leg_without_depend", "SPEC_LEG_TO_LEG_MISSING_DEPEND_LEG")]
    [InlineData("unknown_dependent_indicator", "SPEC_UNKNOWN_REFERENCE")]
    [InlineData("bad_dsl", "SPEC_DSL_INVALID")]
    [InlineData("debug_value_series", "DSL_DEBUGVALUESERIES_NOT_SUPPORTED")]
    [InlineData("bad_dates", "SPEC_INVALID_DATE")]
    public void Required_fields_keys_and_references_are_checked(string breakage, string expectedCode)
    {
        var result = Validate(spec =>
        {
            switch (breakage)
            {
                case "strategy_symbol": spec["strategy"]!.AsObject().Remove("symbol"); break;
                case "duplicate_leg_key": spec["legs"]![1]!["key"] = "short"; break;
                case "unknown_group": spec["legs"]![0]!["group_key"] = "nope"; break;
                case "unknown_depend_leg": spec["legs"]![1]!["depend_leg_key"] = "nope"; break;
                case "leg_to_leg_without_depend": spec["legs"]![1]!.AsObject().Remove("depend_leg_key"); break;
                case "unknown_dependent_indicator": Triggers(spec)[1]!["dependent_indicator_key"] = "nope"; break;
                case "bad_dsl": spec["indicators"]![0]!["dsl_json"] = JsonNode.Parse("""{"expression":{"kind":"nope"}}"""); break;
                case "debug_value_series": spec["indicators"]![0]!["dsl_json"]!["dslSpec"]!["debugValueSeries"] = new JsonArray(); break;
                case "bad_dates": spec["strategy"]!["backtest_end_date"] = "2022-01-01"; break;
            }
        });
        // These errors come with no fix suggestions, so auto-repair has nothing to apply for them.
        Assert.Equal(expectedCode, result.ErrorCode);
        Assert.Empty(result.FixSuggestions);
    }

    [Fact]
    public void Schedule_triggers_are_one_per_indicator_and_can_fire()
    {
        // The base spec already schedules "gap" through its first trigger, so a second schedule
        // trigger on the same indicator is refused.
        var twoSchedules = Validate(spec => Triggers(spec).Add(JsonNode.Parse("""{"key":"t2","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"gap"}""")));
        Assert.Equal("SPEC_MULTIPLE_SCHEDULE_TRIGGERS", twoSchedules.ErrorCode);

        // Fire type 1 on the schedule trigger is refused, and the single suggested fix sets it to
        // 3.
        var mustSchedule = Validate(spec => Triggers(spec)[0]!["fire_type"] = 1);
        Assert.Equal("SPEC_SCHEDULE_FIRE_TYPE", mustSchedule.ErrorCode);
        Assert.Equal(3, (int)Assert.Single(mustSchedule.FixSuggestions).Value!);

        // An every_minute_in_backtest_range schedule refuses use_floating, while the same flag on
        // the base spec's own schedule trigger passes.
        var floatingRange = Validate(spec =>
        {
            Triggers(spec)[0] = JsonNode.Parse("""{"key":"entry","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"gap","use_floating":true}""");
        });
        Assert.Equal("SPEC_USE_FLOATING_NOT_ALLOWED", floatingRange.ErrorCode);
        Assert.True(Validate(spec => Triggers(spec)[0]!["use_floating"] = true).IsOk);

        // The seven weekday bits sum to 127 (1+2+4+8+16+32+64), so 128 sets a bit that no day
        // owns.
        Assert.Equal("SPEC_INVALID_VALUE", Validate(spec => Triggers(spec)[0]!["weekday_bitmask"] = 128).ErrorCode);
    }

    [Fact]
    public void Condition_triggers_carry_no_schedule_fields_and_must_fire()
    {
        // One violation brings one suggestion per offending field: remove times_of_day, and set
        // fire_type back to 1.
        var withSchedule = Validate(spec => { Triggers(spec)[1]!["times_of_day"] = "10:00"; Triggers(spec)[1]!["fire_type"] = 3; });
        Assert.Equal("SPEC_CONDITION_HAS_SCHEDULE_FIELDS", withSchedule.ErrorCode);
        Assert.Contains(withSchedule.FixSuggestions, f => f.Field == "times_of_day" && f.Remove);
        Assert.Contains(withSchedule.FixSuggestions, f => f.Field == "fire_type" && (int)f.Value! == 1);

        // target_value is required. Dropping compare_to_value passes once compare_to is "value",
        // and fails with SPEC_INVALID_VALUE when neither is present.
        Assert.Equal("SPEC_MISSING_FIELD", Validate(spec => Triggers(spec)[1]!.AsObject().Remove("target_value")).ErrorCode);
        Assert.True(Validate(spec => { Triggers(spec)[1]!.AsObject().Remove("compare_to_value"); Triggers(spec)[1]!["compare_to"] = "value"; }).IsOk);
        Assert.Equal("SPEC_INVALID_VALUE", Validate(spec => Triggers(spec)[1]!.AsObject().Remove("compare_to_value")).ErrorCode);
    }

    /// <summary>
    /// An alias comes back with one suggestion holding the canonical name. "Percentage (OTM)" and
    /// "Gamma" get none, so null is expected. SingleOrDefault also fails the test if more than one
    /// suggestion appears.
    /// </summary>
    [Theory]
    [InlineData("delta", "SPEC_CRITERION_NAME_ALIAS", "Delta")]
    [InlineData("strike_offset_points", "SPEC_CRITERION_NAME_ALIAS", "Strike Offset")]
    [InlineData("premium", "SPEC_CRITERION_NAME_ALIAS", "Premium Range")]
    [InlineData("Percentage (OTM)", "SPEC_CRITERION_NOT_IMPLEMENTED", null)]
    [InlineData("Gamma", "SPEC_UNKNOWN_CRITERION_NAME", null)]
    public void Criterion_names_map_aliases_and_refuse_the_rest(string name, string expectedCode, string? canonical)
    {
        var result = Validate(spec => spec["legs"]![0]!["criterion_name"] = name);
        Assert.Equal(expectedCode, result.ErrorCode);
        Assert.Equal(canonical, result.FixSuggestions.SingleOrDefault()?.Value?.GetValue<string>());
    }

    [Fact]
    public void Repair_applies_every_fix_and_leaves_a_valid_spec()
    {
        // Four repairable problems at once: an alias criterion name, a criterion value given as
        // the string "0.12", an indicator with no name, and fire type 3 on the condition trigger.
        // The action count below is one per problem.
        var spec = SpecJobTests.Spec("repair");
        spec["legs"]![0]!["criterion_name"] = "delta";
        spec["legs"]![0]!["criterion_value1"] = "0.12";
        spec["indicators"]![0]!.AsObject().Remove("name");
        Triggers(spec)[1]!["fire_type"] = 3;
        var parsed = Parse(spec);
        var validation = Validator.Validate(parsed);

        Assert.True(SYSAFEN_StrategySpecAutoRepair.TryApplyFixSuggestions(parsed, validation, out var json, out var actions));
        Assert.Equal(4, actions.Count);
        // The repaired JSON is parsed again, so the checks cover the serialized output: the string
        // has become the decimal 0.12, and the name is now "gap".
        var repaired = Parse(JsonNode.Parse(json)!.AsObject());
        Assert.True(Validator.Validate(repaired).IsOk);
        Assert.Equal(0.12m, repaired.Legs[0].Dec("criterion_value1"));
        Assert.Equal("gap", repaired.Indicators[0].Str("name"));

        // A spec that already validates has nothing to repair, and the call returns false.
        Assert.False(SYSAFEN_StrategySpecAutoRepair.TryApplyFixSuggestions(repaired, Validator.Validate(repaired), out _, out _));
    }

    [Fact]
    public void Pulse01_needs_schedule_and_condition_on_its_own_key()
    {
        // A constant DSL indicator that declares pulse_01 as its expected series.
        var pulse = """{"key":"pulse","kind":"dsl","name":"Pulse","expect":{"series":"pulse_01"},"dsl_json":{"outputType":"Int","expression":{"kind":"const","value":1}}}""";
        // The correct wiring is a schedule trigger with fire type 3 and a condition trigger with
        // fire type 1, both on pulse, with pulse also as the dependent. It passes alongside the
        // base schedule trigger on gap, because the one-schedule rule counts per indicator.
        var wired = Validate(spec =>
        {
            spec["indicators"]!.AsArray().Add(JsonNode.Parse(pulse));
            Triggers(spec).Add(JsonNode.Parse("""{"key":"ps","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"pulse","fire_type":3}"""));
            Triggers(spec).Add(JsonNode.Parse("""{"key":"pc","type":"condition","indicator_key":"pulse","dependent_indicator_key":"pulse","condition":"Equals","compare_to_value":true,"target_value":1,"fire_type":1}"""));
        });
        Assert.True(wired.IsOk, wired.ErrorMessage);

        // The same triggers, except the condition sits on gap while depending on pulse.
        var miswired = Validate(spec =>
        {
            spec["indicators"]!.AsArray().Add(JsonNode.Parse(pulse));
            Triggers(spec).Add(JsonNode.Parse("""{"key":"ps","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"pulse"}"""));
            Triggers(spec).Add(JsonNode.Parse("""{"key":"pc","type":"condition","indicator_key":"gap","dependent_indicator_key":"pulse","condition":"Equals","compare_to_value":true,"target_value":1}"""));
        });
        Assert.Equal("SPEC_PULSE01_MISWIRED", miswired.ErrorCode);
    }

    [Fact]
    public void Schedule_host_pass_keeps_a_host_whose_value_is_compared()
    {
        // The folding of a bare host is the dry run's (SpecJobTests); compared by value, the host's value matters: it stays.
        var spec = SpecJobTests.Spec("host");
        // A plain data indicator takes over the schedule trigger and becomes the condition's
        // dependent, with compare_to_value set to false.
        spec["indicators"]!.AsArray().Add(JsonNode.Parse("""{"key":"host","kind":"data","name":"Host","data_source":"SPX_MINUTE"}"""));
        Triggers(spec)[0]!["indicator_key"] = "host";
        Triggers(spec)[1]!["dependent_indicator_key"] = "host";
        Triggers(spec)[1]!["compare_to_value"] = false;
        Assert.False(SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(spec.ToJsonString(), out _, out _));
    }

    [Fact]
    public void Gate_pass_gives_a_constant_gates_condition_to_the_indicator_it_stands_for()
    {
        var spec = SpecJobTests.Spec("gate");
        // Drops the base condition trigger and keeps only the schedule trigger "entry" at index 0,
        // which the gate then takes over.
        Triggers(spec).RemoveAt(1);
        spec["indicators"]!.AsArray().Add(JsonNode.Parse("""{"key":"gate","kind":"dsl","name":"Gate","dsl_json":{"expression":{"kind":"const","value":20}}}"""));
        Triggers(spec)[0]!["indicator_key"] = "gate";
        Triggers(spec).Add(JsonNode.Parse("""{"key":"check","type":"condition","indicator_key":"gate","dependent_indicator_key":"gap","condition":"GreaterThan"}"""));

        // The gate is a DSL constant, 20, that only hosts triggers. The pass removes it and moves
        // "entry" to gap. It rewrites "check" so that gap is both indicator and dependent and 20
        // is the target_value. The operator turns from GreaterThan into LessThan as the constant
        // moves into target_value.
        Assert.True(SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(spec.ToJsonString(), out var json, out _));
        var folded = Parse(JsonNode.Parse(json)!.AsObject());
        Assert.Equal(new[] { "gap" }, folded.Indicators.Select(i => i.Key));
        var check = folded.Triggers.Single(t => t.Key == "check");
        Assert.Equal(("gap", "gap", "LessThan", 20m), (check.Str("indicator_key"), check.Str("dependent_indicator_key"), check.Str("condition"), check.Dec("target_value")));
        Assert.Equal("gap", folded.Triggers.Single(t => t.Key == "entry").Str("indicator_key"));
        Assert.True(Validator.Validate(folded).IsOk);

        // A gate whose expression is not a constant checks something of its own.
        spec["indicators"]![1]!["dsl_json"] = JsonNode.Parse("""{"expression":{"kind":"ms_of_day"}}""");
        // The canonicalizer worked on a string, so spec still holds the gate at index 1 and is
        // reused here with a non-constant expression.
        Assert.False(SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(spec.ToJsonString(), out _, out _));
    }
}
