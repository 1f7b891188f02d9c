/*
 * Exposes portfolio management and read-only run lookup as MCP tool methods. Each method validates
 * its arguments, calls SYSAFEN_DatabaseService, and wraps the outcome into a string with
 * SYSAFEN_ToolResult.Ok or Error. Portfolios can be created, read, updated and deleted, and runs
 * can be linked to or unlinked from them. The run listing and detail tools supply the run ids
 * those links need. Every id argument is checked before any database call, and the list, add and
 * clear link tools look the portfolio up first, so a missing portfolio reports NOT_FOUND rather
 * than an empty result.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

[McpServerToolType]
public class SYSAFEN_PortfolioTools
{
    /// <summary>
    /// The only dependency of this class, and every tool method below reads and writes through it.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _databaseService;

    public SYSAFEN_PortfolioTools(SYSAFEN_DatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    /// <summary>
    /// Returns portfolios as an ok-result of kind portfolio_list. The limit goes to the service
    /// unchanged, so this method does not enforce the 1-500 range from its description itself, and
    /// the limit is echoed back in the data.
    /// </summary>
    [McpServerTool(Name = "list_portfolios")]
    [Description("Listet Portfolios auf (neueste zuerst). Nutze dies, um Portfolio-IDs zu finden.")]
    public async Task<string> ListPortfolios(
        [Description("Maximale Anzahl (1-500), Default 100")] int limit = 100)
    {
        var portfolios = await _databaseService.ListPortfoliosAsync(limit);

        // An empty result is still a success with an empty items array, not an error, so callers
        // can treat both branches the same way.
        if (portfolios.Count == 0)
        {
            return SYSAFEN_ToolResult.Ok("portfolio_list", data: new { limit, items = Array.Empty<object>() });
        }

        // Projects each entity to camelCase fields. Both timestamps are formatted to minute
        // precision, which drops the seconds; for example, a time of 14:05:59 appears as 14:05.
        var rows = portfolios.Select(p => new
        {
            id = p.Id,
            name = p.Name,
            description = p.Description,
            createdAt = p.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
            updatedAt = p.UpdatedAt.ToString("yyyy-MM-dd HH:mm")
        }).ToArray();

        return SYSAFEN_ToolResult.Ok("portfolio_list", data: new { limit, items = rows });
    }

    [McpServerTool(Name = "get_portfolio")]
    [Description("Zeigt Details zu einem Portfolio (Name, Beschreibung, Timestamps).")]
    public async Task<string> GetPortfolio(
        [Description("Portfolio-ID")] long portfolio_id)
    {
        // Rejects zero and negative ids before touching the database, so only positive ids reach
        // the lookup.
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "portfolio_id muss > 0 sein.", new { portfolio_id });
        }

        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);

        // A null from the lookup means there is no such row, and it becomes NOT_FOUND with the
        // requested id echoed back.
        if (portfolio == null)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Portfolio {portfolio_id} nicht gefunden.", new { portfolio_id });
        }

        // Passes id and name both as the result's positional arguments and inside data, and points
        // the caller to list_portfolio_runs as the follow-up.
        return SYSAFEN_ToolResult.Ok("portfolio",
            portfolio.Id,
            portfolio.Name,
            next_actions: new[] { "list_portfolio_runs" },
            data: new
            {
                id = portfolio.Id,
                name = portfolio.Name,
                description = portfolio.Description,
                createdAt = portfolio.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                updatedAt = portfolio.UpdatedAt.ToString("yyyy-MM-dd HH:mm")
            });
    }

    [McpServerTool(Name = "create_portfolio")]
    [Description("Erstellt ein neues Portfolio. Danach kannst du Runs mit 'add_run_to_portfolio' hinzufügen.")]
    public async Task<string> CreatePortfolio(
        [Description("Name des Portfolios (Pflicht)")] string name,
        [Description("Beschreibung (optional)")] string? description = null)
    {
        // Null, empty and whitespace-only names are all rejected, while the description gets no
        // check and may be null.
        if (string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "name darf nicht leer sein.");
        }

        // Only the name is trimmed before storing, so '  Core  ' is saved as 'Core'; the
        // description is stored exactly as given. The returned key is what the response reports as
        // portfolioId.
        var portfolioId = await _databaseService.CreatePortfolioAsync(name.Trim(), description);

        return SYSAFEN_ToolResult.Ok("portfolio",
            id: portfolioId,
            name: name.Trim(),
            data: new { portfolioId, name = name.Trim(), description },
            next_actions: new[] { "list_runs", "add_run_to_portfolio" });
    }

    [McpServerTool(Name = "update_portfolio")]
    [Description(@"Aktualisiert ein Portfolio. Nur angegebene Felder werden geändert.

BEISPIEL: Beschreibung entfernen
→ update_portfolio(portfolio_id: 1, clear_description: true)")]
    public async Task<string> UpdatePortfolio(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Beschreibung (optional)")] string? description = null,
        [Description("Beschreibung auf NULL setzen (entfernen)")] bool clear_description = false)
    {
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "portfolio_id muss > 0 sein.", new { portfolio_id });
        }

        // A null name means the name stays unchanged, and only a name that is supplied but blank
        // is an error, which keeps an omitted argument distinct from an explicit empty value.
        if (name != null && string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "name darf nicht leer sein, wenn angegeben.", new { name });
        }

        // The name is handed over untrimmed here, unlike in create. Description and
        // clear_description are both forwarded, and what happens when both are set is up to the
        // service.
        var success = await _databaseService.UpdatePortfolioAsync(portfolio_id, name, description, clear_description);

        // A false result covers both an unknown id and a call with nothing to change, so both
        // cases report NO_CHANGES rather than NOT_FOUND.
        if (!success)
        {
            return SYSAFEN_ToolResult.Error("NO_CHANGES",
                "Keine Änderungen vorgenommen (Portfolio nicht gefunden oder keine Werte angegeben).",
                new { portfolio_id });
        }

        // The change list is built from the arguments, not from what the database reports, so if
        // both description and clear_description are set, both entries appear.
        var changes = new List<string>();
        if (name != null) changes.Add($"Name: '{name.Trim()}'");
        if (description != null) changes.Add($"Beschreibung: aktualisiert");
        if (clear_description) changes.Add($"Beschreibung: entfernt");

        return SYSAFEN_ToolResult.Ok("portfolio", id: portfolio_id,
            data: new { portfolioId = portfolio_id, changes = changes.ToArray() });
    }

    [McpServerTool(Name = "delete_portfolio")]
    [Description("Löscht ein Portfolio. Achtung: Die Zuordnungen zu Runs werden ebenfalls gelöscht (CASCADE).")]
    public async Task<string> DeletePortfolio(
        [Description("Portfolio-ID")] long portfolio_id)
    {
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "portfolio_id muss > 0 sein.", new { portfolio_id });
        }

        var success = await _databaseService.DeletePortfolioAsync(portfolio_id);

        // A false delete is reported as NOT_FOUND, and no separate existence lookup runs
        // beforehand.
        return success
            ? SYSAFEN_ToolResult.Ok("portfolio", id: portfolio_id, data: new { deleted = true, portfolioId = portfolio_id })
            : SYSAFEN_ToolResult.Error("NOT_FOUND", $"Portfolio {portfolio_id} wurde nicht gefunden.", new { portfolio_id });
    }

    [McpServerTool(Name = "list_portfolio_runs")]
    [Description("Listet alle Runs eines Portfolios auf (neueste zuerst).")]
    public async Task<string> ListPortfolioRuns(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Maximale Anzahl (1-1000), Default 200")] int limit = 200)
    {
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "portfolio_id muss > 0 sein.", new { portfolio_id });
        }

        // Looked up before listing so that a missing portfolio gives NOT_FOUND instead of an empty
        // run list, and so that the portfolio name can be included in both responses.
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        
        if (portfolio == null)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Portfolio {portfolio_id} nicht gefunden.", new { portfolio_id });
        }

        var runs = await _databaseService.ListPortfolioRunsAsync(portfolio_id, limit);

        // An existing but empty portfolio is still a success, and it suggests the tools that find
        // runs and link them.
        if (runs.Count == 0)
        {
            return SYSAFEN_ToolResult.Ok("portfolio_runs", portfolio_id,
                next_actions: new[] { "add_run_to_portfolio", "list_runs" },
                data: new { portfolioId = portfolio_id, portfolioName = portfolio.Name, limit, items = Array.Empty<object>() });
        }

        // finishedAt stays null for runs without a finish time because of the null-conditional
        // format call, while the other timestamps always get a value.
        var rows = runs.Select(run => new
        {
            runId = run.RunId,
            strategyId = run.StrategyId,
            strategyName = run.StrategyName,
            status = run.Status,
            startedAt = run.StartedAt.ToString("yyyy-MM-dd HH:mm"),
            finishedAt = run.FinishedAt?.ToString("yyyy-MM-dd HH:mm"),
            addedAt = run.AddedAt.ToString("yyyy-MM-dd HH:mm")
        }).ToArray();

        return SYSAFEN_ToolResult.Ok("portfolio_runs", portfolio_id, data: new
        {
            portfolioId = portfolio_id,
            portfolioName = portfolio.Name,
            limit,
            items = rows
        });
    }

    [McpServerTool(Name = "add_run_to_portfolio")]
    [Description("Fügt einen bestehenden Run zu einem Portfolio hinzu. Ist der Run bereits enthalten, wird das als OK behandelt.")]
    public async Task<string> AddRunToPortfolio(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Run-ID (strategy_run.id)")] long run_id)
    {
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "portfolio_id muss > 0 sein.", new { portfolio_id });
        }

        if (run_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "run_id muss > 0 sein.", new { run_id });
        }

        // Prüfe ob Portfolio existiert
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        // The portfolio is checked before the run, so when both ids are unknown the error names
        // the portfolio.
        if (portfolio == null)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Portfolio {portfolio_id} nicht gefunden.", new { portfolio_id });
        }

        // Prüfe ob Run existiert
        var run = await _databaseService.GetStrategyRunByIdAsync(run_id);
        // Checking the run beforehand turns a missing run into NOT_FOUND instead of leaving it to
        // the link insert.
        if (run == null)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Run {run_id} nicht gefunden.", new { run_id });
        }

        var result = await _databaseService.AddRunToPortfolioAsync(portfolio_id, run_id);

        // A duplicate link counts as success with alreadyExists true, so repeated calls give the
        // same ok-result; only a fresh link suggests listing the portfolio's runs.
        if (result.AlreadyExists)
        {
            return SYSAFEN_ToolResult.Ok("portfolio_run_link", data: new { portfolioId = portfolio_id, runId = run_id, alreadyExists = true });
        }

        return SYSAFEN_ToolResult.Ok("portfolio_run_link",
            data: new { portfolioId = portfolio_id, runId = run_id, added = true },
            next_actions: new[] { "list_portfolio_runs" });
    }

    [McpServerTool(Name = "remove_run_from_portfolio")]
    [Description("Entfernt einen Run aus einem Portfolio (nur die Zuordnung, nicht den Run selbst).")]
    public async Task<string> RemoveRunFromPortfolio(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Run-ID (strategy_run.id)")] long run_id)
    {
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "portfolio_id muss > 0 sein.", new { portfolio_id });
        }

        if (run_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "run_id muss > 0 sein.", new { run_id });
        }

        // This method does no existence checks, so an unknown portfolio, an unknown run and a run
        // that is not in the portfolio all arrive here as the same false result.
        var success = await _databaseService.RemoveRunFromPortfolioAsync(portfolio_id, run_id);

        // Both outcomes are ok-results; a failed removal sets removed to false and notInPortfolio
        // to true instead of returning an error.
        return success
            ? SYSAFEN_ToolResult.Ok("portfolio_run_link", data: new { portfolioId = portfolio_id, runId = run_id, removed = true })
            : SYSAFEN_ToolResult.Ok("portfolio_run_link", data: new
            {
                portfolioId = portfolio_id,
                runId = run_id,
                removed = false,
                notInPortfolio = true
            });
    }

    [McpServerTool(Name = "clear_portfolio_runs")]
    [Description("Entfernt alle Runs aus einem Portfolio (nur die Zuordnungen).")]
    public async Task<string> ClearPortfolioRuns(
        [Description("Portfolio-ID")] long portfolio_id)
    {
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "portfolio_id muss > 0 sein.", new { portfolio_id });
        }

        // Checked first, because clearing a missing portfolio would otherwise look like a
        // successful clear of zero links.
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        if (portfolio == null)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Portfolio {portfolio_id} nicht gefunden.", new { portfolio_id });
        }

        // removedCount is whatever number the service reports, and an existing portfolio with no
        // runs yields 0 and still succeeds.
        var removedCount = await _databaseService.RemoveAllRunsFromPortfolioAsync(portfolio_id);

        return SYSAFEN_ToolResult.Ok("portfolio_runs", id: portfolio_id,
            data: new { portfolioId = portfolio_id, removedCount });
    }

    [McpServerTool(Name = "list_runs")]
    [Description(@"Listet zuletzt gestartete Strategy-Runs auf (read-only). 
Nutze dies, um run_id Werte zu finden, die du in Portfolios hinzufügen willst.")]
    public async Task<string> ListRuns(
        [Description("Optional: nur diese Strategy-ID")] long? strategy_id = null,
        [Description("Optional: Status-Filter (preparing/running/finished/failed/canceled)")] string? status = null,
        [Description("Maximale Anzahl (1-500), Default 50")] int limit = 50)
    {
        // Both filters and the limit go to the service unchanged. Null filters stay null, and the
        // status string is not checked against the listed values here.
        var runs = await _databaseService.ListStrategyRunsAsync(strategy_id, status, limit);

        // The empty response echoes the filters that were used, so the caller can see why nothing
        // matched.
        if (runs.Count == 0)
        {
            return SYSAFEN_ToolResult.Ok("run_list", data: new
            {
                strategyId = strategy_id,
                status,
                limit,
                items = Array.Empty<object>()
            });
        }

        // Unlike the portfolio run rows, these rows carry progress and exit mode but no addedAt
        // field.
        var rows = runs.Select(run => new
        {
            runId = run.Id,
            strategyId = run.StrategyId,
            strategyName = run.StrategyName,
            status = run.Status,
            startedAt = run.StartedAt.ToString("yyyy-MM-dd HH:mm"),
            finishedAt = run.FinishedAt?.ToString("yyyy-MM-dd HH:mm"),
            progressPercent = run.ProgressPercent,
            exitMode = run.ExitMode
        }).ToArray();

        return SYSAFEN_ToolResult.Ok("run_list", data: new
        {
            strategyId = strategy_id,
            status,
            limit,
            items = rows
        });
    }

    [McpServerTool(Name = "get_run")]
    [Description("Zeigt Details zu einem Strategy-Run (read-only), inkl. Status, Zeiten, Exit-Mode, Params/Summary JSON falls vorhanden.")]
    public async Task<string> GetRun(
        [Description("Run-ID (strategy_run.id)")] long run_id)
    {
        if (run_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "run_id muss > 0 sein.", new { run_id });
        }

        var run = await _databaseService.GetStrategyRunByIdAsync(run_id);
        if (run == null)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Run {run_id} nicht gefunden.", new { run_id });
        }

        // Null, empty or whitespace strategy names are shown as '(unbekannt)', so this field is
        // never blank in the response.
        var strategyName = string.IsNullOrWhiteSpace(run.StrategyName) ? "(unbekannt)" : run.StrategyName;

        // The params and summary JSON values are passed through as stored, without being parsed.
        return SYSAFEN_ToolResult.Ok("run",
            run.Id,
            data: new
            {
                id = run.Id,
                strategyId = run.StrategyId,
                strategyName,
                status = run.Status,
                startedAt = run.StartedAt.ToString("yyyy-MM-dd HH:mm"),
                finishedAt = run.FinishedAt?.ToString("yyyy-MM-dd HH:mm"),
                progressPercent = run.ProgressPercent,
                exitMode = run.ExitMode,
                paramsJson = run.ParamsJson,
                summaryJson = run.SummaryJson
            });
    }
}
