/*
 * Drives every database tool through the running server and reads the JSON replies a client would
 * see. Where a reply alone cannot prove the stored state, it checks the tables directly through
 * ServerFixture.Sql. Each test creates its own named strategy. Runs are inserted with raw SQL,
 * since the tools only list, read, link and queue them. Replies share one shape: ok, id, code and
 * data. Refused calls carry codes such as NO_CHANGES, NOT_FOUND and VALIDATION_ERROR.
 */
using System.Text.Json;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>The database jobs through the running server, as a client calls them.</summary>
[Collection("server")]
public sealed class ToolJobTests
{
    private readonly ServerFixture _server;

    public ToolJobTests(ServerFixture server) => _server = server;

    /// <summary>
    /// Calls through the fixture's client land in the User_test schema, which the direct queries
    /// below assume.
    /// </summary>
    private Task<JsonElement> Call(string tool, object? args = null) => _server.Call(tool, args);

    /// <summary>
    /// Fails with the full reply as its message unless ok is true, then returns the new row's
    /// top-level id.
    /// </summary>
    private static long Id(JsonElement result)
    {
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        return result.GetProperty("id").GetInt64();
    }

    /// <summary>
    /// The refusal code. The null-forgiving operator assumes every reply checked this way carries
    /// one.
    /// </summary>
    private static string Code(JsonElement result) => result.GetProperty("code").GetString()!;

    /// <summary>
    /// Every strategy gets the range 2023-01-02 to 2023-06-30. Later dates are chosen inside or
    /// outside this range.
    /// </summary>
    private async Task<long> NewStrategy(string name) =>
        Id(await Call("create_strategy", new { name, backtest_start_date = "2023-01-02", backtest_end_date = "2023-06-30" }));

    [Fact]
    public async Task Strategies_are_created_listed_updated_shown_and_deleted()
    {
        var id = await NewStrategy("Job Strategies");
        var list = await Call("list_strategies");
        Assert.Contains(list.GetProperty("data").GetProperty("strategies").EnumerateArray(), s => s.GetProperty("id").GetInt64() == id);

        // One update may change several fields. Resending the current name yields NO_CHANGES, and
        // an end date before the start is refused.
        Assert.True((await Call("update_strategy", new { strategy_id = id, backtest_end_date = "2023-09-30", trade_fee = 2.0 })).GetProperty("ok").GetBoolean());
        Assert.Equal("NO_CHANGES", Code(await Call("update_strategy", new { strategy_id = id, name = "Job Strategies" })));
        Assert.Equal("VALIDATION_ERROR", Code(await Call("update_strategy", new { strategy_id = id, backtest_end_date = "2022-12-30" })));

        // The details text uses German labels and shows the new end date next to the unchanged
        // start.
        var details = (await Call("show_strategy_details", new { strategy_id = id })).GetProperty("data").GetProperty("details").GetString();
        Assert.Contains("Backtest Start: 2023-01-02", details);
        Assert.Contains("Backtest Ende: 2023-09-30", details);

        var group = Id(await Call("create_leg_group", new { strategy_id = id, name = "G" }));
        var indicator = Id(await Call("create_data_indicator", new { strategy_id = id, name = "SPX", data_source = "SPX_MINUTE" }));
        // Deleting the strategy also removes its leg groups and indicators. The UNION returns a
        // row if either one survived.
        Assert.True((await Call("delete_strategy", new { strategy_id = id })).GetProperty("ok").GetBoolean());
        Assert.Empty(await _server.Sql("User_test", "SELECT id FROM leg_group WHERE id=@g UNION SELECT id FROM indicator WHERE id=@i", ("@g", group), ("@i", indicator)));
        // A second delete finds nothing and reports NOT_FOUND instead of success.
        Assert.Equal("NOT_FOUND", Code(await Call("delete_strategy", new { strategy_id = id })));
        // A start after the end is refused at creation as well.
        Assert.Equal("VALIDATION_ERROR", Code(await Call("create_strategy", new { name = "x", backtest_start_date = "2024-01-01", backtest_end_date = "2023-01-01" })));
    }

