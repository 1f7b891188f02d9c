/*
 * Tests the strategy-spec tools end to end: schema, dry run, apply, export, and an in-process
 * JSON-string entry point. Spec(key) builds one complete spec whose strategy key and name come
 * from its argument. Each test uses its own key because all of them share User_test through the
 * fixture, and an applied key is found again and updated rather than created. Results are checked
 * through per-kind counts of created, updated and deleted objects, through id_map, and through
 * rows read back with SQL.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>Spec contract, dry run, apply and export through the running server.</summary>
[Collection("server")]
public sealed class SpecJobTests
{
    private readonly ServerFixture _server;

    public SpecJobTests(ServerFixture server) => _server = server;

    /// <summary>A leg group with a Leg-to-Leg spread, a DSL indicator, a weekday and a condition trigger.</summary>
    public static JsonObject Spec(string key) => JsonNode.Parse($$"""
    {
      "version": "1",
      "strategy": { "key": "{{key}}", "name": "Spec {{key}}", "symbol": "spxw", "backtest_start_date": "2023-01-02", "backtest_end_date": "2023-03-31" },
      "leg_groups": [ { "key": "g", "name": "PCS", "stop_loss_pct": 2.0 } ],
      "legs": [
        { "key": "short", "group_key": "g", "execution_type": "Sell", "option_type": "P", "criterion_name": "Delta", "criterion_value1": 0.1 },
        { "key": "long", "group_key": "g", "execution_type": "Buy", "option_type": "P", "criterion_name": "Leg to Leg Strike Offset", "criterion_value1": 50, "depend_leg_key": "short" }
      ],
      "indicators": [
        { "key": "gap", "kind": "dsl", "name": "Gap", "dsl_json": { "dslSpec": { "outputType": "Decimal", "expression": { "kind": "binary", "op": "sub",
          "left": { "kind": "source", "data_source": "SPX_EOD", "field": "open" }, "right": { "kind": "source", "data_source": "SPX_EOD", "field": "close" } } } } }
      ],
      "triggers": [
        { "key": "entry", "type": "weekday", "indicator_key": "gap", "weekday_bitmask": 62, "times_of_day": ["10:15"] },
        { "key": "gap_small", "type": "condition", "indicator_key": "gap", "dependent_indicator_key": "gap", "condition": "LessThan", "compare_to_value": true, "target_value": 20 }
      ]
    }
    """)!.AsObject();

    /// <summary>
    /// spec_json is passed as a JSON object here, and context_json is null unless a test supplies
    /// one.
    /// </summary>
    private Task<JsonElement> Apply(JsonObject spec, object? context = null) =>
        _server.Call("apply_strategy_spec", new { spec_json = spec, context_json = context });

    /// <summary>
    /// The named result object holds one integer count per object kind, and Count adds them all.
    /// </summary>
    private static int Count(JsonElement result, string what) =>
        result.GetProperty(what).EnumerateObject().Sum(p => p.Value.GetInt32());

    [Fact]
    public async Task Schema_names_the_canonical_criteria_and_sunday_first_bitmask()
    {
        var schema = (await _server.Call("get_strategy_spec_schema")).GetProperty("schema");
        Assert.Contains("Leg to Leg Strike Offset", schema.GetProperty("leg").GetProperty("criterion_name").EnumerateArray().Select(n => n.GetString()));
        var bitmask = schema.GetProperty("trigger").GetProperty("weekday_bitmask");
        // The five workday values add up to 62, the bitmask the Spec template uses for its entry
        // trigger, and Sunday holds 1.
        Assert.Equal(62, new[] { "mon", "tue", "wed", "thu", "fri" }.Sum(d => bitmask.GetProperty(d).GetInt32()));
        Assert.Equal(1, bitmask.GetProperty("sun").GetInt32());
    }

    [Fact]
    public async Task Dry_run_reports_validation_canonicalization_and_repair()
    {
        // include_specs asks for the canonical and repaired spec texts that are checked further
        // down.
        async Task<JsonElement> DryRun(JsonObject spec, bool includeSpecs = false) =>
            (await _server.Call("dry_run_apply_strategy_spec", new { spec_json = spec.ToJsonString(), include_specs = includeSpecs })).GetProperty("data");

        Assert.True((await DryRun(Spec("dry_ok"))).GetProperty("validation_ok").GetBoolean());

        var broken = Spec("dry_broken");
        // Without depend_leg_key, the leg-to-leg leg fails validation with its own code.
        broken["legs"]![1]!.AsObject().Remove("depend_leg_key");
        var error = await DryRun(broken);
        Assert.False(error.GetProperty("validation_ok").GetBoolean());
        Assert.Equal("SPEC_LEG_TO_LEG_MISSING_DEPEND_LEG", error.GetProperty("error_code").GetString());

        var repairable = Spec("dry_repair");
        // Two repairable problems go in: fire_type 1 on the weekday trigger, and a criterion value
        // sent as a string. Each yields one autorepair change.
        repairable["triggers"]![0]!["fire_type"] = 1;
        repairable["legs"]![0]!["criterion_value1"] = "0.1";
        var repaired = await DryRun(repairable, includeSpecs: true);
        Assert.True(repaired.GetProperty("validation_ok").GetBoolean());
        Assert.Equal(2, repaired.GetProperty("autorepair_changes").GetArrayLength());
        // The repaired spec carries fire_type 3, while the canonical spec keeps the 1 that was
        // sent.
        Assert.Contains("\"fire_type\":3", repaired.GetProperty("repaired_spec_json").GetString());
        Assert.Contains("\"fire_type\":1", repaired.GetProperty("canonical_spec_json").GetString());

        var hosted = Spec("dry_host");
        // Adding a data indicator and moving both triggers onto it still validates. It yields
        // exactly one canonicalization change, and that change starts with schedule_host_folded.
        hosted["indicators"]!.AsArray().Add(JsonNode.Parse("""{ "key": "host", "kind": "data", "name": "Host", "data_source": "SPX_MINUTE" }"""));
        hosted["triggers"]![0]!["indicator_key"] = "host";
        hosted["triggers"]![1]!["dependent_indicator_key"] = "host";
        var canonical = await DryRun(hosted);
        Assert.True(canonical.GetProperty("validation_ok").GetBoolean());
        Assert.StartsWith("schedule_host_folded", Assert.Single(canonical.GetProperty("canonicalization_changes").EnumerateArray()).GetString());
    }

    [Fact]
    public async Task Apply_builds_a_run_ready_strategy_idempotently()
    {
        // Clients also send spec_json as a JSON string.
        var first = await _server.Call("apply_strategy_spec", new { spec_json = Spec("apply_main").ToJsonString() });
        // The whole result is the failure message, so a refusal shows its error code.
        Assert.True(first.GetProperty("ok").GetBoolean(), first.ToString());
        // Strategy, leg group, two legs, one indicator and two triggers: 1 + 1 + 2 + 1 + 2 = 7.
        Assert.Equal(7, Count(first, "created"));
        var strategy = first.GetProperty("strategy_id").GetInt64();

        Assert.True((await _server.Call("validate_strategy_readiness", new { strategy_id = strategy })).GetProperty("ok").GetBoolean());
        Assert.True((await _server.Call("validate_strategy_semantics", new { strategy_id = strategy })).GetProperty("ok").GetBoolean());
        var details = (await _server.Call("show_strategy_details", new { strategy_id = strategy })).GetProperty("data").GetProperty("details").GetString();
        Assert.Contains("Backtest Start: 2023-01-02", details);
        // Ordering by id puts short first only if it was inserted first, and the depend_leg_id
        // check on the second row relies on that.
        var legs = await _server.Sql("User_test", "SELECT criterion_value1, depend_leg_id FROM leg WHERE id IN (@a, @b) ORDER BY id",
            ("@a", first.GetProperty("id_map").GetProperty("legs").GetProperty("short").GetInt64()), ("@b", first.GetProperty("id_map").GetProperty("legs").GetProperty("long").GetInt64()));
        // The spec gives 0.1 and 50 as positive numbers, and for these put legs the stored values
        // are expected to be -0.1 and -50.
        Assert.Equal(new[] { -0.1m, -50m }, legs.Select(l => Convert.ToDecimal(l["criterion_value1"])));
        Assert.Equal(first.GetProperty("id_map").GetProperty("legs").GetProperty("short").GetInt64(), Convert.ToInt64(legs[1]["depend_leg_id"]));

        // Applying the same key again creates, updates and deletes nothing, and returns the same
        // id_map.
        var again = await Apply(Spec("apply_main"));
        Assert.Equal(0, Count(again, "created") + Count(again, "updated") + Count(again, "deleted"));
        Assert.Equal(first.GetProperty("id_map").ToString(), again.GetProperty("id_map").ToString());
    }

    [Fact]
    public async Task Merge_updates_in_place_while_desired_state_and_delete_lists_remove()
    {
        var first = await Apply(Spec("apply_modes"));
        var shortId = first.GetProperty("id_map").GetProperty("legs").GetProperty("short").GetInt64();

        var merge = Spec("apply_modes");
        // In the default merge mode, the changed delta updates the short leg in place, and the
        // trigger left out of the spec is kept.
        merge["legs"]![0]!["criterion_value1"] = 0.15;
        merge["triggers"]!.AsArray().RemoveAt(1);
        var merged = await Apply(merge);
        Assert.Equal(1, merged.GetProperty("updated").GetProperty("legs").GetInt32());
        Assert.Equal(0, Count(merged, "deleted"));
        Assert.Equal(shortId, merged.GetProperty("id_map").GetProperty("legs").GetProperty("short").GetInt64());
        Assert.Equal(-0.15m, Convert.ToDecimal((await _server.Sql("User_test", "SELECT criterion_value1 FROM leg WHERE id=@id", ("@id", shortId)))[0]["criterion_value1"]));

        // delete_legs removes the long leg by its key, and the leg is also taken out of legs.
        merge["delete_legs"] = new JsonArray("long");
        merge["legs"]!.AsArray().RemoveAt(1);
        Assert.Equal(1, (await Apply(merge)).GetProperty("deleted").GetProperty("legs").GetInt32());

        merge.Remove("delete_legs");
        // desired_state deletes whatever the spec no longer lists. The trigger dropped earlier
        // goes now and leaves entry alone; the long leg, already deleted, adds nothing.
        merge["apply_mode"] = "desired_state";
        var desired = await Apply(merge);
        Assert.Equal(1, desired.GetProperty("deleted").GetProperty("triggers").GetInt32());
        var strategy = first.GetProperty("strategy_id").GetInt64();
        var triggers = (await _server.Call("list_indicators_and_triggers", new { strategy_id = strategy }))
            .GetProperty("data").GetProperty("indicators")[0].GetProperty("triggers");
        Assert.Equal("entry", Assert.Single(triggers.EnumerateArray()).GetProperty("name").GetString());

        // A key whose kind changes gets the type of its new kind.
        merge["indicators"]![0] = JsonNode.Parse("""{ "key": "gap", "kind": "data", "name": "Gap", "data_source": "SPX_SECOND" }""");
        // Key gap turns from a dsl indicator into a data indicator on SPX_SECOND. This counts as
        // one update, and both the listed type and the export follow the new kind.
        Assert.Equal(1, (await Apply(merge)).GetProperty("updated").GetProperty("indicators").GetInt32());
        var indicator = (await _server.Call("list_indicators_and_triggers", new { strategy_id = strategy })).GetProperty("data").GetProperty("indicators")[0];
        Assert.Equal(("SYSAFEN_DataIndicator", "DataIndicator"), (indicator.GetProperty("type").GetString(), indicator.GetProperty("indicator_type").GetString()));
        var exported = (await _server.Call("export_strategy_spec", new { strategy_id = strategy })).GetProperty("spec").GetProperty("indicators")[0];
        Assert.Equal(("data", "SPX_SECOND"), (exported.GetProperty("kind").GetString(), exported.GetProperty("data_source").GetString()));
    }

    [Fact]
    public async Task Json_string_entry_point_applies_like_the_tool()
    {
        // Builds the apply tool in-process from its services over the same database, without the
        // MCP transport.
        var db = new DalvaRia.Services.SYSAFEN_DatabaseService(DalvaRia.Services.SYSAFEN_MariaDbCollationInterceptor.Apply(_server.ConnectionString("User_test")));
        var parser = new DalvaRia.Specs.SYSAFEN_StrategySpecParser();
        var tools = new DalvaRia.Tools.SYSAFEN_ApplySpecTools(
            new DalvaRia.Specs.SYSAFEN_StrategySpecApplyService(db, parser, new DalvaRia.Specs.Validation.SYSAFEN_StrategySpecPreflightValidator()),
            new DalvaRia.Specs.SYSAFEN_StrategySpecExportService(db), parser);

        var result = JsonDocument.Parse(await tools.ApplyStrategySpecJsonString(Spec("json_string").ToJsonString())).RootElement;
        Assert.Equal(7, Count(result, "created"));
        // Malformed text comes back as SPEC_JSON_INVALID inside the returned JSON rather than as
        // an exception.
        Assert.Equal("SPEC_JSON_INVALID", JsonDocument.Parse(await tools.ApplyStrategySpecJsonString("{")).RootElement.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Apply_refuses_an_invalid_spec_and_writes_nothing()
    {
        var spec = Spec("apply_invalid");
        // A trigger pointing at an unknown indicator key fails preflight. The empty select
        // afterwards looks for the name Spec gives this key and shows that no strategy row was
        // written.
        spec["triggers"]![1]!["dependent_indicator_key"] = "missing";
        var result = await Apply(spec);
        Assert.Equal("SPEC_UNKNOWN_REFERENCE", result.GetProperty("code").GetString());
        Assert.Empty(await _server.Sql("User_test", "SELECT id FROM strategy WHERE name='Spec apply_invalid'"));
    }

    [Fact]
    public async Task Create_intent_with_request_id_generates_the_strategy_key()
    {
        var spec = Spec("unused");
        // With the key removed and a create intent, the key is built from the name and the request
        // id. "Iron Fly 0DTE" and "req-7f" give iron_fly_0dte_req7f.
        spec["strategy"]!.AsObject().Remove("key");
        spec["strategy"]!["name"] = "Iron Fly 0DTE";
        var context = new { strategy_apply_intent = "create", request_id = "req-7f" };
        var first = await Apply(spec, context);
        Assert.Equal("iron_fly_0dte_req7f", first.GetProperty("id_map").GetProperty("strategy").EnumerateObject().Single().Name);
        // The same context again resolves to the generated key, so nothing new is created.
        Assert.Equal(0, Count(await Apply(spec, context), "created"));
    }

    [Fact]
    public async Task Export_roundtrips_and_gives_fallback_keys_to_tool_built_strategies()
    {
        var applied = await Apply(Spec("export_rt"));
        var exported = await _server.Call("export_strategy_spec", new { strategy_id = applied.GetProperty("strategy_id").GetInt64() });
        // The exported spec goes back as an object, and reapplying it changes nothing.
        var back = await _server.Call("apply_strategy_spec", new { spec_json = exported.GetProperty("spec") });
        Assert.Equal(0, Count(back, "created") + Count(back, "updated") + Count(back, "deleted"));

        // Builds a strategy with the single-purpose tools, so none of its objects has a spec key.
        var strategy = (await _server.Call("create_strategy", new { name = "Tool built" })).GetProperty("id").GetInt64();
        var group = (await _server.Call("create_leg_group", new { strategy_id = strategy, name = "G" })).GetProperty("id").GetInt64();
        var leg = (await _server.Call("quick_sell_call", new { group_id = group, delta = 0.2 })).GetProperty("id").GetInt64();
        var indicator = (await _server.Call("create_data_indicator", new { strategy_id = strategy, name = "SPX", data_source = "SPX_MINUTE" })).GetProperty("id").GetInt64();
        var trigger = (await _server.Call("create_every_minute_when_true_trigger", new { indicator_id = indicator, name = "every" })).GetProperty("id").GetInt64();

        var spec = (await _server.Call("export_strategy_spec", new { strategy_id = strategy })).GetProperty("spec");
        // Export gives fallback keys built from the kind and the database id, and names the
        // schedule of the every-minute trigger.
        Assert.Equal($"strategy_{strategy}", spec.GetProperty("strategy").GetProperty("key").GetString());
        Assert.Equal($"leg_{leg}", spec.GetProperty("legs")[0].GetProperty("key").GetString());
        Assert.Equal($"trigger_{trigger}", spec.GetProperty("triggers")[0].GetProperty("key").GetString());
        Assert.Equal("every_minute_in_backtest_range", spec.GetProperty("triggers")[0].GetProperty("schedule").GetString());
        // Reapplying maps those fallback keys back to the same rows, so nothing is created or
        // updated. Deletions are not checked here.
        var reapplied = await _server.Call("apply_strategy_spec", new { spec_json = spec });
        Assert.Equal(0, Count(reapplied, "created") + Count(reapplied, "updated"));

        Assert.Equal("NOT_FOUND", (await _server.Call("export_strategy_spec", new { strategy_id = 999999 })).GetProperty("code").GetString());
    }
}
