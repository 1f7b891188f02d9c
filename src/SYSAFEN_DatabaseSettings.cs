using Microsoft.Extensions.Logging;

namespace DalvaRia;

/// <summary>
/// Database settings: SYSAFEN_DATABASE_CONNECTION from the environment, else from the configuration.
/// </summary>
public sealed class SYSAFEN_DatabaseSettings
{
    public string? RawConnectionString { get; private set; }

    public static SYSAFEN_DatabaseSettings Load(IConfiguration configuration, ILogger? logger)
    {
        var raw = Environment.GetEnvironmentVariable("SYSAFEN_DATABASE_CONNECTION");
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = configuration["SYSAFEN_DATABASE_CONNECTION"];
        }
        return new SYSAFEN_DatabaseSettings { RawConnectionString = raw?.Trim() };
    }

    /// <summary>
    /// The connection string the server uses by default; empty when none is configured, so that
    /// every database call fails with a clear message.
    /// </summary>
    public Task<string> ResolveFinalConnectionStringAsync(ILogger? logger)
    {
        return Task.FromResult(RawConnectionString ?? "");
    }
}