    [Fact]
    public async Task Leg_groups_take_clear_flags_and_delete_their_legs()
    {
        var strategy = await NewStrategy("Job Leg Groups");
        // min_dte_days 0 is a real value here, and it survives the update below.
        var group = Id(await Call("create_leg_group", new { strategy_id = strategy, name = "G", stop_loss_pct = 1.5, min_dte_days = 0, max_dte_days = 7 }));
        var leg = Id(await Call("quick_sell_put", new { group_id = group, delta = 0.1 }));

        // clear_stop_loss writes NULL, while fields left out keep their values: min_dte_days stays
        // 0 and only max_dte_days moves to 14.
        Assert.True((await Call("update_leg_group", new { group_id = group, clear_stop_loss = true, max_dte_days = 14 })).GetProperty("ok").GetBoolean());
        var row = (await _server.Sql("User_test", "SELECT stop_loss_pct, min_dte_days, max_dte_days FROM leg_group WHERE id=@id", ("@id", group)))[0];
        Assert.Null(row["stop_loss_pct"]);
        Assert.Equal(0, Convert.ToInt32(row["min_dte_days"]));
        Assert.Equal(14, Convert.ToInt32(row["max_dte_days"]));
        // With no field given, the update reports NO_CHANGES.
        Assert.Equal("NO_CHANGES", Code(await Call("update_leg_group", new { group_id = group })));

        // Groups come back with their legs nested inside.
        var groups = (await Call("list_leg_groups", new { strategy_id = strategy })).GetProperty("data").GetProperty("groups");
        Assert.Equal(leg, groups[0].GetProperty("legs")[0].GetProperty("id").GetInt64());

        // Deleting a group removes its legs with it.
        Assert.True((await Call("delete_leg_group", new { group_id = group })).GetProperty("ok").GetBoolean());
        Assert.Empty(await _server.Sql("User_test", "SELECT id FROM leg WHERE id=@id", ("@id", leg)));
        Assert.Equal("NOT_FOUND", Code(await Call("delete_leg_group", new { group_id = group })));
    }

