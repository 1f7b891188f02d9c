/*
 * Drives the server's DSL tools and its run-summary tool over MCP through the shared fixture, and
 * checks the JSON each tool returns. The indicator, lint and explain tests feed hand-written DSL
 * specs. The summary test first writes a run and three trades straight into User_test with SQL,
 * then asks the tool for statistics under default and changed settings.
 */
using System.Text.Json;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>The DSL tools and the run summary through the running server.</summary>
[Collection("server")]
public sealed class DslAndSummaryJobTests
{
    private readonly ServerFixture _server;

    public DslAndSummaryJobTests(ServerFixture server) => _server = server;

    /// <summary>
    /// Lint reports refused payloads under error_code, while the create and summary tools use code,
    /// and the assertions below depend on that difference.
    /// </summary>
    private Task<JsonElement> Lint(string dsl) => _server.Call("lint_dsl_json", new { dsl_json = dsl });

    [Fact]
    public async Task Dsl_indicators_are_stored_normalized_and_refused_when_unknown()
    {
        var strategy = (await _server.Call("create_strategy", new { name = "Dsl Job" })).GetProperty("id").GetInt64();
        // The input uses snake_case keys (dsl_spec, output_type, data_source). The stored
        // config_json is read back under camelCase dslSpec with persistValuesToDatabase set, and
        // that is the normalization this test checks.
        var created = await _server.Call("create_dsl_indicator", new { strategy_id = strategy, name = "ema9", dsl_json = """{"dsl_spec":{"output_type":"Decimal","expression":{"kind":"ema","expr":{"kind":"source","data_source":"SPX_MINUTE"},"period":9}}}""" });
        var config = JsonDocument.Parse(created.GetProperty("data").GetProperty("config_json").GetString()!).RootElement.GetProperty("dslSpec");
        Assert.Equal("ema", config.GetProperty("expression").GetProperty("kind").GetString());
        Assert.True(config.GetProperty("persistValuesToDatabase").GetBoolean());

        // Malformed JSON fails with JSON_PARSE_ERROR before any DSL check. A well-formed shift
        // whose offset is zero minutes fails the schema check instead.
        Assert.Equal("JSON_PARSE_ERROR", (await _server.Call("create_dsl_indicator", new { strategy_id = strategy, name = "x", dsl_json = "{oops" })).GetProperty("code").GetString());
        Assert.Equal("DSL_SCHEMA_ERROR", (await _server.Call("create_dsl_indicator", new { strategy_id = strategy, name = "x", dsl_json = """{"expression":{"kind":"shift","expr":{"kind":"ms_of_day"},"offset":{"minutes":0}}}""" })).GetProperty("code").GetString());
        var unknown = await _server.Call("create_dsl_indicator", new { strategy_id = strategy, name = "x", dsl_json = """{"expression":{"kind":"binary","op":"add","left":{"kind":"source","data_source":"VIX"},"right":{"kind":"source","data_source":"SPX_EMA","field":"ema_9"}}}""" });
        Assert.Equal("DSL_UNKNOWN_SOURCE_OR_FIELD", unknown.GetProperty("code").GetString());
        // The first entry of details.unknown_fields names the rejected reference in source.field
        // form.
        Assert.Equal("SPX_EMA.ema_9", unknown.GetProperty("details").GetProperty("unknown_fields")[0].GetString());
    }

    [Fact]
    public async Task Lint_warns_by_its_rules_and_stops_early_on_wrong_payloads()
    {
        // Both fragments read SPX_MINUTE, one as the session open and one as the previous session
        // close. Their difference is the shape the overnight-gap warning responds to.
        var minuteOpen = """{"kind":"session_value","mode":"session_open","expr":{"kind":"source","data_source":"SPX_MINUTE"}}""";
        var prevClose = """{"kind":"session_value","mode":"prev_session_close","expr":{"kind":"source","data_source":"SPX_MINUTE"}}""";
        // Raw literals are concatenated around the fragments, and the trailing three braces close
        // the binary node, dslSpec and the outer object. Lint takes this wrapped form as well as
        // the bare spec used below.
        var gap = await Lint("""{"dslSpec":{"outputType":"Decimal","expression":{"kind":"binary","op":"sub","left":""" + minuteOpen + ""","right":""" + prevClose + "}}}");
        Assert.Contains(gap.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.StartsWith("Overnight-Gap wird aus SPX_MINUTE"));

        // An if whose branches are the constants true and false only repeats its own condition,
        // and that warning is expected first.
        var ifTrue = await Lint("""{"outputType":"Bool","expression":{"kind":"if","condition":{"kind":"binary","op":"gt","left":{"kind":"ms_of_day"},"right":{"kind":"const","value":36000000}},"then":{"kind":"const","value":true},"else":{"kind":"const","value":false}}}""");
        Assert.StartsWith("Unnötiges Muster", ifTrue.GetProperty("warnings")[0].GetString());

        // OP is a placeholder, replaced below with max and with min to get the high and low of a
        // 15-minute range.
        var range = """{"kind":"rolling","op":"OP","expr":{"kind":"source","data_source":"SPX_MINUTE"},"window":{"unit":"minute","size":15}}""";
        // (range max - range min) / session open, compared with the string constant "0.25%", is
        // the opening-range shape that lint recognizes.
        var orb = await Lint("""{"outputType":"Bool","expression":{"kind":"binary","op":"lt","left":{"kind":"binary","op":"div","left":{"kind":"binary","op":"sub","left":""" + range.Replace("OP", "max") + ""","right":""" + range.Replace("OP", "min") + """},"right":""" + minuteOpen + """},"right":{"kind":"const","value":"0.25%"}}}""");
        Assert.Contains(orb.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.StartsWith("Opening-Range Pattern"));

        var pct = await Lint("""{"outputType":"Bool","expression":{"kind":"binary","op":"gt","left":{"kind":"pct_change","expr":{"kind":"source","data_source":"SPX_MINUTE"},"offset":{"minutes":5}},"right":{"kind":"const","value":0.1,"unit":"percent"}}}""");
        Assert.StartsWith("Hinweis zu Prozent", pct.GetProperty("warnings")[0].GetString());

        // The tool's own schema output, fed back into lint, is refused with its own code rather
        // than parsed as a broken spec.
        Assert.Equal("DSL_LINT_EXPECTS_SPEC_NOT_SCHEMA", (await Lint((await _server.Call("get_dsl_schema")).ToString())).GetProperty("error_code").GetString());
        Assert.Equal("DSL_OUTPUTTYPE_INVALID", (await Lint("""{"outputType":"Float","expression":{"kind":"const","value":1}}""")).GetProperty("error_code").GetString());
        Assert.Equal("DSL_DEBUGVALUESERIES_NOT_SUPPORTED", (await Lint("""{"outputType":"Decimal","debugValueSeries":[],"expression":{"kind":"const","value":1}}""")).GetProperty("error_code").GetString());
        // A negative session offset comes back as a problem text that names the key and its value,
        // not as an error code.
        Assert.Contains("offset.sessions=-1", (await Lint("""{"expression":{"kind":"shift","expr":{"kind":"ms_of_day"},"offset":{"sessions":-1}}}""")).GetProperty("details").GetProperty("problems")[0].GetString());
    }

