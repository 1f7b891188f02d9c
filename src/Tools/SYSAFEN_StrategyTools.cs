/*
 * Exposes strategy management as MCP tools: listing, creating, deleting, updating and describing
 * backtest strategies, all through the injected database service. Each tool returns the string
 * built by SYSAFEN_ToolResult.Ok or SYSAFEN_ToolResult.Error, so bad input and missing ids come
 * back as error results rather than exceptions. Strategy settings live as one JSON string in
 * ConfigJson. create_strategy writes the keys backtestStartDate, backtestEndDate, trade_fee,
 * use_margin, margin_value and record_timeseries. update_strategy merges new values into the
 * stored keys, and show_strategy_details reads the same keys back. Tools that look up a single
 * strategy load the whole list and filter it in memory by id.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// MCP Tools für Strategie-Management.
/// 
/// ENTERPRISE:
/// - create_strategy kann validierte Backtest-Zeiträume übernehmen.
/// - update_strategy kann validierte Backtest-Zeiträume übernehmen.
/// - Ungültige Datumswerte werden verstehbar abgelehnt.
/// </summary>
[McpServerToolType]
public class SYSAFEN_StrategyTools
{
    /// <summary>
    /// The only state of the class, supplied by the constructor; every tool reads or writes
    /// strategies through it.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _db;

    public SYSAFEN_StrategyTools(SYSAFEN_DatabaseService db)
    {
        _db = db;
    }

    [McpServerTool(Name = "list_strategies")]
    [Description("Listet alle vorhandenen Backtest-Strategien auf. Zeigt ID, Name, Symbol, Settings-Status und Erstellungsdatum.")]
    public async Task<string> ListStrategies()
    {
        var strategies = await _db.ListStrategiesAsync();

        // An empty store is a success with an empty array, not an error, so callers can always
        // read data.strategies.
        if (strategies.Count == 0)
        {
            return SYSAFEN_ToolResult.Ok(
                "strategy_list",
                data: new { strategies = Array.Empty<object>() });
        }

        // hasSettings is true for any non-empty ConfigJson, even if that JSON holds none of the
        // known keys; createdAt drops the time of day.
        var result = strategies.Select(s => new
        {
            id = s.Id,
            name = s.Name,
            symbol = s.OptionSymbol,
            hasSettings = !string.IsNullOrEmpty(s.ConfigJson),
            createdAt = s.CreatedAt.ToString("yyyy-MM-dd")
        }).ToArray();

        return SYSAFEN_ToolResult.Ok(
            "strategy_list",
            data: new { strategies = result });
    }

    [McpServerTool(Name = "create_strategy")]
    [Description(@"Erstellt eine neue Backtest-Strategie. Nach dem Erstellen müssen LegGroups, Legs und Trigger hinzugefügt werden.

ENTERPRISE:
- backtest_start_date/backtest_end_date sind optional. Wenn nicht angegeben, werden Defaults verwendet.
- symbol ist optional. Wenn nicht angegeben, wird 'SPXW' verwendet.")]
    public async Task<string> CreateStrategy(
        [Description("Name der Strategie, z.B. 'Daily Put Sell 10 Delta'")] 
        string name,
        
        [Description("Options-Symbol, z.B. 'SPY', 'QQQ', 'SPXW' (optional, Default: SPXW)")] 
        string? symbol = null,
        
        [Description("Backtest Startdatum im Format 'YYYY-MM-DD', z.B. '2022-07-01' (optional, Default: 2022-07-01)")] 
        string? backtest_start_date = null,
        
        [Description("Backtest Enddatum im Format 'YYYY-MM-DD', z.B. '2023-01-01' (optional, Default: 2025-12-01)")] 
        string? backtest_end_date = null,
        
        [Description("Handelsgebühr pro Trade in USD (Default: 1.5)")] 
        decimal trade_fee = 1.5m,
        
        [Description("Ob Margin berechnet werden soll (Default: false)")] 
        bool use_margin = false,
        
        [Description("Margin-Wert falls use_margin=true (optional)")] 
        decimal? margin_value = null,
        
        [Description("Ob Zeitserien für Charts aufgezeichnet werden (Default: true)")] 
        bool record_timeseries = true)
    {
        // Defaults are applied before validation, so a null or whitespace-only symbol becomes
        // "SPXW" and blank dates become the default range; non-blank values are only trimmed.
        symbol = string.IsNullOrWhiteSpace(symbol) ? "SPXW" : symbol.Trim();
        backtest_start_date = string.IsNullOrWhiteSpace(backtest_start_date)
            ? "2022-07-01"
            : backtest_start_date.Trim();
        backtest_end_date = string.IsNullOrWhiteSpace(backtest_end_date)
            ? "2025-12-01"
            : backtest_end_date.Trim();

        // The name is checked for blankness only; it is neither trimmed nor uppercased, and it is
        // stored as given.
        if (string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "Name darf nicht leer sein.");
        }

        if (string.IsNullOrWhiteSpace(symbol))
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "Symbol darf nicht leer sein.");
        }

        // DateTime.TryParse accepts whatever the current culture can parse, not only YYYY-MM-DD.
        // The trimmed input string, not the parsed value, is what ends up in the config.
        if (!DateTime.TryParse(backtest_start_date, out var start))
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "backtest_start_date muss im Format 'YYYY-MM-DD' sein.",
                new { backtest_start_date });
        }

        if (!DateTime.TryParse(backtest_end_date, out var end))
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "backtest_end_date muss im Format 'YYYY-MM-DD' sein.",
                new { backtest_end_date });
        }

        // Equal dates are rejected too: start 2023-01-01 with end 2023-01-01 gives end <= start
        // and returns a VALIDATION_ERROR naming both values.
        if (end <= start)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "backtest_end_date muss nach backtest_start_date liegen.",
                new { backtest_start_date, backtest_end_date });
        }

        // Anonymous-type property names become the JSON keys: the dates go under
        // "backtestStartDate"/"backtestEndDate", the keys that update_strategy, show_strategy_details
        // and create_every_minute_when_true_trigger read.
        var configJson = JsonSerializer.Serialize(new
        {
            backtestStartDate = backtest_start_date,
            backtestEndDate = backtest_end_date,
            trade_fee,
            use_margin,
            margin_value,
            record_timeseries
        });

        // The id returned by the database is echoed in the result, so callers can pass it to the
        // follow-up tools listed below.
        var id = await _db.CreateStrategyAsync(name, symbol.ToUpper(), configJson);

        // The data block echoes the values as stored, with defaults already filled in. warnings
        // and next_actions tell the caller which building blocks must still be created before the
        // strategy can run.
        return SYSAFEN_ToolResult.Ok(
            "strategy",
            id: id,
            name: name,
            data: new
            {
                strategy_id = id,
                name,
                symbol = symbol.ToUpperInvariant(),
                backtest_start_date,
                backtest_end_date,
                trade_fee,
                use_margin,
                margin_value,
                record_timeseries
            },
            warnings: new[]
            {
                "Strategy is created but not run-ready until leg groups, legs, indicators and triggers exist."
            },
            next_actions: new[]
            {
                "create_leg_group",
                "create_leg or quick_*",
                "create_data_indicator and/or create_dsl_indicator",
                "create_weekday_trigger and create_condition_trigger",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            });
    }

    [McpServerTool(Name = "delete_strategy")]
    [Description("Löscht eine Strategie komplett. ACHTUNG: Alle zugehörigen LegGroups, Legs, Indikatoren und Trigger werden ebenfalls gelöscht!")]
    public async Task<string> DeleteStrategy(
        [Description("ID der zu löschenden Strategie")] long strategy_id)
    {
        // A false result from DeleteStrategyAsync is reported as NOT_FOUND; no other failure
        // reason is distinguished here.
        var deleted = await _db.DeleteStrategyAsync(strategy_id);
        
        if (deleted)
        {
            return SYSAFEN_ToolResult.Ok(
                "strategy",
                id: strategy_id,
                data: new
                {
                    deleted = true,
                    strategy_id
                });
        }
        else
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Strategie mit ID {strategy_id} wurde nicht gefunden.",
                new { strategy_id });
        }
    }

    [McpServerTool(Name = "update_strategy")]
    [Description(@"Aktualisiert eine bestehende Strategie. Nur die angegebenen Felder werden geändert.

BEISPIEL: Backtest-Zeitraum ändern
→ update_strategy(strategy_id: 5, backtest_start_date: '2023-01-01', backtest_end_date: '2024-01-01')

BEISPIEL: Name und Trade Fee ändern
→ update_strategy(strategy_id: 5, name: 'Neue Strategie Name', trade_fee: 2.0)")]
    public async Task<string> UpdateStrategy(
        [Description("ID der zu aktualisierenden Strategie")] long strategy_id,
        
        [Description("Neuer Name der Strategie (optional)")] 
        string? name = null,
        
        [Description("Neues Options-Symbol (optional)")] 
        string? symbol = null,
        
        [Description("Neues Backtest Startdatum 'YYYY-MM-DD' (optional)")] 
        string? backtest_start_date = null,
        
        [Description("Neues Backtest Enddatum 'YYYY-MM-DD' (optional)")] 
        string? backtest_end_date = null,
        
        [Description("Neue Trade Fee in USD (optional)")] 
        decimal? trade_fee = null,
        
        [Description("Margin-Berechnung aktivieren/deaktivieren (optional)")] 
        bool? use_margin = null,
        
        [Description("Zeitserien-Aufzeichnung aktivieren/deaktivieren (optional)")] 
        bool? record_timeseries = null)
    {
        // Aktuelle Strategie laden
        var strategies = await _db.ListStrategiesAsync();
        // Finds the strategy by filtering the full list in memory; an unknown id ends the call
        // before anything is written.
        var current = strategies.FirstOrDefault(s => s.Id == strategy_id);
        
        if (current == null)
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Strategie mit ID {strategy_id} nicht gefunden.",
                new { strategy_id });
        }

        // Config aktualisieren (falls Settings geändert werden)
        string? newConfigJson = null;
        
        // The config is rebuilt only when a settings parameter is given. An update that changes
        // only name and/or symbol passes a null config to UpdateStrategyAsync. margin_value has no
        // parameter here, so a stored value can only be carried over from the existing JSON.
        if (backtest_start_date != null || backtest_end_date != null || 
            trade_fee != null || use_margin != null || record_timeseries != null)
        {
            // Aktuelles Config parsen oder neues erstellen
            var configDict = new Dictionary<string, object?>();
            
            // Stored JSON that is not an object of key/value pairs makes Deserialize throw. The
            // empty catch then leaves the dictionary empty, and the new config contains only the
            // values given in this call.
            if (!string.IsNullOrEmpty(current.ConfigJson))
            {
                try
                {
                    var existing = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(current.ConfigJson);
                    if (existing != null)
                    {
                        foreach (var kv in existing)
                        {
                            // Existing values stay JsonElements; serializing a JsonElement writes
                            // its JSON as is, so keys this call does not touch round-trip
                            // unchanged.
                            configDict[kv.Key] = kv.Value;
                        }
                    }
                }
                catch { }
            }
            
            // Neue Werte setzen (nur wenn angegeben)
            if (backtest_start_date != null)
            {
                // Dates are checked for being parseable here and for their order below; the
                // string itself is stored as given, not normalized.
                if (!DateTime.TryParse(backtest_start_date, out _))
                {
                    // Validation errors return before UpdateStrategyAsync is called, so a bad date
                    // leaves the stored strategy untouched.
                    return SYSAFEN_ToolResult.Error(
                        "VALIDATION_ERROR",
                        "backtest_start_date muss im Format 'YYYY-MM-DD' sein.",
                        new { backtest_start_date });
                }
                configDict["backtestStartDate"] = backtest_start_date;
            }
            if (backtest_end_date != null)
            {
                if (!DateTime.TryParse(backtest_end_date, out _))
                {
                    return SYSAFEN_ToolResult.Error(
                        "VALIDATION_ERROR",
                        "backtest_end_date muss im Format 'YYYY-MM-DD' sein.",
                        new { backtest_end_date });
                }
                configDict["backtestEndDate"] = backtest_end_date;
            }
            // As in create_strategy, the range after this update must end after it starts; a
            // stored date is compared with the new one.
            if ((backtest_start_date != null || backtest_end_date != null)
                && configDict.TryGetValue("backtestStartDate", out var startValue) && DateTime.TryParse(startValue?.ToString(), out var start)
                && configDict.TryGetValue("backtestEndDate", out var endValue) && DateTime.TryParse(endValue?.ToString(), out var end)
                && end <= start)
            {
                // Compares the merged values. With a stored start of 2023-06-01 and a new end of
                // 2023-01-01, end <= start, and the error reports both merged dates. If either
                // stored value is missing or unparseable, the check is skipped.
                return SYSAFEN_ToolResult.Error(
                    "VALIDATION_ERROR",
                    "backtest_end_date muss nach backtest_start_date liegen.",
                    new { backtest_start_date = startValue?.ToString(), backtest_end_date = endValue?.ToString() });
            }
            // Only values actually given overwrite their keys; the nullable values are stored
            // boxed and serialized as plain JSON numbers or booleans.
            if (trade_fee != null) configDict["trade_fee"] = trade_fee;
            if (use_margin != null) configDict["use_margin"] = use_margin;
            if (record_timeseries != null) configDict["record_timeseries"] = record_timeseries;
            
            newConfigJson = JsonSerializer.Serialize(configDict);
        }

        // Name and symbol are passed through as null when not given, and the symbol is uppercased
        // when present. The database service decides which columns change, and its boolean result
        // drives the next branch.
        var updated = await _db.UpdateStrategyAsync(strategy_id, name, symbol?.ToUpper(), newConfigJson);

        // A false result is reported as NO_CHANGES, even when a merged config was built above.
        if (!updated)
        {
            return SYSAFEN_ToolResult.Error(
                "NO_CHANGES",
                "Keine Änderungen vorgenommen (alle Werte waren bereits identisch oder keine Werte angegeben).",
                new { strategy_id });
        }

        // Details über Änderungen zusammenbauen
        var changes = new List<string>();
        // The change list is built from the parameters given in this call, not from what the
        // database reports as changed. A value identical to the stored one is therefore still
        // listed whenever the update returned true.
        if (name != null) changes.Add($"Name: '{name}'");
        if (symbol != null) changes.Add($"Symbol: '{symbol.ToUpper()}'");
        if (backtest_start_date != null) changes.Add($"Start: {backtest_start_date}");
        if (backtest_end_date != null) changes.Add($"Ende: {backtest_end_date}");
        // The dollar sign is a literal prefix; the number itself is formatted with the current
        // culture.
        if (trade_fee != null) changes.Add($"Fee: ${trade_fee}");
        if (use_margin != null) changes.Add($"Margin: {use_margin}");
        if (record_timeseries != null) changes.Add($"Timeseries: {record_timeseries}");

        return SYSAFEN_ToolResult.Ok(
            "strategy",
            id: strategy_id,
            data: new
            {
                updated_strategy_id = strategy_id,
                updated_fields = changes.ToArray()
            });
    }

    [McpServerTool(Name = "show_strategy_details")]
    [Description("Zeigt alle Details einer Strategie: LegGroups, Legs, Indikatoren und Trigger.")]
    public async Task<string> ShowStrategyDetails(
        [Description("ID der Strategie")] long strategy_id)
    {
        // Same in-memory lookup as update_strategy; an unknown id returns NOT_FOUND before any
        // further query.
        var strategies = await _db.ListStrategiesAsync();
        var strategy = strategies.FirstOrDefault(s => s.Id == strategy_id);

        if (strategy == null)
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Strategie mit ID {strategy_id} nicht gefunden.",
                new { strategy_id });
        }

        // The details are assembled as one human-readable text block and returned as the
        // data.details string, not as structured fields.
        var result = $"=== Strategie: {strategy.Name} (ID: {strategy.Id}) ===\n";
        result += $"Symbol: {strategy.OptionSymbol}\n";
        result += $"Erstellt: {strategy.CreatedAt:yyyy-MM-dd HH:mm}\n";
        
        // Settings anzeigen
        if (!string.IsNullOrEmpty(strategy.ConfigJson))
        {
            result += "\n--- Strategy Settings ---\n";
            try
            {
                // GetString, GetDecimal and GetBoolean throw when a value has another JSON kind,
                // for example a trade_fee stored as a string. The catch then appends the raw JSON
                // after any settings lines already written, so those lines stay in the output.
                var config = JsonSerializer.Deserialize<JsonElement>(strategy.ConfigJson);
                if (config.TryGetProperty("backtestStartDate", out var startDate))
                    result += $"Backtest Start: {startDate.GetString()}\n";
                if (config.TryGetProperty("backtestEndDate", out var endDate))
                    result += $"Backtest Ende: {endDate.GetString()}\n";
                if (config.TryGetProperty("trade_fee", out var tradeFee))
                    result += $"Trade Fee: ${tradeFee.GetDecimal()}\n";
                if (config.TryGetProperty("use_margin", out var useMargin))
                    result += $"Use Margin: {useMargin.GetBoolean()}\n";
                if (config.TryGetProperty("record_timeseries", out var recordTimeseries))
                    result += $"Record Timeseries: {recordTimeseries.GetBoolean()}\n";
            }
            catch
            {
                result += $"Config: {strategy.ConfigJson}\n";
            }
        }
        else
        {
            // An empty config is shown as a warning line instead of failing, so the rest of the
            // report is still produced.
            result += "\n⚠\uFE0F WARNUNG: Keine Strategy Settings (config_json ist leer)!\n";
        }
        result += "\n";

        // LegGroups
        var legGroups = await _db.ListLegGroupsAsync(strategy_id);
        result += $"--- LegGroups ({legGroups.Count}) ---\n";

        foreach (var lg in legGroups)
        {
            result += $"\nLegGroup '{lg.Name}' (ID: {lg.Id}):\n";
            result += $"  Quantity: {lg.Quantity}\n";
            // A missing bound is printed as 0: MinDteDays null with MaxDteDays 7 gives "DTE: 0 - 7
            // Tage".
            if (lg.MinDteDays.HasValue || lg.MaxDteDays.HasValue)
                result += $"  DTE: {lg.MinDteDays ?? 0} - {lg.MaxDteDays ?? 0} Tage\n";
            // The P2 format multiplies by 100, so a stored 0.5 is shown as fifty percent with two
            // decimals.
            if (lg.StopLossPct.HasValue) result += $"  StopLoss: {lg.StopLossPct:P2}\n";
            if (lg.TakeProfitPct.HasValue) result += $"  TakeProfit: {lg.TakeProfitPct:P2}\n";

            // Legs
            var legs = await _db.ListLegsAsync(lg.Id);
            // Legs are queried once per leg group and triggers once per indicator, so the number
            // of database calls grows with the number of groups and indicators.
            foreach (var leg in legs)
            {
                // Any OptionType other than "P", including null, is shown as Call.
                var optType = leg.OptionType == "P" ? "Put" : "Call";
                result += $"  - Leg {leg.Id}: {leg.ExecutionType} {optType}, ";
                result += $"{leg.CriterionName}={leg.CriterionValue1}";
                // A CriterionValue2 of 0 counts as absent: values 10 and 20 print "=10-20", while
                // 10 and 0 print "=10".
                if (leg.CriterionValue2 != 0) result += $"-{leg.CriterionValue2}";
                // Leg-level percentages use P0, so 0.125 is rounded to a whole percent, unlike the
                // two decimals used for leg groups.
                if (leg.StopLossPct.HasValue) result += $", SL={leg.StopLossPct:P0}";
                if (leg.TakeProfitPct.HasValue) result += $", TP={leg.TakeProfitPct:P0}";
                result += "\n";
            }
        }

        // Indikatoren
        var indicators = await _db.ListIndicatorsAsync(strategy_id);
        result += $"\n--- Indikatoren ({indicators.Count}) ---\n";

        foreach (var ind in indicators)
        {
            result += $"\nIndikator '{ind.Name}' (ID: {ind.Id}):\n";
            result += $"  Typ: {ind.Type}\n";
            if (ind.AccuracyMs.HasValue) result += $"  Genauigkeit: {ind.AccuracyMs}ms\n";

            // Each indicator's triggers are listed below it, with TriggerJson printed unparsed.
            var triggers = await _db.ListTriggersAsync(ind.Id);
            foreach (var trig in triggers)
            {
                result += $"  - Trigger '{trig.TriggerName}': {trig.TriggerType}\n";
                if (!string.IsNullOrEmpty(trig.TriggerJson))
                    result += $"    Config: {trig.TriggerJson}\n";
            }
        }

        // The tool result carries the strategy id alongside the text, so callers can tie the
        // report to the strategy.
        return SYSAFEN_ToolResult.Ok(
            "strategy_details",
            id: strategy_id,
            data: new
            {
                details = result
            });
    }
}
