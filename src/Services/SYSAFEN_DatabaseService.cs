/*
 * Runs the SQL for every tool against MariaDB/MySQL through MySql.Data, opening a fresh connection
 * for each call except the queue methods, which share one. Public methods build SQL text and named
 * parameters and then go through QueryAsync, ExecuteAsync, InsertAsync or UpdateAsync. Those
 * helpers call OpenAsync to resolve the connection string and Command to bind parameters. The Read
 * methods map rows through V<T>, which turns DBNull into default values. Updates are assembled by
 * Changes, so the SET list holds only the columns that were given or cleared.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol;
using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

/// <summary>What ConnectionStringResolver gets: the current HTTP request (null over stdio).</summary>
public sealed class SYSAFEN_ConnectionContext
{
    public HttpContext? Http { get; init; }
}

/// <summary>
/// The database access of all tools. Every call opens its connection with the string that
/// ConnectionStringResolver gives for the current request (schema routing). The create methods
/// of legs, indicators and triggers are virtual, so the spec apply can have the tools build a row
/// without storing it.
/// </summary>
public class SYSAFEN_DatabaseService
{
    /// <summary>
    /// Static, so a single resolver serves every instance. When it is unset or returns null, the
    /// constructor string is used, and an exception it throws is rethrown as McpException by
    /// OpenAsync.
    /// </summary>
    public static Func<SYSAFEN_ConnectionContext?, string>? ConnectionStringResolver { get; set; }

    /// <summary>
    /// HttpContextAccessor keeps the current context in async-local state shared by all its
    /// instances, so this private instance sees the request the call runs under.
    /// </summary>
    private static readonly HttpContextAccessor _httpContextAccessor = new();

    /// <summary>
    /// Fallback string, used only when no resolver is set or the resolver returns null.
    /// </summary>
    private readonly string _connectionString;

    public SYSAFEN_DatabaseService(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Evaluated again on every access, so each new connection follows the request that is current
    /// when it opens. The result is passed through SYSAFEN_MariaDbCollationInterceptor.Apply.
    /// </summary>
    public string UserSchemaConnectionString => SYSAFEN_MariaDbCollationInterceptor.Apply(
        ConnectionStringResolver?.Invoke(new SYSAFEN_ConnectionContext { Http = _httpContextAccessor.HttpContext }) ?? _connectionString);

    // ---------------- Strategies ----------------

    public Task<List<SYSAFEN_StrategyRow>> ListStrategiesAsync() =>
        QueryAsync("SELECT * FROM strategy ORDER BY id", ReadStrategy);

    /// <summary>
    /// FirstOrDefault yields null when no row has that id.
    /// </summary>
    public async Task<SYSAFEN_StrategyRow?> GetStrategyByIdAsync(long id) =>
        (await QueryAsync("SELECT * FROM strategy WHERE id=@id", ReadStrategy, ("@id", id))).FirstOrDefault();

    /// <summary>Exact case-insensitive matches first; only when there are none, names that contain the text.</summary>
    public async Task<List<SYSAFEN_StrategyRow>> FindStrategiesByNameAsync(string name, int limit)
    {
        // Example: for "iron", with strategies "IRON" and "Iron Condor", only "IRON" comes back.
        // If there were no exact match, the LIKE query would return "Iron Condor". The limit
        // applies to each query on its own.
        var exact = await QueryAsync("SELECT * FROM strategy WHERE LOWER(name)=LOWER(@name) ORDER BY id LIMIT @limit", ReadStrategy, ("@name", name), ("@limit", limit));
        if (exact.Count > 0) return exact;
        return await QueryAsync("SELECT * FROM strategy WHERE LOWER(name) LIKE CONCAT('%', LOWER(@name), '%') ORDER BY id LIMIT @limit", ReadStrategy, ("@name", name), ("@limit", limit));
    }

    /// <summary>
    /// Returns the new row's auto-increment id, read from LastInsertedId.
    /// </summary>
    public Task<long> CreateStrategyAsync(string name, string optionSymbol, string configJson) =>
        InsertAsync("INSERT INTO strategy (name, option_symbol, config_json) VALUES (@name, @symbol, @config)",
            ("@name", name), ("@symbol", optionSymbol), ("@config", configJson));

    /// <summary>
    /// Null arguments leave their columns unchanged. With all three null, the method returns false
    /// without opening a connection.
    /// </summary>
    public Task<bool> UpdateStrategyAsync(long id, string? name, string? optionSymbol, string? configJson) =>
        UpdateAsync("strategy", id, new Changes().Set("name", name).Set("option_symbol", optionSymbol).Set("config_json", configJson));

    /// <summary>Leg groups, legs, indicators and triggers go with it (ON DELETE CASCADE).</summary>
    public async Task<bool> DeleteStrategyAsync(long id) =>
        await ExecuteAsync("DELETE FROM strategy WHERE id=@id", ("@id", id)) > 0;

    // ---------------- Leg groups ----------------

    public Task<List<SYSAFEN_LegGroupRow>> ListLegGroupsAsync(long strategyId) =>
        QueryAsync("SELECT * FROM leg_group WHERE strategy_id=@id ORDER BY id", ReadLegGroup, ("@id", strategyId));

    /// <summary>
    /// Null settings are written as SQL NULL through Command. dsl_exit_json is not part of this
    /// insert and can only be set later through UpdateLegGroupAsync.
    /// </summary>
    public Task<long> CreateLegGroupAsync(long strategyId, string name, int quantity, int contractsFactor, int? minDteDays, int? maxDteDays,
        decimal? stopLossPct, decimal? takeProfitPct, bool stopLossUseHigh, int? earlyExitMs, decimal? slippage) =>
        InsertAsync("INSERT INTO leg_group (strategy_id, name, quantity, contracts_factor, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct, stop_loss_use_high, early_exit_ms, slippage) " +
                    "VALUES (@strategy_id, @name, @quantity, @contracts_factor, @min_dte_days, @max_dte_days, @stop_loss_pct, @take_profit_pct, @stop_loss_use_high, @early_exit_ms, @slippage)",
            ("@strategy_id", strategyId), ("@name", name), ("@quantity", quantity), ("@contracts_factor", contractsFactor),
            ("@min_dte_days", minDteDays), ("@max_dte_days", maxDteDays), ("@stop_loss_pct", stopLossPct), ("@take_profit_pct", takeProfitPct),
            ("@stop_loss_use_high", stopLossUseHigh), ("@early_exit_ms", earlyExitMs), ("@slippage", slippage));

    /// <summary>Null leaves a field; a clear flag sets it to NULL (stop_loss_use_high to false).</summary>
    public Task<bool> UpdateLegGroupAsync(long groupId, string? name, int? quantity, int? contractsFactor, int? minDteDays, int? maxDteDays,
        decimal? stopLossPct, decimal? takeProfitPct, bool? stopLossUseHigh, int? earlyExitMs, decimal? slippage, string? dslExitJson,
        bool clearMinDte, bool clearMaxDte, bool clearStopLoss, bool clearTakeProfit, bool clearStopLossUseHigh,
        bool clearEarlyExit, bool clearSlippage, bool clearDslExitJson) =>
        UpdateAsync("leg_group", groupId, new Changes()
            .Set("name", name).Set("quantity", quantity).Set("contracts_factor", contractsFactor)
            .Set("min_dte_days", minDteDays, clearMinDte).Set("max_dte_days", maxDteDays, clearMaxDte)
            .Set("stop_loss_pct", stopLossPct, clearStopLoss).Set("take_profit_pct", takeProfitPct, clearTakeProfit)
            .Set("stop_loss_use_high", stopLossUseHigh, clearStopLossUseHigh, false)
            .Set("early_exit_ms", earlyExitMs, clearEarlyExit).Set("slippage", slippage, clearSlippage)
            .Set("dsl_exit_json", dslExitJson, clearDslExitJson));

    /// <summary>Its legs go with it (ON DELETE CASCADE).</summary>
    public async Task<bool> DeleteLegGroupAsync(long groupId) =>
        await ExecuteAsync("DELETE FROM leg_group WHERE id=@id", ("@id", groupId)) > 0;

    // ---------------- Legs ----------------

    public Task<List<SYSAFEN_LegRow>> ListLegsAsync(long groupId) =>
        QueryAsync("SELECT * FROM leg WHERE leg_group_id=@id ORDER BY id", ReadLeg, ("@id", groupId));

    public async Task<SYSAFEN_LegRow?> GetLegAsync(long legId) =>
        (await QueryAsync("SELECT * FROM leg WHERE id=@id", ReadLeg, ("@id", legId))).FirstOrDefault();

    /// <summary>
    /// group_id is written to leg_group_id. dslExitJson defaults to null so callers can leave it
    /// out.
    /// </summary>
    public virtual Task<long> CreateLegAsync(long group_id, string executionType, string optionType, string criterionName, decimal criterionValue1,
        decimal criterionValue2, bool highestInRange, long? dependLegId, decimal? stopLossPct, decimal? takeProfitPct, bool stopLossUseHigh,
        decimal? slippage, string? dslExitJson = null) =>
        InsertAsync("INSERT INTO leg (leg_group_id, execution_type, option_type, criterion_name, criterion_value1, criterion_value2, highest_in_range, depend_leg_id, stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage, dsl_exit_json) " +
                    "VALUES (@group, @execution_type, @option_type, @criterion_name, @v1, @v2, @highest, @depend, @sl, @tp, @use_high, @slippage, @dsl)",
            ("@group", group_id), ("@execution_type", executionType), ("@option_type", optionType), ("@criterion_name", criterionName),
            ("@v1", criterionValue1), ("@v2", criterionValue2), ("@highest", highestInRange), ("@depend", dependLegId),
            ("@sl", stopLossPct), ("@tp", takeProfitPct), ("@use_high", stopLossUseHigh), ("@slippage", slippage), ("@dsl", dslExitJson));

    /// <summary>
    /// Uses the same rule as UpdateLegGroupAsync: a clear flag wins over a value given in the same
    /// call, because Changes.Set checks clear first. criterion and type fields can only be changed,
    /// never cleared.
    /// </summary>
    public Task<bool> UpdateLegAsync(long legId, string? executionType, string? optionType, string? criterionName, decimal? criterionValue1,
        decimal? criterionValue2, bool? highestInRange, long? dependLegId, decimal? stopLossPct, decimal? takeProfitPct, bool? stopLossUseHigh,
        decimal? slippage, string? dslExitJson, bool clearDependLeg, bool clearStopLoss, bool clearTakeProfit, bool clearStopLossUseHigh,
        bool clearSlippage, bool clearDslExitJson) =>
        UpdateAsync("leg", legId, new Changes()
            .Set("execution_type", executionType).Set("option_type", optionType).Set("criterion_name", criterionName)
            .Set("criterion_value1", criterionValue1).Set("criterion_value2", criterionValue2).Set("highest_in_range", highestInRange)
            .Set("depend_leg_id", dependLegId, clearDependLeg).Set("stop_loss_pct", stopLossPct, clearStopLoss)
            .Set("take_profit_pct", takeProfitPct, clearTakeProfit).Set("stop_loss_use_high", stopLossUseHigh, clearStopLossUseHigh, false)
            .Set("slippage", slippage, clearSlippage).Set("dsl_exit_json", dslExitJson, clearDslExitJson));

    /// <summary>
    /// True only when a row was actually removed; an unknown id gives false.
    /// </summary>
    public async Task<bool> DeleteLegAsync(long legId) =>
        await ExecuteAsync("DELETE FROM leg WHERE id=@id", ("@id", legId)) > 0;

    // ---------------- Indicators and triggers ----------------

    public Task<List<SYSAFEN_IndicatorRow>> ListIndicatorsAsync(long strategyId) =>
        QueryAsync("SELECT * FROM indicator WHERE strategy_id=@id ORDER BY id", ReadIndicator, ("@id", strategyId));

    public async Task<SYSAFEN_IndicatorRow?> GetIndicatorDetailAsync(long indicatorId) =>
        (await QueryAsync("SELECT * FROM indicator WHERE id=@id", ReadIndicator, ("@id", indicatorId))).FirstOrDefault();

    /// <summary>
    /// accuracyMs is required here, although the column is read back as nullable.
    /// </summary>
    public virtual Task<long> CreateIndicatorAsync(long strategyId, string name, string type, string indicatorType, int accuracyMs, string configJson) =>
        InsertAsync("INSERT INTO indicator (strategy_id, name, type, indicator_type, accuracy_ms, config_json) VALUES (@strategy, @name, @type, @indicator_type, @accuracy, @config)",
            ("@strategy", strategyId), ("@name", name), ("@type", type), ("@indicator_type", indicatorType), ("@accuracy", accuracyMs), ("@config", configJson));

    /// <summary>
    /// strategy_id cannot be changed, and none of these columns can be cleared to NULL: a null
    /// argument only leaves the column as it is.
    /// </summary>
    public Task<bool> UpdateIndicatorAsync(long indicatorId, string? name, int? accuracyMs, string? configJson = null, string? type = null, string? indicatorType = null) =>
        UpdateAsync("indicator", indicatorId, new Changes().Set("name", name).Set("accuracy_ms", accuracyMs).Set("config_json", configJson)
            .Set("type", type).Set("indicator_type", indicatorType));

    /// <summary>Its triggers go with it (ON DELETE CASCADE).</summary>
    public async Task<bool> DeleteIndicatorAsync(long indicatorId) =>
        await ExecuteAsync("DELETE FROM indicator WHERE id=@id", ("@id", indicatorId)) > 0;

    /// <summary>
    /// NULL text columns become empty strings, so TriggerJson is never null.
    /// </summary>
    public Task<List<TriggerInfo>> ListTriggersAsync(long indicatorId) =>
        QueryAsync("SELECT * FROM indicator_trigger WHERE indicator_id=@id ORDER BY id", r => new TriggerInfo
        {
            Id = V<long>(r, "id"),
            IndicatorId = V<long>(r, "indicator_id"),
            TriggerName = V<string>(r, "trigger_name") ?? "",
            TriggerType = V<string>(r, "trigger_type") ?? "",
            TriggerJson = V<string>(r, "trigger_json") ?? ""
        }, ("@id", indicatorId));

    public virtual Task<long> CreateTriggerAsync(long indicatorId, string name, string triggerType, string triggerJson) =>
        InsertAsync("INSERT INTO indicator_trigger (indicator_id, trigger_name, trigger_type, trigger_json) VALUES (@indicator, @name, @type, @json)",
            ("@indicator", indicatorId), ("@name", name), ("@type", triggerType), ("@json", triggerJson));

    /// <summary>
    /// trigger_type cannot be changed here; null arguments leave their fields unchanged.
    /// </summary>
    public Task<bool> UpdateTriggerAsync(long triggerId, string? name, string? triggerJson) =>
        UpdateAsync("indicator_trigger", triggerId, new Changes().Set("trigger_name", name).Set("trigger_json", triggerJson));

    public async Task<bool> DeleteTriggerAsync(long triggerId) =>
        await ExecuteAsync("DELETE FROM indicator_trigger WHERE id=@id", ("@id", triggerId)) > 0;

    // ---------------- Spec keys (apply/export_strategy_spec) ----------------

    public Task<List<(string EntityType, long EntityId, string Key)>> ListSpecKeysAsync(long strategyId) =>
        QueryAsync("SELECT entity_type, entity_id, spec_key FROM spec_key_map WHERE strategy_id=@id",
            r => (V<string>(r, "entity_type")!, V<long>(r, "entity_id"), V<string>(r, "spec_key")!), ("@id", strategyId));

    /// <summary>
    /// The join on strategy skips keys whose strategy row no longer exists, and among several
    /// matches the lowest id wins. The cast to long? makes FirstOrDefault return null, not 0, when
    /// nothing matches.
    /// </summary>
    public async Task<long?> FindStrategyIdBySpecKeyAsync(string key) =>
        (await QueryAsync("SELECT m.entity_id FROM spec_key_map m JOIN strategy s ON s.id=m.entity_id WHERE m.entity_type='strategy' AND m.spec_key=@key ORDER BY m.entity_id LIMIT 1",
            r => (long?)V<long>(r, "entity_id"), ("@key", key))).FirstOrDefault();

    /// <summary>
    /// REPLACE deletes any row that clashes on a unique key and inserts the new one, so setting a
    /// key again overwrites it instead of failing. The count returned adds deleted and inserted
    /// rows.
    /// </summary>
    public Task<int> SetSpecKeyAsync(long strategyId, string entityType, long entityId, string key) =>
        ExecuteAsync("REPLACE INTO spec_key_map (entity_type, entity_id, strategy_id, spec_key) VALUES (@type, @id, @strategy, @key)",
            ("@type", entityType), ("@id", entityId), ("@strategy", strategyId), ("@key", key));

    // ---------------- Portfolios ----------------

    public Task<List<SYSAFEN_PortfolioRow>> ListPortfoliosAsync(int limit) =>
        QueryAsync("SELECT * FROM portfolio ORDER BY created_at DESC, id DESC LIMIT @limit", ReadPortfolio, ("@limit", Math.Clamp(limit, 1, 500)));

    /// <summary>
    /// Returns null when no portfolio has that id.
    /// </summary>
    public async Task<SYSAFEN_PortfolioRow?> GetPortfolioByIdAsync(long id) =>
        (await QueryAsync("SELECT * FROM portfolio WHERE id=@id", ReadPortfolio, ("@id", id))).FirstOrDefault();

    public Task<long> CreatePortfolioAsync(string name, string? description) =>
        InsertAsync("INSERT INTO portfolio (name, description) VALUES (@name, @description)", ("@name", name), ("@description", description));

    /// <summary>
    /// The name is trimmed before it is set. A name of only spaces trims to an empty string and is
    /// still written, since Set skips only null. The description is not trimmed.
    /// </summary>
    public Task<bool> UpdatePortfolioAsync(long id, string? name, string? description, bool clearDescription) =>
        UpdateAsync("portfolio", id, new Changes().Set("name", name?.Trim()).Set("description", description, clearDescription));

    /// <summary>Its run links go with it (ON DELETE CASCADE).</summary>
    public async Task<bool> DeletePortfolioAsync(long id) =>
        await ExecuteAsync("DELETE FROM portfolio WHERE id=@id", ("@id", id)) > 0;

    /// <summary>
    /// limit is clamped to the range 1 to 1000, so 0 becomes 1 and 5000 becomes 1000. The inner
    /// join drops links to runs that no longer exist, and the LEFT JOIN keeps runs whose strategy
    /// is missing, with a null StrategyName.
    /// </summary>
    public Task<List<SYSAFEN_PortfolioRunRow>> ListPortfolioRunsAsync(long portfolioId, int limit) =>
        QueryAsync("SELECT r.id, r.strategy_id, s.name AS strategy_name, r.status, r.started_at, r.finished_at, pr.added_at " +
                   "FROM portfolio_run pr JOIN strategy_run r ON r.id=pr.run_id LEFT JOIN strategy s ON s.id=r.strategy_id " +
                   "WHERE pr.portfolio_id=@id ORDER BY r.started_at DESC, r.id DESC LIMIT @limit",
            r => new SYSAFEN_PortfolioRunRow
            {
                RunId = V<long>(r, "id"),
                StrategyId = V<long>(r, "strategy_id"),
                StrategyName = V<string>(r, "strategy_name"),
                Status = V<string>(r, "status") ?? "",
                StartedAt = V<DateTime>(r, "started_at"),
                FinishedAt = V<DateTime?>(r, "finished_at"),
                AddedAt = V<DateTime>(r, "added_at")
            }, ("@id", portfolioId), ("@limit", Math.Clamp(limit, 1, 1000)));

    /// <summary>
    /// INSERT IGNORE skips a row that would clash on a unique key and reports 0 affected rows,
    /// which is read here as AlreadyExists.
    /// </summary>
    public async Task<SYSAFEN_AddRunResult> AddRunToPortfolioAsync(long portfolioId, long runId) =>
        new() { AlreadyExists = await ExecuteAsync("INSERT IGNORE INTO portfolio_run (portfolio_id, run_id) VALUES (@p, @r)", ("@p", portfolioId), ("@r", runId)) == 0 };

    /// <summary>
    /// False when no such link existed.
    /// </summary>
    public async Task<bool> RemoveRunFromPortfolioAsync(long portfolioId, long runId) =>
        await ExecuteAsync("DELETE FROM portfolio_run WHERE portfolio_id=@p AND run_id=@r", ("@p", portfolioId), ("@r", runId)) > 0;

    /// <summary>
    /// Returns the number of links removed: 0 for a portfolio with no runs or an unknown id.
    /// </summary>
    public Task<int> RemoveAllRunsFromPortfolioAsync(long portfolioId) =>
        ExecuteAsync("DELETE FROM portfolio_run WHERE portfolio_id=@p", ("@p", portfolioId));

    // ---------------- Runs ----------------

    private const string RunSelect = "SELECT r.*, s.name AS strategy_name FROM strategy_run r LEFT JOIN strategy s ON s.id=r.strategy_id ";

    public Task<List<SYSAFEN_RunRow>> ListStrategyRunsAsync(long? strategyId, string? status, int limit) =>
        QueryAsync(RunSelect + "WHERE (@strategy IS NULL OR r.strategy_id=@strategy) AND (@status IS NULL OR r.status=@status) ORDER BY r.started_at DESC, r.id DESC LIMIT @limit",
            ReadRun, ("@strategy", strategyId), ("@status", string.IsNullOrWhiteSpace(status) ? null : status.Trim()), ("@limit", Math.Clamp(limit, 1, 500)));

    /// <summary>
    /// RunSelect already ends with a space, so the WHERE can be appended directly.
    /// </summary>
    public async Task<SYSAFEN_RunRow?> GetStrategyRunByIdAsync(long runId) =>
        (await QueryAsync(RunSelect + "WHERE r.id=@id", ReadRun, ("@id", runId))).FirstOrDefault();

    /// <summary>Null for an unknown run or a run with no trades.</summary>
    public async Task<SYSAFEN_RunTradesPayload?> GetRunTradesForStatisticsAsync(long runId)
    {
        // Ordered by open time, with id breaking ties, so statistics see the trades in a stable
        // sequence.
        var trades = await QueryAsync("SELECT * FROM strategy_run_trade WHERE run_id=@id ORDER BY open_ts, id", r => new SYSAFEN_RunTrade
        {
            OpenTs = V<DateTime>(r, "open_ts"),
            Pnl = V<decimal>(r, "pnl"),
            Fees = V<decimal>(r, "fees"),
            Slippage = V<decimal>(r, "slippage"),
            StopLossAmount = V<decimal?>(r, "stop_loss_amount"),
            ExitReason = V<string>(r, "exit_reason")
        }, ("@id", runId));
        // An unknown run and a run without trades both give an empty list, so the two cases cannot
        // be told apart.
        return trades.Count == 0 ? null : new SYSAFEN_RunTradesPayload { Trades = trades };
    }

    // ---------------- Job queue (SYSAFEN.job_queue) ----------------

    /// <summary>
    /// Queues a backtest job for the worker. A job of the same (user_id, strategy_id) in the same
    /// schema that is still queued or running is a duplicate; user_id NULL matches only NULL. The
    /// position counts the queued jobs ahead by priority (higher first), then age.
    /// </summary>
    public async Task<SYSAFEN_EnqueueResult> EnqueueStrategyRunAsync(long strategyId, long? userId, int priority)
    {
        // A single connection serves the duplicate check, the insert and the position queries, so
        // all of them see the same schema.
        await using var connection = await OpenAsync();
        // The database of the opened connection is the schema that was resolved for this request.
        // It is stored as db_schema, so jobs from other schemas are never counted as duplicates.
        var schema = connection.Database;

        // <=> is MySQL's null-safe equality: a NULL user matches rows whose user_id is NULL, where
        // a plain = would match nothing.
        var existing = await QueryAsync(connection,
            "SELECT id, status, run_id, priority FROM SYSAFEN.job_queue WHERE strategy_id=@strategy AND user_id <=> @user AND db_schema=@schema AND status IN ('queued','running') ORDER BY id LIMIT 1",
            r => (Id: V<long>(r, "id"), Status: V<string>(r, "status")!, RunId: V<long?>(r, "run_id"), Priority: V<int>(r, "priority")),
            ("@strategy", strategyId), ("@user", userId), ("@schema", schema));
        // A duplicate returns before inserting; the caller gets the existing job's id and, when it
        // is still queued, its position.
        if (existing.Count > 0)
        {
            var job = existing[0];
            return new SYSAFEN_EnqueueResult
            {
                Ok = false,
                JobId = job.Id,
                Position = job.Status == "queued" ? await QueuePositionAsync(connection, job.Id, job.Priority) : null,
                Error = $"Für Strategie {strategyId} ist bereits ein Job in der Queue (Job {job.Id}, Status '{job.Status}').",
                RunningRunId = job.RunId
            };
        }

        // status is not given, so the new row takes the table default for that column.
        var jobId = await InsertAsync(connection, "INSERT INTO SYSAFEN.job_queue (user_id, strategy_id, db_schema, priority) VALUES (@user, @strategy, @schema, @priority)",
            ("@user", userId), ("@strategy", strategyId), ("@schema", schema), ("@priority", priority));
        // The position is computed after the insert, so the new job counts itself.
        return new SYSAFEN_EnqueueResult
        {
            Ok = true,
            JobId = jobId,
            Position = await QueuePositionAsync(connection, jobId, priority),
            Note = "Job ist in der Queue. Der Worker startet den Backtest; den Run findest du danach mit list_runs."
        };
    }

    /// <summary>
    /// Counts every queued job ahead of this one, including itself, across all schemas, because
    /// there is no db_schema filter. Example: with queued (id 5, prio 1), (id 7, prio 3) and (id 9,
    /// prio 1), job 9 gets 3: job 7 for its higher priority, plus 5 and 9 for equal priority and id
    /// up to 9. The first job in line gets 1.
    /// </summary>
    private static async Task<int> QueuePositionAsync(MySqlConnection connection, long jobId, int priority) =>
        (await QueryAsync(connection, "SELECT COUNT(*) AS n FROM SYSAFEN.job_queue WHERE status='queued' AND (priority > @priority OR (priority=@priority AND id <= @id))",
            r => V<int>(r, "n"), ("@priority", priority), ("@id", jobId)))[0];

    // ---------------- Plumbing ----------------

    private async Task<MySqlConnection> OpenAsync()
    {
        string connectionString;
        try
        {
            // Reading the property runs the resolver, so its exceptions surface here.
            connectionString = UserSchemaConnectionString;
        }
        catch (Exception ex)
        {
            // The message is kept so the tool caller sees why the connection string could not be
            // resolved.
            throw new McpException(ex.Message, ex);
        }
        // An empty or blank string, for example when nothing is configured, stops here with a
        // setup hint before the driver is called.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new McpException("Keine Datenbank konfiguriert: Setze SYSAFEN_DATABASE_CONNECTION (MariaDB/MySQL Connection String).");
        }

        // Affected rows count changed rows only, so an update with identical values reports no change.
        var connection = new MySqlConnection(new MySqlConnectionStringBuilder(connectionString) { UseAffectedRows = true }.ConnectionString);
        // The caller owns the returned connection; every caller disposes it with await using.
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Opens a connection, runs the query, and disposes the connection after all rows have been
    /// read into the list.
    /// </summary>
    private async Task<List<T>> QueryAsync<T>(string sql, Func<DbDataReader, T> map, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync();
        return await QueryAsync(connection, sql, map, parameters);
    }

    /// <summary>
    /// map is called once per row while the reader is on that row, so it must read its columns at
    /// once.
    /// </summary>
    private static async Task<List<T>> QueryAsync<T>(MySqlConnection connection, string sql, Func<DbDataReader, T> map, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<T>();
        while (await reader.ReadAsync())
        {
            // Every row is materialized before the reader and command are disposed.
            rows.Add(map(reader));
        }
        return rows;
    }

    /// <summary>
    /// Returns affected rows. Because of UseAffectedRows these are changed rows, so an update with
    /// identical values returns 0, and the bool wrappers report false.
    /// </summary>
    private async Task<int> ExecuteAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync();
        await using var command = Command(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync();
    }

    private async Task<long> InsertAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync();
        return await InsertAsync(connection, sql, parameters);
    }

    /// <summary>
    /// Shared by InsertAsync and EnqueueStrategyRunAsync so the id comes from the same connection
    /// that ran the insert.
    /// </summary>
    private static async Task<long> InsertAsync(MySqlConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(connection, sql, parameters);
        await command.ExecuteNonQueryAsync();
        // The auto-increment id produced by this command's insert.
        return command.LastInsertedId;
    }

    private async Task<bool> UpdateAsync(string table, long id, Changes changes)
    {
        // With no columns to change, this returns false without opening a connection.
        if (changes.Columns.Count == 0) return false;
        var parameters = changes.Parameters.Append(("@id", (object?)id)).ToArray();
        // The table and column names are put into the SQL text, so callers pass only literal
        // names; values always go through parameters. Example: UpdateStrategyAsync(3, "A", null,
        // null) runs "UPDATE strategy SET name=@name WHERE id=@id" with @name="A" and @id=3.
        return await ExecuteAsync($"UPDATE {table} SET {string.Join(", ", changes.Columns)} WHERE id=@id", parameters) > 0;
    }

    private static MySqlCommand Command(MySqlConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            // ADO.NET expects DBNull.Value to send SQL NULL, so a null value is replaced before
            // binding.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        // Logs only the SQL text, never the parameter values, each time a command is built.
        SYSAFEN_FileLogger.Log("[SQL_EXECUTE] " + sql, SYSAFEN_FileLogger.LOGTYPE.INFO);
        return command;
    }

    /// <summary>The SET list of an update: a value sets its column, a clear flag resets it.</summary>
    private sealed class Changes
    {
        public List<string> Columns { get; } = new();
        public List<(string Name, object? Value)> Parameters { get; } = new();

        /// <summary>
        /// The parameter name is "@" plus the column name, so each column may be set only once per
        /// Changes. Example: Set("min_dte_days", 5, true) writes NULL because clear wins, and
        /// Set("stop_loss_use_high", null, true, false) writes false.
        /// </summary>
        public Changes Set(string column, object? value, bool clear = false, object? cleared = null)
        {
            if (clear)
            {
                Columns.Add($"{column}=@{column}");
                Parameters.Add(("@" + column, cleared));
            }
            else if (value != null)
            {
                Columns.Add($"{column}=@{column}");
                Parameters.Add(("@" + column, value));
            }
            return this;
        }
    }

    /// <summary>
    /// DBNull becomes default(T): null for strings and nullable types, 0 or false for other value
    /// types, and DateTime.MinValue for DateTime.
    /// </summary>
    private static T V<T>(DbDataReader reader, string column)
    {
        var value = reader[column];
        if (value is DBNull) return default!;
        // Convert.ChangeType cannot target Nullable<T>, so it converts to the underlying type. For
        // example, a COUNT(*) long becomes int in QueuePositionAsync.
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Required text falls back to an empty string, while config_json stays null when the column is
    /// NULL.
    /// </summary>
    private static SYSAFEN_StrategyRow ReadStrategy(DbDataReader r) => new()
    {
        Id = V<long>(r, "id"),
        Name = V<string>(r, "name") ?? "",
        OptionSymbol = V<string>(r, "option_symbol") ?? "",
        ConfigJson = V<string>(r, "config_json"),
        CreatedAt = V<DateTime>(r, "created_at")
    };

    /// <summary>
    /// The nullable columns map to nullable properties, so a NULL stays distinguishable from 0.
    /// </summary>
    private static SYSAFEN_LegGroupRow ReadLegGroup(DbDataReader r) => new()
    {
        Id = V<long>(r, "id"),
        StrategyId = V<long>(r, "strategy_id"),
        Name = V<string>(r, "name") ?? "",
        Quantity = V<int>(r, "quantity"),
        ContractsFactor = V<int>(r, "contracts_factor"),
        MinDteDays = V<int?>(r, "min_dte_days"),
        MaxDteDays = V<int?>(r, "max_dte_days"),
        StopLossPct = V<decimal?>(r, "stop_loss_pct"),
        TakeProfitPct = V<decimal?>(r, "take_profit_pct"),
        StopLossUseHigh = V<bool>(r, "stop_loss_use_high"),
        EarlyExitMs = V<int?>(r, "early_exit_ms"),
        Slippage = V<decimal?>(r, "slippage"),
        DslExitJson = V<string>(r, "dsl_exit_json")
    };

    /// <summary>
    /// criterion_value1 and criterion_value2 are read as non-nullable decimals, so a NULL would
    /// read as 0.
    /// </summary>
    private static SYSAFEN_LegRow ReadLeg(DbDataReader r) => new()
    {
        Id = V<long>(r, "id"),
        LegGroupId = V<long>(r, "leg_group_id"),
        ExecutionType = V<string>(r, "execution_type") ?? "",
        OptionType = V<string>(r, "option_type") ?? "",
        CriterionName = V<string>(r, "criterion_name") ?? "",
        CriterionValue1 = V<decimal>(r, "criterion_value1"),
        CriterionValue2 = V<decimal>(r, "criterion_value2"),
        HighestInRange = V<bool>(r, "highest_in_range"),
        DependLegId = V<long?>(r, "depend_leg_id"),
        StopLossPct = V<decimal?>(r, "stop_loss_pct"),
        TakeProfitPct = V<decimal?>(r, "take_profit_pct"),
        StopLossUseHigh = V<bool>(r, "stop_loss_use_high"),
        Slippage = V<decimal?>(r, "slippage"),
        DslExitJson = V<string>(r, "dsl_exit_json")
    };

    private static SYSAFEN_IndicatorRow ReadIndicator(DbDataReader r) => new()
    {
        Id = V<long>(r, "id"),
        StrategyId = V<long>(r, "strategy_id"),
        Name = V<string>(r, "name") ?? "",
        Type = V<string>(r, "type") ?? "",
        IndicatorType = V<string>(r, "indicator_type") ?? "",
        AccuracyMs = V<int?>(r, "accuracy_ms"),
        ConfigJson = V<string>(r, "config_json")
    };

    /// <summary>
    /// description stays null when the column is NULL; name falls back to an empty string.
    /// </summary>
    private static SYSAFEN_PortfolioRow ReadPortfolio(DbDataReader r) => new()
    {
        Id = V<long>(r, "id"),
        Name = V<string>(r, "name") ?? "",
        Description = V<string>(r, "description"),
        CreatedAt = V<DateTime>(r, "created_at"),
        UpdatedAt = V<DateTime>(r, "updated_at")
    };

    /// <summary>
    /// strategy_name comes from the LEFT JOIN in RunSelect; every other column comes from
    /// strategy_run through r.*.
    /// </summary>
    private static SYSAFEN_RunRow ReadRun(DbDataReader r) => new()
    {
        Id = V<long>(r, "id"),
        StrategyId = V<long>(r, "strategy_id"),
        StrategyName = V<string>(r, "strategy_name"),
        Status = V<string>(r, "status") ?? "",
        StartedAt = V<DateTime>(r, "started_at"),
        FinishedAt = V<DateTime?>(r, "finished_at"),
        ProgressPercent = V<decimal>(r, "progress_percent"),
        ExitMode = V<string>(r, "exit_mode"),
        ParamsJson = V<string>(r, "params_json"),
        SummaryJson = V<string>(r, "summary_json")
    };
}