    [Fact]
    public async Task Explain_and_schema_describe_the_dsl()
    {
        // dataSources lists SPX_MINUTE then SPX_SMA, and the session block is echoed back as sent.
        var explained = await _server.Call("explain_dsl_json", new { dsl_json = """{"dslSpec":{"outputType":"Bool","session":{"open":"08:30","close":"15:00"},"expression":{"kind":"cross_up","left":{"kind":"source","data_source":"SPX_MINUTE","field":"close"},"right":{"kind":"source","data_source":"SPX_SMA","field":"sma_20"}}}}""" });
        Assert.Equal(new[] { "SPX_MINUTE", "SPX_SMA" }, explained.GetProperty("dataSources").EnumerateArray().Select(s => s.GetString()));
        Assert.Equal("08:30", explained.GetProperty("session").GetProperty("open").GetString());
        Assert.StartsWith("Cross-Up", explained.GetProperty("explanation").GetString());
        // A spec with an outputType but no expression is answered with ok false.
        Assert.False((await _server.Call("explain_dsl_json", new { dsl_json = """{"outputType":"Bool"}""" })).GetProperty("ok").GetBoolean());

        var fields = (await _server.Call("get_dsl_schema")).GetProperty("schema").GetProperty("nodes").GetProperty("option_quote").GetProperty("fieldValues");
        Assert.Contains("Mid", fields.EnumerateArray().Select(f => f.GetString()));
    }

    [Fact]
    public async Task Run_summary_computes_from_the_runs_trades()
    {
        var strategy = (await _server.Call("create_strategy", new { name = "Summary Job" })).GetProperty("id").GetInt64();
        // The INSERT and SELECT LAST_INSERT_ID() are sent as one command, so the single row
        // returned carries the new run id.
        var run = Convert.ToInt64((await _server.Sql("User_test", "INSERT INTO strategy_run (strategy_id, status) VALUES (@s, 'finished'); SELECT LAST_INSERT_ID() AS id", ("@s", strategy)))[0]["id"]);
        // Every trade has fees 2 and slippage 1. 8, 9 and 10 January 2024 are a Monday, a Tuesday
        // and a Wednesday. Only the -300 trade is a stop_loss, and the last trade has no stop-loss
        // amount.
        await _server.Sql("User_test",
            "INSERT INTO strategy_run_trade (run_id, open_ts, pnl, fees, slippage, stop_loss_amount, exit_reason) VALUES " +
            "(@r, '2024-01-08 10:15:00', 100, 2, 1, 200, 'expiry'), (@r, '2024-01-09 10:15:00', -300, 2, 1, 200, 'stop_loss'), (@r, '2024-01-10 11:00:00', 50, 2, 1, NULL, 'expiry')",
            ("@r", run));

        // With the defaults, fees and slippage come off each trade and the stop loss is capped at
        // its amount: 97 - 203 + 47 = -59, and fees are 3 × 2 = 6.
        var summary = (await _server.Call("get_run_summary", new { run_id = run })).GetProperty("data").GetProperty("summary");
        Assert.Equal(3, summary.GetProperty("TradeCount").GetInt32());
        Assert.Equal(-59m, summary.GetProperty("NetPnl").GetDecimal());
        Assert.Equal(6m, summary.GetProperty("TotalFees").GetDecimal());

        // With fees, slippage and the cap turned off and only weekdays 1 and 2 kept, the Wednesday
        // trade drops out and 100 - 300 = -200.
        var raw = (await _server.Call("get_run_summary", new { run_id = run, use_fees = false, use_slippage = false, cap_non_opening_losses_at_sl = false, use_weekday_filter = true, selected_weekdays = new[] { 1, 2 } })).GetProperty("data").GetProperty("summary");
        Assert.Equal(-200m, raw.GetProperty("NetPnl").GetDecimal());

        // run_id 0 fails input validation, while a positive id with no run row gives NOT_FOUND.
        Assert.Equal("VALIDATION_ERROR", (await _server.Call("get_run_summary", new { run_id = 0 })).GetProperty("code").GetString());
        Assert.Equal("NOT_FOUND", (await _server.Call("get_run_summary", new { run_id = 999999 })).GetProperty("code").GetString());
    }
}
