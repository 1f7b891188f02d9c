/*
 * Plain row classes that SYSAFEN_DatabaseService fills from query results: one class for each
 * table, join or call result, all with init-only properties. The reader methods map NULL text in
 * required fields to empty strings and leave nullable columns null.
 */
namespace DalvaRia.Services;

public sealed class SYSAFEN_StrategyRow
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string OptionSymbol { get; init; } = "";
    /// <summary>
    /// Raw JSON text as stored; nothing here parses it.
    /// </summary>
    public string? ConfigJson { get; init; }
    public DateTime CreatedAt { get; init; }
}

public sealed class SYSAFEN_LegGroupRow
{
    public long Id { get; init; }
    public long StrategyId { get; init; }
    public string Name { get; init; } = "";
    public int Quantity { get; init; }
    public int ContractsFactor { get; init; }
    /// <summary>
    /// Null when the column is NULL. UpdateLegGroupAsync can reset it to NULL only through
    /// clearMinDte, and the same holds for MaxDteDays with clearMaxDte.
    /// </summary>
    public int? MinDteDays { get; init; }
    public int? MaxDteDays { get; init; }
    public decimal? StopLossPct { get; init; }
    public decimal? TakeProfitPct { get; init; }
    /// <summary>
    /// Not nullable: a NULL column reads as false, and clearing it through an update writes false
    /// rather than NULL.
    /// </summary>
    public bool StopLossUseHigh { get; init; }
    public int? EarlyExitMs { get; init; }
    public decimal? Slippage { get; init; }
    public string? DslExitJson { get; init; }
}

public sealed class SYSAFEN_LegRow
{
    public long Id { get; init; }
    public long LegGroupId { get; init; }
    public string ExecutionType { get; init; } = "";
    public string OptionType { get; init; } = "";
    public string CriterionName { get; init; } = "";
    /// <summary>
    /// A NULL column would read as 0, because V&lt;T&gt; returns default for DBNull.
    /// </summary>
    public decimal CriterionValue1 { get; init; }
    public decimal CriterionValue2 { get; init; }
    public bool HighestInRange { get; init; }
    /// <summary>
    /// Nullable, and cleared to NULL only through clearDependLeg in UpdateLegAsync.
    /// </summary>
    public long? DependLegId { get; init; }
    public decimal? StopLossPct { get; init; }
    public decimal? TakeProfitPct { get; init; }
    public bool StopLossUseHigh { get; init; }
    public decimal? Slippage { get; init; }
    public string? DslExitJson { get; init; }
}

public sealed class SYSAFEN_IndicatorRow
{
    public long Id { get; init; }
    public long StrategyId { get; init; }
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string IndicatorType { get; init; } = "";
    public int? AccuracyMs { get; init; }
    public string? ConfigJson { get; init; }
}

/// <summary>
/// Filled inline by ListTriggersAsync rather than by a separate reader method.
/// </summary>
public sealed class TriggerInfo
{
    public long Id { get; init; }
    public long IndicatorId { get; init; }
    public string TriggerName { get; init; } = "";
    public string TriggerType { get; init; } = "";
    public string TriggerJson { get; init; } = "";
}

public sealed class SYSAFEN_PortfolioRow
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}

public sealed class SYSAFEN_RunRow
{
    public long Id { get; init; }
    public long StrategyId { get; init; }
    /// <summary>
    /// Comes from a LEFT JOIN on strategy, so it is null when no strategy row matches strategy_id.
    /// </summary>
    public string? StrategyName { get; init; }
    public string Status { get; init; } = "";
    public DateTime StartedAt { get; init; }
    public DateTime? FinishedAt { get; init; }
    public decimal ProgressPercent { get; init; }
    public string? ExitMode { get; init; }
    public string? ParamsJson { get; init; }
    public string? SummaryJson { get; init; }
}

public sealed class SYSAFEN_PortfolioRunRow
{
    /// <summary>
    /// Holds strategy_run.id from the join, not the id of the portfolio_run link.
    /// </summary>
    public long RunId { get; init; }
    public long StrategyId { get; init; }
    public string? StrategyName { get; init; }
    public string Status { get; init; } = "";
    public DateTime StartedAt { get; init; }
    public DateTime? FinishedAt { get; init; }
    /// <summary>
    /// Time the run was linked to the portfolio, taken from portfolio_run.
    /// </summary>
    public DateTime AddedAt { get; init; }
}

public sealed class SYSAFEN_AddRunResult
{
    /// <summary>
    /// True when INSERT IGNORE affected zero rows, so no new link was written.
    /// </summary>
    public bool AlreadyExists { get; init; }
}

/// <summary>
/// Ok is false when a queued or running job already exists. JobId then points at that job, and
/// Position is null if it is running.
/// </summary>
public sealed class SYSAFEN_EnqueueResult
{
    public bool Ok { get; init; }
    public long? JobId { get; init; }
    public int? Position { get; init; }
    public string? Note { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// run_id of the existing job, which may be null.
    /// </summary>
    public long? RunningRunId { get; init; }
}

public sealed class SYSAFEN_RunTrade
{
    public DateTime OpenTs { get; init; }
    public decimal Pnl { get; init; }
    public decimal Fees { get; init; }
    public decimal Slippage { get; init; }
    public decimal? StopLossAmount { get; init; }
    public string? ExitReason { get; init; }
}

public sealed class SYSAFEN_RunTradesPayload
{
    /// <summary>
    /// Trades are ordered by open_ts, then id, and the list is never empty when returned.
    /// </summary>
    public List<SYSAFEN_RunTrade> Trades { get; init; } = new();
}
