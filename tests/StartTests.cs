/*
 * Starts the server the way clients do and checks what each entry point exposes. Through the
 * shared ServerFixture client it checks the tool list and the help texts. It also launches the
 * server DLL as a child process, once to prove that stdout carries only JSON-RPC, and once in HTTP
 * mode to check health probes and routing by header. Finally it calls SYSAFEN_ToolDispatcher
 * directly with its own service provider.
 */
using System.Diagnostics;
using System.Text.Json;
using DalvaRia.Services;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>
/// xUnit does not run classes of one collection in parallel, so their writes to the shared
/// databases do not interleave.
/// </summary>
[Collection("server")]
public sealed class StartTests
{
    /// <summary>
    /// The stdio test requires every name to be listed, and the dispatcher test requires the same
    /// count. A new tool therefore needs its name added here.
    /// </summary>
    private static readonly string[] AllTools =
    {
        "help_overview", "help_examples", "help_legs", "help_dsl", "help_triggers", "help_leg_criteria",
        "list_strategies", "create_strategy", "update_strategy", "delete_strategy", "show_strategy_details",
        "create_leg_group", "update_leg_group", "delete_leg_group", "list_leg_groups",
        "create_leg", "update_leg", "delete_leg", "list_legs", "quick_sell_put", "quick_sell_call", "quick_buy_put", "quick_buy_call", "quick_protective_put", "quick_protective_call",
        "create_data_indicator", "create_dsl_indicator", "update_indicator", "delete_indicator", "list_indicators_and_triggers",
        "get_dsl_schema", "lint_dsl_json", "explain_dsl_json",
        "create_weekday_trigger", "create_date_range_trigger", "create_simple_trigger", "create_interval_trigger", "create_every_minute_when_true_trigger", "create_condition_trigger", "update_trigger", "delete_trigger",
        "validate_strategy_readiness", "validate_strategy_semantics", "get_strategy_spec_schema", "dry_run_apply_strategy_spec", "apply_strategy_spec", "export_strategy_spec",
        "list_portfolios", "get_portfolio", "create_portfolio", "update_portfolio", "delete_portfolio", "list_portfolio_runs", "add_run_to_portfolio", "remove_run_from_portfolio", "clear_portfolio_runs",
        "list_runs", "get_run", "enqueue_strategy_run", "enqueue_strategy_run_by_name", "get_run_summary", "list_event_types", "resolve_event_type_id"
    };

    private readonly ServerFixture _server;

    public StartTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task Stdio_lists_every_tool_and_answers_help()
    {
        var tools = (await _server.Client.ListToolsAsync()).Select(t => t.Name).ToHashSet();
        Assert.All(AllTools, t => Assert.Contains(t, tools));

        // Every help tool must answer with text containing "===". help_examples must also spell
        // out the weekday bit values.
        foreach (var help in new[] { "help_overview", "help_examples", "help_legs", "help_dsl", "help_triggers", "help_leg_criteria" })
        {
            Assert.Contains("===", await ServerFixture.CallText(_server.Client, help));
        }
        Assert.Contains("So=1, Mo=2", await ServerFixture.CallText(_server.Client, "help_examples"));
    }

