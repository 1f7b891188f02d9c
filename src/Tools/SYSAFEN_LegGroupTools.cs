/*
 * Exposes create, update, delete and list operations on leg groups as MCP tools, each turning tool
 * arguments into one or more calls on the shared database service and wrapping the outcome with
 * SYSAFEN_ToolResult. Create checks the name and quantity before writing anything. Update and
 * delete rely on the service's boolean result to choose between a success and an error payload.
 * List reads the groups of one strategy and then loads the legs of each group in turn, nesting
 * them into the result. No state is kept between calls apart from the injected service.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// These are MCP tools for leg groups, backed by the injected database service. Every tool returns
/// the JSON string built by SYSAFEN_ToolResult, both on success and on validation errors.
/// </summary>
[McpServerToolType]
public class SYSAFEN_LegGroupTools
{
    /// <summary>
    /// The only dependency; every tool delegates all reads and writes to this service.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _db;

    /// <summary>
    /// Receives the service through constructor injection, so the MCP server's container must be
    /// able to supply a SYSAFEN_DatabaseService.
    /// </summary>
    public SYSAFEN_LegGroupTools(SYSAFEN_DatabaseService db)
    {
        _db = db;
    }

    [McpServerTool(Name = "create_leg_group")]
    [Description("Erstellt eine LegGroup (Container für zusammengehörige Options-Positionen).\nEine LegGroup kann mehrere Legs enthalten, z.B. für Spreads oder Iron Condors.\nStopLoss/TakeProfit werden auf Gruppenebene angewendet.")]
    public async Task<string> CreateLegGroup(
        [Description("ID der Strategie")] long strategy_id,
        [Description("Name der LegGroup, z.B. 'Daily Put Spread' oder 'Iron Condor'")] string name,
        [Description("Anzahl der Kontrakte (default: 1)")] int quantity = 1,
        [Description("ContractsFactor für Auto-Skalierung (nur ganze Zahlen, default: 1)")] int contracts_factor = 1,
        [Description("Minimale Days-To-Expiry, z.B. 0 für 0DTE, 7 für wöchentlich (optional)")] int? min_dte_days = null,
        [Description("Maximale Days-To-Expiry (optional)")] int? max_dte_days = null,
        [Description("StopLoss Faktor (Bruch): 1.0=100%, 1.5=150%, 2.0=200% (optional)")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch): 0.5=50%, 1.0=100% (optional)")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (OHLC). true = High statt MidPrice verwenden (optional)")] bool stop_loss_use_high = false,
        [Description("Early Exit Zeitpunkt in Millisekunden seit Mitternacht, z.B. 57600000 für 16:00 (optional)")] int? early_exit_ms = null,
        [Description("Slippage in Dollar pro Kontrakt (optional)")] decimal? slippage = null)
    {
        // IsNullOrWhiteSpace also rejects names made only of spaces, such as "   ", not just null
        // or empty.
        if (string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.");
        }
        // Zero and negative quantities are refused and the rejected value is echoed in the error
        // details; contracts_factor and the DTE bounds get no such check here.
        if (quantity < 1)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "quantity muss mindestens 1 sein.", new { quantity });
        }

        // The service returns the new group's id; nothing here catches exceptions, so a failure
        // inside the service leaves the tool as an exception rather than as an error JSON.
        var newGroupId = await _db.CreateLegGroupAsync(
            strategy_id, name, quantity, contracts_factor, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct,
            stop_loss_use_high, early_exit_ms, slippage);

        // The data block echoes the arguments as they were passed, not values read back from the
        // database.
        return SYSAFEN_ToolResult.Ok(
            entityType: "leg_group",
            id: newGroupId,
            name: name,
            data: new
            {
                groupId = newGroupId,
                strategyId = strategy_id,
                name,
                quantity,
                contractsFactor = contracts_factor,
                minDteDays = min_dte_days,
                maxDteDays = max_dte_days,
                stopLossPct = stop_loss_pct,
                takeProfitPct = take_profit_pct,
                stopLossUseHigh = stop_loss_use_high,
                earlyExitMs = early_exit_ms,
                slippage
            },
            warnings: new[] { "Leg group is created but not trade-ready until it has legs." },
            next_actions: new[] { "create_leg", "quick_sell_put", "quick_sell_call", "list_legs" }
        );
    }

    [McpServerTool(Name = "update_leg_group")]
    [Description("Aktualisiert eine LegGroup. Nur angegebene Felder werden geändert.\n\nBEISPIEL: StopLoss ändern\n→ update_leg_group(group_id: 10, stop_loss_pct: 3.0)\n\nBEISPIEL: DTE-Range ändern\n→ update_leg_group(group_id: 10, min_dte_days: 7, max_dte_days: 14)\n\nBEISPIEL: StopLoss entfernen (auf NULL setzen)\n→ update_leg_group(group_id: 10, clear_stop_loss: true)")]
    public async Task<string> UpdateLegGroup(
        [Description("ID der LegGroup")] long group_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Quantity (optional)")] int? quantity = null,
        [Description("Neuer ContractsFactor (optional, nur ganze Zahlen >= 1)")] int? contracts_factor = null,
        [Description("Neue Min DTE (optional)")] int? min_dte_days = null,
        [Description("Neue Max DTE (optional)")] int? max_dte_days = null,
        [Description("Neuer StopLoss Faktor (Bruch): 1.0=100%, 1.5=150%, 2.0=200% (optional)")] decimal? stop_loss_pct = null,
        [Description("Neuer TakeProfit Faktor (Bruch): 0.5=50%, 1.0=100% (optional)")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (optional)")] bool? stop_loss_use_high = null,
        [Description("Neuer Early Exit in ms (optional)")] int? early_exit_ms = null,
        [Description("Neue Slippage in USD (optional)")] decimal? slippage = null,
        [Description("DSL Exit Spec JSON (optional). Wird direkt in dsl_exit_json gespeichert.")] string? dsl_exit_json = null,
        [Description("Min DTE auf NULL setzen (entfernen)")] bool clear_min_dte = false,
        [Description("Max DTE auf NULL setzen (entfernen)")] bool clear_max_dte = false,
        [Description("StopLoss auf NULL setzen (entfernen)")] bool clear_stop_loss = false,
        [Description("TakeProfit auf NULL setzen (entfernen)")] bool clear_take_profit = false,
        [Description("Use High auf false setzen (reset)")] bool clear_stop_loss_use_high = false,
        [Description("Early Exit auf NULL setzen (entfernen)")] bool clear_early_exit = false,
        [Description("Slippage auf NULL setzen (entfernen)")] bool clear_slippage = false,
        [Description("DSL Exit JSON auf NULL setzen (entfernen)")] bool clear_dsl_exit_json = false)
    {
        // A null value means "leave unchanged", while a clear_ flag asks the service to remove
        // that field; how a value and its clear flag passed together are resolved is left to the
        // service.
        var updated = await _db.UpdateLegGroupAsync(
            group_id, name, quantity, contracts_factor, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct,
            stop_loss_use_high, early_exit_ms, slippage, dsl_exit_json,
            clear_min_dte, clear_max_dte, clear_stop_loss, clear_take_profit, clear_stop_loss_use_high,
            clear_early_exit, clear_slippage, clear_dsl_exit_json);
        // A false result covers both a missing group and a call with nothing to change, so the
        // single NO_CHANGES code cannot tell the two apart.
        if (!updated)
        {
            return SYSAFEN_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (LegGroup nicht gefunden oder keine Werte angegeben).", new { groupId = group_id });
        }

        // The change list is built from the arguments rather than from the stored row, so it
        // reports what was requested; a value and its clear flag passed together both appear.
        var changes = new List<string>();
        if (name != null) changes.Add($"Name: '{name}'");
        if (quantity != null) changes.Add($"Quantity: {quantity}");
        if (contracts_factor != null) changes.Add($"ContractsFactor: {contracts_factor}");
        if (min_dte_days != null) changes.Add($"Min DTE: {min_dte_days}");
        if (max_dte_days != null) changes.Add($"Max DTE: {max_dte_days}");
        // The P0 format multiplies the fraction by 100 with no decimals, so 1.5 is shown as 150 %
        // and 0.5 as 50 %, with spacing and symbol following the current culture.
        if (stop_loss_pct != null) changes.Add($"StopLoss: {stop_loss_pct:P0}");
        if (take_profit_pct != null) changes.Add($"TakeProfit: {take_profit_pct:P0}");
        if (stop_loss_use_high != null) changes.Add($"StopLossUseHigh: {stop_loss_use_high}");
        if (early_exit_ms != null) changes.Add($"Early Exit: {early_exit_ms}ms");
        // The dollar sign is a literal prefix, so 0.65 is shown as $0.65, with the decimal
        // separator following the current culture.
        if (slippage != null) changes.Add($"Slippage: ${slippage}");
        // Only the fact that the DSL exit was set is reported; the JSON text itself is not echoed.
        if (dsl_exit_json != null) changes.Add("DSL Exit: gesetzt");
        if (clear_min_dte) changes.Add("Min DTE: entfernt");
        if (clear_max_dte) changes.Add("Max DTE: entfernt");
        if (clear_stop_loss) changes.Add("StopLoss: entfernt");
        if (clear_take_profit) changes.Add("TakeProfit: entfernt");
        // Unlike the other clear flags, this one resets the field to false rather than removing
        // it.
        if (clear_stop_loss_use_high) changes.Add("StopLossUseHigh: reset false");
        if (clear_early_exit) changes.Add("Early Exit: entfernt");
        if (clear_slippage) changes.Add("Slippage: entfernt");
        if (clear_dsl_exit_json) changes.Add("DSL Exit: entfernt");

        return SYSAFEN_ToolResult.Ok(
            entityType: "leg_group",
            id: group_id,
            data: new { groupId = group_id, changes = changes.ToArray() }
        );
    }

    [McpServerTool(Name = "delete_leg_group")]
    [Description("Löscht eine LegGroup komplett. ACHTUNG: Alle Legs in dieser Gruppe werden ebenfalls gelöscht!\n\nBEISPIEL: LegGroup entfernen\n→ delete_leg_group(group_id: 10)")]
    public async Task<string> DeleteLegGroup([Description("ID der zu löschenden LegGroup")] long group_id)
    {
        // A false result is reported as NOT_FOUND, with the requested id in the error details.
        var deleted = await _db.DeleteLegGroupAsync(group_id);
        if (!deleted)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"LegGroup mit ID {group_id} wurde nicht gefunden.", new { groupId = group_id });
        }

        return SYSAFEN_ToolResult.Ok(
            entityType: "leg_group",
            id: group_id,
            data: new { deleted = true, groupId = group_id }
        );
    }

    [McpServerTool(Name = "list_leg_groups")]
    [Description("Zeigt alle LegGroups einer Strategie mit ihren Einstellungen.")]
    public async Task<string> ListLegGroups([Description("ID der Strategie")] long strategy_id)
    {
        var groups = await _db.ListLegGroupsAsync(strategy_id);
        // With no groups, the tool still returns success and the same shape as the full path, with
        // an empty groups array.
        if (groups.Count == 0)
        {
            // Here the list type is passed as the first positional argument and no id is given,
            // because the result describes a collection.
            return SYSAFEN_ToolResult.Ok(
                "leg_group_list",
                data: new { strategyId = strategy_id, groups = Array.Empty<object>() }
            );
        }

        // Für jede Gruppe die Legs holen
        var result = new List<object>();
        // Legs are fetched with one awaited service call per group, one after another, so a
        // strategy with N groups causes N+1 service calls and keeps the groups in the order the
        // service returned them.
        foreach (var group in groups)
        {
            var legs = await _db.ListLegsAsync(group.Id);
            // Only part of the group's settings is listed; stop_loss_use_high, early exit,
            // slippage and the DSL exit are left out of this view.
            result.Add(new
            {
                groupId = group.Id,
                name = group.Name,
                quantity = group.Quantity,
                contractsFactor = group.ContractsFactor,
                minDteDays = group.MinDteDays,
                maxDteDays = group.MaxDteDays,
                stopLossPct = group.StopLossPct,
                takeProfitPct = group.TakeProfitPct,
                legs = legs.Select(leg => new
                {
                    id = leg.Id,
                    executionType = leg.ExecutionType,
                    optionType = leg.OptionType,
                    criterion = leg.CriterionName,
                    value1 = leg.CriterionValue1,
                    value2 = leg.CriterionValue2 == 0 ? (decimal?)null : leg.CriterionValue2,
                    dependLegId = leg.DependLegId
                }).ToArray()
            });
        }

        // The groups are serialized as an array of anonymous objects, each with its legs nested as
        // an inner array.
        return SYSAFEN_ToolResult.Ok(
            "leg_group_list",
            data: new { strategyId = strategy_id, groups = result.ToArray() }
        );
    }
}
