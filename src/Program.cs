/*
 * Boots an MCP server that exposes strategy, leg, trigger, portfolio, run, spec and event tools
 * over stdio or HTTP, chosen by the SYSAFEN_MCP_TRANSPORT environment variable. Startup installs
 * crash logging, loads configuration, registers the tool classes and their services, and sets a
 * static connection-string resolver on SYSAFEN_DatabaseService. That resolver picks a schema for a
 * request context from its HTTP headers and otherwise returns the default string resolved once at
 * startup. SYSAFEN_ApplySpecTools turns an incoming spec argument into JSON text, patches
 * server-side defaults into it, parses it as version 1 and hands it to the apply service.
 * SYSAFEN_EventTools reads event types from a separate data database whose connection comes from
 * environment settings.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalvaRia;
using DalvaRia.Services;
using DalvaRia.Specs;
using DalvaRia.Tools;
using BestBackTester;
using MySql.Data.MySqlClient;
using ModelContextProtocol.Server;

// Enable detailed File logging (independent of VS debugger attach)
SYSAFEN_FileLogger.MinLogLevel = SYSAFEN_FileLogger.LOGTYPE.INFO;
SYSAFEN_FileLogger.Log("[MCP_BOOT] Program start", SYSAFEN_FileLogger.LOGTYPE.INFO);

// Global exception handlers to surface unexpected crashes in the log.
AppDomain.CurrentDomain.UnhandledException += (_, e) =>
{
    // The whole handler body sits in try/catch so that a failure while logging cannot raise a
    // second exception from inside the crash handler.
    try
    {
        // ExceptionObject is typed object and need not be an Exception, so the message falls back
        // to its ToString and then to the text null.
        var ex = e.ExceptionObject as Exception;
        SYSAFEN_FileLogger.Log($"[UNHANDLED] {ex?.ToString() ?? (e.ExceptionObject?.ToString() ?? "null")}", SYSAFEN_FileLogger.LOGTYPE.ERROR);
        SYSAFEN_FileLogger.Log($"[UNHANDLED] IsTerminating={e.IsTerminating}", SYSAFEN_FileLogger.LOGTYPE.ERROR);
    }
    catch { }
};

// This event fires when a faulted task's exception was never awaited or read before the task was
// collected.
TaskScheduler.UnobservedTaskException += (_, e) =>
{
    try
    {
        SYSAFEN_FileLogger.Log($"[UNOBSERVED_TASK] {e.Exception}", SYSAFEN_FileLogger.LOGTYPE.ERROR);
        // Prevent process termination on unobserved task exceptions (transient network issues should not kill VS Code's MCP server).
        e.SetObserved();
    }
    catch { }
};

// Use MCP SDK (Microsoft).
var cfgBuilder = new ConfigurationBuilder();
// Files are resolved against the executable's directory rather than the working directory, so they
// are found however the MCP client launches the process.
cfgBuilder.SetBasePath(AppContext.BaseDirectory);
cfgBuilder.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
// Both files are optional, so a missing file is not an error; the Development file is added last,
// so its keys override appsettings.json even though the host environment is fixed to Production
// below.
cfgBuilder.AddJsonFile("appsettings.Development.json", optional: true, reloadOnChange: true);
// This configuration is separate from the web host's own and is read only by
// SYSAFEN_DatabaseSettings.Load below.
var configuration = cfgBuilder.Build();

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // IMPORTANT: MCP stdio uses stdout exclusively for JSON-RPC.
    // Console logging would corrupt the stream and leads to parse errors on the client.
    EnvironmentName = Environments.Production
});

// Removing the default providers keeps framework log output off stdout, which the stdio transport
// reserves for JSON-RPC messages.
builder.Logging.ClearProviders();

builder.Logging.AddConsole(consoleLogOptions =>
{
    // Force all console logs to stderr (defensive, even if console provider ever gets enabled).
    consoleLogOptions.LogToStandardErrorThreshold = LogLevel.Trace;
});

// An unset variable means STDIO, and the value is trimmed and upper-cased, so ' http ' becomes
// HTTP. Only HTTP, STREAMABLEHTTP and SSE select the HTTP branches below; any other value, typos
// included, falls through to stdio.
var transport = (Environment.GetEnvironmentVariable("SYSAFEN_MCP_TRANSPORT") ?? "STDIO").Trim().ToUpperInvariant();
var httpUrls = Environment.GetEnvironmentVariable("SYSAFEN_MCP_HTTP_URL");
if (string.IsNullOrWhiteSpace(httpUrls))
{
    // The default listens on all interfaces at port 4111, but it is applied only when an HTTP
    // transport is selected.
    httpUrls = "http://0.0.0.0:4111";
}
SYSAFEN_FileLogger.Log($"[MCP_BOOT] Transport={transport} HttpUrls={httpUrls}", SYSAFEN_FileLogger.LOGTYPE.INFO);

if (transport == "HTTP" || transport == "STREAMABLEHTTP" || transport == "SSE")
{
    // UseUrls accepts a semicolon-separated list, so the variable can name several endpoints.
    builder.WebHost.UseUrls(httpUrls);
}

// The tool classes get their constructor arguments from the service registrations further down,
// which are all in place before builder.Build() runs.
var mcpServer = builder.Services.AddMcpServer()
    .WithTools<SYSAFEN_HelpTools>()
    .WithTools<SYSAFEN_StrategyTools>()
    .WithTools<SYSAFEN_LegGroupTools>()
    .WithTools<SYSAFEN_LegTools>()
    .WithTools<SYSAFEN_TriggerTools>()
    .WithTools<SYSAFEN_PortfolioTools>()
    .WithTools<SYSAFEN_RunExecutionTools>()
    .WithTools<SYSAFEN_RunStatsTools>()
    .WithTools<SYSAFEN_SpecDebugTools>()
    .WithTools<SYSAFEN_StrategySpecSchemaTools>()
    // SYSAFEN_EventTools takes the data DB settings, so its instance comes from the registration below.
    .WithTools(typeof(SYSAFEN_EventTools).GetMethods()
        .Where(m => m.GetCustomAttribute<McpServerToolAttribute>() != null)
        .Select(m => McpServerTool.Create(m, r => r.Services!.GetRequiredService<SYSAFEN_EventTools>())))
    .WithTools<SYSAFEN_ApplySpecTools>();
if (transport == "HTTP" || transport == "STREAMABLEHTTP" || transport == "SSE")
{
    // WithHttpTransport registers the transport services only; the MCP endpoints are attached
    // later by MapMcp, which is called on this same transport branch.
    mcpServer.WithHttpTransport();
}
else
{
    // Stdio mode still runs through the same web host, so RunAsync below drives it without MapMcp
    // being called.
    mcpServer.WithStdioServerTransport();
    // The web host still starts over stdio: a free loopback port keeps a second instance from failing on 5000.
    builder.WebHost.UseUrls("http://127.0.0.1:0");
}

// Settings yield two connection strings: RawConnectionString, the base that header routing
// rewrites, and the string from ResolveFinalConnectionStringAsync, used when a request carries no
// routing headers.
var settings = SYSAFEN_DatabaseSettings.Load(configuration, logger: null);
// The data-DB variables go unchanged to SYSAFEN_EventTools. Only the presence of the connection is
// logged, not its value, and a missing schema variable becomes an empty string.
var dataDbConnectionString = Environment.GetEnvironmentVariable("SYSAFEN_DATA_DB_CONNECTION");
var dataDbSchemaName = Environment.GetEnvironmentVariable("SYSAFEN_DATA_DB_SCHEMA") ?? "";
SYSAFEN_FileLogger.Log($"[MCP_BOOT] DataDB connection present={(!string.IsNullOrWhiteSpace(dataDbConnectionString))}", SYSAFEN_FileLogger.LOGTYPE.INFO);

// Schema-Routing: HTTP Header `X-SYSAFEN-Connection` overrides Project_{ProjectID}
var raw = settings.RawConnectionString;
// Only raw is replaced here: header routing builds on this local fallback string, while
// connectionString below is obtained independently from ResolveFinalConnectionStringAsync.
if (string.IsNullOrWhiteSpace(raw))
{
    // Allow startup in discovery/read-only mode; DB calls will fail with a clear message until configured.
    raw = "Server=127.0.0.1;Port=3306;Database=information_schema;Uid=root;";
    SYSAFEN_FileLogger.Log("[MCP_BOOT] SYSAFEN_DATABASE_CONNECTION missing; starting MCP server in discovery/read-only mode with placeholder connection string.", SYSAFEN_FileLogger.LOGTYPE.ERROR);
}

// The resolver closure captures this as the base that both header-routing branches pass to
// BuildConnectionStringForSchema.
var baseConnectionString = raw;
// The default is resolved once at startup and reused both for requests without routing headers and
// for the singleton SYSAFEN_DatabaseService.
var connectionString = await settings.ResolveFinalConnectionStringAsync(logger: null);

// Schema name validation and connection string builder
static bool IsSafeSchemaName(string schema) => ProgramSchemaRouting.IsSafeSchemaName(schema);
// Both helpers delegate to ProgramSchemaRouting, which decides which schema names are accepted and
// how the schema is written into the base string.
static string BuildConnectionStringForSchema(string baseCs, string schema) 
    => ProgramSchemaRouting.BuildConnectionStringForSchema(baseCs, schema);

// Precedence is X-SYSAFEN-Connection, then X-SYSAFEN-Schema, then X-SYSAFEN-ProjectID. A null
// context or one without HTTP request headers gets the startup default. Example: ProjectID 'ab12'
// with no schema header yields schema Project_ab12 on the base connection string.
SYSAFEN_DatabaseService.ConnectionStringResolver = ctx =>
{
    try
    {
        var headers = ctx?.Http?.Request?.Headers;
        if (headers is null)
        {
            return connectionString;
        }

        // 1) Optional explicit override: only its schema is taken, on the configured server and account
        if (headers.TryGetValue("X-SYSAFEN-Connection", out var rawValue))
        {
            var headerValue = rawValue.ToString();
            // A header that is present but blank is ignored, and routing continues with the schema
            // headers.
            if (!string.IsNullOrWhiteSpace(headerValue))
            {
                // The header value is logged with its password masked.
                SYSAFEN_FileLogger.Log($"[MCP_REQUEST] X-SYSAFEN-Connection={MaskConnectionString(headerValue)}", SYSAFEN_FileLogger.LOGTYPE.INFO);
                // Parsing a malformed header value throws here; the catch below logs it and
                // rethrows it.
                var requested = new MySqlConnectionStringBuilder(headerValue);
                var configured = new MySqlConnectionStringBuilder(baseConnectionString);
                // Only the Database part of the header is used, and only when server
                // (case-insensitive), port and user ID equal the configured base. Example: base
                // Server=db;Port=3306;Uid=app and header
                // Server=DB;Port=3306;Uid=app;Database=Project_x give the base string with
                // Database Project_x.
                if (!IsSafeSchemaName(requested.Database) || !string.Equals(requested.Server, configured.Server, StringComparison.OrdinalIgnoreCase)
                    || requested.Port != configured.Port || requested.UserID != configured.UserID)
                {
                    throw new InvalidOperationException("Invalid X-SYSAFEN-Connection value: it must name the configured server, port and user and a User_<GoogleHash> / Project_<GoogleHash> schema.");
                }
                return BuildConnectionStringForSchema(baseConnectionString, requested.Database);
            }
        }

        // 2) Resolve schema name from headers (Schema-Routing)
        var schema = "";
        if (headers.TryGetValue("X-SYSAFEN-Schema", out var schemaRaw))
        {
            // ToString on header values joins repeated headers with commas, so a repeated header
            // yields one combined name that must still pass IsSafeSchemaName.
            schema = (schemaRaw.ToString() ?? "").Trim();
        }
        if (string.IsNullOrWhiteSpace(schema) && headers.TryGetValue("X-SYSAFEN-ProjectID", out var projectIdRaw))
        {
            var projectId = (projectIdRaw.ToString() ?? "").Trim();
            // ProjectID is consulted only when the schema header is absent or blank, and its
            // trimmed value is prefixed with Project_.
            schema = string.IsNullOrWhiteSpace(projectId) ? "" : ("Project_" + projectId);
        }

        if (!string.IsNullOrWhiteSpace(schema))
        {
            // Validation runs before the schema is written into the connection string, so a
            // rejected name is never used to build a connection.
            if (!IsSafeSchemaName(schema))
            {
                throw new InvalidOperationException($"Invalid X-SYSAFEN-ProjectID/Schema value: '{schema}'. Allowed: User_<GoogleHash> / Project_<GoogleHash> (alphanumeric + underscore).");
            }

            var overridden = BuildConnectionStringForSchema(baseConnectionString, schema);
            SYSAFEN_FileLogger.Log($"[MCP_REQUEST] Schema='{schema}' DB='{MaskConnectionString(overridden)}'", SYSAFEN_FileLogger.LOGTYPE.INFO);
            return overridden;
        }

        // Requests with no routing header, or only blank ones, land here.
        SYSAFEN_FileLogger.Log($"[MCP_REQUEST] Schema=(default) DB='{MaskConnectionString(connectionString)}'", SYSAFEN_FileLogger.LOGTYPE.INFO);
        return connectionString;
    }
    catch (Exception ex)
    {
        // Never fall back to default DB if the caller explicitly tried to override via headers.
        SYSAFEN_FileLogger.Log($"[MCP_REQUEST] Schema resolution failed: {ex.Message}", SYSAFEN_FileLogger.LOGTYPE.ERROR);
        throw;
    }
};

// Register the database service
builder.Services.AddSingleton(sp => new SYSAFEN_DatabaseService(connectionString));
// The spec parser, preflight validator and apply and export services are singletons, supplied by
// constructor injection, for example to SYSAFEN_ApplySpecTools.
builder.Services.AddSingleton<SYSAFEN_StrategySpecParser>();
builder.Services.AddSingleton<DalvaRia.Specs.Validation.SYSAFEN_StrategySpecPreflightValidator>();
builder.Services.AddSingleton<SYSAFEN_StrategySpecApplyService>();
builder.Services.AddSingleton<SYSAFEN_StrategySpecExportService>();
// A factory is needed because the two data-DB strings are plain strings that constructor injection
// cannot supply. The connection string first passes through
// SYSAFEN_MariaDbCollationInterceptor.Apply, and the MCP tool factory registered above resolves
// this same singleton.
builder.Services.AddSingleton(sp => new SYSAFEN_EventTools(
    sp.GetRequiredService<SYSAFEN_DatabaseService>(),
    SYSAFEN_MariaDbCollationInterceptor.Apply(dataDbConnectionString),
    dataDbSchemaName));
builder.Services.AddHttpContextAccessor();

// Configuration for Kestrel HTTP
if (transport == "HTTP" || transport == "STREAMABLEHTTP" || transport == "SSE")
{
    builder.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
    {
        // This suppresses the Server response header that Kestrel sends by default.
        options.AddServerHeader = false;
    });
}

var httpApp = builder.Build();

// These liveness routes are mapped in both modes; in stdio mode they answer on the random loopback
// port.
httpApp.MapGet("/", () => Results.Ok("DalvaRia alive"));
// The version is the file version of the running assembly, read from its location on disk.
httpApp.MapGet("/health", () => Results.Ok(new
{
    ok = true,
    name = Assembly.GetExecutingAssembly().GetName().Name,
    version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion
}));

SYSAFEN_FileLogger.Log("[MCP_BOOT] Before MapMcp()/RunAsync()", SYSAFEN_FileLogger.LOGTYPE.INFO);

// Failures during startup or run are written to the file logger and then rethrown, so the process
// still ends with the original exception.
try
{
    if (transport == "HTTP" || transport == "STREAMABLEHTTP" || transport == "SSE")
    {
        // MCP endpoints are mapped only in HTTP mode, matching the WithHttpTransport registration
        // above.
        httpApp.MapMcp();
        await httpApp.RunAsync();
    }
    else
    {
        // In stdio mode no endpoint is mapped for MCP, and RunAsync keeps the host alive for the
        // stdio transport.
        await httpApp.RunAsync();
    }
}
catch (Exception ex)
{
    SYSAFEN_FileLogger.Log("[FATAL_NATIVE_HOST] Unhandled exception in native DalvaRia host", SYSAFEN_FileLogger.LOGTYPE.ERROR);
    SYSAFEN_FileLogger.Log(ex.ToString(), SYSAFEN_FileLogger.LOGTYPE.ERROR);
    throw;
}

// Masks the value of every pwd or password key, case-insensitively, up to the next semicolon or
// the end of the string. Example: 'Server=db;PWD=abc;Uid=u' becomes 'Server=db;PWD=***;Uid=u'. A
// null input yields an empty string.
static string MaskConnectionString(string connectionString)
{
    // Mask pwd=... / password=...; even if case differs or there is no trailing delimiter.
    var cs = connectionString ?? string.Empty;
    cs = System.Text.RegularExpressions.Regex.Replace(
        cs,
        "(?i)((?:pwd|password)\\s*=)([^;]*)",
        "$1***");
    return cs;
}

// ---------------- Models ----------------

namespace DalvaRia
{
    /// <summary>
    /// Maps the JSON keys name and arguments. Arguments stays null when the key is absent, and Name
    /// defaults to empty.
    /// </summary>
    public class ToolCallRequest
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("arguments")]
        public Dictionary<string, JsonElement>? Arguments { get; set; }
    }
}

namespace DalvaRia.Tools
{
    /// <summary>
    /// Apply/Export tools for deterministic StrategySpec v1 (declarative) workflows.
    /// </summary>
    [McpServerToolType]
    public sealed class SYSAFEN_ApplySpecTools
    {
        private readonly SYSAFEN_StrategySpecApplyService _applyService;
        private readonly SYSAFEN_StrategySpecExportService _exportService;
        private readonly SYSAFEN_StrategySpecParser _parser;

        public SYSAFEN_ApplySpecTools(SYSAFEN_StrategySpecApplyService applyService, SYSAFEN_StrategySpecExportService exportService, SYSAFEN_StrategySpecParser parser)
        {
            _applyService = applyService;
            _exportService = exportService;
            _parser = parser;
        }

        [McpServerTool(Name = "apply_strategy_spec")]
        [Description("""
Upsert/Patch einer Strategie als deklaratives JSON (idempotent über keys).

Input ist ein Spec-JSON mit stabilen Keys (keine IDs nötig). Der Server erstellt/aktualisiert:
- Strategie
- LegGroups
- Legs (inkl. depend_leg_key Auflösung)
- Indikatoren (Data/DSL)
- Trigger (weekday/date_range/simple/condition/schedule/interval)

Return ist JSON-only mit ok + id_map + created/updated counts + warnings.
""")]
        public async Task<string> ApplyStrategySpec(
            [Description("Strategy Spec JSON (version 1) als JSON-Objekt oder als JSON-String.")] JsonElement spec_json,
            [Description("Optional: server-trusted context (Multi-User policy gates, apply intent, etc.). In HTTP mode the server overwrites critical fields from headers.")] JsonElement? context_json = null)
        {
            // MCP sometimes sends nested JSON as either:
            // - a normal JSON object, or
            // - a JSON string containing JSON.

            var specTextRaw = NormalizeSpecJson(spec_json);
            // A spec that is not an object, an array or a JSON string normalizes to empty text and
            // is rejected here before the context is read.
            if (string.IsNullOrWhiteSpace(specTextRaw))
            {
                return SYSAFEN_ToolResult.Error(
                    "VALIDATION_ERROR",
                    "spec_json ist leer oder hat einen ungültigen Typ (erlaubt: object|string).");
            }

            var contextTextRaw = NormalizeSpecJson(context_json);
            // TryParse receives empty text when context_json is null or of a JSON kind other than
            // object, array or string.
            var ctx = SYSAFEN_ApplyContext.TryParse(contextTextRaw);

            // Apply deterministic server-side defaults BEFORE parsing/serialization,
            // so ApplyAsync can re-parse the final normalized JSON.
            var specText = ApplyServerSideSpecDefaults(specTextRaw, ctx, contextTextRaw);

            // On a parse failure the parser's code, message and details are returned, with
            // VALIDATION_ERROR and a generic message used when the parser leaves them null.
            if (!_parser.TryParseV1(specText, out var spec, out var code, out var message, out var details))
            {
                return SYSAFEN_ToolResult.Error(code ?? "VALIDATION_ERROR", message ?? "Spec ist ungültig.", details);
            }

            // spec is non-null here because TryParseV1 returned true.
            return await _applyService.ApplyAsync(spec!, ctx);
        }

        // Back-compat wrapper for older clients/tests that pass a JSON string argument.
        public async Task<string> ApplyStrategySpecJsonString(string spec_json, string? context_json = null)
        {
            // Same flow, but the string is taken as is and there is no early empty check: a blank
            // spec passes through the defaults unchanged, and the parser reports it.
            var ctx = SYSAFEN_ApplyContext.TryParse(context_json);

            var specText = ApplyServerSideSpecDefaults(spec_json, ctx, context_json);
            if (!_parser.TryParseV1(specText, out var spec, out var code, out var message, out var details))
            {
                return SYSAFEN_ToolResult.Error(code ?? "VALIDATION_ERROR", message ?? "Spec ist ungültig.", details);
            }

            return await _applyService.ApplyAsync(spec!, ctx);
        }

        /// <summary>
        /// Patches the spec JSON in a fixed order: read the apply intent, copy enterprise_policy
        /// from the context, set apply_mode, mirror the strategy dates, then generate strategy.key.
        /// Invalid JSON or a non-object root is returned untouched so the parser reports the real
        /// error.
        /// </summary>
        private static string ApplyServerSideSpecDefaults(string specJsonText, SYSAFEN_ApplyContext? ctx, string? contextJsonText)
        {
            if (string.IsNullOrWhiteSpace(specJsonText)) return specJsonText;

            // Parse the spec document so we can patch defaults.
            System.Text.Json.Nodes.JsonNode? root;
            try
            {
                root = System.Text.Json.Nodes.JsonNode.Parse(specJsonText);
            }
            catch
            {
                // Let the parser produce the canonical error.
                return specJsonText;
            }

            if (root is not System.Text.Json.Nodes.JsonObject rootObj)
                return specJsonText;

            // 1) apply_mode default: desired_state (create) / merge (update)
            var intent = (ctx?.StrategyApplyIntent ?? "").Trim().ToLowerInvariant();

            // If ctx is unavailable, peek intent from the context document (best-effort).
            if (string.IsNullOrWhiteSpace(intent) && !string.IsNullOrWhiteSpace(contextJsonText))
            {
                try
                {
                    var ctxNode = System.Text.Json.Nodes.JsonNode.Parse(contextJsonText);
                    if (ctxNode is System.Text.Json.Nodes.JsonObject ctxObj)
                    {
                        // GetValue<string> throws when strategy_apply_intent is not a string; the
                        // catch then leaves intent empty.
                        var v = (ctxObj["strategy_apply_intent"] as System.Text.Json.Nodes.JsonValue)?.GetValue<string>();
                        intent = (v ?? "").Trim().ToLowerInvariant();
                    }
                }
                catch { /* ignore */ }
            }

            // 2) enterprise_policy: if a context doc contains an object, it is trusted.
            if (!rootObj.ContainsKey("enterprise_policy") && !string.IsNullOrWhiteSpace(contextJsonText))
            {
                try
                {
                    // A policy already in the spec is kept, and only a JSON object in the context
                    // is copied. DeepClone is required because a JsonNode that already has a
                    // parent cannot be attached to a second one.
                    var ctxNode = System.Text.Json.Nodes.JsonNode.Parse(contextJsonText);
                    if (ctxNode is System.Text.Json.Nodes.JsonObject ctxObj)
                    {
                        if (ctxObj["enterprise_policy"] is System.Text.Json.Nodes.JsonObject ep)
                        {
                            rootObj["enterprise_policy"] = ep.DeepClone();
                        }
                    }
                }
                catch { /* ignore */ }
            }

            // 3) apply_mode default.
            var existing = ctx?.EnforcedStrategyId ?? 0;
            // Any positive EnforcedStrategyId marks the call as an update; without ctx the value
            // is 0.
            var isUpdate = existing > 0;

            // Create with no enforced id forces desired_state, even over a value from the client.
            // Otherwise a missing apply_mode becomes desired_state for create (even with an
            // enforced id) and merge for update, and any other intent leaves it absent. Example:
            // intent ' Update' trims and lower-cases to update and fills merge.
            if (intent == "create" && !isUpdate)
            {
                rootObj["apply_mode"] = "desired_state";
            }
            else if (!rootObj.ContainsKey("apply_mode"))
            {
                // If not specified, infer from intent.
                if (intent == "create")
                    rootObj["apply_mode"] = "desired_state";
                else if (intent == "update")
                    rootObj["apply_mode"] = "merge";
            }

            // 4) Normalize dates for schedule triggers: start_date/end_date -> backtest_start_date/backtest_end_date.
            if (rootObj["strategy"] is System.Text.Json.Nodes.JsonObject stratObj)
            {
                // The legacy start_date and end_date are copied, not moved, and only when the
                // backtest_ field is absent and the source is a scalar JSON value.
                if (!stratObj.ContainsKey("backtest_start_date"))
                {
                    if (stratObj["start_date"] is System.Text.Json.Nodes.JsonValue sv)
                        stratObj["backtest_start_date"] = sv.DeepClone();
                }
                if (!stratObj.ContainsKey("backtest_end_date"))
                {
                    if (stratObj["end_date"] is System.Text.Json.Nodes.JsonValue ev)
                        stratObj["backtest_end_date"] = ev.DeepClone();
                }

                // 5) Strategy.key generation (deterministic, anchored to request_id).
                // IMPORTANT: We require a stable request_id for idempotency.
                var hasKey = false;
                try
                {
                    // A key counts only if it is a non-blank string; a numeric key fails
                    // TryGetValue<string>, so hasKey stays false and the key is replaced.
                    if (stratObj["key"] is System.Text.Json.Nodes.JsonValue kv && kv.TryGetValue<string>(out var kstr) && !string.IsNullOrWhiteSpace(kstr))
                    {
                        hasKey = true;
                    }
                }
                catch { /* ignore */ }

                var hasRequestId = !string.IsNullOrWhiteSpace(ctx?.RequestId);
                // A non-blank RequestId already implies a non-null ctx, so a key is generated
                // whenever strategy.key is missing or blank and ctx carries a non-blank RequestId.
                var shouldGenerateKey = !hasKey && hasRequestId && (intent == "create" || ctx != null || !string.IsNullOrWhiteSpace(contextJsonText));

                if (shouldGenerateKey)
                {
                    var baseName = (string?)null;
                    try
                    {
                        // A missing or non-string name leaves baseName null, which
                        // GenerateStrategyKey turns into strategy.
                        if (stratObj["name"] is System.Text.Json.Nodes.JsonValue nv)
                            nv.TryGetValue<string>(out baseName);
                    }
                    catch { /* ignore */ }

                    var generatedKey = GenerateStrategyKey(baseName, ctx?.RequestId);
                    // The generated key overwrites any existing blank or non-string key value.
                    stratObj["key"] = generatedKey;
                }
            }

            // Re-serialize with compact JSON (parser accepts any valid JSON text).
            return rootObj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>
        /// Builds name_suffix. Example: name 'My Strat-1' and request id 'req-42' give 'my
        /// strat-1', then 'my_strat_1', then 'my_strat_1_req42'. Characters outside a-z and 0-9,
        /// umlauts included, become underscores.
        /// </summary>
        private static string GenerateStrategyKey(string? name, string? requestId)
        {
            var baseName = string.IsNullOrWhiteSpace(name) ? "strategy" : name.Trim().ToLowerInvariant();

            // keep a-z0-9_ only
            var cleaned = new string(baseName.Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '_').ToArray());
            // Only leading and trailing underscores are trimmed; inner runs stay, so 'a  b' gives
            // 'a__b'.
            cleaned = cleaned.Trim('_');
            if (string.IsNullOrWhiteSpace(cleaned)) cleaned = "strategy";

            // ALWAYS anchor to request_id for idempotent create (no timestamp fallback).
            if (string.IsNullOrWhiteSpace(requestId))
            {
                // There is no timestamp or random fallback, so retries with the same name and
                // request_id yield the same key.
                throw new InvalidOperationException("Cannot generate strategy.key without a stable request_id (idempotency).");
            }

            var suffix = requestId.Trim();
            // Unlike the name, the suffix keeps any Unicode letter or digit and drops everything
            // else. An id made only of symbols throws below, and ApplyStrategySpec does not catch
            // that exception.
            suffix = new string(suffix.Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrWhiteSpace(suffix))
            {
                throw new InvalidOperationException("Cannot generate strategy.key because request_id contains no alphanumeric characters.");
            }

            return cleaned + "_" + suffix;
        }

        /// <summary>
        /// Turns the argument into JSON text so that both argument forms reach the same parsing
        /// path.
        /// </summary>
        private static string NormalizeSpecJson(JsonElement? specJsonElement)
        {
            // Normalize the incoming JSON argument:
            // - If it's a string, treat it as JSON text.
            // - If it's an object/array, we need the raw JSON text (do NOT use ToString()).
            if (specJsonElement == null) return string.Empty;
            var elem = specJsonElement.Value;
            if (elem.ValueKind == JsonValueKind.String)
            {
                return elem.GetString() ?? string.Empty;
            }

            if (elem.ValueKind == JsonValueKind.Object || elem.ValueKind == JsonValueKind.Array)
            {
                return elem.GetRawText();
            }

            // Numbers, booleans and JSON null give empty text, which ApplyStrategySpec rejects as
            // a validation error.
            return string.Empty;
        }

        [McpServerTool(Name = "export_strategy_spec")]
        [Description("""
Exportiert eine bestehende Strategie als Spec-JSON (version 1) für Roundtrip mit apply_strategy_spec.

Falls Entities noch keinen Key haben (alte Strategien), werden stabile Fallback-Keys generiert und im Key-Map gespeichert:
- strategy_<id>
- leg_group_<id>
- leg_<id>
- indicator_<id>
- trigger_<id>
""")]
        public async Task<string> ExportStrategySpec(
            [Description("ID der Strategie")] long strategy_id)
        {
            // The export service's JSON string is returned unchanged.
            return await _exportService.ExportAsync(strategy_id);
        }
    }

    [McpServerToolType]
    public sealed class SYSAFEN_EventTools
    {
        private readonly SYSAFEN_DatabaseService _db;
        private readonly string _dataDbConnectionString;
        private readonly string _dataDbSchemaName;

        /// <summary>
        /// Built by the factory registration in the startup code. A null schema name is stored as
        /// empty, so the resolver treats it as unset.
        /// </summary>
        public SYSAFEN_EventTools(SYSAFEN_DatabaseService db, string dataDbConnectionString, string dataDbSchemaName)
        {
            _db = db;
            _dataDbConnectionString = dataDbConnectionString;
            _dataDbSchemaName = dataDbSchemaName ?? "";
        }

        [McpServerTool(Name = "list_event_types")]
        [Description("Listet alle Event-Typen (event_typ) aus der Data-DB. Use-Case: 'FED' -> event_typ_id auflösen.")]
        public async Task<string> ListEventTypes()
        {
            // The data DB is resolved on every call, so a missing configuration becomes a JSON
            // error result rather than an exception.
            var effectiveCs = ResolveEffectiveDataDbConnectionString(out var dataDbError);
            if (string.IsNullOrWhiteSpace(effectiveCs))
            {
                return JsonSerializer.Serialize(new { success = false, error = dataDbError ?? "Daten-DB Connection nicht konfiguriert." }, new JsonSerializerOptions { WriteIndented = true });
            }

            var items = new List<object>();
            // A connection is opened per call and disposed together with the command and reader
            // when the method ends.
            await using var connection = new MySqlConnection(effectiveCs);
            await connection.OpenAsync();

            await using var command = new MySqlCommand("SELECT id, name, importance, expectation FROM event_typ ORDER BY id ASC;", connection);
            await using var reader = await command.ExecuteReaderAsync();
            SYSAFEN_FileLogger.Log("[SQL_EXECUTE] ListEventTypes", SYSAFEN_FileLogger.LOGTYPE.INFO);

            while (await reader.ReadAsync())
            {
                // NULL columns become 0 or an empty string, so every item carries all four fields.
                var id = reader.IsDBNull(reader.GetOrdinal("id")) ? 0 : reader.GetInt32("id");
                var name = reader.IsDBNull(reader.GetOrdinal("name")) ? "" : reader.GetString("name");
                var importance = reader.IsDBNull(reader.GetOrdinal("importance")) ? 0 : reader.GetInt32("importance");
                var expectation = reader.IsDBNull(reader.GetOrdinal("expectation")) ? 0 : reader.GetInt32("expectation");

                items.Add(new { id, name, importance, expectation });
            }

            return JsonSerializer.Serialize(new { success = true, count = items.Count, items }, new JsonSerializerOptions { WriteIndented = true });
        }

        [McpServerTool(Name = "resolve_event_type_id")]
        [Description("Löst eine event_typ_id über Name/Keyword auf (z.B. query='FED'). Liefert candidates + bestMatch.")]
        public async Task<string> ResolveEventTypeId(
            [Description("Suchtext, z.B. 'FED' oder 'Handels-freie Tage'")] string query,
            [Description("Wenn true: nur exakte (case-insensitive) Matches akzeptieren")] bool exact = false)
        {
            var q = (query ?? "").Trim();
            // The query is trimmed first, so a query of only spaces is rejected without touching
            // the database.
            if (string.IsNullOrWhiteSpace(q))
            {
                return JsonSerializer.Serialize(new { success = false, error = "query darf nicht leer sein." }, new JsonSerializerOptions { WriteIndented = true });
            }

            var effectiveCs = ResolveEffectiveDataDbConnectionString(out var dataDbError);
            if (string.IsNullOrWhiteSpace(effectiveCs))
            {
                return JsonSerializer.Serialize(new { success = false, error = dataDbError ?? "Daten-DB Connection nicht konfiguriert." }, new JsonSerializerOptions { WriteIndented = true });
            }

            // @q is a bound parameter in both forms. Exact mode compares lower-cased names;
            // otherwise any name containing the query matches, so 'fed' also finds longer names
            // that contain FED.
            var sql = exact
                ? "SELECT id, name, importance, expectation FROM event_typ WHERE LOWER(name)=LOWER(@q) ORDER BY id ASC;"
                : "SELECT id, name, importance, expectation FROM event_typ WHERE LOWER(name) LIKE CONCAT('%', LOWER(@q), '%') ORDER BY id ASC;";

            await using var connection = new MySqlConnection(effectiveCs);
            await connection.OpenAsync();

            var candidates = new List<object>();
            // The command block closes the reader before the connection is disposed at the end of
            // the method.
            await using (var command = new MySqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@q", q);
                await using var reader = await command.ExecuteReaderAsync();
                SYSAFEN_FileLogger.Log("[SQL_EXECUTE] ResolveEventTypeId", SYSAFEN_FileLogger.LOGTYPE.INFO);

                while (await reader.ReadAsync())
                {
                    var id = reader.IsDBNull(reader.GetOrdinal("id")) ? 0 : reader.GetInt32("id");
                    var name = reader.IsDBNull(reader.GetOrdinal("name")) ? "" : reader.GetString("name");
                    var importance = reader.IsDBNull(reader.GetOrdinal("importance")) ? 0 : reader.GetInt32("importance");
                    var expectation = reader.IsDBNull(reader.GetOrdinal("expectation")) ? 0 : reader.GetInt32("expectation");

                    candidates.Add(new { id, name, importance, expectation });
                }
            }

            // deterministic best match: single candidate, else null
            var best = candidates.Count == 1 ? candidates[0] : null;

            return JsonSerializer.Serialize(new
            {
                success = true,
                query = q,
                exact,
                candidateCount = candidates.Count,
                bestMatch = best,
                candidates
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Order: the explicit data-DB connection string wins, then the configured schema placed
        /// into the user connection string, otherwise null with an error text for the caller to
        /// return.
        /// </summary>
        private string? ResolveEffectiveDataDbConnectionString(out string? error)
        {
            error = null;

            // 1) Explicit override
            if (!string.IsNullOrWhiteSpace(_dataDbConnectionString))
            {
                return _dataDbConnectionString;
            }

            // 2) Optional schema override (keep user schema from header)
            if (!string.IsNullOrWhiteSpace(_dataDbSchemaName))
            {
                try
                {
                    // Only Database is replaced in the string from _db.UserSchemaConnectionString.
                    // A string the builder cannot parse ends in the catch below, which returns
                    // null with an error text.
                    var builder = new MySqlConnectionStringBuilder(_db.UserSchemaConnectionString);
                    builder.Database = _dataDbSchemaName;
                    return builder.ConnectionString;
                }
                catch (Exception ex)
                {
                    error = "Konnte Data-DB Connection nicht aus dem User-ConnectionString ableiten. Bitte prüfe SYSAFEN_DATA_DB_SCHEMA bzw. setze SYSAFEN_DATA_DB_CONNECTION explizit. Details: " + ex.Message;
                    return null;
                }
            }

            error = "Daten-DB ist nicht konfiguriert. Setze im MCP Server ENTWEDER:\n- SYSAFEN_DATA_DB_SCHEMA (empfohlen, z.B. spx_options_backtest) ODER\n- SYSAFEN_DATA_DB_CONNECTION (voller Connection String).\nHinweis: User-Schema (indicator_value) kommt automatisch über den Header (X-SYSAFEN-Connection).";
            return null;
        }
    }
}