    [Fact]
    public async Task Legs_store_signs_by_option_type_and_bind_protective_legs()
    {
        var strategy = await NewStrategy("Job Legs");
        var group = Id(await Call("create_leg_group", new { strategy_id = strategy, name = "IC" }));
        // The quick tools take a positive delta, and storage signs it by option type, as the list
        // below shows.
        var shortPut = Id(await Call("quick_sell_put", new { group_id = group, delta = 0.16 }));
        var shortCall = Id(await Call("quick_sell_call", new { group_id = group, delta = 0.16 }));
        await Call("quick_buy_put", new { group_id = group, delta = 0.05 });
        await Call("quick_buy_call", new { group_id = group, delta = 0.05 });
        var protectivePut = await Call("quick_protective_put", new { group_id = group, short_put_leg_id = shortPut, offset_points = 50 });
        var protectiveCall = await Call("quick_protective_call", new { group_id = group, short_call_leg_id = shortCall, offset_points = 50 });
        // A generic leg with a leg-to-leg max-offset criterion: 50 as criterion_value1 and 0.15 as
        // criterion_value2, tied to the short put.
        var maxOffset = await Call("create_leg", new { group_id = group, execution_type = "Buy", option_type = "P", criterion_name = "Leg to Leg Strike MaxOffset maxPrice", criterion_value1 = 50, criterion_value2 = 0.15, depend_leg_id = shortPut });

        var legs = (await Call("list_legs", new { group_id = group })).GetProperty("data").GetProperty("legs").EnumerateArray().ToList();
        // Listed in creation order. Puts are stored negative and calls positive, whether bought or
        // sold. So 0.16 becomes -0.16 for the short put and stays 0.16 for the short call, and 50
        // becomes -50 on both put-side offset legs.
        Assert.Equal(new[] { -0.16m, 0.16m, -0.05m, 0.05m, -50m, 50m, -50m }, legs.Select(l => l.GetProperty("criterion_value1").GetDecimal()));
        Assert.Equal(0.15m, legs[6].GetProperty("criterion_value2").GetDecimal());
        // legs[4] is the protective put, bound to the short put through depend_leg_id.
        Assert.Equal(shortPut, legs[4].GetProperty("depend_leg_id").GetInt64());
        // value_adjusted shows whether the sign changed: true for the put (50 became -50), false
        // for the call (50 kept).
        Assert.True(protectivePut.GetProperty("data").GetProperty("value_adjusted").GetBoolean());
        Assert.False(protectiveCall.GetProperty("data").GetProperty("value_adjusted").GetBoolean());
        Assert.True(maxOffset.GetProperty("ok").GetBoolean());

        // A leg-to-leg criterion without a leg to depend on is refused, and so is a delta of 0.7.
        Assert.Equal("VALIDATION_ERROR", Code(await Call("create_leg", new { group_id = group, execution_type = "Buy", option_type = "P", criterion_name = "Leg to Leg Strike Offset", criterion_value1 = 10 })));
        Assert.Equal("VALIDATION_ERROR", Code(await Call("quick_sell_put", new { group_id = group, delta = 0.7 })));

        // Updates re-sign as well. 0.2 on the short put is stored as -0.2. Switching the short
        // call to a put turns its stored 0.16 into -0.16 without any value being sent.
        Assert.True((await Call("update_leg", new { leg_id = shortPut, criterion_value1 = 0.2, stop_loss_pct = 2.0 })).GetProperty("ok").GetBoolean());
        Assert.True((await Call("update_leg", new { leg_id = shortCall, option_type = "P" })).GetProperty("ok").GetBoolean());
        var signed = await _server.Sql("User_test", "SELECT criterion_value1 FROM leg WHERE id IN (@p, @c) ORDER BY id", ("@p", shortPut), ("@c", shortCall));
        Assert.Equal(new[] { -0.2m, -0.16m }, signed.Select(r => Convert.ToDecimal(r["criterion_value1"])));
        // clear_depend_leg writes NULL into depend_leg_id.
        Assert.True((await Call("update_leg", new { leg_id = protectivePut.GetProperty("id").GetInt64(), clear_depend_leg = true })).GetProperty("ok").GetBoolean());
        Assert.Null((await _server.Sql("User_test", "SELECT depend_leg_id FROM leg WHERE id=@id", ("@id", protectivePut.GetProperty("id").GetInt64())))[0]["depend_leg_id"]);
        // After signing, 0.2 equals the stored -0.2, so it counts as no change.
        Assert.Equal("NO_CHANGES", Code(await Call("update_leg", new { leg_id = shortPut, criterion_value1 = 0.2 })));

        Assert.True((await Call("delete_leg", new { leg_id = shortCall })).GetProperty("ok").GetBoolean());
        Assert.Equal("NOT_FOUND", Code(await Call("delete_leg", new { leg_id = shortCall })));
    }

