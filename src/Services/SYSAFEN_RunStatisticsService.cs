/*
 * Filters a run's trades by opening weekday, opening time and opening date, then walks the
 * remaining trades in their given order. The walk totals the net result, wins, losses, fees and
 * slippage, and tracks the worst drop of equity below its running peak. Each trade's result is its
 * Pnl, optionally capped at the stop loss, less slippage and fees when those toggles are on.
 * Ratios in the summary are rounded and return 0 or null instead of dividing by zero.
 */
using System.Globalization;

namespace DalvaRia.Services;

/// <summary>The toggles and filters of get_run_summary.</summary>
public sealed class SYSAFEN_RunSummarySettings
{
    public bool UseSlippage { get; set; } = true;
    public bool UseFees { get; set; } = true;
    public bool CapNonOpeningLossesAtSL { get; set; } = true;
    public bool UseWeekdayFilter { get; set; }
    /// <summary>
    /// Compared with (int)DayOfWeek, so Sunday is 0 and Saturday is 6; an empty list with the
    /// filter on keeps every weekday.
    /// </summary>
    public List<int> SelectedWeekdays { get; set; } = new();
    public bool UseTimeFilter { get; set; }
    /// <summary>
    /// Compared with the opening time formatted as "HH:mm:ss", so an entry such as "09:30" without
    /// seconds never matches.
    /// </summary>
    public List<string> SelectedTimes { get; set; } = new();
    public bool UseDateFilter { get; set; }
    /// <summary>
    /// Read only as "yyyy-MM-dd"; an empty or unreadable value leaves that side of the range open,
    /// and both bounds are inclusive.
    /// </summary>
    public string DateFrom { get; set; } = "";
    public string DateTo { get; set; } = "";
    /// <summary>
    /// Equity starts here; ReturnPct and the first drawdown peak are measured against it.
    /// </summary>
    public double StartCapital { get; set; } = 10000;
}

public sealed class SYSAFEN_RunSummary
{
    public int TradeCount { get; init; }
    public int Wins { get; init; }
    public int Losses { get; init; }
    public decimal WinRatePct { get; init; }
    public decimal NetPnl { get; init; }
    public decimal GrossProfit { get; init; }
    /// <summary>
    /// The sum of negative results, so it is zero or below.
    /// </summary>
    public decimal GrossLoss { get; init; }
    public decimal TotalFees { get; init; }
    public decimal TotalSlippage { get; init; }
    public decimal AvgWin { get; init; }
    public decimal AvgLoss { get; init; }
    /// <summary>
    /// Gross profit over the absolute gross loss; null when no trade ended below zero.
    /// </summary>
    public decimal? ProfitFactor { get; init; }
    public decimal MaxDrawdown { get; init; }
    /// <summary>
    /// Taken against the peak at the time of the deepest drop, not against the start capital.
    /// </summary>
    public decimal MaxDrawdownPct { get; init; }
    public decimal ReturnPct { get; init; }
    public decimal FinalCapital { get; init; }
}

/// <summary>Computes a run's summary from its trades under the toggles and filters.</summary>
public sealed class SYSAFEN_RunStatisticsService
{
    public SYSAFEN_RunSummary ComputeRunSummary(SYSAFEN_RunTradesPayload payload, SYSAFEN_RunSummarySettings settings)
    {
        var startCapital = (decimal)settings.StartCapital;
        var from = ParseDate(settings.DateFrom);
        var to = ParseDate(settings.DateTo);

        // Each filter acts only when its toggle is on, and all three test the trade's OpenTs.
        var trades = payload.Trades.Where(t =>
            (!settings.UseWeekdayFilter || settings.SelectedWeekdays.Count == 0 || settings.SelectedWeekdays.Contains((int)t.OpenTs.DayOfWeek))
            && (!settings.UseTimeFilter || settings.SelectedTimes.Count == 0 || settings.SelectedTimes.Contains(t.OpenTs.ToString("HH:mm:ss", CultureInfo.InvariantCulture)))
            && (!settings.UseDateFilter || ((from == null || t.OpenTs.Date >= from) && (to == null || t.OpenTs.Date <= to))))
            .ToList();

        // peak starts at the start capital, so a losing first trade already counts as drawdown.
        // Example with 10000: results -200, +500, -400 give equity 9800 (drawdown 200, 2%), then
        // 10300 (new peak), then 9900 (drawdown 400, 400/10300*100 ≈ 3.8835%).
        decimal net = 0, grossProfit = 0, grossLoss = 0, fees = 0, slippage = 0, peak = startCapital, maxDrawdown = 0, maxDrawdownPct = 0;
        int wins = 0, losses = 0;
        foreach (var trade in trades)
        {
            var result = trade.Pnl;
            // A stop loss hit after the opening is capped at its amount; one taken at the opening
            // (exit_reason 'stop_loss_opening', a gap) stays as it is.
            if (settings.CapNonOpeningLossesAtSL && trade.ExitReason == "stop_loss" && trade.StopLossAmount is > 0 && result < -trade.StopLossAmount.Value)
            {
                // Example: StopLossAmount 150 and Pnl -230 give -150 here; a null or zero amount
                // leaves the loss uncapped.
                result = -trade.StopLossAmount.Value;
            }
            if (settings.UseSlippage)
            {
                result -= trade.Slippage;
                slippage += trade.Slippage;
            }
            if (settings.UseFees)
            {
                result -= trade.Fees;
                fees += trade.Fees;
            }

            net += result;
            // A result of exactly zero is neither win nor loss but still counts in TradeCount, so
            // WinRatePct can stay under 100 with no losses.
            if (result > 0)
            {
                wins++;
                grossProfit += result;
            }
            else if (result < 0)
            {
                losses++;
                grossLoss += result;
            }

            var equity = startCapital + net;
            peak = Math.Max(peak, equity);
            if (peak - equity > maxDrawdown)
            {
                maxDrawdown = peak - equity;
                // Only set when the drawdown grows, so the percentage always belongs to the same
                // drop as MaxDrawdown.
                maxDrawdownPct = peak > 0 ? maxDrawdown / peak * 100m : 0;
            }
        }

        return new SYSAFEN_RunSummary
        {
            TradeCount = trades.Count,
            Wins = wins,
            Losses = losses,
            WinRatePct = trades.Count == 0 ? 0 : Math.Round(wins * 100m / trades.Count, 2),
            NetPnl = net,
            GrossProfit = grossProfit,
            GrossLoss = grossLoss,
            TotalFees = fees,
            TotalSlippage = slippage,
            AvgWin = wins == 0 ? 0 : Math.Round(grossProfit / wins, 2),
            AvgLoss = losses == 0 ? 0 : Math.Round(grossLoss / losses, 2),
            ProfitFactor = grossLoss == 0 ? null : Math.Round(grossProfit / -grossLoss, 4),
            MaxDrawdown = maxDrawdown,
            MaxDrawdownPct = Math.Round(maxDrawdownPct, 4),
            ReturnPct = startCapital == 0 ? 0 : Math.Round(net / startCapital * 100m, 4),
            FinalCapital = startCapital + net
        };
    }

    /// <summary>
    /// The text is trimmed and must match the format exactly; anything else gives null, which the
    /// date filter treats as no bound.
    /// </summary>
    private static DateTime? ParseDate(string text) =>
        DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
}
