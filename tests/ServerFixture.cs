/*
 * Sets up one throwaway MariaDB server and the built DalvaRia server for the "server" collection,
 * and gives tests helpers to call tools and run SQL. InitializeAsync installs mariadbd and starts
 * it on a free loopback port, waits until it answers, and loads the schema files. Only then does
 * it start the MCP server over stdio, with environment variables pointing at that database.
 * DisposeAsync tears down in reverse order: the client first, then the database process and its
 * temporary folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DalvaRia.Services;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using MySql.Data.MySqlClient;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>
/// xUnit creates one ServerFixture for all classes marked Collection("server") and does not run
/// them in parallel, so they share the database and the server.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>
/// A private MariaDB (Debian's mariadb-server binaries) on a free 127.0.0.1 port with the shipped
/// schema files, and the built server started over stdio as an MCP client starts it.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Found once by walking up from the test binary folder to the folder that holds DalvaRia.sln.
    /// If none exists, type initialization throws.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The GUID suffix gives each fixture its own data folder.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "dalvaria-test-" + Guid.NewGuid().ToString("N"));
    private Process? _mariadb;

    public int DbPort { get; } = FreePort();
    public McpClient Client { get; private set; } = null!;

    public string ConnectionString(string database) => $"Server=127.0.0.1;Port={DbPort};Database={database};Uid=root;";

    public static string ServerDll
    {
        get
        {
            // A Release segment in the test binary path selects the Release server build, and any
            // other path selects Debug. The server must already be built there.
            var configuration = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
            return Path.Combine(Root, "src", "bin", configuration, "net10.0", "DalvaRia.dll");
        }
    }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dataDir);
        // Root with normal authentication, together with --skip-grant-tables below, lets
        // ConnectionString connect as root with no password.
        Run("mariadb-install-db", $"--no-defaults --datadir={_dataDir}/data --auth-root-authentication-method=normal --user=root");
        _mariadb = Process.Start(new ProcessStartInfo("mariadbd",
            $"--no-defaults --datadir={_dataDir}/data --port={DbPort} --bind-address=127.0.0.1 --socket={_dataDir}/mysqld.sock --user=root --skip-grant-tables")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true
        })!;

        // Polls SELECT 1 every 200 ms. The exception filter stops catching once attempt reaches
        // 100, so startup fails after about 20 seconds of refused connections.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The empty database name is used for statements that need no selected database.
                await Sql("", "SELECT 1");
                break;
            }
            catch (MySqlException) when (attempt < 100)
            {
                await Task.Delay(200);
            }
        }

        var userSchema = await File.ReadAllTextAsync(Path.Combine(Root, "src", "schema", "user_schema.sql"));
        // The same user schema is loaded into three databases, and the server is pointed only at
        // User_test.
        foreach (var database in new[] { "User_test", "User_x", "Project_abc" })
        {
            await Sql("", $"CREATE DATABASE {database}");
            await Sql(database, userSchema);
        }
        await Sql("", await File.ReadAllTextAsync(Path.Combine(Root, "src", "schema", "sysafen.sql")));
        await Sql("", "CREATE DATABASE data_db");
        await Sql("data_db", await File.ReadAllTextAsync(Path.Combine(Root, "src", "schema", "data_db.sql")));
        await Sql("data_db", "INSERT INTO event_typ VALUES (4, 'FED', 3, 0), (5, 'Handels-freie Tage', 1, 0), (6, 'FED Minutes', 2, 0)");

        // Started last, so the server finds complete schemas on its first connection.
        Client = await StartStdioAsync();
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        // Kill(true) ends the whole process tree, and the wait is capped at ten seconds before the
        // data folder is removed. An IOException during deletion is swallowed.
        _mariadb?.Kill(true);
        _mariadb?.WaitForExit(10000);
        try { Directory.Delete(_dataDir, true); } catch (IOException) { }
    }

    public Dictionary<string, string?> ServerEnvironment() => new()
    {
        ["SYSAFEN_DATABASE_CONNECTION"] = ConnectionString("User_test"),
        ["SYSAFEN_DATA_DB_SCHEMA"] = "data_db"
    };

    /// <summary>
    /// Each call launches its own server process through dotnet with the same environment.
    /// </summary>
    public Task<McpClient> StartStdioAsync() =>
        McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = new[] { ServerDll },
            EnvironmentVariables = ServerEnvironment(),
            Name = "DalvaRia"
        }));

    /// <summary>Runs SQL (several statements allowed) against a database of the test server.</summary>
    public async Task<List<Dictionary<string, object?>>> Sql(string database, string sql, params (string Name, object? Value)[] parameters)
    {
        await using var connection = new MySqlConnection(SYSAFEN_MariaDbCollationInterceptor.Apply(ConnectionString(database)));
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        // Parameters bind by name, so callers pass names with the same @ prefix used in the SQL
        // text.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        // Only the result set the reader starts on is read, because NextResult is never called.
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync())
        {
            // Each row becomes a dictionary keyed by column name, with DBNull mapped to null.
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i)));
        }
        return rows;
    }

    /// <summary>Calls a tool and gives its answer parsed as JSON.</summary>
    public Task<JsonElement> Call(string tool, object? args = null) => Call(Client, tool, args);

    public static async Task<JsonElement> Call(McpClient client, string tool, object? args = null)
    {
        var text = await CallText(client, tool, args);
        // Clone detaches the element from its JsonDocument, so it stays valid after being
        // returned.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    public static async Task<string> CallText(McpClient client, string tool, object? args = null)
    {
        // Serializing and deserializing turns an anonymous object into a name-to-value dictionary,
        // so member names such as strategy_id become the tool's argument names unchanged.
        var arguments = args == null
            ? new Dictionary<string, object?>()
            : JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(args))!;
        var result = await client.CallToolAsync(tool, arguments);
        // Text blocks are joined with no separator and other content types are dropped, so Call
        // can parse only tools that answer in text.
        return string.Join("", result.Content.OfType<TextContentBlock>().Select(c => c.Text));
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port, and stopping the listener releases it for
        // mariadbd.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // stdout is drained asynchronously while stderr is read to the end, so neither pipe fills
        // and stalls the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {error}{output.Result}");
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "DalvaRia.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("DalvaRia.sln not found");
    }
}