    [Fact]
    public async Task Indicators_are_created_updated_listed_and_deleted_with_their_triggers()
    {
        var strategy = await NewStrategy("Job Indicators");
        // data_source is accepted in lower case.
        var spx = Id(await Call("create_data_indicator", new { strategy_id = strategy, name = "SPX", data_source = "spx_minute" }));
        var ema = Id(await Call("create_data_indicator", new { strategy_id = strategy, name = "EMA20", data_source = "SPX_EMA", ema_field = "ema_20" }));
        // An SPX_EMA source needs ema_field, and without it the create is refused.
        Assert.Equal("VALIDATION_ERROR", Code(await Call("create_data_indicator", new { strategy_id = strategy, name = "x", data_source = "SPX_EMA" })));
        // The DSL goes in as a JSON string, and the stored config_json wraps it under a dslSpec
        // property.
        var dsl = await Call("create_dsl_indicator", new { strategy_id = strategy, name = "Gap", dsl_json = """{"outputType":"Decimal","expression":{"kind":"source","data_source":"SPX_EOD","field":"open"}}""" });
        Assert.StartsWith("{\"dslSpec\":", dsl.GetProperty("data").GetProperty("config_json").GetString());

        // 62 is 2+4+8+16+32, the Monday to Friday bits. The trigger hangs on the EMA indicator, so
        // deleting that indicator below must take the trigger along.
        await Call("create_weekday_trigger", new { indicator_id = ema, name = "W", from_date = "2023-01-02", to_date = "2023-06-30", weekday_bitmask = 62, times_of_day = "10:15" });
        Assert.True((await Call("update_indicator", new { indicator_id = spx, accuracy_ms = 30000 })).GetProperty("ok").GetBoolean());
        // With no field given, the update reports NO_CHANGES.
        Assert.Equal("NO_CHANGES", Code(await Call("update_indicator", new { indicator_id = spx })));

        // Indicators come back in creation order here: SPX with its new accuracy first, then EMA
        // with its weekday trigger, whose stored JSON names the main trigger type.
        var list = (await Call("list_indicators_and_triggers", new { strategy_id = strategy })).GetProperty("data").GetProperty("indicators");
        Assert.Equal(3, list.GetArrayLength());
        Assert.Equal(30000, list[0].GetProperty("accuracy_ms").GetInt32());
        Assert.Equal("SYSAFEN_WeekDayTrigger", list[1].GetProperty("triggers")[0].GetProperty("trigger_json").GetProperty("mainTriggerType").GetString());

        Assert.True((await Call("delete_indicator", new { indicator_id = ema })).GetProperty("ok").GetBoolean());
        // Deleting the indicator removed its trigger rows as well.
        Assert.Empty(await _server.Sql("User_test", "SELECT id FROM indicator_trigger WHERE indicator_id=@id", ("@id", ema)));
        Assert.Equal("NOT_FOUND", Code(await Call("delete_indicator", new { indicator_id = ema })));
    }