    [Fact]
    public async Task Stdio_stdout_carries_json_rpc_only()
    {
        // A child process of its own, so raw stdout can be read line by line.
        var start = new ProcessStartInfo("dotnet", ServerFixture.ServerDll) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in _server.ServerEnvironment()) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Stderr is drained from the start, so a full pipe cannot block the server. Its text
        // becomes the failure message below.
        var err = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"t","version":"1"}}}""");
        // The initialized notification has no id and gets no reply. Exactly two lines are
        // expected: the answers to ids 1 and 2.
        await process.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        await process.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"list_strategies","arguments":{}}}""");
        await process.StandardInput.FlushAsync();

        // ReadLineAsync returns null once stdout closes, which ends the loop with fewer than two
        // lines.
        var lines = new List<string>();
        while (lines.Count < 2 && await process.StandardOutput.ReadLineAsync() is { } line) lines.Add(line);
        // Closing stdin ends the session. The wait is capped at ten seconds, so a hung server
        // cannot stall the test.
        process.StandardInput.Close();
        process.WaitForExit(10000);

        Assert.True(lines.Count == 2, await err);
        // A log line written to stdout would take one of the two slots and fail either the parse
        // or the id check.
        Assert.All(lines, l => Assert.Equal("2.0", JsonDocument.Parse(l).RootElement.GetProperty("jsonrpc").GetString()));
        Assert.Equal(2, JsonDocument.Parse(lines[1]).RootElement.GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task Http_serves_health_and_routes_each_request_by_header()
    {
        var port = ServerFixture.FreePort();
        var start = new ProcessStartInfo("dotnet", ServerFixture.ServerDll) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in _server.ServerEnvironment()) start.Environment[name] = value;
        start.Environment["SYSAFEN_MCP_TRANSPORT"] = "HTTP";
        start.Environment["SYSAFEN_MCP_HTTP_URL"] = $"http://127.0.0.1:{port}";
        using var process = Process.Start(start)!;
        // Output is drained and discarded, so the child never blocks on full pipes.
        _ = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            string? alive = null;
            // Polls the root up to 100 times, waiting 200 ms after each refused connection. That
            // gives the server roughly 20 seconds to start listening.
            for (var i = 0; i < 100 && alive == null; i++)
            {
                try { alive = await http.GetStringAsync("/"); } catch (HttpRequestException) { await Task.Delay(200); }
            }
            Assert.Contains("DalvaRia alive", alive);
            Assert.True(JsonDocument.Parse(await http.GetStringAsync("/health")).RootElement.GetProperty("ok").GetBoolean());

            async Task<McpClient> Connect(string header, string value) =>
                await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
                {
                    Endpoint = new Uri($"http://127.0.0.1:{port}/"),
                    TransportMode = HttpTransportMode.StreamableHttp,
                    AdditionalHeaders = new Dictionary<string, string> { [header] = value }
                }));

            // The queries at the end confirm how each header routes: Schema "User_x" goes to
            // User_x, ProjectID "abc" goes to Project_abc, and Connection goes to the database in
            // its connection string.
            await using (var user = await Connect("X-SYSAFEN-Schema", "User_x"))
            {
                var created = await ServerFixture.Call(user, "create_strategy", new { name = "routed to user" });
                Assert.True(created.GetProperty("ok").GetBoolean());
            }
            await using (var project = await Connect("X-SYSAFEN-ProjectID", "abc"))
            {
                await ServerFixture.Call(project, "create_strategy", new { name = "routed to project" });
            }
            await using (var connection = await Connect("X-SYSAFEN-Connection", _server.ConnectionString("User_x")))
            {
                await ServerFixture.Call(connection, "create_strategy", new { name = "routed by connection" });
            }
            // An unusable schema shows up as a tool error on the call, not as a failed connection.
            await using (var bad = await Connect("X-SYSAFEN-Schema", "bad"))
            {
                var result = await bad.CallToolAsync("list_strategies");
                Assert.True(result.IsError);
            }
            // The plain database holds a copy of the strategy table, yet a session routed to it is
            // still refused.
            await _server.Sql("User_x", "CREATE DATABASE IF NOT EXISTS plain");
            await _server.Sql("User_x", "CREATE TABLE IF NOT EXISTS plain.strategy LIKE strategy");
            await using (var foreign = await Connect("X-SYSAFEN-Connection", _server.ConnectionString("plain")))
            {
                Assert.True((await foreign.CallToolAsync("list_strategies")).IsError);
            }

            Assert.Single(await _server.Sql("User_x", "SELECT id FROM strategy WHERE name='routed to user'"));
            Assert.Single(await _server.Sql("User_x", "SELECT id FROM strategy WHERE name='routed by connection'"));
            Assert.Single(await _server.Sql("Project_abc", "SELECT id FROM strategy WHERE name='routed to project'"));
            // None of these sessions wrote into User_test, the schema the other tests use.
            Assert.Empty(await _server.Sql("User_test", "SELECT id FROM strategy WHERE name LIKE 'routed %'"));
        }
        finally
        {
            // Kills the whole process tree, even when an assertion has failed.
            process.Kill(true);
        }
    }

    [Fact]
    public async Task Dispatcher_runs_a_tool_by_name_with_its_arguments()
    {
        // A minimal container holding only the database service for User_test, which is enough for
        // create_strategy to run.
        var services = new ServiceCollection()
            .AddSingleton(new SYSAFEN_DatabaseService(SYSAFEN_MariaDbCollationInterceptor.Apply(_server.ConnectionString("User_test"))))
            .BuildServiceProvider();

        var tools = SYSAFEN_ToolDispatcher.GetAvailableTools();
        Assert.Equal(AllTools.Length, tools.Count);

        // Arguments arrive as JsonElement values keyed by parameter name. The lowercase symbol
        // comes back uppercased and is stored as option_symbol.
        var args = new Dictionary<string, JsonElement> { ["name"] = JsonSerializer.SerializeToElement("dispatched"), ["symbol"] = JsonSerializer.SerializeToElement("spy") };
        var created = JsonDocument.Parse(await SYSAFEN_ToolDispatcher.ExecuteToolAsync(services, "create_strategy", args)).RootElement;
        Assert.Equal("SPY", created.GetProperty("data").GetProperty("symbol").GetString());
        Assert.Single(await _server.Sql("User_test", "SELECT id FROM strategy WHERE name='dispatched' AND option_symbol='SPY'"));

        // An unknown tool returns a text starting with "Fehler" instead of throwing.
        Assert.StartsWith("Fehler", await SYSAFEN_ToolDispatcher.ExecuteToolAsync(services, "no_such_tool", new()));
    }
}
