/*
 * Checks SYSAFEN_RunStatisticsService in-process over four fixed trades, each with fees 2 and
 * slippage 1, so the expected sums can be worked out by hand. Compute starts from default settings
 * and lets each test change them before the call.
 */
using DalvaRia.Services;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>The toggles, filters, stop-loss cap and drawdown of get_run_summary.</summary>
public sealed class RunStatisticsRuleTests
{
    private static SYSAFEN_RunTrade Trade(string openTs, decimal pnl, string? exitReason = null, decimal? stopLoss = null) =>
        new() { OpenTs = DateTime.Parse(openTs), Pnl = pnl, Fees = 2, Slippage = 1, StopLossAmount = stopLoss, ExitReason = exitReason };

    // Mo 10:15 +100, Di 10:15 -300 (stop loss after the opening, SL 200), Mi 11:00 -400 (stop loss at the opening, SL 200), Do 10:15 +500
    private static readonly SYSAFEN_RunTradesPayload Payload = new()
    {
        Trades = new List<SYSAFEN_RunTrade>
        {
            Trade("2024-01-08 10:15:00", 100),
            Trade("2024-01-09 10:15:00", -300, "stop_loss", 200),
            Trade("2024-01-10 11:00:00", -400, "stop_loss_opening", 200),
            Trade("2024-01-11 10:15:00", 500)
        }
    };

    private static SYSAFEN_RunSummary Compute(Action<SYSAFEN_RunSummarySettings>? change = null)
    {
        var settings = new SYSAFEN_RunSummarySettings();
        // A null callback leaves the default settings, which are the case the first test checks.
        change?.Invoke(settings);
        return new SYSAFEN_RunStatisticsService().ComputeRunSummary(Payload, settings);
    }

    [Fact]
    public void Defaults_cap_non_opening_stop_losses_and_take_off_fees_and_slippage()
    {
        var summary = Compute();
        // 97 - 203 - 403 + 497
        Assert.Equal(-12m, summary.NetPnl);
        Assert.Equal((4, 2, 2), (summary.TradeCount, summary.Wins, summary.Losses));
        Assert.Equal((8m, 4m), (summary.TotalFees, summary.TotalSlippage));
        Assert.Equal(50m, summary.WinRatePct);
        Assert.Equal((297m, -303m), (summary.AvgWin, summary.AvgLoss));
        // Wins are 97 + 497 = 594 and losses 203 + 403 = 606, rounded to four places.
        Assert.Equal(Math.Round(594m / 606m, 4), summary.ProfitFactor);
        // peak 10097, trough 10097 - 606 = 9491
        Assert.Equal(606m, summary.MaxDrawdown);
        // These values and the -0.12 return below fit a starting capital of 10000, since -12 /
        // 10000 × 100 = -0.12.
        Assert.Equal(Math.Round(606m / 10097m * 100m, 4), summary.MaxDrawdownPct);
        Assert.Equal(-0.12m, summary.ReturnPct);
    }

    /// <summary>
    /// Slippage off leaves 2 per trade: 98 - 202 - 402 + 498 = -8. Fees off leaves 1: 99 - 201 -
    /// 401 + 499 = -4. Cap off lets the Tuesday loss stand: 97 - 303 - 403 + 497 = -112.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, -8)]
    [InlineData(true, false, true, -4)]
    [InlineData(true, true, false, -112)]
    public void Each_toggle_changes_the_result(bool slippage, bool fees, bool cap, int expectedNet)
    {
        var summary = Compute(s => { s.UseSlippage = slippage; s.UseFees = fees; s.CapNonOpeningLossesAtSL = cap; });
        Assert.Equal(expectedNet, summary.NetPnl);
    }

    [Fact]
    public void Filters_select_by_weekday_time_and_inclusive_date_and_empty_means_all()
    {
        // Weekdays count Sunday as 0, so 1 and 4 keep the Monday and Thursday trades. An enabled
        // filter with an empty list keeps all four.
        Assert.Equal(2, Compute(s => { s.UseWeekdayFilter = true; s.SelectedWeekdays = new() { 1, 4 }; }).TradeCount);
        Assert.Equal(4, Compute(s => { s.UseWeekdayFilter = true; }).TradeCount);
        // Only the 10 January trade opens at 11:00:00, and both date bounds below are inclusive,
        // which keeps 9 and 10 January.
        Assert.Equal(1, Compute(s => { s.UseTimeFilter = true; s.SelectedTimes = new() { "11:00:00" }; }).TradeCount);
        Assert.Equal(2, Compute(s => { s.UseDateFilter = true; s.DateFrom = "2024-01-09"; s.DateTo = "2024-01-10"; }).TradeCount);
        // A disabled filter ignores its list, even one holding only Sunday.
        Assert.Equal(4, Compute(s => { s.UseWeekdayFilter = false; s.SelectedWeekdays = new() { 0 }; }).TradeCount);
    }
}