    [Fact]
    public async Task Triggers_of_every_kind_are_stored_as_universal_triggers()
    {
        var strategy = await NewStrategy("Job Triggers");
        var host = Id(await Call("create_data_indicator", new { strategy_id = strategy, name = "Host", data_source = "SPX_MINUTE" }));
        // One host indicator carries every trigger kind. The weekday bitmask 42 is 2+8+32, the
        // Monday, Wednesday and Friday bits, which the reply names "Mo, Mi, Fr".
        var created = new[]
        {
            await Call("create_weekday_trigger", new { indicator_id = host, name = "W", from_date = "2023-01-02", to_date = "2023-06-30", weekday_bitmask = 42, times_of_day = "9:35,14:30", use_floating = true, floating_max_attempts = 3 }),
            await Call("create_date_range_trigger", new { indicator_id = host, name = "D", from_date = "2023-01-02", to_date = "2023-02-01", times_of_day = "9:35" }),
            await Call("create_simple_trigger", new { indicator_id = host, name = "S", timestamps = "2023-01-03 10:00, 2023-01-05 14:30" }),
            await Call("create_interval_trigger", new { indicator_id = host, name = "I", interval_minutes = 3, max_hits_per_day = 2 }),
            await Call("create_every_minute_when_true_trigger", new { indicator_id = host, name = "E", min_gap_minutes = 5 }),
            await Call("create_condition_trigger", new { indicator_id = host, dependent_indicator_id = host, condition = "GreaterThan", compare_to_value = true, target_value = 0.5, target_value_unit = "percent" })
        };
        Assert.All(created, c => Assert.True(c.GetProperty("ok").GetBoolean(), c.ToString()));
        Assert.Equal("Mo, Mi, Fr", created[0].GetProperty("data").GetProperty("weekdays").GetString());
        // A target of 0.5 in percent is stored as the fraction 0.005.
        Assert.Equal(0.005m, created[5].GetProperty("data").GetProperty("target_value").GetDecimal());
        // The main trigger's own JSON, as stored.
        async Task<JsonElement> StoredMain(JsonElement trigger) => JsonDocument.Parse(JsonDocument.Parse((string)(await _server.Sql("User_test",
            "SELECT trigger_json FROM indicator_trigger WHERE id=@id", ("@id", trigger.GetProperty("id").GetInt64())))[0]["trigger_json"]!).RootElement.GetProperty("mainTriggerJson").GetString()!).RootElement;
        // trigger_json holds mainTriggerJson as a JSON string, so StoredMain parses twice. The
        // simple trigger's comma list is split and trimmed into an array.
        Assert.Equal(new[] { "2023-01-03 10:00", "2023-01-05 14:30" }, (await StoredMain(created[2])).GetProperty("timestamps").EnumerateArray().Select(t => t.GetString()));
        var interval = await StoredMain(created[3]);
        // 3 minutes become 180000 ms (3 × 60 × 1000), and max_hits_per_day becomes maxHits 2.
        Assert.Equal((180000, 2), (interval.GetProperty("intervalMs").GetInt32(), interval.GetProperty("maxHits").GetInt32()));
        var every = await StoredMain(created[4]);
        // A 5-minute gap becomes 300000 ms. Its own nested mainTriggerJson contains the strategy's
        // backtest start date at 09:30.
        Assert.Equal(300000, every.GetProperty("intervalMs").GetInt32());
        Assert.Contains("2023-01-02T09:30:00", every.GetProperty("mainTriggerJson").GetString());

        // 128 lies outside the seven weekday bits.
        Assert.Equal("VALIDATION_ERROR", Code(await Call("create_weekday_trigger", new { indicator_id = host, name = "x", from_date = "2023-01-02", to_date = "2023-06-30", weekday_bitmask = 128, times_of_day = "10:00" })));
        // A condition trigger on the host, given only a condition and no compare_to_value or
        // target_value, is refused.
        Assert.Equal("VALIDATION_ERROR", Code(await Call("create_condition_trigger", new { indicator_id = host, dependent_indicator_id = host, condition = "GreaterThan" })));

        var trigger = created[1].GetProperty("id").GetInt64();
        // Renaming is checked in the trigger_name column before the trigger is deleted.
        Assert.True((await Call("update_trigger", new { trigger_id = trigger, name = "Renamed" })).GetProperty("ok").GetBoolean());
        Assert.Equal("Renamed", (await _server.Sql("User_test", "SELECT trigger_name FROM indicator_trigger WHERE id=@id", ("@id", trigger)))[0]["trigger_name"]);
        Assert.True((await Call("delete_trigger", new { trigger_id = trigger })).GetProperty("ok").GetBoolean());
        Assert.Equal("NOT_FOUND", Code(await Call("delete_trigger", new { trigger_id = trigger })));
    }

