/*
 * Queues backtest runs for a strategy, by id or by name, through EnqueueStrategyRunAsync. The
 * enqueue result is serialized straight to indented JSON with System.Text.Json instead of going
 * through the ToolResult wrapper. The by-name path first resolves the name with
 * FindStrategiesByNameAsync and enqueues only when exactly one strategy matches; otherwise it
 * returns the matches as candidates.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

[McpServerToolType]
public class SYSAFEN_RunExecutionTools
{
    private readonly SYSAFEN_DatabaseService _databaseService;

    public SYSAFEN_RunExecutionTools(SYSAFEN_DatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    [McpServerTool(Name = "enqueue_strategy_run")]
    [Description(@"Enqueued einen Backtest-Run (Job in SYSAFEN.job_queue). Der Worker startet anschließend den Backtest.

Rückgabe: JSON mit ok, jobId, position (+ optional note/error).

Hinweis zu user_id:
- Wenn user_id angegeben ist, gilt Duplicate-Schutz pro (user_id, strategy_id).
- Wenn user_id nicht angegeben ist, gilt Duplicate-Schutz nur für Jobs mit user_id = NULL.")]
    public async Task<string> EnqueueStrategyRun(
        [Description("Strategie-ID (strategy.id)")] long strategy_id,
        [Description("Optional: User-ID (für Duplicate-Schutz in der zentralen Queue)")] long? user_id = null,
        [Description("Optional: Priorität (Default 0). Höher = früher dran.")] int priority = 0)
    {
        // strategy_id, user_id and priority are forwarded without checks, and a null user_id is
        // passed on as null. Duplicate or failure outcomes come back only through the result's
        // fields.
        var result = await _databaseService.EnqueueStrategyRunAsync(strategy_id, user_id, priority);

        var response = new
        {
            ok = result.Ok,
            jobId = result.JobId,
            position = result.Position,
            note = result.Note,
            error = result.Error,
            runningRunId = result.RunningRunId
        };

        // The property names are written exactly as declared in the anonymous type, and null
        // fields such as note, error or runningRunId are still emitted as null under these default
        // options.
        return JsonSerializer.Serialize(response, new JsonSerializerOptions { WriteIndented = true });
    }

    [McpServerTool(Name = "enqueue_strategy_run_by_name")]
    [Description(@"Enqueued einen Backtest-Run anhand des Strategie-Namens (User muss keine ID kennen).

Matching:
- Zuerst exakter Match (case-insensitive)
- Dann LIKE (contains, case-insensitive)

Wenn 0 oder mehrere Treffer: gibt candidates zurück (AI soll dann nachfragen).")]
    public async Task<string> EnqueueStrategyRunByName(
        [Description("Strategie-Name (oder Teilstring)")] string strategy_name,
        [Description("Optional: User-ID (für Duplicate-Schutz in der zentralen Queue)")] long? user_id = null,
        [Description("Optional: Priorität (Default 0). Höher = früher dran.")] int priority = 0)
    {
        if (string.IsNullOrWhiteSpace(strategy_name))
        {
            return JsonSerializer.Serialize(new { ok = false, error = "strategy_name darf nicht leer sein." }, new JsonSerializerOptions { WriteIndented = true });
        }

        // The trimmed name is searched with a cap of 10 matches, so neither the candidate list nor
        // the count in the ambiguity message can exceed 10.
        var matches = await _databaseService.FindStrategiesByNameAsync(strategy_name.Trim(), 10);
        if (matches.Count == 0)
        {
            return JsonSerializer.Serialize(
                new { ok = false, error = $"Keine Strategie gefunden für '{strategy_name.Trim()}'.", candidates = Array.Empty<object>() },
                new JsonSerializerOptions { WriteIndented = true });
        }

        // After the empty case has been handled, any count other than one means two or more
        // matches, which is treated as ambiguous, and nothing is enqueued.
        if (matches.Count != 1)
        {
            var candidates = matches.Select(s => new { id = s.Id, name = s.Name, optionSymbol = s.OptionSymbol }).ToArray();
            return JsonSerializer.Serialize(
                new { ok = false, error = $"Strategie-Name ist nicht eindeutig ({matches.Count} Treffer). Bitte präzisieren.", candidates },
                new JsonSerializerOptions { WriteIndented = true });
        }

        var resolved = matches[0];
        // Enqueues with the single resolved id and echoes that strategy back, so the caller can
        // see which strategy the name was resolved to.
        var result = await _databaseService.EnqueueStrategyRunAsync(resolved.Id, user_id, priority);

        var response = new
        {
            ok = result.Ok,
            jobId = result.JobId,
            position = result.Position,
            note = result.Note,
            error = result.Error,
            runningRunId = result.RunningRunId,
            resolvedStrategy = new { id = resolved.Id, name = resolved.Name, optionSymbol = resolved.OptionSymbol }
        };

        return JsonSerializer.Serialize(response, new JsonSerializerOptions { WriteIndented = true });
    }
}