    [Fact]
    public async Task Checks_pass_for_a_complete_strategy_and_name_what_a_broken_one_lacks()
    {
        var strategy = await NewStrategy("Job Checks");
        // The complete strategy has one group with a short put and its protective put, two data
        // indicators, a weekday schedule trigger on SPX, and a condition trigger on EMA with SPX
        // as the dependent.
        var group = Id(await Call("create_leg_group", new { strategy_id = strategy, name = "PCS" }));
        var shortPut = Id(await Call("quick_sell_put", new { group_id = group, delta = 0.1 }));
        await Call("quick_protective_put", new { group_id = group, short_put_leg_id = shortPut, offset_points = 25 });
        var spx = Id(await Call("create_data_indicator", new { strategy_id = strategy, name = "SPX", data_source = "SPX_MINUTE" }));
        var ema = Id(await Call("create_data_indicator", new { strategy_id = strategy, name = "EMA", data_source = "SPX_EMA", ema_field = "ema_20" }));
        await Call("create_weekday_trigger", new { indicator_id = spx, name = "W", from_date = "2023-01-02", to_date = "2023-06-30", weekday_bitmask = 62, times_of_day = "10:15" });
        await Call("create_condition_trigger", new { indicator_id = ema, dependent_indicator_id = spx, condition = "LessThan" });

        Assert.True((await Call("validate_strategy_readiness", new { strategy_id = strategy })).GetProperty("ok").GetBoolean());
        Assert.True((await Call("validate_strategy_semantics", new { strategy_id = strategy })).GetProperty("ok").GetBoolean());

        var broken = await NewStrategy("Job Checks Broken");
        // A strategy with no indicators reports NO_INDICATORS first.
        Assert.Equal("NO_INDICATORS", (await Call("validate_strategy_readiness", new { strategy_id = broken })).GetProperty("missing")[0].GetString());
        await Call("create_leg_group", new { strategy_id = broken, name = "empty" });
        var a = Id(await Call("create_data_indicator", new { strategy_id = broken, name = "A", data_source = "SPX_MINUTE" }));
        var b = Id(await Call("create_data_indicator", new { strategy_id = broken, name = "B", data_source = "SPX_MINUTE" }));
        // The broken setup: an empty group, a condition trigger with fire type 3 and a simple
        // trigger with fire type 1 on A, and B serving only as a dependent with no trigger of its
        // own.
        await Call("create_condition_trigger", new { indicator_id = a, dependent_indicator_id = b, condition = "Equals", fire_type = 3 });
        await Call("create_simple_trigger", new { indicator_id = a, name = "S", timestamps = "2023-01-03 10:00", fire_type = 1 });

        var readiness = await Call("validate_strategy_readiness", new { strategy_id = broken });
        // Readiness names only the indicator without triggers (B). The empty group and the wrong
        // fire types are left to the semantic check.
        Assert.Equal(new[] { "INDICATORS_WITHOUT_TRIGGERS" }, readiness.GetProperty("missing").EnumerateArray().Select(m => m.GetString()));
        var codes = (await Call("validate_strategy_semantics", new { strategy_id = broken })).GetProperty("violations").EnumerateArray().Select(v => v.GetProperty("code").GetString()).ToHashSet();
        // The sets must be equal, one code for each of the four defects built above. Repeated
        // codes would collapse in the HashSet.
        Assert.Equal(new HashSet<string?> { "LEGGROUP_EMPTY", "CONDITION_TRIGGER_NOT_MUST", "DEPENDENT_HAS_NO_SCHEDULE_TRIGGER", "SCHEDULE_TRIGGER_NOT_CAN" }, codes);
    }

    /// <summary>
    /// Inserts a run directly, finished at 100 percent with exit mode eod. The second statement
    /// reads the new id with LAST_INSERT_ID in the same command.
    /// </summary>
    private async Task<long> NewRun(long strategyId, string status, string startedAt) =>
        Convert.ToInt64((await _server.Sql("User_test",
            "INSERT INTO strategy_run (strategy_id, status, started_at, progress_percent, exit_mode) VALUES (@s, @status, @at, 100, 'eod'); SELECT LAST_INSERT_ID() AS id",
            ("@s", strategyId), ("@status", status), ("@at", startedAt)))[0]["id"]);

    [Fact]
    public async Task Portfolios_link_runs_and_lose_their_links_with_them()
    {
        var strategy = await NewStrategy("Job Portfolios");
        var run1 = await NewRun(strategy, "finished", "2024-01-01 10:00:00");
        var run2 = await NewRun(strategy, "finished", "2024-02-01 10:00:00");

        var portfolio = Id(await Call("create_portfolio", new { name = "Core", description = "d" }));
        Assert.Contains((await Call("list_portfolios")).GetProperty("data").GetProperty("items").EnumerateArray(), p => p.GetProperty("id").GetInt64() == portfolio);
        Assert.Equal("Core", (await Call("get_portfolio", new { portfolio_id = portfolio })).GetProperty("data").GetProperty("name").GetString());
        // clear_description empties the description given at creation.
        Assert.True((await Call("update_portfolio", new { portfolio_id = portfolio, clear_description = true })).GetProperty("ok").GetBoolean());
        // Resending the current name yields NO_CHANGES.
        Assert.Equal("NO_CHANGES", Code(await Call("update_portfolio", new { portfolio_id = portfolio, name = "Core" })));

        // Adding run1 a second time reports alreadyExists instead of a second link. A run id that
        // does not exist is NOT_FOUND.
        Assert.True((await Call("add_run_to_portfolio", new { portfolio_id = portfolio, run_id = run1 })).GetProperty("data").GetProperty("added").GetBoolean());
        Assert.True((await Call("add_run_to_portfolio", new { portfolio_id = portfolio, run_id = run1 })).GetProperty("data").GetProperty("alreadyExists").GetBoolean());
        await Call("add_run_to_portfolio", new { portfolio_id = portfolio, run_id = run2 });
        Assert.Equal("NOT_FOUND", Code(await Call("add_run_to_portfolio", new { portfolio_id = portfolio, run_id = 999999 })));

        // run2 comes first; it was both started and added later than run1. Each item carries its
        // strategy's name.
        var runs = (await Call("list_portfolio_runs", new { portfolio_id = portfolio })).GetProperty("data").GetProperty("items");
        Assert.Equal(new[] { run2, run1 }, runs.EnumerateArray().Select(r => r.GetProperty("runId").GetInt64()));
        Assert.Equal("Job Portfolios", runs[0].GetProperty("strategyName").GetString());

        // Removal reports the same way: removed the first time, notInPortfolio the second.
        Assert.True((await Call("remove_run_from_portfolio", new { portfolio_id = portfolio, run_id = run2 })).GetProperty("data").GetProperty("removed").GetBoolean());
        Assert.True((await Call("remove_run_from_portfolio", new { portfolio_id = portfolio, run_id = run2 })).GetProperty("data").GetProperty("notInPortfolio").GetBoolean());
        // Only run1 is left, so clearing removes one link.
        Assert.Equal(1, (await Call("clear_portfolio_runs", new { portfolio_id = portfolio })).GetProperty("data").GetProperty("removedCount").GetInt32());

        // run1 is linked again, so deleting the portfolio has a link to take along. The direct
        // query proves that link is gone.
        await Call("add_run_to_portfolio", new { portfolio_id = portfolio, run_id = run1 });
        Assert.True((await Call("delete_portfolio", new { portfolio_id = portfolio })).GetProperty("ok").GetBoolean());
        Assert.Empty(await _server.Sql("User_test", "SELECT run_id FROM portfolio_run WHERE portfolio_id=@p", ("@p", portfolio)));
        Assert.Equal("NOT_FOUND", Code(await Call("get_portfolio", new { portfolio_id = portfolio })));
    }

    [Fact]
    public async Task Runs_are_listed_by_strategy_and_status_and_read_one_by_one()
    {
        var strategy = await NewStrategy("Job Runs");
        var finished = await NewRun(strategy, "finished", "2024-03-01 10:00:00");
        await NewRun(strategy, "failed", "2024-03-02 10:00:00");

        // Both runs of the strategy are listed, and the status filter leaves the one finished run.
        var all = (await Call("list_runs", new { strategy_id = strategy })).GetProperty("data").GetProperty("items");
        Assert.Equal(2, all.GetArrayLength());
        var onlyFinished = (await Call("list_runs", new { strategy_id = strategy, status = "finished" })).GetProperty("data").GetProperty("items");
        Assert.Equal(finished, Assert.Single(onlyFinished.EnumerateArray()).GetProperty("runId").GetInt64());

        // get_run returns the strategy name and the exit mode inserted above.
        var run = (await Call("get_run", new { run_id = finished })).GetProperty("data");
        Assert.Equal("Job Runs", run.GetProperty("strategyName").GetString());
        Assert.Equal("eod", run.GetProperty("exitMode").GetString());
        // A missing id is NOT_FOUND, while 0 is refused as VALIDATION_ERROR.
        Assert.Equal("NOT_FOUND", Code(await Call("get_run", new { run_id = 999999 })));
        Assert.Equal("VALIDATION_ERROR", Code(await Call("get_run", new { run_id = 0 })));
    }

    [Fact]
    public async Task Queue_refuses_duplicates_and_orders_by_priority()
    {
        var low = await NewStrategy("Job Queue Low");
        var high = await NewStrategy("Job Queue High");
        // The queue is a table in the SYSAFEN schema, reached with an empty schema name. It is
        // emptied so the positions below start from 1.
        await _server.Sql("", "DELETE FROM SYSAFEN.job_queue");

        var first = await Call("enqueue_strategy_run", new { strategy_id = low });
        Assert.True(first.GetProperty("ok").GetBoolean());
        Assert.Equal(1, first.GetProperty("position").GetInt32());

        // The same strategy again is refused, and the reply points to the job already queued.
        var duplicate = await Call("enqueue_strategy_run", new { strategy_id = low });
        Assert.False(duplicate.GetProperty("ok").GetBoolean());
        Assert.Equal(first.GetProperty("jobId").GetInt64(), duplicate.GetProperty("jobId").GetInt64());
        // With a user_id, the same strategy counts as a different job and is queued.
        Assert.True((await Call("enqueue_strategy_run", new { strategy_id = low, user_id = 7 })).GetProperty("ok").GetBoolean());

        // The name lookup ignores case. Priority 5 puts this job at position 1, ahead of the two
        // jobs queued before it.
        var urgent = await Call("enqueue_strategy_run_by_name", new { strategy_name = "job queue high", priority = 5 });
        Assert.Equal(1, urgent.GetProperty("position").GetInt32());
        Assert.Equal(high, urgent.GetProperty("resolvedStrategy").GetProperty("id").GetInt64());

        // The job records the caller's schema and starts as queued.
        var row = (await _server.Sql("", "SELECT db_schema, status FROM SYSAFEN.job_queue WHERE id=@id", ("@id", urgent.GetProperty("jobId").GetInt64())))[0];
        Assert.Equal("User_test", row["db_schema"]);
        Assert.Equal("queued", row["status"]);

        // "Job Queue" matches both strategies made here, so the call fails and lists the two
        // candidates.
        var ambiguous = await Call("enqueue_strategy_run_by_name", new { strategy_name = "Job Queue" });
        Assert.False(ambiguous.GetProperty("ok").GetBoolean());
        Assert.Equal(2, ambiguous.GetProperty("candidates").GetArrayLength());
    }

    [Fact]
    public async Task Event_types_are_listed_and_resolved_from_the_data_database()
    {
        // These counts and ids rest on the event types in the data database the server reads:
        // three types in all, "fed" matched exactly to id 4, and "FED" matched loosely to two
        // candidates with no single best match.
        var list = await Call("list_event_types");
        Assert.Equal(3, list.GetProperty("count").GetInt32());

        var exact = await Call("resolve_event_type_id", new { query = "fed", exact = true });
        Assert.Equal(4, exact.GetProperty("bestMatch").GetProperty("id").GetInt32());
        var fuzzy = await Call("resolve_event_type_id", new { query = "FED" });
        Assert.Equal(2, fuzzy.GetProperty("candidateCount").GetInt32());
        Assert.Equal(JsonValueKind.Null, fuzzy.GetProperty("bestMatch").ValueKind);
    }
}
